using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A time-recording profile a person had: Type 0 the person's own (Id of the profile), Type 1 a
    /// group's (Id the negated id of the person's membership in GroupName).
    /// </summary>
    public class TRecProfileHistoryView
    {
        public int Id { get; set; }
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        public int Type { get; set; }
        public string GroupName { get; set; }
    }
}
