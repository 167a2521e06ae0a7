using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A region: its language and public holidays; persons belong to one.
    /// </summary>
    public partial class tblREGION
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int LCID { get; set; }
        public bool Active { get; set; }

        public virtual ICollection<tblPERSON> tblPERSON { get; set; } = new HashSet<tblPERSON>();
        public string Description { get; set; }
        public int eDateFormat { get; set; }
        public bool AmPm { get; set; }
        public int eStartOfWeek { get; set; }
    }
}
