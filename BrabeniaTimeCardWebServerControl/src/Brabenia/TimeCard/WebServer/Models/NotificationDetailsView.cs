namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A notification with its comments.
    /// </summary>
    public class NotificationDetailsView
    {
        public int Id { get; set; }
        public bool Confirmed { get; set; }
        public NotificationCommentView[] Comments { get; set; }
    }
}
