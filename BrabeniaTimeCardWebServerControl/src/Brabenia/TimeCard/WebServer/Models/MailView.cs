using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A sent mail in the outbox list (Receivers: the addresses, comma separated).
    /// </summary>
    public class MailView
    {
        public int Id { get; set; }
        public DateTime Created { get; set; }
        public string Subject { get; set; }
        public string Receivers { get; set; }
    }
}
