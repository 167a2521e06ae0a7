namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A group or department to choose.
    /// </summary>
    public class GroupDepartmentView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsDepartment { get; set; }
    }
}
