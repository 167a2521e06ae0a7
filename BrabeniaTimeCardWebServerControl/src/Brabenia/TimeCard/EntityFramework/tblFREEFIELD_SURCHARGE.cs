namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The value of a free field for one surcharge.
    /// </summary>
    public partial class tblFREEFIELD_SURCHARGE
    {
        public int Id { get; set; }
        public int refFreeField { get; set; }
        public int refSurcharge { get; set; }
        public string Value { get; set; }
        public virtual tblFREE_FIELD tblFREE_FIELD { get; set; }
    }
}
