namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A receiver of an event's mails: a person (refPerson) or an address.
    /// </summary>
    public class NotificationMailView
    {
        public int refPerson { get; set; }
        public string EMail { get; set; }
    }
}
