namespace Brabenia.TimeCard.Types
{
    /// <summary>
    /// Working time.
    /// </summary>
    public static class Worktime
    {
        /// <summary>
        /// How a working profile sets the target time (tblWORKING_PROFILE.eTargetType, see
        /// WorkingTargetType): by day, or by month.
        /// </summary>
        public enum eProfileType
        {
            Timesheet = 1,
            Monthly = 2,
        }
    }
}
