/*
 * Entity for one row of the ltblSICKLEAVE_RANGE table; refSickLeave holds the Id of the owning
 * sick leave and backs the navigation property.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace eAU_Entity.EntityFramework
{
    /// <summary>
    /// One reported period of a sick leave.
    /// </summary>
    public partial class ltblSICKLEAVE_RANGE
    {
        public int Id { get; set; }
        public int refSickLeave { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }

        [ForeignKey(nameof(refSickLeave))]
        public virtual tblSICKLEAVE tblSICKLEAVE { get; set; }
    }
}
