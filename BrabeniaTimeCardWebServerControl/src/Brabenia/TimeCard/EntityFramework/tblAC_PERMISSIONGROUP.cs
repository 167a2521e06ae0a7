using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A group of access permissions. Generated groups hold the single permissions of one access
    /// profile and are not shown.
    /// </summary>
    public partial class tblAC_PERMISSIONGROUP
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Generated { get; set; }

        public virtual ICollection<tblAC_PERMISSION> tblAC_PERMISSION { get; set; } = new HashSet<tblAC_PERMISSION>();
        public virtual ICollection<ltblAC_PROFILE> ltblAC_PROFILE { get; set; } = new HashSet<ltblAC_PROFILE>();
    }
}
