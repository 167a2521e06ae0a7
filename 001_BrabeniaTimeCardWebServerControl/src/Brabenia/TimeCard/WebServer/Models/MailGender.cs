namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The salutation a template text is for (tblMAIL_TEMPLATE.eMailGender); Undefined is the text
    /// for every salutation.
    /// </summary>
    public enum MailGender
    {
        Undefined = 0,
        Neutral = 1,
        Male = 2,
        Female = 3,
        Diverse = 4,
    }
}
