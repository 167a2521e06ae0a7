using System.Collections.Generic;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A wage export profile: its client (MandantId), format, persons and groups, and its rows.
    /// </summary>
    public class WageExportProfileDetailsView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int MandantId { get; set; }
        public int ExportFormat { get; set; }
        public bool AlternativePersonalNo { get; set; }
        public int?[] PersonIDs { get; set; }
        public int?[] GroupIDs { get; set; }
        public List<WageExportParameterView> WageParameterList { get; set; }
    }
}
