using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace eAU_Entity.EntityFramework
{
    /// <summary>
    /// An insurer's reply to a request: its code (0 = no error), message and the certified period.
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

        [ForeignKey(nameof(refRequest))]
        public virtual tblREQUEST tblREQUEST { get; set; }
    }
}
