namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A day of a working profile in its edit form (Id -1: no working day; SameAsDay: the day it
    /// repeats, -1 none). Times are hh:mm.
    /// </summary>
    public class WorkingDayView
    {
        public int Id { get; set; }
        public int SameAsDay { get; set; }
        public bool HasCoreTime { get; set; }
        public bool HasCoreTime2 { get; set; }
        public bool HasPermittedTime { get; set; }
        public bool HasEvaluatedTime { get; set; }
        public string TargetTime { get; set; }
        public bool IsDayOff { get; set; }
        public bool Sequently { get; set; }
        public string CoreTimeStart { get; set; }
        public string CoreTimeEnd { get; set; }
        public string CoreTime2Start { get; set; }
        public string CoreTime2End { get; set; }
        public string EvaluatedTimeStart { get; set; }
        public string EvaluatedTimeEnd { get; set; }
        public string PermittedTimeStart { get; set; }
        public string PermittedTimeEnd { get; set; }
        public int[] Breaktimes { get; set; }
    }
}
