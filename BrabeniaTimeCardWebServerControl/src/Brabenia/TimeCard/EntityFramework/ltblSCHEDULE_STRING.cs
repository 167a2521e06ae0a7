namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The text a schedule of a time-recording profile sets (the number format of the export, the
    /// terminal's text).
    /// </summary>
    public partial class ltblSCHEDULE_STRING
    {
        public int Id { get; set; }
        public int refSchedule { get; set; }
        public string Value { get; set; }
    }
}
