using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A calculation template (an account of a person is kept by it).
    /// </summary>
    public partial class tblCALCULATION
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int eType { get; set; }
        public bool Active { get; set; }
        public bool Deleted { get; set; }
        public bool Hidden { get; set; }
        public bool SystemAccount { get; set; }

        public virtual ICollection<ltblCALC_EXT_ABSENCE> ltblCALC_EXT_ABSENCE { get; set; } = new HashSet<ltblCALC_EXT_ABSENCE>();
    }
}
