using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace eAU_Entity.EntityFramework
{
    /// <summary>
    /// The eAU settings: how many days back a sick note may start, and the day from which eAU 2.0
    /// applies.
    /// </summary>
    [Table("tblSETTINGS")]
    public partial class tblSETTING
    {
        public int Id { get; set; }
        public int MaxDaysBeforeToday { get; set; }
        public DateTime eAU_2_0 { get; set; }
    }
}
