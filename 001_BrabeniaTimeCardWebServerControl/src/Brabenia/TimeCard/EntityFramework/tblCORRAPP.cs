using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A correction application: a person asks for a change of a day's balance.
    /// </summary>
    public partial class tblCORRAPP
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public DateTime BalanceDate { get; set; }
        public bool Finished { get; set; }
        /// <summary>
        /// The supervisor level the application waits at.
        /// </summary>
        public int Queue { get; set; }
    }
}
