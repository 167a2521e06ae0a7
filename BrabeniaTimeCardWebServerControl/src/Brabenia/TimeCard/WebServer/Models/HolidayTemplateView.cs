using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A holiday of a template a new holiday profile is made from: Fix for a fixed date, Religion the
    /// denomination, Type 3 half a day, 5 a working day.
    /// </summary>
    public class HolidayTemplateView
    {
        public string Name { get; set; }
        public bool Fix { get; set; }
        public DateTime Date { get; set; }
        public int Religion { get; set; }
        public byte Type { get; set; }
    }
}
