using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A booking a correction application asks to create, change or delete (eChangeType, see
    /// CorrAppChangeType; refBooking names the booking once it exists), with its time, kind (eType),
    /// absence, project and work operation; once approved, also the state a changed or deleted
    /// booking had before (Change, Remove).
    /// </summary>
    public partial class ltblCORRAPP_BOOKING
    {
        public int Id { get; set; }
        public int refCorrApp { get; set; }
        public int? refBooking { get; set; }
        public int eChangeType { get; set; }
        public DateTime BookingTime { get; set; }
        public int eType { get; set; }
        public string Description { get; set; }
        public int? refAbsence { get; set; }
        public int? refProject { get; set; }
        public int? refWorkoperations { get; set; }
        public bool? Begin { get; set; }
        public virtual tblCORRAPP tblCORRAPP { get; set; }
    }
}
