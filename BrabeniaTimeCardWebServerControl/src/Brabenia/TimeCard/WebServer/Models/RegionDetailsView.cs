namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A region in its edit form; Id -1 for a new one.
    /// </summary>
    public class RegionDetailsView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int LCID { get; set; }
        public int DateFormat { get; set; }
        public bool AmPm { get; set; }
        public int StartOfWeek { get; set; }
        public bool Active { get; set; }
        public bool IsUsed { get; set; }
    }
}
