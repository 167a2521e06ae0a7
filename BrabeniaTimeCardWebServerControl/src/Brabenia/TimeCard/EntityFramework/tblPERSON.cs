/*
 * Maps a person row for Entity Framework: name parts, birth data, personnel numbers, region, flags
 * and an optional image, with navigation properties to the rows of other tables that refer to the
 * person. Every collection starts as an empty HashSet, so a newly built person can have related
 * rows added before it is saved, without null checks. The scalar properties carry the stored data.
 * The virtual navigations are what other code follows to reach the person's users, profiles, keys
 * and settings.
 */
using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A person: employee, or one of the program's own persons (see CLASSIFIER).
    /// </summary>
    public partial class tblPERSON
    {
        /// <summary>
        /// Key that other tables refer to through their refPerson columns, such as
        /// tblUSER.refPerson and tblTREC_PROFILE.refPerson.
        /// </summary>
        public int Id { get; set; }
        public string Title { get; set; }
        public string Firstname { get; set; }
        public string Surname { get; set; }
        public string NamePrefix { get; set; }
        public string NameAffix { get; set; }
        public string Birthname { get; set; }
        public DateTime? Birthday { get; set; }
        /// <summary>
        /// Nullable, so code reading it must handle a person with no value stored.
        /// </summary>
        public int? Sex { get; set; }
        /// <summary>
        /// The number is kept both as a nullable long here and as text in PersonalNoAlpha; this
        /// class does not keep the two in step.
        /// </summary>
        public long? PersonalNo { get; set; }
        public string PersonalNoAlpha { get; set; }
        public string PersonalFile { get; set; }
        /// <summary>
        /// Non-nullable, so every person must belong to a region; this is the foreign key behind
        /// the tblREGION navigation, whose tblPERSON collection is the other side.
        /// </summary>
        public int refRegion { get; set; }
        /// <summary>
        /// Deleted is only a flag, so a person marked this way stays a row and keeps the rows that
        /// refer to it.
        /// </summary>
        public bool Deleted { get; set; }
        public bool Hidden { get; set; }
        /// <summary>
        /// Raw picture bytes; null when no image is stored.
        /// </summary>
        public byte[] Image { get; set; }

        public virtual tblREGION tblREGION { get; set; }
        public virtual ICollection<tblEMPLOYEE> tblEMPLOYEE { get; set; } = new HashSet<tblEMPLOYEE>();
        /// <summary>
        /// A person can own several user accounts; each tblUSER points back through its required
        /// refPerson.
        /// </summary>
        public virtual ICollection<tblUSER> tblUSER { get; set; } = new HashSet<tblUSER>();
        public virtual ICollection<ltblPERSON_GROUPS> ltblPERSON_GROUPS { get; set; } = new HashSet<ltblPERSON_GROUPS>();
        public virtual ICollection<tblACCESS_KEY> tblACCESS_KEY { get; set; } = new HashSet<tblACCESS_KEY>();
        public virtual ICollection<tblAC_PERSON> tblAC_PERSON { get; set; } = new HashSet<tblAC_PERSON>();
        public virtual ICollection<tblCALC_ACCOUNT> tblCALC_ACCOUNT { get; set; } = new HashSet<tblCALC_ACCOUNT>();
        public virtual ICollection<tblFREEFIELD_PERSON> tblFREEFIELD_PERSON { get; set; } = new HashSet<tblFREEFIELD_PERSON>();
        public virtual ICollection<tblEMAIL> tblEMAIL { get; set; } = new HashSet<tblEMAIL>();
        public virtual ICollection<tblCALENDAR_ADDRESS> tblCALENDAR_ADDRESS { get; set; } = new HashSet<tblCALENDAR_ADDRESS>();
        /// <summary>
        /// Only the profiles that name this person; profiles owned by a group reach it through
        /// tblGROUP instead.
        /// </summary>
        public virtual ICollection<tblTREC_PROFILE> tblTREC_PROFILE { get; set; } = new HashSet<tblTREC_PROFILE>();
        public virtual ICollection<tblFILEATTACHMENT> tblFILEATTACHMENT { get; set; } = new HashSet<tblFILEATTACHMENT>();
        public virtual ICollection<tblAUTO_RESPONDER> tblAUTO_RESPONDER { get; set; } = new HashSet<tblAUTO_RESPONDER>();
        /// <summary>
        /// Link rows to tblMESSAGEPROFILE, whose ltblPERSON_MESSAGEPROFILE collection is the other
        /// side.
        /// </summary>
        public virtual ICollection<ltblPERSON_MESSAGEPROFILE> ltblPERSON_MESSAGEPROFILE { get; set; } = new HashSet<ltblPERSON_MESSAGEPROFILE>();
        public virtual ICollection<ltblPERSON_APPLICATIONGROUPS> ltblPERSON_APPLICATIONGROUPS { get; set; } = new HashSet<ltblPERSON_APPLICATIONGROUPS>();
    }
}
