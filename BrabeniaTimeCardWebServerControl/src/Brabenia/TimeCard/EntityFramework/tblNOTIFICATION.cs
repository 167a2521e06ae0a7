using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A notification raised for a person: the event, the day it concerns and the message.
    /// </summary>
    public partial class tblNOTIFICATION
    {
        public int Id { get; set; }
        public int refEvent { get; set; }
        public int refPerson { get; set; }
        public DateTime BalanceDate { get; set; }
        public DateTime EventTime { get; set; }
        public string Message { get; set; }
        public string Info { get; set; }
        public bool Confirmed { get; set; }
        public bool Notified { get; set; }

        public virtual tblNOTIFICATION_EVENT tblNOTIFICATION_EVENT { get; set; }
        public virtual ICollection<ltblNOTIFICATION_HISTORY> ltblNOTIFICATION_HISTORY { get; set; } = new HashSet<ltblNOTIFICATION_HISTORY>();
    }
}
