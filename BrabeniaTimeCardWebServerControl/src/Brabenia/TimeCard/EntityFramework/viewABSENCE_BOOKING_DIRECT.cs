using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The absence bookings booked directly, not by an absence application: the day, the absence
    /// and how much of the day it takes (eDurationState, see BookingDuration).
    /// </summary>
    public partial class viewABSENCE_BOOKING_DIRECT
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public DateTime BookingTime { get; set; }
        public int refAbsence { get; set; }
        public int? eDurationState { get; set; }
        public int? Duration { get; set; }
    }
}
