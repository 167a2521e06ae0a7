using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A person whose calculation a change of a profile or template affects, for the period given
    /// (EndDate null: still open).
    /// </summary>
    public class HistoryUsageView
    {
        public int Id { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string Department { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }
}
