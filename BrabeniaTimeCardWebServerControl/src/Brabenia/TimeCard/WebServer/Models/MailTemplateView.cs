namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A mail template in the list of templates.
    /// </summary>
    public class MailTemplateView
    {
        public int MailTemplate { get; set; }
        public string MailTemplateName { get; set; }
    }
}
