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

        // The month overview: the month's first day, the calculation templates whose
        // flexitime it shows, and the holiday profile.
        Export = ScheduleTask.FirstDayOfMonth,
        CalcFlextime = ScheduleTask.CalculationTemplate,
        Periods = ScheduleTask.HolidayProfile,
    }
}
