namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The texts of the mail templates (tblMAIL_TEMPLATE.eMailTemplate).
    /// </summary>
    public enum MailTemplate
    {
        Intro = 1,
        Outro = 2,
        MonthlyOverview = 3,
    }
}
