using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace eAU_Entity.EntityFramework
{
    /// <summary>
    /// An eAU request written for a sick leave: its file, when it was handed to dakota, and whether
    /// a reply reported an error.
    /// </summary>
    public partial class tblREQUEST
    {
        public int Id { get; set; }
        public int refSickLeave { get; set; }
        public string FileName { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Sent { get; set; }
        public bool Error { get; set; }

        /// <summary>
        /// The time recording took the sent request over as the illness's state.
        /// </summary>
        public bool Transferred { get; set; }

        [ForeignKey(nameof(refSickLeave))]
        public virtual tblSICKLEAVE tblSICKLEAVE { get; set; }
        public virtual ICollection<tblRESPONSE> tblRESPONSE { get; set; } = new HashSet<tblRESPONSE>();
    }
}
