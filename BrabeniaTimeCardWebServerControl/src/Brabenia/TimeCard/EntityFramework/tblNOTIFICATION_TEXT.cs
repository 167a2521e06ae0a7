namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A text of a notification event in a language (eType 1: the subject, 2: the text, 3 to 7: the
    /// texts of further uses, the text when empty).
    /// </summary>
    public partial class tblNOTIFICATION_TEXT
    {
        public int Id { get; set; }
        public int refEvent { get; set; }
        public int eType { get; set; }
        public string Language { get; set; }
        public string Text { get; set; }
    }
}
