using System;

namespace Brabenia.TimeCard.Core.Terminal.Terminal3
{
    /// <summary>
    /// A booking a Terminal 3 stored while it was offline, as it writes it (one JSON object a line
    /// of its offline file, or one sent on its own): the key read, when, and the kind of booking
    /// (1 come, 2 go).
    /// </summary>
    public class TerminalDreiOfflineBooking
    {
        public string AccessKey { get; set; }
        public DateTime BookingTime { get; set; }
        public int BookingType { get; set; }
    }
}
