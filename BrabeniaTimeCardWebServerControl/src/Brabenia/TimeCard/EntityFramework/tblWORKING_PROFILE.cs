/*
 * Maps a working profile row. The time columns ExcludeMin and ExcludeMax are stored as text and
 * exposed as TimeSpan through TimeColumn on every get and set. Days, schedules, recognition
 * ranges, daily balances and free fields hang off the profile as navigation collections.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A working profile: core times, breaks and target times.
    /// </summary>
    public partial class tblWORKING_PROFILE
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }
        /// <summary>
        /// Holds a Worktime.eProfileType value: 1 sets the target time by day (Timesheet), 2 by
        /// month; any other number matches neither member.
        /// </summary>
        public int eTargetType { get; set; }
        public int BeginAddHours { get; set; }
        public string Token { get; set; }
        public string Description { get; set; }
        public int? RGB { get; set; }
        public short? Rounding { get; set; }
        public bool CrossOver { get; set; }
        public bool AllowedCorrApp { get; set; }
        public bool DisableStopTime { get; set; }
        /// <summary>
        /// Only the text property is mapped to the ExcludeMin column. Its TimeSpan twin is
        /// NotMapped, so a LINQ to Entities query can filter on the text but not on the TimeSpan.
        /// </summary>
        [Column("ExcludeMin")]
        public string ExcludeMinText { get; set; }
        [NotMapped]
        public TimeSpan ExcludeMin { get => TimeColumn.Read(ExcludeMinText); set => ExcludeMinText = TimeColumn.Write(value); }
        [Column("ExcludeMax")]
        public string ExcludeMaxText { get; set; }
        [NotMapped]
        public TimeSpan? ExcludeMax { get => TimeColumn.ReadNullable(ExcludeMaxText); set => ExcludeMaxText = TimeColumn.Write(value); }
        public int FirstDayOfWeek { get; set; }
        public int SortNumber { get; set; }
        public virtual ICollection<tblWORKING_DAY> tblWORKING_DAY { get; set; } = new HashSet<tblWORKING_DAY>();
        public virtual ICollection<tblSCHEDULE> tblSCHEDULE { get; set; } = new HashSet<tblSCHEDULE>();
        public virtual ICollection<tblWP_RECOGNITION_RANGETIME> tblWP_RECOGNITION_RANGETIME { get; set; } = new HashSet<tblWP_RECOGNITION_RANGETIME>();
        public virtual ICollection<tblDAILY_BALANCE> tblDAILY_BALANCE { get; set; } = new HashSet<tblDAILY_BALANCE>();
        public virtual ICollection<tblFREEFIELD_WORKING_PROFILE> tblFREEFIELD_WORKING_PROFILE { get; set; } = new HashSet<tblFREEFIELD_WORKING_PROFILE>();
    }
}
