namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// Kinds of absences (tblABSENCE.eType).
    /// </summary>
    public static class AbsenceType
    {
        public const int Leave = 10;

        // The time recording pages: public holidays, and the kinds of absence the
        // month summary leaves out of its sums (formulas, late credit, flexitime reduction).
        public const int PublicHoliday = 13;
        public const int Formula = 14;
        public const int LateCredit = 15;
        public const int FlextimeReduction = 16;
    }
}
