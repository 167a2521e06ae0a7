namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The salutations a mail template has texts for (tblMAIL_TEMPLATE.eMailGender).
    /// </summary>
    public enum MailGender
    {
        Neutral = 0,
        Female = 1,
        Male = 2,
        Divers = 3,
        Undefined = Neutral,
        Diverse = Divers,
    }
}
