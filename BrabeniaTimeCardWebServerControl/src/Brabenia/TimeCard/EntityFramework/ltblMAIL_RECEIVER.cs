using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A receiver of a mail, with what happened to the mail for this address.
    /// </summary>
    public partial class ltblMAIL_RECEIVER
    {
        public int Id { get; set; }
        public int refMail { get; set; }
        public string Address { get; set; }

        public virtual tblMAIL tblMAIL { get; set; }
        public virtual ICollection<ltblMAIL_HISTORY> ltblMAIL_HISTORY { get; set; } = new HashSet<ltblMAIL_HISTORY>();
    }
}
