namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The kinds of booking (tblBOOKING.eType, see EntityFramework.BookingType) a booking form makes: come, go, go
    /// (Absence) and come (AbsenceCheckin) with a reason, project begin and end (both 3), and the
    /// come of the private access.
    /// </summary>
    public enum BOOKINGTYPE
    {
        Begin = 1,
        End = 2,
        ProjectBegin = 3,
        ProjectEnd = 3,
        Absence = 7,
        AbsenceCheckin = 9,
        AccessPrivate = 16,
    }
}
