namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// Kinds of absences (tblABSENCE.eType).
    /// </summary>
    public static class AbsenceType
    {
        public const int Leave = 10;
    }
}
