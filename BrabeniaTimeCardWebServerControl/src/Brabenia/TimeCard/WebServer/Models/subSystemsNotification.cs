namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The notification event of the absences the time recording management books (see
    /// NotificationType).
    /// </summary>
    public enum subSystemsNotification
    {
        TR_Management = NotificationType.AbsenceChanged,
    }
}
