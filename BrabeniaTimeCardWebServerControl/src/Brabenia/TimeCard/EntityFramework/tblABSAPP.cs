using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// An absence application of a person for an absence (refAbsence) over Begin to End; Finished
    /// when it was decided, Approved when granted. Its details are the versions asked for (the
    /// application, changes, cancellation), its history what was done with it.
    /// </summary>
    public partial class tblABSAPP
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public int refAbsence { get; set; }
        public DateTime Begin { get; set; }
        public DateTime End { get; set; }
        public bool Finished { get; set; }
        public bool Approved { get; set; }

        public virtual tblPERSON tblPERSON { get; set; }
        public virtual tblABSENCE tblABSENCE { get; set; }
        public virtual ICollection<tblABSAPP_DETAILS> tblABSAPP_DETAILS { get; set; } = new HashSet<tblABSAPP_DETAILS>();
        public virtual ICollection<tblABSAPP_HISTORY> tblABSAPP_HISTORY { get; set; } = new HashSet<tblABSAPP_HISTORY>();

        /// <summary>
        /// The days an application would book, not saved (see uspGenerateAbsAppBookings).
        /// </summary>
        public static uspGenerateAbsAppBookings_Result[] GetTempAbsAppBookings(TIMECARDEntities ctx, int personId, int absenceId, DateTime from, DateTime to,
            int weekMask, int durationSec, int factor, bool onHolidays, bool onLeisureTime)
        {
            return ctx.uspGenerateAbsAppBookings(personId, absenceId, from, to, weekMask, durationSec, factor, onHolidays, onLeisureTime);
        }
    }
}
