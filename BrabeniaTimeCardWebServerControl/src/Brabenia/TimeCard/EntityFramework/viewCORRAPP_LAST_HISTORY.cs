using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// Each correction application with its last history entry (an SQLite view).
    /// </summary>
    public partial class viewCORRAPP_LAST_HISTORY
    {
        public int Id { get; set; }
        public int refPerson { get; set; }
        public DateTime BalanceDate { get; set; }
        public int eCorrType { get; set; }
        public int Queue { get; set; }
        public bool Finished { get; set; }
        public int? refHistory { get; set; }
        public int? eActionType { get; set; }
        public DateTime? ActionTime { get; set; }
    }
}
