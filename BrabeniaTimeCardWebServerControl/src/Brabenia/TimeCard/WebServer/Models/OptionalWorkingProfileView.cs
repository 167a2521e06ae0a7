using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A working profile (refWorkingProfile) a person (Id) works by from From to To.
    /// </summary>
    public class OptionalWorkingProfileView
    {
        public int Id { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public int refWorkingProfile { get; set; }
    }
}
