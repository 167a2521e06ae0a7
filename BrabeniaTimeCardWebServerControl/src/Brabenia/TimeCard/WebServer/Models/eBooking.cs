using Brabenia.TimeCard.EntityFramework;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The bookings of absences planned for a person (tblBOOKING.eType): booked by the employer,
    /// asked for (and granted in HR's workflow), and absences reported from outside (illness).
    /// </summary>
    public enum eBooking
    {
        Employer = BookingType.Absence,
        Hr = BookingType.AbsenceRequest,
        ExternalAbs = 20,
    }
}
