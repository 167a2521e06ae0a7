using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A deputy rule of the current person.
    /// </summary>
    public class DeputyView
    {
        public int Id { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public string Surname { get; set; }
        public string Firstname { get; set; }
        public bool OnlyAbsentDays { get; set; }
    }
}
