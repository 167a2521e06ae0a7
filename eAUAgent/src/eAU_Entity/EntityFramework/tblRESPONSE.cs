using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace eAU_Entity.EntityFramework
{
    /// <summary>
    /// An insurer's reply to a request: its code (0 = no error), message, the certified period with
    /// the certificate's data, and a hospital stay.
    /// </summary>
    public partial class tblRESPONSE
    {
        public int Id { get; set; }
        public int refRequest { get; set; }
        public DateTime Received { get; set; }
        public int Code { get; set; }
        public string Message { get; set; }
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        public bool? FollowUp { get; set; }
        public DateTime? DiagnoseDate { get; set; }
        public bool? Accident { get; set; }
        public bool? WorkAccident { get; set; }
        public bool? DArzt { get; set; }
        public DateTime? StornoDate { get; set; }
        public DateTime? KHFrom { get; set; }
        public DateTime? KHTo { get; set; }

        /// <summary>
        /// The time recording took the reply over as the illness's state.
        /// </summary>
        public bool Transferred { get; set; }

        [ForeignKey(nameof(refRequest))]
        public virtual tblREQUEST tblREQUEST { get; set; }
    }
}
