using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A holiday of a profile: its date, share in percent and status text.
    /// </summary>
    public class HolidayDetailsView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public DateTime Date { get; set; }
        public int Percent { get; set; }
        public string Status { get; set; }
    }
}
