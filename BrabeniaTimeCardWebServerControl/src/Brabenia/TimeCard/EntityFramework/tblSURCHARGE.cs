/*
 * Describes one time surcharge. Its time values are stored as text columns: each *Text property is
 * what Entity Framework saves. The [NotMapped] TimeSpan beside it converts through TimeColumn on
 * every get and set, with no cached copy. Writing a TimeSpan therefore only replaces the text, and
 * reading parses it again each time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A time surcharge: when it applies (eType: a day, weekdays, holidays; a time range), and what it
    /// adds (Percent, else Fixtime).
    /// </summary>
    public partial class tblSURCHARGE
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Selects which of Day, WeekDayMask and the From/To range the surcharge is checked
        /// against; those fields are nullable because only some kinds use them.
        /// </summary>
        public int eType { get; set; }
        public int eCalculationType { get; set; }
        public DateTime? Day { get; set; }
        public int? WeekDayMask { get; set; }
        /// <summary>
        /// Keeps the database column name From while freeing the C# name From for the TimeSpan
        /// property below.
        /// </summary>
        [Column("From")]
        public string FromText { get; set; }
        /// <summary>
        /// Ignored by Entity Framework; only FromText is tracked, so a change made through From is
        /// saved because the setter rewrites FromText.
        /// </summary>
        [NotMapped]
        public TimeSpan? From { get => TimeColumn.ReadNullable(FromText); set => FromText = TimeColumn.Write(value); }
        [Column("To")]
        public string ToText { get; set; }
        [NotMapped]
        public TimeSpan? To { get => TimeColumn.ReadNullable(ToText); set => ToText = TimeColumn.Write(value); }
        public bool UsePresenceTime { get; set; }
        public int Percent { get; set; }
        [Column("Fixtime")]
        public string FixtimeText { get; set; }
        /// <summary>
        /// Unlike the other time properties, this one is a plain TimeSpan read with
        /// TimeColumn.Read, so its getter always yields a value.
        /// </summary>
        [NotMapped]
        public TimeSpan Fixtime { get => TimeColumn.Read(FixtimeText); set => FixtimeText = TimeColumn.Write(value); }
        [Column("Threshold")]
        public string ThresholdText { get; set; }
        [NotMapped]
        public TimeSpan? Threshold { get => TimeColumn.ReadNullable(ThresholdText); set => ThresholdText = TimeColumn.Write(value); }
        /// <summary>
        /// InTo, OutFrom and InOutThreshold are nullable, so a surcharge can leave these checks
        /// unset.
        /// </summary>
        public bool? InTo { get; set; }
        public bool? OutFrom { get; set; }
        [Column("InOutThreshold")]
        public string InOutThresholdText { get; set; }
        [NotMapped]
        public TimeSpan? InOutThreshold { get => TimeColumn.ReadNullable(InOutThresholdText); set => InOutThresholdText = TimeColumn.Write(value); }
        [Column("PrefixSuffixTime")]
        public string PrefixSuffixTimeText { get; set; }
        [NotMapped]
        public TimeSpan? PrefixSuffixTime { get => TimeColumn.ReadNullable(PrefixSuffixTimeText); set => PrefixSuffixTimeText = TimeColumn.Write(value); }
        /// <summary>
        /// Plain integer stored with the surcharge; this class gives it no ordering rule of its
        /// own.
        /// </summary>
        public int Prio { get; set; }
        public virtual ICollection<ltblDAILY_SURCHARGES> ltblDAILY_SURCHARGES { get; set; } = new HashSet<ltblDAILY_SURCHARGES>();
        /// <summary>
        /// Calculations that use this surcharge, one side of a many-to-many relation.
        /// </summary>
        public virtual ICollection<tblCALCULATION> tblCALCULATION { get; set; } = new HashSet<tblCALCULATION>();
        public virtual ICollection<tblFREEFIELD_SURCHARGE> tblFREEFIELD_SURCHARGE { get; set; } = new HashSet<tblFREEFIELD_SURCHARGE>();
    }
}
