namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// What a schedule of a time-recording profile sets (tblSCHEDULE.eScheduleTask). The numbers
    /// are constants of the column's type; a schedule's task also converts to it (as the history
    /// of a profile switches on it), and from it back to the number.
    /// </summary>
    public struct ScheduleTask
    {
        private readonly short value;

        private ScheduleTask(short value)
        {
            this.value = value;
        }

        public static explicit operator ScheduleTask(short value) => new ScheduleTask(value);

        public static implicit operator short(ScheduleTask task) => task.value;

        public const byte WorkingProfile = 1;
        public const byte Holidays = 2;
        public const byte TargetHours = 5;
        public const byte FirstDayOfMonth = 7;
        public const byte CalculationTemplate = 8;
        public const byte HolidayProfile = 9;

        // Other names of the time recording pages: the tasks of a profile's history,
        // and the calculation schedule of the month summary.
        public const byte WorkingTimeProfile = WorkingProfile;
        public const byte VacationPerYear = Holidays;
        public const byte CalculationAccounts = CalculationTemplate;
        public const byte CalculationMode = CalculationTemplate;
        public const byte HourlyRate = 3;
        public const byte NumberExportFormat = 4;
        public const byte TerminalText = 6;
        // The name the correction applications give it.
        public const byte WORKING_PROFILE = WorkingProfile;
    }
}
