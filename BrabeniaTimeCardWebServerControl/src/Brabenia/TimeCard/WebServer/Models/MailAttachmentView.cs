namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// An attachment of a mail (Type: the MIME type; Content: Base64).
    /// </summary>
    public class MailAttachmentView
    {
        public int Id { get; set; }
        public string Type { get; set; }
        public string FileName { get; set; }
        public string Content { get; set; }
    }
}
