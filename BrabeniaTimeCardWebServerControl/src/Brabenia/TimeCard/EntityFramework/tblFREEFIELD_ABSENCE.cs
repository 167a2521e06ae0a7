namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The value of a free field for one absence.
    /// </summary>
    public partial class tblFREEFIELD_ABSENCE
    {
        public int Id { get; set; }
        public int refFreeField { get; set; }
        public int refAbsence { get; set; }
        public string Value { get; set; }
    }
}
