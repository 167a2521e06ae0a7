using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A state of the sending of a mail to a receiver (eMailState 0: queued) and when it was
    /// reached.
    /// </summary>
    public partial class ltblMAIL_HISTORY
    {
        public int Id { get; set; }
        public int refMailReceiver { get; set; }
        public int eMailState { get; set; }
        public DateTime ActionTime { get; set; }
    }
}
