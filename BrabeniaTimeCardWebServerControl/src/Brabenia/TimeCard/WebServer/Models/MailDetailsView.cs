namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A mail of the outbox as it is sent: subject, plain text and HTML with the frame filled in,
    /// receivers and attachments.
    /// </summary>
    public class MailDetailsView
    {
        public int Id { get; set; }
        public string Subject { get; set; }
        public string Text { get; set; }
        public string Html { get; set; }
        public MailReceiverView[] Receiver { get; set; }
        public MailAttachmentView[] Attachment { get; set; }
    }
}
