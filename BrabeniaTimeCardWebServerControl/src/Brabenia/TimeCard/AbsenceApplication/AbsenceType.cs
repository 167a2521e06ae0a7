namespace Brabenia.TimeCard.AbsenceApplication
{
    /// <summary>
    /// Kinds of absences (tblABSENCE.eType) the application pages look for: leave and public
    /// holidays (whose colour the calendars use).
    /// </summary>
    public static class AbsenceType
    {
        public const int HOLIDAY = 10;
        public const int PHOLIDAY = 13;
    }
}
