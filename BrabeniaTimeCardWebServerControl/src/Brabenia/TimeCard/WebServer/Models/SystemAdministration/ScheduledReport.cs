/*
 * Copies recipients and export format from a scheduled report row; the report's name is not on
 * that row, so the caller passes it in.
 */
using Brabenia.TimeCard.EntityFramework;

namespace Brabenia.TimeCard.WebServer.Models.SystemAdministration
{
    public class ScheduledReport
    {
        public ScheduledReport(tblSCHEDULED_REPORT report, string reportName)
        {
            ReportName = reportName;
            Recipients = report.Recipients;
            ExportFormat = report.ExportFormat;
        }

        public string ReportName { get; set; }
        public string Recipients { get; set; }
        public string ExportFormat { get; set; }
    }
}
