using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// An access or state report of an entrance: when, the person and key, and what happened
    /// (eReason: 0 access allowed, 1 refused, 2 key locked, 3 unknown key, 8 to 11 the same with
    /// a PIN, 20 to 41 states of the device, 50 to 55 offline accesses).
    /// </summary>
    public partial class tblAC_BOOKING
    {
        public int Id { get; set; }
        public DateTime BookingTime { get; set; }
        public int? refAcAccess { get; set; }
        public int? refPerson { get; set; }
        public string AccessKey { get; set; }
        public byte eReason { get; set; }

        public virtual tblAC_ACCESS tblAC_ACCESS { get; set; }
    }
}
