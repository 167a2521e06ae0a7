namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The working profile schedule of a time-recording profile (tblSCHEDULE.eScheduleTask, see
    /// ScheduleTask).
    /// </summary>
    public enum WorkingProfileType
    {
        Default = ScheduleTask.WorkingProfile,
    }
}
