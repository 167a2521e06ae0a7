using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A recognition profile a time-recording profile had for a period.
    /// </summary>
    public class RecognitionProfileHistoryView
    {
        public int Id { get; set; }
        public DateTime From { get; set; }
        public DateTime? To { get; set; }
        public string Name { get; set; }
    }
}
