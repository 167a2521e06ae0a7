using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A step of a mail to one receiver (eMailState: 0 queued, 1 sent, 2 sending failed; Description:
    /// what the mail server answered).
    /// </summary>
    public partial class ltblMAIL_HISTORY
    {
        public int Id { get; set; }
        public int refMailReceiver { get; set; }
        public int eMailState { get; set; }
        public DateTime ActionTime { get; set; }
        public string Description { get; set; }

        public virtual ltblMAIL_RECEIVER ltblMAIL_RECEIVER { get; set; }
    }
}
