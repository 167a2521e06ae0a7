using System.Collections.Generic;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A week of a shift plan (WeekNo from 0).
    /// </summary>
    public class ShiftPlanWeekView
    {
        public int Id { get; set; }
        public int WeekNo { get; set; }
        public List<ShiftPlanDayView> ShiftPlanDays { get; set; }
    }
}
