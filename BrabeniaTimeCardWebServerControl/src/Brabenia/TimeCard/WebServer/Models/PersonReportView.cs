namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A person to choose for a report or a wage export profile.
    /// </summary>
    public class PersonReportView
    {
        public int Id { get; set; }
        public long Number { get; set; }
        public string Name { get; set; }
        public string Department { get; set; }
        public bool ReportPermission { get; set; }
    }
}
