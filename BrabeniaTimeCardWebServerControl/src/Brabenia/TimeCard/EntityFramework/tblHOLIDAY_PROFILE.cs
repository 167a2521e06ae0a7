/*
 * Maps a holiday profile, a named set of holidays: each tblHOLIDAY row points back through
 * refHolidayProfile, tblSCHEDULE rows link to it as well, and both collections start empty.
 */
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A holiday profile: the public holidays that apply.
    /// </summary>
    public partial class tblHOLIDAY_PROFILE
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Deleted { get; set; }
        public string Description { get; set; }
        public virtual ICollection<tblHOLIDAY> tblHOLIDAY { get; set; } = new HashSet<tblHOLIDAY>();
        public virtual ICollection<tblSCHEDULE> tblSCHEDULE { get; set; } = new HashSet<tblSCHEDULE>();
    }
}
