namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The schedule of a time-recording profile that names its calculation templates (numbers of
    /// ScheduleTask).
    /// </summary>
    public enum tblSCHEDULETASK
    {
        Calculate = ScheduleTask.CalculationTemplate,
    }
}
