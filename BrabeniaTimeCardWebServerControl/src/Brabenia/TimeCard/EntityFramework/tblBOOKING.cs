using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A booking of a person: when, its kind (eType, see BookingType) and where it was made
    /// (eSubSystem, see SubSystem); its extension (who made it, comment, position, picture), the
    /// absence it carries, the project it begins or ends, and the evaluation span of a day rule.
    /// </summary>
    public partial class tblBOOKING
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public DateTime BookingTime { get; set; }
        public int eType { get; set; }
        public int eSubSystem { get; set; }
        public virtual tblPERSON tblPERSON { get; set; }
        public virtual ICollection<tblBOOKING_EXT> tblBOOKING_EXT { get; set; } = new HashSet<tblBOOKING_EXT>();
        public virtual ICollection<tblABSENCE_BOOKING> tblABSENCE_BOOKING { get; set; } = new HashSet<tblABSENCE_BOOKING>();
        public virtual ICollection<tblPROJECT_BOOKING> tblPROJECT_BOOKING { get; set; } = new HashSet<tblPROJECT_BOOKING>();
        public virtual ICollection<tblBOOKING_EVAL> tblBOOKING_EVAL { get; set; } = new HashSet<tblBOOKING_EVAL>();
    }
}
