namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A stored report, with the persons and groups that may run it.
    /// </summary>
    public class ReportView
    {
        public int ID { get; set; }
        public string ReportName { get; set; }
        public bool IsSystemReport { get; set; }
        public bool IsEncrypted { get; set; }
        public int?[] PersonIDs { get; set; }
        public int?[] GroupIDs { get; set; }
    }
}
