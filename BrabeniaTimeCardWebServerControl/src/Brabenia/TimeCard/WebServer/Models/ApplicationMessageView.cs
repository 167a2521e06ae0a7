using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// An alarm in the list (Id negative once done).
    /// </summary>
    public class ApplicationMessageView
    {
        public int Id { get; set; }
        public DateTime Date { get; set; }
        public string Subject { get; set; }
        public string Text { get; set; }
        public int Typ { get; set; }
        public int Status { get; set; }
        public DateTime? StatusDate { get; set; }
        public string StatusPerson { get; set; }
    }
}
