using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A booking read from a terminal's offline file, waiting to be checked and taken over as a
    /// booking (TcCore.import.ImportBookingUtil): the terminal, the key read there and the person
    /// it belongs to (or the person assigned by hand), when, the kind of booking (eType, see
    /// BookingType), the line it was read from and whether a program sent it (AutomatedImport).
    /// </summary>
    public partial class tblSHADOW_BOOKING
    {
        public int Id { get; set; }
        public int? PersonId { get; set; }
        public string TerminalName { get; set; }
        public string AccessKey { get; set; }
        public DateTime BookingTime { get; set; }
        public int eType { get; set; }
        public string Line { get; set; }
        public DateTime ImportTime { get; set; }
        public bool AutomatedImport { get; set; }
    }
}
