namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The days of a working profile.
    /// </summary>
    public static class WorkingDay
    {
        /// <summary>
        /// The weekdays a working day stands for (tblWORKING_DAY.WeekDayMask, as WeekDayMask).
        /// </summary>
        public enum WorkingDayMask : byte
        {
            Sunday = 1,
            Monday = 2,
            Tuesday = 4,
            Wednesday = 8,
            Thursday = 16,
            Friday = 32,
            Saturday = 64,
        }
    }
}
