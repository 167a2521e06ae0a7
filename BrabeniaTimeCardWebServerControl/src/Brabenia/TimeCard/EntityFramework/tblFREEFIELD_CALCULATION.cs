namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The value of a free field for one calculation.
    /// </summary>
    public partial class tblFREEFIELD_CALCULATION
    {
        public int Id { get; set; }
        public int refFreeField { get; set; }
        public int refCalculation { get; set; }
        public string Value { get; set; }
        public virtual tblFREE_FIELD tblFREE_FIELD { get; set; }
    }
}
