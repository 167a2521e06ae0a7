using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A mail queued for sending: its subject and bodies, receivers and attachments. A program
    /// outside the web application sends the queue.
    /// </summary>
    public partial class tblMAIL
    {
        public int Id { get; set; }
        public string Subject { get; set; }
        public string BodyPlain { get; set; }
        public string BodyHtml { get; set; }

        public virtual ICollection<ltblMAIL_RECEIVER> ltblMAIL_RECEIVER { get; set; } = new HashSet<ltblMAIL_RECEIVER>();
        public virtual ICollection<ltblMAIL_ATTACHMENT> ltblMAIL_ATTACHMENT { get; set; } = new HashSet<ltblMAIL_ATTACHMENT>();
    }
}
