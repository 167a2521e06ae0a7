using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A line of the month summary. Type 0 heads a group; 1 a time (Value in seconds) on a Date, 2
    /// an absence (seconds, Comment the days), 3 an inconsistent day (Name), 4 a number of days.
    /// </summary>
    public class SummaryView
    {
        public int Type { get; set; }
        public string Name { get; set; }
        public DateTime? Date { get; set; }
        public float Value { get; set; }
        public string Comment { get; set; }
    }
}
