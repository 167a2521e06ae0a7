using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A project persons book their time on: its number and token, end date, work operations, the
    /// departments and groups it is restricted to (none: everyone).
    /// </summary>
    public partial class tblPROJECT
    {
        public int Id { get; set; }
        public int? Number { get; set; }
        public string Token { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime? Enddate { get; set; }
        public bool Active { get; set; }
        public bool WorkingTimeDependent { get; set; }
        public DateTime Create { get; set; }
        public virtual ICollection<tblPROJECT_BOOKING> tblPROJECT_BOOKING { get; set; } = new HashSet<tblPROJECT_BOOKING>();
        public virtual ICollection<tblWORK_OPERATIONS> tblWORK_OPERATIONS { get; set; } = new HashSet<tblWORK_OPERATIONS>();
        public virtual ICollection<tblGROUP> tblGROUP { get; set; } = new HashSet<tblGROUP>();
        public virtual ICollection<tblFREEFIELD_PROJECT> tblFREEFIELD_PROJECT { get; set; } = new HashSet<tblFREEFIELD_PROJECT>();
    }
}
