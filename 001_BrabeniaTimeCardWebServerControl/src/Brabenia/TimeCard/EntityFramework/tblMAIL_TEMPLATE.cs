namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A text of the mails: which template (MailTemplate), language (LCID), part (MailType) and
    /// salutation (MailGender) it is for.
    /// </summary>
    public partial class tblMAIL_TEMPLATE
    {
        public int Id { get; set; }
        public int eMailTemplate { get; set; }
        public int LCID { get; set; }
        public int eMailType { get; set; }
        public int eMailGender { get; set; }
        public string Text { get; set; }
    }
}
