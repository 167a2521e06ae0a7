namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The number a schedule sets (the monthly target hours).
    /// </summary>
    public partial class ltblSCHEDULE_DECIMAL
    {
        public int Id { get; set; }
        public int refSchedule { get; set; }
        public decimal Value { get; set; }
    }
}
