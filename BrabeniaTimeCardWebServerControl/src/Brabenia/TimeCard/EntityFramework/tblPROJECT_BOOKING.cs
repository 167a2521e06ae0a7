using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The project (and work operation) a booking begins or ends.
    /// </summary>
    public partial class tblPROJECT_BOOKING
    {
        public int Id { get; set; }
        public int refBooking { get; set; }
        public int refProject { get; set; }
        public int? refWorkOperations { get; set; }
        public bool Begin { get; set; }
        public virtual tblPROJECT tblPROJECT { get; set; }
        public virtual tblWORK_OPERATIONS tblWORK_OPERATIONS { get; set; }
    }
}
