using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A booking or absence already on a day of a sick note (IsHoliday: a leave).
    /// </summary>
    public class SubmitSickNoteView
    {
        public int Id { get; set; }
        public DateTime Date { get; set; }
        public bool IsHoliday { get; set; }
        public string Info { get; set; }
    }
}
