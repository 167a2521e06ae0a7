using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A row of a wage export profile: the absence or calculation account it exports (its link
    /// tables) under a wage type number, with its keys and cost centre.
    /// </summary>
    public partial class tblWAGEEXPORTPARAMETER
    {
        public int Id { get; set; }
        public int refWageExportProfile { get; set; }
        public int WageExportType { get; set; }
        public int WageExportTimeType { get; set; }
        public int? Lohnartnummer { get; set; }
        public string Ausfallschluessel { get; set; }
        public int? Bearbeitungsschluessel { get; set; }
        public string Kostenstelle { get; set; }
        public bool InvertExportValues { get; set; }
        public bool ExportLastMonth { get; set; }
        public string Description { get; set; }
        public bool OnlyForTestReport { get; set; }
        public int? TestReportFieldID { get; set; }
        public bool WageExportActive { get; set; }

        public virtual ICollection<ltblWAGEEXPORT_ABSENCE> ltblWAGEEXPORT_ABSENCE { get; set; } = new HashSet<ltblWAGEEXPORT_ABSENCE>();
        public virtual ICollection<ltblWAGEEXPORT_CALCULATION> ltblWAGEEXPORT_CALCULATION { get; set; } = new HashSet<ltblWAGEEXPORT_CALCULATION>();
    }
}
