namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The kinds of booking the booking forms send (BookingManualView.Type): come, go, go and come
    /// with a reason, project begin and end.
    /// </summary>
    public enum ManualBookingType
    {
        Begin = 1,
        End = 2,
        Absence = 3,
        ProjectBegin = 4,
        ProjectEnd = 5,
        AbsenceCheckin = 6,
    }
}
