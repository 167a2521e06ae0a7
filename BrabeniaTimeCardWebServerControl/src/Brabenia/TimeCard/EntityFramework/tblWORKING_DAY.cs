using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A day of a working profile: the weekdays it stands for (WeekDayMask, bit 0 Sunday to bit 6
    /// Saturday), its target time, ranges and breaks.
    /// </summary>
    public partial class tblWORKING_DAY
    {
        public int Id { get; set; }
        public int refWorkingProfile { get; set; }
        public byte WeekDayMask { get; set; }
        [Column("TargetTime")]
        public string TargetTimeText { get; set; }
        [NotMapped]
        public TimeSpan TargetTime { get => TimeColumn.Read(TargetTimeText); set => TargetTimeText = TimeColumn.Write(value); }
        public bool IsDayOff { get; set; }
        public bool Sequently { get; set; }
        public virtual tblWORKING_PROFILE tblWORKING_PROFILE { get; set; }
        public virtual ICollection<tblRANGETIME> tblRANGETIME { get; set; } = new HashSet<tblRANGETIME>();
        public virtual ICollection<tblBREAKTIME> tblBREAKTIME { get; set; } = new HashSet<tblBREAKTIME>();
    }
}
