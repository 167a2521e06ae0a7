namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// One text of a mail template: the subject, plain or HTML body (eMailType) of a template
    /// (eMailTemplate) for a language (LCID) and a salutation (eMailGender).
    /// </summary>
    public partial class tblMAIL_TEMPLATE
    {
        public int Id { get; set; }
        public int eMailTemplate { get; set; }
        public int eMailType { get; set; }
        public int LCID { get; set; }
        public int eMailGender { get; set; }
        public string Text { get; set; }
        public bool Changed { get; set; }
    }
}
