namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The schedules of a time-recording profile the import of persons from other software
    /// writes (numbers of ScheduleTask); standBy: whether the person may record on-call duty.
    /// </summary>
    public enum eScheduleTask
    {
        workingProfile = ScheduleTask.WorkingProfile,
        holiday = ScheduleTask.Holidays,
        calculations = ScheduleTask.CalculationTemplate,
        nameProfile = ScheduleTask.HolidayProfile,
        standBy = 12,
    }
}
