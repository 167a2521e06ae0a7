using System.Collections.Generic;

namespace eAU_Entity.EntityFramework
{
    /// <summary>
    /// An illness handed over from the time recording (IdOriginal is its id there) for which an
    /// eAU is to be requested from the insurer.
    /// </summary>
    public partial class tblSICKLEAVE
    {
        public int Id { get; set; }
        public int IdOriginal { get; set; }
        public string PersonalNoAlpha { get; set; }
        public int AURequiredPeriod { get; set; }
        public bool Storno { get; set; }
        public bool Cancellation { get; set; }
        public bool SendAgain { get; set; }

        public virtual ICollection<ltblSICKLEAVE_RANGE> ltblSICKLEAVE_RANGE { get; set; } = new HashSet<ltblSICKLEAVE_RANGE>();
        public virtual ICollection<tblREQUEST> tblREQUEST { get; set; } = new HashSet<tblREQUEST>();
    }
}
