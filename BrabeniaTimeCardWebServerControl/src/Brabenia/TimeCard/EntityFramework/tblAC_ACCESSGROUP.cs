using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A group of entrances. Generated groups hold the single entrances of one access profile
    /// and are not shown.
    /// </summary>
    public partial class tblAC_ACCESSGROUP
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string AccessType { get; set; }
        public bool Generated { get; set; }

        public virtual ICollection<tblAC_ACCESS> tblAC_ACCESS { get; set; } = new HashSet<tblAC_ACCESS>();
        public virtual ICollection<ltblAC_PROFILE> ltblAC_PROFILE { get; set; } = new HashSet<ltblAC_PROFILE>();
    }
}
