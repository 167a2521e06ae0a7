using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// An illness of a person, booked as the absence refAbsence from From to To (both empty once it
    /// is cancelled): the reports of it (ltblILLNESS_MESSAGE) and the states of its certificates
    /// (ltblILLNESS_STATE). eAUAllowed: its certificate may be asked of the insurer electronically;
    /// eAUAvailable: the doctor already issued one; Cancellation: the eAU request is withdrawn.
    /// </summary>
    public partial class tblILLNESS
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public int refAbsence { get; set; }
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        public bool? eAUAllowed { get; set; }
        public bool eAUAvailable { get; set; }
        public bool Cancellation { get; set; }

        public virtual tblPERSON tblPERSON { get; set; }
        public virtual tblABSENCE tblABSENCE { get; set; }
        public virtual ICollection<ltblILLNESS_MESSAGE> ltblILLNESS_MESSAGE { get; set; } = new HashSet<ltblILLNESS_MESSAGE>();
        public virtual ICollection<ltblILLNESS_STATE> ltblILLNESS_STATE { get; set; } = new HashSet<ltblILLNESS_STATE>();
    }
}
