namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The unit a calculation account of an absence is kept in (ltblCALC_EXT_ABSENCE.eOutputFormat).
    /// </summary>
    public static class AbsenceOutputTime
    {
        public const int Hours = 1;
        public const int Days = 2;
    }
}
