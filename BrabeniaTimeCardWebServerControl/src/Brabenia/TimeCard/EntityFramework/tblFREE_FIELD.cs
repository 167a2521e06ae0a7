/*
 * Maps a free field definition, a named value slot kept for persons, groups, absences, projects,
 * work operations, calculations, surcharges and working profiles. Each kind keeps its values in
 * its own table, reached here through one collection per kind, where each row pairs refFreeField
 * with a string Value.
 */
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A free field: a value the installation keeps for persons, groups and other objects (eType, see
    /// FreeFieldType); System fields are the program's own.
    /// </summary>
    public partial class tblFREE_FIELD
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int eType { get; set; }
        public int eDataType { get; set; }
        public string Lookup { get; set; }
        public bool Active { get; set; }
        public bool System { get; set; }
        public int OrderNo { get; set; }

        /// <summary>
        /// Each collection starts as an empty HashSet, so values can be added to a new field before
        /// it is saved, without a null check.
        /// </summary>
        public virtual ICollection<tblFREEFIELD_PERSON> tblFREEFIELD_PERSON { get; set; } = new HashSet<tblFREEFIELD_PERSON>();
        public virtual ICollection<tblFREEFIELD_GROUP> tblFREEFIELD_GROUP { get; set; } = new HashSet<tblFREEFIELD_GROUP>();
        public virtual ICollection<tblFREEFIELD_ABSENCE> tblFREEFIELD_ABSENCE { get; set; } = new HashSet<tblFREEFIELD_ABSENCE>();
        public virtual ICollection<tblFREEFIELD_PROJECT> tblFREEFIELD_PROJECT { get; set; } = new HashSet<tblFREEFIELD_PROJECT>();
        public virtual ICollection<tblFREEFIELD_WORKOPERATION> tblFREEFIELD_WORKOPERATION { get; set; } = new HashSet<tblFREEFIELD_WORKOPERATION>();
        /// <summary>
        /// Only the calculation and surcharge value classes navigate back to the field; the other
        /// value classes are tied to it only by refFreeField.
        /// </summary>
        public virtual ICollection<tblFREEFIELD_CALCULATION> tblFREEFIELD_CALCULATION { get; set; } = new HashSet<tblFREEFIELD_CALCULATION>();
        public virtual ICollection<tblFREEFIELD_SURCHARGE> tblFREEFIELD_SURCHARGE { get; set; } = new HashSet<tblFREEFIELD_SURCHARGE>();
        public virtual ICollection<tblFREEFIELD_WORKING_PROFILE> tblFREEFIELD_WORKING_PROFILE { get; set; } = new HashSet<tblFREEFIELD_WORKING_PROFILE>();
    }
}
