/*
 * Holds one dated setting of a time-recording profile: eScheduleTask selects the kind, and the
 * value sits in whichever child collection suits it, such as leave, decimal, integer, string,
 * lists, working profiles or holiday profiles. ValidFrom is required and ValidTo may be empty, so
 * a schedule can run without an end date.
 */
using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A dated setting of a time-recording profile (eScheduleTask tells which, see ScheduleTask).
    /// </summary>
    public partial class tblSCHEDULE
    {
        public int Id { get; set; }
        /// <summary>
        /// Non-nullable, so each schedule belongs to exactly one time-recording profile.
        /// </summary>
        public int refTRecProfile { get; set; }
        /// <summary>
        /// Stored as a short, not as an int like the eType columns of other tables.
        /// </summary>
        public short eScheduleTask { get; set; }
        public DateTime ValidFrom { get; set; }
        /// <summary>
        /// The time the row was made, separate from ValidFrom, which says when the setting takes
        /// effect.
        /// </summary>
        public DateTime Created { get; set; }

        public virtual tblTREC_PROFILE tblTREC_PROFILE { get; set; }
        public virtual ICollection<ltblSCHEDULE_LEAVE> ltblSCHEDULE_LEAVE { get; set; } = new HashSet<ltblSCHEDULE_LEAVE>();
        public virtual ICollection<ltblSCHEDULE_DECIMAL> ltblSCHEDULE_DECIMAL { get; set; } = new HashSet<ltblSCHEDULE_DECIMAL>();
        public virtual ICollection<ltblSCHEDULE_INT> ltblSCHEDULE_INT { get; set; } = new HashSet<ltblSCHEDULE_INT>();
        public virtual ICollection<tblSCHEDULE_MULTIPLE> tblSCHEDULE_MULTIPLE { get; set; } = new HashSet<tblSCHEDULE_MULTIPLE>();
        public virtual ICollection<tblWORKING_PROFILE> tblWORKING_PROFILE { get; set; } = new HashSet<tblWORKING_PROFILE>();
        public virtual ICollection<tblHOLIDAY_PROFILE> tblHOLIDAY_PROFILE { get; set; } = new HashSet<tblHOLIDAY_PROFILE>();
        /// <summary>
        /// Null means no end date is stored for this setting.
        /// </summary>
        public DateTime? ValidTo { get; set; }
        public virtual ICollection<ltblSCHEDULE_STRING> ltblSCHEDULE_STRING { get; set; } = new HashSet<ltblSCHEDULE_STRING>();
    }
}
