using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A time: from Begin to End (the end of its last day), daily (Iteration 1), on the weekdays
    /// of WeekDayMask (2), monthly (3) or yearly (4) on Begin's day, between the times of day From
    /// and To; with a holiday profile, not on its holidays. eTimeIntervalType (AccessDataType)
    /// tells an access permission or open time from an alarm time.
    /// </summary>
    public partial class tblAC_PERMISSION
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Allowed { get; set; }
        public DateTime Begin { get; set; }
        public DateTime? End { get; set; }
        public int Iteration { get; set; }
        public int WeekDayMask { get; set; }
        [Column("From")]
        public string FromText { get; set; }
        [NotMapped]
        public TimeSpan From { get => TimeColumn.Read(FromText); set => FromText = TimeColumn.Write(value); }
        [Column("To")]
        public string ToText { get; set; }
        [NotMapped]
        public TimeSpan To { get => TimeColumn.Read(ToText); set => ToText = TimeColumn.Write(value); }
        public int? refHolidayProfile { get; set; }
        public int eTimeIntervalType { get; set; }

        public virtual tblHOLIDAY_PROFILE tblHOLIDAY_PROFILE { get; set; }
        public virtual ICollection<tblAC_PERMISSIONGROUP> tblAC_PERMISSIONGROUP { get; set; } = new HashSet<tblAC_PERMISSIONGROUP>();
        public virtual ICollection<tblAC_ACCESS> tblAC_ACCESS { get; set; } = new HashSet<tblAC_ACCESS>();
    }
}
