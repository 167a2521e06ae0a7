namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A wage export profile in the list.
    /// </summary>
    public class WageExportProfile
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
