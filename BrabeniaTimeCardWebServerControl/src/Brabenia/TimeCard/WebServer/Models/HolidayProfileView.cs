namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A holiday profile in a list.
    /// </summary>
    public class HolidayProfileView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsDefault { get; set; }
    }
}
