// Stand-in for DevExpress.XtraReports.Web.CachedReportSourceWeb (DevExpress XtraReports Web): holds
// the report a viewer page shows.
using System;
using DevExpress.XtraReports.UI;

namespace DevExpress.XtraReports.Web
{
    public class CachedReportSourceWeb : IDisposable
    {
        public CachedReportSourceWeb(XtraReport report)
        {
            Report = report;
        }

        public XtraReport Report { get; }

        public void Dispose()
        {
        }
    }
}
