namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// What the calendar of an access profile shows: the month ("yyyy/M/d") and the permission
    /// groups, or those of a person's groups (Person above 0).
    /// </summary>
    public class ACProfileVisualisationView
    {
        public string SelectedMonth { get; set; }
        public int Person { get; set; }
        public int[] PermissionGroups { get; set; }
    }
}
