// Stand-in for DevExpress.XtraReports.Web.Extensions.ReportStorageWebExtension (DevExpress
// XtraReports Web): the report storage that the project implements and registers.
using System.Collections.Generic;
using DevExpress.XtraReports.UI;

namespace DevExpress.XtraReports.Web.Extensions
{
    public abstract class ReportStorageWebExtension
    {
        /// <summary>
        /// The storage last registered.
        /// </summary>
        public static ReportStorageWebExtension Instance { get; private set; }

        public static void RegisterExtensionGlobal(ReportStorageWebExtension extension)
        {
            Instance = extension;
        }

        public abstract bool CanSetData(string url);

        public abstract byte[] GetData(string url);

        public abstract Dictionary<string, string> GetUrls();

        public abstract bool IsValidUrl(string url);

        public abstract void SetData(XtraReport report, string url);

        public abstract string SetNewData(XtraReport report, string defaultUrl);
    }
}
