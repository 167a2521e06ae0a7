namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// Bookings that carry an absence (tblBOOKING.eType, see BookingType): the absence of a day and
    /// the come with a reason.
    /// </summary>
    public enum bookingTypes
    {
        Absence = 5,
        Presence = 9,
    }
}
