namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The numbers of new alarms and of the user's unread messages.
    /// </summary>
    public class MessagesView
    {
        public int NumberOfApplicationMessages { get; set; }
        public int NumberOfPersonMessages { get; set; }
    }
}
