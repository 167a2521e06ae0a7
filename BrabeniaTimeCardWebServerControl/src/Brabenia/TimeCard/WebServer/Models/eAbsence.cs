namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// Kinds of absences (tblABSENCE.eType, numbers of AbsenceType) the month overview treats
    /// apart: public holidays, time corrections and breaks.
    /// </summary>
    public enum eAbsence
    {
        Holiday = AbsenceType.PublicHoliday,
        Correction = 17,
        Break = 18,
    }
}
