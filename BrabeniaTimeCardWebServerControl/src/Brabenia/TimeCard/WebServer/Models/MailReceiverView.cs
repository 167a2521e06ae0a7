using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A receiver of a mail with when the mail was queued and sent for it, and the server's answer.
    /// </summary>
    public class MailReceiverView
    {
        public int Id { get; set; }
        public string Address { get; set; }
        public DateTime? Created { get; set; }
        public DateTime? Sent { get; set; }
        public string Log { get; set; }
    }
}
