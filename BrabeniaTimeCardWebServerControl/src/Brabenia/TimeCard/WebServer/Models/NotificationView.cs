namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The settings of all notification events.
    /// </summary>
    public class NotificationView
    {
        public NotificationEventView[] Notification { get; set; }
    }
}
