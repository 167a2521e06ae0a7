using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A message of the user's inbox.
    /// </summary>
    public class PersonMessageView
    {
        public int Id { get; set; }
        public DateTime Date { get; set; }
        public string Subject { get; set; }
        public string Text { get; set; }
        public bool IsRead { get; set; }
        public DateTime? DateRead { get; set; }
    }
}
