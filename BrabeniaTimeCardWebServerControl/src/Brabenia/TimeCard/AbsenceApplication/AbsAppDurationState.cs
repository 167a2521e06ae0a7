namespace Brabenia.TimeCard.AbsenceApplication
{
    /// <summary>
    /// How much of a day an absence application books (uspGenerateAbsAppBookings_Result
    /// .eDurationState): Duration seconds, Duration percent of the working day, half or the whole
    /// working day. The absence bookings keep it as BookingDuration (ToBookingDuration).
    /// </summary>
    public enum AbsAppDurationState
    {
        AbsoluteTime = 1,
        Factor = 2,
        HalfWorkingDay = 3,
        FullWorkingDay = 4,
    }
}
