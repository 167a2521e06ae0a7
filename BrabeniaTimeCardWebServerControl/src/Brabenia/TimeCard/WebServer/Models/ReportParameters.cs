using System.Collections.Generic;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A report run through the report API: the report's name, the values of its parameters
    /// (several values of one parameter separated by commas) and the format to export to (csv,
    /// xlsx, xls, pdf, html, docx, txt).
    /// </summary>
    public class ReportParameters
    {
        public string name { get; set; }
        public string exportFormat { get; set; }
        public Dictionary<string, string> parameters { get; set; }
    }
}
