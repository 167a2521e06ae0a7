using System;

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
    }
}
