namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// States of an absence booking (tblABSENCE_BOOKING.eDurationState, see
    /// BookingAbsenceView.DurationStates): the whole-day booking a range makes for each of its
    /// days, and the reason of a come or go, which takes no time of its own.
    /// </summary>
    public enum DurationState
    {
        CreatedAutomatically = 1,
        Changed = 1,
        // A reason of a come or go asked for by a correction application.
        NoDurationSet = 1,
    }
}
