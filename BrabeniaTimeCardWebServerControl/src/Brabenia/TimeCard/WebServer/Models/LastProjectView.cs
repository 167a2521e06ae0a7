using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The project (and work operation) a person's day begins in, as the last project booking
    /// before it left it; IsCrossOver when the day's working profile runs over midnight.
    /// </summary>
    public class LastProjectView
    {
        public int Id { get; set; }
        public DateTime Date { get; set; }
        public int? ProjectId { get; set; }
        public int? WorkoperationId { get; set; }
        public bool IsCrossOver { get; set; }
    }
}
