using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A former user name of a user and the period it was used.
    /// </summary>
    public partial class tblUSER_HISTORY
    {
        public int Id { get; set; }
        public int refUser { get; set; }
        public string UserName { get; set; }
        public DateTime? ValidFrom { get; set; }
        public DateTime? ValidTo { get; set; }

        public virtual tblUSER tblUSER { get; set; }
    }
}
