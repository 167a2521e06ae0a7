using System.Collections.Generic;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A shift work profile: its plan of weeks; Id -1 for a new one.
    /// </summary>
    public class ShiftWorkProfileDetailsView
    {
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public string Name { get; set; }
        public string Token { get; set; }
        public WorkingTargetType Type { get; set; }
        public List<ShiftPlanWeekView> ShiftPlanWeeks { get; set; }
    }
}
