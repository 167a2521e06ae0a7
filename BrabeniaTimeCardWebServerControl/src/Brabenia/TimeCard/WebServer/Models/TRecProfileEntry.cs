namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The schedules of a time-recording profile the import of persons writes (numbers of
    /// ScheduleTask).
    /// </summary>
    public enum TRecProfileEntry
    {
        Workingprofile = ScheduleTask.WorkingProfile,
        Leave = ScheduleTask.Holidays,
        Monthlytargethours = ScheduleTask.TargetHours,
        FirstDayOfMonth = ScheduleTask.FirstDayOfMonth,
        Calculation = ScheduleTask.CalculationTemplate,
        Holidayprofile = ScheduleTask.HolidayProfile,
    }
}
