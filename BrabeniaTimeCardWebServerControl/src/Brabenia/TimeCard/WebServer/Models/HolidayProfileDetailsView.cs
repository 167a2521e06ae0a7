namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A holiday profile in its edit form; Id -1 when it does not exist.
    /// </summary>
    public class HolidayProfileDetailsView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsUsed { get; set; }
        public bool IsDefault { get; set; }
    }
}
