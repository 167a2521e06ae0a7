namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A scheduled task of the system itself (Task names it, e.g. "UpdateT3Task").
    /// </summary>
    public partial class tblSCHEDULED_SYS_TASK
    {
        public int Id { get; set; }
        public int refSCHEDULED_TASK { get; set; }
        public string Task { get; set; }
        public string Parameter { get; set; }
    }
}
