using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A list a schedule sets (the calculation templates).
    /// </summary>
    public partial class tblSCHEDULE_MULTIPLE
    {
        public int Id { get; set; }
        public int refSchedule { get; set; }

        public virtual ICollection<ltblSCHEDULE_CALCULATION> ltblSCHEDULE_CALCULATION { get; set; } = new HashSet<ltblSCHEDULE_CALCULATION>();
    }
}
