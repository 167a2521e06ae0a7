namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The part of a mail a template text is for (tblMAIL_TEMPLATE.eMailType).
    /// </summary>
    public enum MailType
    {
        Html = 1,
        Text = 2,
        Subject = 3,
    }
}
