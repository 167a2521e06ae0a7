namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A booking a correction application names.
    /// </summary>
    public partial class ltblCORRAPP_BOOKING
    {
        public int Id { get; set; }
        public int refCorrApp { get; set; }
        public int refBooking { get; set; }
        public virtual tblCORRAPP tblCORRAPP { get; set; }
    }
}
