namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A client of the wage export; IsUsedInProfile: a wage export profile delivers to it.
    /// </summary>
    public class WageExportClientSettingsView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string ClientNumber { get; set; }
        public string ConsultantNumber { get; set; }
        public string ClientIDExport { get; set; }
        public string ClientSecretExport { get; set; }
        public string EMail { get; set; }
        public bool IsUsedInProfile { get; set; }
    }
}
