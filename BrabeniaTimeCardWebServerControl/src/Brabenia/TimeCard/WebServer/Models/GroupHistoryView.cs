using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A period of a person in a department or group.
    /// </summary>
    public class GroupHistoryView
    {
        public int Id { get; set; }
        public DateTime From { get; set; }
        public DateTime? To { get; set; }
        public string Name { get; set; }
    }
}
