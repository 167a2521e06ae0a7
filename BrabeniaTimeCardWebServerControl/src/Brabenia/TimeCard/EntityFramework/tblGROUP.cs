/*
 * Maps a group of persons with its e-mail and calendar addresses, profiles, free-field values,
 * supervisors and the link rows that tie it to persons. Setting Department makes the group a
 * department.
 */
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A group of persons; departments are groups with Department set.
    /// </summary>
    public partial class tblGROUP
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Department { get; set; }
        public int Level { get; set; }
        public bool Active { get; set; }
        public bool Deleted { get; set; }
        public bool Generated { get; set; }

        /// <summary>
        /// Each collection starts as an empty HashSet, so rows can be added to a new group before
        /// it is saved, without a null check.
        /// </summary>
        public virtual ICollection<tblEMAIL> tblEMAIL { get; set; } = new HashSet<tblEMAIL>();
        public virtual ICollection<tblCALENDAR_ADDRESS> tblCALENDAR_ADDRESS { get; set; } = new HashSet<tblCALENDAR_ADDRESS>();
        public virtual ICollection<tblTREC_PROFILE> tblTREC_PROFILE { get; set; } = new HashSet<tblTREC_PROFILE>();
        /// <summary>
        /// Members are reached through ltblPERSON_GROUPS link rows; the group has no direct
        /// collection of persons.
        /// </summary>
        public virtual ICollection<ltblPERSON_GROUPS> ltblPERSON_GROUPS { get; set; } = new HashSet<ltblPERSON_GROUPS>();
        public virtual ICollection<tblFREEFIELD_GROUP> tblFREEFIELD_GROUP { get; set; } = new HashSet<tblFREEFIELD_GROUP>();
        public virtual ICollection<tblSUPERVISOR> tblSUPERVISOR { get; set; } = new HashSet<tblSUPERVISOR>();
        public virtual ICollection<ltblPERSON_APPLICATIONGROUPS> ltblPERSON_APPLICATIONGROUPS { get; set; } = new HashSet<ltblPERSON_APPLICATIONGROUPS>();
        public virtual ICollection<ltblAC_PROFILE> ltblAC_PROFILE { get; set; } = new HashSet<ltblAC_PROFILE>();
        public virtual ICollection<ltblPERSON_MESSAGEPROFILE> ltblPERSON_MESSAGEPROFILE { get; set; } = new HashSet<ltblPERSON_MESSAGEPROFILE>();
        /// <summary>
        /// Both this collection and tblGROUP2 hold other groups, so groups link to groups, but the
        /// two names alone do not tell which direction each link runs.
        /// </summary>
        public virtual ICollection<tblGROUP> tblGROUP1 { get; set; } = new HashSet<tblGROUP>();
        public virtual ICollection<tblGROUP> tblGROUP2 { get; set; } = new HashSet<tblGROUP>();
    }
}
