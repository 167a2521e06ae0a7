namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A scheduled task that sends a mail.
    /// </summary>
    public partial class tblSCHEDULED_MAIL
    {
        public int Id { get; set; }
        public int refSCHEDULED_TASK { get; set; }
        public string Recipients { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }
}
