namespace Brabenia.TimeCard.Constants
{
    /// <summary>
    /// Values of working profiles.
    /// </summary>
    public static class WorkingProfileConstants
    {
        /// <summary>
        /// How a working profile sets the target time (tblWORKING_PROFILE.eTargetType).
        /// </summary>
        public enum WorkingProfileTypes
        {
            Day = (int)WebServer.Models.WorkingTargetType.Day,
            Month = (int)WebServer.Models.WorkingTargetType.Month,
        }
    }
}
