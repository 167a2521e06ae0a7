using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A wage export profile: the client it delivers to, its format, the persons and groups it
    /// exports and the rows (parameters) that turn accounts into wage types.
    /// </summary>
    public partial class tblWAGEEXPORTPROFILE
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int refWageExportClient { get; set; }
        public int eExportFormat { get; set; }
        public bool AlternativePersonalNo { get; set; }

        public virtual ICollection<ltblWAGEEXPORT_PERSON_GROUP> ltblWAGEEXPORT_PERSON_GROUP { get; set; } = new HashSet<ltblWAGEEXPORT_PERSON_GROUP>();
        public virtual ICollection<tblWAGEEXPORTPARAMETER> tblWAGEEXPORTPARAMETER { get; set; } = new HashSet<tblWAGEEXPORTPARAMETER>();
    }
}
