namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A file attached to a queued mail (Content in Base64, its media type and subtype).
    /// </summary>
    public partial class ltblMAIL_ATTACHMENT
    {
        public int Id { get; set; }
        public int refMail { get; set; }
        public string FileName { get; set; }
        public string Content { get; set; }
        public string MediaType { get; set; }
        public string MediaSubtype { get; set; }
    }
}
