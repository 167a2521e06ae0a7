using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A software update of a Terminal 3 waiting or under way (eState, see TcCore.terminal.
    /// UpdateState): the device's address, the device, when it was asked for, and whether the
    /// device fetches it itself (CloudUpdate) or the update task sends it the firmware files.
    /// </summary>
    public partial class tblSCHEDULEDUPDATES
    {
        public int Id { get; set; }
        public string IPAddress { get; set; }
        public int? refDevice { get; set; }
        public int eState { get; set; }
        public DateTime StartedAt { get; set; }
        public bool CloudUpdate { get; set; }
    }
}
