using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The absence a booking carries: whether it counts as working time, how much of the day it
    /// takes (eDurationState, see BookingDuration: Duration percent or seconds) and from when.
    /// </summary>
    public partial class tblABSENCE_BOOKING
    {
        public int Id { get; set; }
        public int refBooking { get; set; }
        public int refAbsence { get; set; }
        public bool IsWorkingTime { get; set; }
        public int Duration { get; set; }
        public int eDurationState { get; set; }
        [Column("StartTime")]
        public string StartTimeText { get; set; }
        [NotMapped]
        public TimeSpan? StartTime { get => TimeColumn.ReadNullable(StartTimeText); set => StartTimeText = TimeColumn.Write(value); }

        // The illness pages: the illness a sick day was booked for, and the state of its
        // certificate on that day (see AuState).
        public int? refIllness { get; set; }
        public int? eAUState { get; set; }
        public virtual tblABSENCE tblABSENCE { get; set; }
        public virtual ICollection<tblABSAPP_BOOKING> tblABSAPP_BOOKING { get; set; } = new HashSet<tblABSAPP_BOOKING>();
    }
}
