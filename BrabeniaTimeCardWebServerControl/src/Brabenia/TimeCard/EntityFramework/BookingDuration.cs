namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// How much of a day an absence booking takes (tblABSENCE_BOOKING.eDurationState): the whole day,
    /// half of it, Duration percent of it, or Duration seconds.
    /// </summary>
    public enum BookingDuration
    {
        WholeDay = 1,
        HalfDay = 2,
        Percent = 3,
        Minute = 4,
        completeDay = WholeDay,
        halfDay = HalfDay,
        part = Percent,
        notSpecifiedYet = Minute,

        // The names of the illness page.
        HalfADay = HalfDay,
        Hour = Minute,
    }
}
