namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The whole number a schedule sets (the first day of the month).
    /// </summary>
    public partial class ltblSCHEDULE_INT
    {
        public int Id { get; set; }
        public int refSchedule { get; set; }
        public int Value { get; set; }
    }
}
