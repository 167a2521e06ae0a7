using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A user name of a person and the period it was used.
    /// </summary>
    public class UsernameHistoryView
    {
        public int Id { get; set; }
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        public string Name { get; set; }
    }
}
