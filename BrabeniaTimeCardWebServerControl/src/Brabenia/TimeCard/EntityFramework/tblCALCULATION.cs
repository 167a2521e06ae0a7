/*
 * Maps a calculation template for Entity Framework. Its scalar columns set its kind, period,
 * target, limits, threshold and optional script. Its collections link the absences, projects and
 * other templates it draws on, and its surcharges, carries and accounts. Each collection starts as
 * an empty HashSet, so a new template can be filled before it is saved without null checks.
 */
using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A calculation template (an account of a person is kept by it).
    /// </summary>
    public partial class tblCALCULATION
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int eType { get; set; }
        public bool Active { get; set; }
        public bool Deleted { get; set; }
        public bool Hidden { get; set; }
        public bool SystemAccount { get; set; }

        public virtual ICollection<ltblCALC_EXT_ABSENCE> ltblCALC_EXT_ABSENCE { get; set; } = new HashSet<ltblCALC_EXT_ABSENCE>();
        public int OrderNo { get; set; }
        public DateTime? LastChange { get; set; }
        public int ePeriodType { get; set; }
        public int eTargetType { get; set; }
        public bool DefaultMonthOverview { get; set; }
        /// <summary>
        /// Both bounds are nullable, so either can be absent; DynamicLimitMax is a separate flag
        /// kept beside the fixed LimitMax.
        /// </summary>
        public int? LimitMin { get; set; }
        public int? LimitMax { get; set; }
        public bool DynamicLimitMax { get; set; }
        public int? Threshold { get; set; }
        /// <summary>
        /// The three Subtract flags are independent, one for each outcome of a less, equal or more
        /// comparison, so any mix of them may be set.
        /// </summary>
        public bool SubtractIfLess { get; set; }
        public bool SubtractIfEqual { get; set; }
        public bool SubtractIfMore { get; set; }
        /// <summary>
        /// UseScript and Script are separate columns, so a stored Script can remain while UseScript
        /// is false.
        /// </summary>
        public bool UseScript { get; set; }
        public string Script { get; set; }
        public virtual ICollection<tblCLASS> tblCLASS { get; set; } = new HashSet<tblCLASS>();
        public virtual ICollection<ltblCALC_EXT_PROJECT> ltblCALC_EXT_PROJECT { get; set; } = new HashSet<ltblCALC_EXT_PROJECT>();
        public virtual ICollection<ltblCALC_EXT_CALCULATION> ltblCALC_EXT_CALCULATION { get; set; } = new HashSet<ltblCALC_EXT_CALCULATION>();
        public virtual ICollection<tblSURCHARGE> tblSURCHARGE { get; set; } = new HashSet<tblSURCHARGE>();
        /// <summary>
        /// Each tblCALCULATION_OUT row carries this template into the one named by its
        /// refOutputCalculation at the end of the period.
        /// </summary>
        public virtual ICollection<tblCALCULATION_OUT> tblCALCULATION_OUT { get; set; } = new HashSet<tblCALCULATION_OUT>();
        public virtual ICollection<tblCALC_ACCOUNT> tblCALC_ACCOUNT { get; set; } = new HashSet<tblCALC_ACCOUNT>();
        public virtual ICollection<tblFREEFIELD_CALCULATION> tblFREEFIELD_CALCULATION { get; set; } = new HashSet<tblFREEFIELD_CALCULATION>();
    }
}
