namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The settings of a notification event (TextsDE/TextsEN: its seven texts).
    /// </summary>
    public class NotificationEventView
    {
        public int EventId { get; set; }
        public bool Enabled { get; set; }
        public int Duration { get; set; }
        public int[] RestrictionGroups { get; set; }
        public string[] TextsDE { get; set; }
        public string[] TextsEN { get; set; }
        public NotificationMailView[] EMails { get; set; }
    }
}
