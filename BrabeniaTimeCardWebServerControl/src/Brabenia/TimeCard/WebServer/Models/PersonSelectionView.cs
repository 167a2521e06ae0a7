using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A selected cell of a persons calendar: the person (-1 for all persons) and the day (none for
    /// the whole range).
    /// </summary>
    public class PersonSelectionView
    {
        public int Id { get; set; }
        public DateTime? Date { get; set; }
    }
}
