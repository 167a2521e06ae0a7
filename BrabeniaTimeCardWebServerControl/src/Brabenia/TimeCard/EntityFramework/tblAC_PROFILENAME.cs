using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// An access profile ("Zutrittslogik"): its name; its rows (ltblAC_PROFILE) join person
    /// groups, permission groups and entrance groups.
    /// </summary>
    public partial class tblAC_PROFILENAME
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

        public virtual ICollection<ltblAC_PROFILE> ltblAC_PROFILE { get; set; } = new HashSet<ltblAC_PROFILE>();
    }
}
