namespace Brabenia.TimeCard.AbsenceApplication
{
    /// <summary>
    /// Kinds of absences (tblABSENCE.eType), as the cancellation page names them.
    /// </summary>
    public enum AttendanceCode
    {
        PublicHoliday = AbsenceType.PHOLIDAY,
    }
}
