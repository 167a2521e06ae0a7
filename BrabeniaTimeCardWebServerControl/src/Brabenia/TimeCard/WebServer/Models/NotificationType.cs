namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The notification events of bookings (tblNOTIFICATION_EVENT.eType): time bookings, project
    /// bookings and absences added, changed or deleted.
    /// </summary>
    public enum NotificationType
    {
        BookingChanged = 18,
        ProjectBookingChanged = 19,
        AbsenceChanged = 20,

        // The steps of the absence and correction applications (a correction of the
        // time card: CARD_…).
        ABSAPP_CREATED = 101,
        ABSAPP_APPROVED = 102,
        ABSAPP_REJECTED = 103,
        ABSAPP_FORWARDED = 104,
        ABSAPP_CHANGED = 105,
        CARD_CHANGED = 111,
        CARD_CHANGING_ACCEPTED = 112,
        CARD_CHANGING_REJECTED = 113,
        CARD_CHANGING_FORWARDED = 114,
    }
}
