namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The target time of a working profile on a day of the week, in seconds (-1: no working day).
    /// </summary>
    public class WorkingProfileTargetTimeView
    {
        public int Id { get; set; }
        public int DayOfWeek { get; set; }
        public int TargetTime { get; set; }
        public int TargetType { get; set; }
    }
}
