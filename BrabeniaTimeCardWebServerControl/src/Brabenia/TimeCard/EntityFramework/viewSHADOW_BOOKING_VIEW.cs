using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The offline bookings waiting to be taken over, with the name and personal number of their
    /// person (an SQLite view over tblSHADOW_BOOKING and tblPERSON).
    /// </summary>
    public partial class viewSHADOW_BOOKING_VIEW
    {
        public int Id { get; set; }
        public int? PersonId { get; set; }
        public string PersonName { get; set; }
        public long? PersonalNo { get; set; }
        public string TerminalName { get; set; }
        public string AccessKey { get; set; }
        public DateTime BookingTime { get; set; }
        public int eType { get; set; }
        public DateTime ImportTime { get; set; }
    }
}
