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
    }
}
