namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A day of a shift plan week (Day 0 Sunday to 6 Saturday) and its working profile (-1: none).
    /// </summary>
    public class ShiftPlanDayView
    {
        public int Day { get; set; }
        public int WorkTimeProfileId { get; set; }
    }
}
