namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// Kinds the absence bookings ask for.
    /// </summary>
    public static class Global
    {
        /// <summary>
        /// Kinds of absences (tblABSENCE.eType, see AbsenceType): illness.
        /// </summary>
        public enum AbsenceType
        {
            Illness = 11,
        }

        /// <summary>
        /// The schedules of a time-recording profile (tblSCHEDULE.eScheduleTask, see ScheduleTask).
        /// </summary>
        public enum ScheduleType
        {
            WorkingProfile = ScheduleTask.WorkingProfile,
            Holiday = ScheduleTask.HolidayProfile,
        }

        /// <summary>
        /// Kinds of holidays (tblHOLIDAY.eType); 5 is a working day, which is no holiday.
        /// </summary>
        public enum HolidayType
        {
            Public = 1,
            BirthDay = 2,
            QuasiPublic = 3,
            Weekly = 4,
            WorkingDay = 5,
            eHoliday_SpecialConvention = 6,
        }
    }
}
