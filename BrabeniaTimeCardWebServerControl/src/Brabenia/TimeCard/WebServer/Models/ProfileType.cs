namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The schedules of a time-recording profile (tblSCHEDULE.eScheduleTask, see ScheduleTask) as the
    /// illness page names them.
    /// </summary>
    public enum ProfileType
    {
        WorkingProfile = ScheduleTask.WorkingProfile,
        HolidayProfile = ScheduleTask.HolidayProfile,
    }
}
