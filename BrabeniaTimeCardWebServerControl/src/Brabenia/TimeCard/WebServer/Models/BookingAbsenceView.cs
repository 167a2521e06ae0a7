using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// An absence (Id) to book or delete from From to To on the weekdays chosen, for the persons
    /// listed or the calendar cells selected: whole or half days, a percentage or a duration
    /// (AbsenceManual, h:mm), from a start time (h:mm), on free days too when UseFreeDays.
    /// </summary>
    public class BookingAbsenceView
    {
        /// <summary>
        /// How much of a day an absence booking takes (tblABSENCE_BOOKING.eDurationState).
        /// </summary>
        public enum DurationStates
        {
            Day = 1,
            HalfDay = 2,
            Percent = 3,
            Manual = 4,
        }

        public int Id { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public List<int> PersonIds { get; set; }
        public List<PersonSelectionView> SelectedPersons { get; set; }
        public List<int> FilteredRows { get; set; }
        public bool UseMonday { get; set; }
        public bool UseTuesday { get; set; }
        public bool UseWednesday { get; set; }
        public bool UseThursday { get; set; }
        public bool UseFriday { get; set; }
        public bool UseSaturday { get; set; }
        public bool UseSunday { get; set; }
        public bool UseFreeDays { get; set; }
        public bool HalfDay { get; set; }
        public bool UsePercent { get; set; }
        public int AbsencePercent { get; set; }
        public string AbsenceManual { get; set; }
        public string StartTime { get; set; }
        public string Comment { get; set; }
    }
}
