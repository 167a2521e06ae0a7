namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A scheduled task that renders a report of the report designer and sends it.
    /// </summary>
    public partial class tblSCHEDULED_REPORT
    {
        public int Id { get; set; }
        public int refSCHEDULED_TASK { get; set; }
        public int refREPORT_XTRA_STORAGE { get; set; }
        public string Recipients { get; set; }
        public string ExportFormat { get; set; }

        public virtual tblREPORT_XTRA_STORAGE tblREPORT_XTRA_STORAGE { get; set; }
    }
}
