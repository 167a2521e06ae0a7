using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A day an absence application books: when, and how much of the day (eDurationState, see
    /// AbsAppDurationState: Duration seconds, Duration percent, half or whole working day).
    /// </summary>
    public partial class uspGenerateAbsAppBookings_Result
    {
        public DateTime BookingTime { get; set; }
        public int eDurationState { get; set; }
        public int? Duration { get; set; }
    }
}
