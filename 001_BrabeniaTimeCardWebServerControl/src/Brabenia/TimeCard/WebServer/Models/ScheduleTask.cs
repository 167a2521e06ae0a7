namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// What a schedule of a time-recording profile sets (tblSCHEDULE.eScheduleTask).
    /// </summary>
    public static class ScheduleTask
    {
        public const byte WorkingProfile = 1;
        public const byte Holidays = 2;
        public const byte TargetHours = 5;
        public const byte FirstDayOfMonth = 7;
        public const byte CalculationTemplate = 8;
        public const byte HolidayProfile = 9;
        // Issue 14: the name the correction applications give it.
        public const byte WORKING_PROFILE = WorkingProfile;
    }
}
