using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A working profile (Id) to use on the days from From to To instead of the usual one, for the
    /// persons listed or the calendar cells selected.
    /// </summary>
    public class OptionalTRProfileView
    {
        public int Id { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public List<int> PersonIds { get; set; }
        public List<PersonSelectionView> SelectedPersons { get; set; }
        public List<int> FilteredRows { get; set; }
    }
}
