namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The texts of a mail template (tblMAIL_TEMPLATE.eMailType).
    /// </summary>
    public enum MailType
    {
        Subject = 1,
        BodyText = 2,
        BodyHtml = 3,
        Text = BodyText,
        Html = BodyHtml,
    }
}
