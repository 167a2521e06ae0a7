using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A comment on a notification.
    /// </summary>
    public class NotificationCommentView
    {
        public DateTime ActionTime { get; set; }
        public string Text { get; set; }
        public string Name { get; set; }
    }
}
