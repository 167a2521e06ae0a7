using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A schedule of a time-recording profile: what it sets (TypeId, Type its name), the value, and
    /// from when, until when and since when it was made.
    /// </summary>
    public class TimeRecordingHistoryView
    {
        public int Id { get; set; }
        public DateTime From { get; set; }
        public DateTime? To { get; set; }
        public int TypeId { get; set; }
        public DateTime CreatedAt { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }
}
