using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A new deputy rule: who stands in, from when to when, only on days of absence.
    /// </summary>
    public class DeputyDetailsView
    {
        public int DeputyId { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public bool OnlyAbsentDays { get; set; }
    }
}
