using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// Holiday bans to set (Add) or clear from From to To, for the persons listed or the calendar
    /// cells selected (narrowed to the filtered rows when given).
    /// </summary>
    public class BookingHolidayBanView
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public bool Add { get; set; }
        public List<int> PersonIds { get; set; }
        public List<PersonSelectionView> SelectedPersons { get; set; }
        public List<int> FilteredRows { get; set; }
    }
}
