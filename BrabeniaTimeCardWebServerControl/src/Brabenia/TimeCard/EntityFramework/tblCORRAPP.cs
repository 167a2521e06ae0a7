using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A correction application: a person asks for a change of a day (BalanceDate): of its bookings,
    /// its break rule, its evaluation span or its working profile (eCorrType, see CorrAppType).
    /// Queue is the supervisor level that decides it next; Finished when decided.
    /// </summary>
    public partial class tblCORRAPP
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public DateTime BalanceDate { get; set; }
        public int eCorrType { get; set; }
        public int Queue { get; set; }
        public bool Finished { get; set; }

        public virtual tblPERSON tblPERSON { get; set; }
        public virtual ICollection<tblCORRAPP_HISTORY> tblCORRAPP_HISTORY { get; set; } = new HashSet<tblCORRAPP_HISTORY>();
        public virtual ICollection<ltblCORRAPP_BOOKING> ltblCORRAPP_BOOKING { get; set; } = new HashSet<ltblCORRAPP_BOOKING>();
        public virtual ICollection<ltblCORRAPP_BREAKRULE> ltblCORRAPP_BREAKRULE { get; set; } = new HashSet<ltblCORRAPP_BREAKRULE>();
        public virtual ICollection<ltblCORRAPP_EVALUATION> ltblCORRAPP_EVALUATION { get; set; } = new HashSet<ltblCORRAPP_EVALUATION>();
        public virtual ICollection<ltblCORRAPP_WORKING_PROFILE> ltblCORRAPP_WORKING_PROFILE { get; set; } = new HashSet<ltblCORRAPP_WORKING_PROFILE>();
    }
}
