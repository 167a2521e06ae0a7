using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A person of the access control, with the licence the person uses.
    /// </summary>
    public partial class tblAC_PERSON
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime? ValidTo { get; set; }
        public int Level { get; set; }
        public bool UseACLicense { get; set; }

        public virtual tblPERSON tblPERSON { get; set; }
    }
}
