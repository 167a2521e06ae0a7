namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A row of the access report: a person of a group may pass an entrance through a profile's
    /// entrance group and permission group, at the permission's times and holidays.
    /// </summary>
    public class ACPersonAccessView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string Group { get; set; }
        public string ACProfile { get; set; }
        public string AccessGroup { get; set; }
        public string Access { get; set; }
        public string PermissionGroup { get; set; }
        public string Permission { get; set; }
        public string PermissionTime { get; set; }
        public string PermissionHolidays { get; set; }
    }
}
