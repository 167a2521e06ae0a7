using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A report layout of the report designer; default reports ship with the program. The layout
    /// is kept as imported: Base64 of its XML, or of its encrypted XML (Encrypted). System reports
    /// are listed only on request.
    /// </summary>
    public partial class tblREPORT_XTRA_STORAGE
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string ReportTemplate { get; set; }
        public bool DefaultReport { get; set; }
        public bool Encrypted { get; set; }
        public bool SystemReport { get; set; }

        public virtual ICollection<ltblREPORTPERMISSION> ltblREPORTPERMISSION { get; set; } = new HashSet<ltblREPORTPERMISSION>();
    }
}
