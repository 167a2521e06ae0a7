namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A scheduled task that works on one person's data.
    /// </summary>
    public partial class tblPERSON_RELATED_TASK
    {
        public int Id { get; set; }
        public int refSCHEDULED_TASK { get; set; }
        public int refPerson { get; set; }
        public string Task { get; set; }
    }
}
