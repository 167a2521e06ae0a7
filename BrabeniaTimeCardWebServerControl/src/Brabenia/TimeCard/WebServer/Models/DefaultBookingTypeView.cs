using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The booking the form suggests next (1 come, 2 go) and the server's time.
    /// </summary>
    public class DefaultBookingTypeView
    {
        public int Type { get; set; }
        public DateTime ServerTime { get; set; }
    }
}
