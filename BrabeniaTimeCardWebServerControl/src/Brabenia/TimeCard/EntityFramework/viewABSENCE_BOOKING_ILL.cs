using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The absence bookings of illness (an absence of the kind illness, or one that also counts as
    /// illness), each day with the state of its certificate (eAUState, see AuState; empty where
    /// none is needed) and the illness it was booked for.
    /// </summary>
    public partial class viewABSENCE_BOOKING_ILL
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public DateTime BookingTime { get; set; }
        public int refAbsence { get; set; }
        public int? refIllness { get; set; }
        public int? eAUState { get; set; }
    }
}
