/*
 * Holds a time-recording profile owned by either a person or a group, valid from a day with an
 * optional end. Its schedules, supervisor levels and recognition links hang off it.
 * tblSCHEDULE.refTRecProfile and tblSUPERVISOR.refTrecProfile point back here.
 */
using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A time-recording profile of a person or of a group, from a day on.
    /// </summary>
    public partial class tblTREC_PROFILE
    {
        public int Id { get; set; }
        /// <summary>
        /// Both owner references are nullable, and this class does not enforce that exactly one of
        /// them is set.
        /// </summary>
        public int? refPerson { get; set; }
        public int? refGroup { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime? ValidTo { get; set; }

        public virtual tblPERSON tblPERSON { get; set; }
        public virtual tblGROUP tblGROUP { get; set; }
        /// <summary>
        /// The dated settings of the profile; each carries its own ValidFrom within the profile's
        /// range.
        /// </summary>
        public virtual ICollection<tblSCHEDULE> tblSCHEDULE { get; set; } = new HashSet<tblSCHEDULE>();
        public virtual ICollection<tblSUPERVISOR> tblSUPERVISOR { get; set; } = new HashSet<tblSUPERVISOR>();
        public virtual ICollection<ltblTREC_PROFILE_WP_RECOGNITION> ltblTREC_PROFILE_WP_RECOGNITION { get; set; } = new HashSet<ltblTREC_PROFILE_WP_RECOGNITION>();
    }
}
