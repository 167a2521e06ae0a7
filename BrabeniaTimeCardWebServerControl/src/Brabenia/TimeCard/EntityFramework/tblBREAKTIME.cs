/*
 * Maps a break rule for Entity Framework. Each time value is stored as text in its column and read
 * or written as a TimeSpan through a paired unmapped property that converts with TimeColumn, so
 * the text is the only stored state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A break rule (eType, see BreakTime): after a working time (FirstValue), fixed or within an
    /// interval (FirstValue to SecondValue), of a duration.
    /// </summary>
    public partial class tblBREAKTIME
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int eType { get; set; }
        /// <summary>
        /// The attribute binds this text property to the FirstValue column, and [NotMapped] below
        /// stops EF from expecting a column for the TimeSpan.
        /// </summary>
        [Column("FirstValue")]
        public string FirstValueText { get; set; }
        [NotMapped]
        public TimeSpan FirstValue { get => TimeColumn.Read(FirstValueText); set => FirstValueText = TimeColumn.Write(value); }
        [Column("SecondValue")]
        public string SecondValueText { get; set; }
        /// <summary>
        /// Unlike FirstValue and Duration, this is read with ReadNullable, so a rule may have no
        /// second value.
        /// </summary>
        [NotMapped]
        public TimeSpan? SecondValue { get => TimeColumn.ReadNullable(SecondValueText); set => SecondValueText = TimeColumn.Write(value); }
        [Column("Duration")]
        public string DurationText { get; set; }
        [NotMapped]
        public TimeSpan Duration { get => TimeColumn.Read(DurationText); set => DurationText = TimeColumn.Write(value); }
        public bool WithBreathingTime { get; set; }
        public bool CreateAtBegin { get; set; }
        public bool Active { get; set; }
        public bool CompletePresent { get; set; }
        /// <summary>
        /// Starts as an empty set, so working days can be added to a new rule without a null check.
        /// </summary>
        public virtual ICollection<tblWORKING_DAY> tblWORKING_DAY { get; set; } = new HashSet<tblWORKING_DAY>();
    }
}
