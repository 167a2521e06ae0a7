namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The leave entitlement a schedule sets (eType: 1 hours, 2 days; eFirstAt: when it is first given).
    /// </summary>
    public partial class ltblSCHEDULE_LEAVE
    {
        public int Id { get; set; }
        public int refSchedule { get; set; }
        public double Leave { get; set; }
        public int eType { get; set; }
        public int eFirstAt { get; set; }
    }
}
