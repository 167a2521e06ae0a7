using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A state of the certificate of an illness (eState, see AuState): recorded by the person
    /// refPerson, or by the insurer's reply (refPerson empty); the certified period, first or
    /// follow-up certificate, day of diagnosis, accident, work accident, accident doctor (DArzt), a
    /// hospital stay (KHFrom to KHTo) and its cancellation (Storno, StornoDate); the image of a paper
    /// certificate as a file attachment.
    /// </summary>
    public partial class ltblILLNESS_STATE
    {
        public int Id { get; set; }
        public int refIllness { get; set; }
        public int? refPerson { get; set; }
        public DateTime Created { get; set; }
        public int eState { get; set; }
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        public bool? FollowUp { get; set; }
        public string Description { get; set; }
        public DateTime? DiagnoseDate { get; set; }
        public bool? Unfall { get; set; }
        public bool? ArbeitsUnfall { get; set; }
        public bool? DArzt { get; set; }
        public bool Storno { get; set; }
        public DateTime? StornoDate { get; set; }
        public DateTime? KHFrom { get; set; }
        public DateTime? KHTo { get; set; }

        public virtual tblILLNESS tblILLNESS { get; set; }
        public virtual ICollection<tblFILEATTACHMENT> tblFILEATTACHMENT { get; set; } = new HashSet<tblFILEATTACHMENT>();
    }
}
