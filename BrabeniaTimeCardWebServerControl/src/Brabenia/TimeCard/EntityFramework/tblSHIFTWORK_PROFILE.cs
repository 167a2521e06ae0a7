using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A shift work profile: a plan of weeks of working profiles, by day or by month (eTargetType).
    /// </summary>
    public partial class tblSHIFTWORK_PROFILE
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Token { get; set; }
        public int eTargetType { get; set; }
        public virtual ICollection<tblSHIFTWORK_WEEK> tblSHIFTWORK_WEEK { get; set; } = new HashSet<tblSHIFTWORK_WEEK>();
    }
}
