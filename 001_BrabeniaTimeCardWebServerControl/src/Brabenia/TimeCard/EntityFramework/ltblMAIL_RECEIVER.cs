using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A receiver of a queued mail, with the states its sending went through.
    /// </summary>
    public partial class ltblMAIL_RECEIVER
    {
        public int Id { get; set; }
        public int refMail { get; set; }
        public string Address { get; set; }

        public virtual ICollection<ltblMAIL_HISTORY> ltblMAIL_HISTORY { get; set; } = new HashSet<ltblMAIL_HISTORY>();
    }
}
