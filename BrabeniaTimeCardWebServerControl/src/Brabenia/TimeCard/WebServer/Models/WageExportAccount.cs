namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// An absence or calculation account a wage export row can export.
    /// </summary>
    public class WageExportAccount
    {
        public int id { get; set; }
        public string Name { get; set; }
    }
}
