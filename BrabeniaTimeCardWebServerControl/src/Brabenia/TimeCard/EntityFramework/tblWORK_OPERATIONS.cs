using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A work operation booked within projects: its number, the departments and groups it is restricted
    /// to (none: everyone).
    /// </summary>
    public partial class tblWORK_OPERATIONS
    {
        public int Id { get; set; }
        public int Number { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Active { get; set; }
        public virtual ICollection<tblPROJECT_BOOKING> tblPROJECT_BOOKING { get; set; } = new HashSet<tblPROJECT_BOOKING>();
        public virtual ICollection<tblPROJECT> tblPROJECT { get; set; } = new HashSet<tblPROJECT>();
        public virtual ICollection<tblGROUP> tblGROUP { get; set; } = new HashSet<tblGROUP>();
        public virtual ICollection<tblFREEFIELD_WORKOPERATION> tblFREEFIELD_WORKOPERATION { get; set; } = new HashSet<tblFREEFIELD_WORKOPERATION>();
    }
}
