namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A file attached to a mail (Content: the file as Base64 text).
    /// </summary>
    public partial class ltblMAIL_ATTACHMENT
    {
        public int Id { get; set; }
        public int refMail { get; set; }
        public string FileName { get; set; }
        public string MediaType { get; set; }
        public string MediaSubtype { get; set; }
        public string Content { get; set; }
    }
}
