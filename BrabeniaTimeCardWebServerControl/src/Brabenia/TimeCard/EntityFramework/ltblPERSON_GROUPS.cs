using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// Membership of a person in a group, as member or leader, for a period; IsDefault: the group whose
    /// time-recording profile the person has.
    /// </summary>
    public partial class ltblPERSON_GROUPS
    {
        public int Id { get; set; }
        public int refGroup { get; set; }
        public int refPerson { get; set; }
        public bool Leader { get; set; }
        public bool IsDefault { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime? ValidTo { get; set; }

        public virtual tblPERSON tblPERSON { get; set; }
        public virtual tblGROUP tblGROUP { get; set; }
    }
}
