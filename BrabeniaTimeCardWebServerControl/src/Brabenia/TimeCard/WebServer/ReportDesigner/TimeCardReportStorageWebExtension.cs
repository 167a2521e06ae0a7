using DevExpress.XtraReports.Web.Extensions;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using Brabenia.TimeCard.EntityFramework;
using DevExpress.XtraReports.UI;
using Brabenia.TimeCard.Core;

namespace Brabenia.TimeCard.WebServer.ReportDesigner
{
    /// <summary>
    /// Report designer storage backed by tblREPORT_XTRA_STORAGE; report URLs are the row Id as a
    /// string, and every call opens and disposes its own context.
    /// </summary>
    public class TimeCardReportStorageWebExtension : ReportStorageWebExtension
    {
        /// <summary>
        /// Passed to SetCurrentUser on a context this class opens outside a signed-in session.
        /// </summary>
        public string user = string.Empty;
    	/// <summary>
    	/// Initializes a new instance of the TimeCardReportStorageWebExtension class.
    	/// </summary>
    	public TimeCardReportStorageWebExtension(string username)
    	{
            user = username;
    	}

        public override bool CanSetData(string url)
        {
            var context = GetContext();
            // Only existing rows can be overwritten; unknown URLs return false so the designer
            // asks for a new name instead.
            if (context.tblREPORT_XTRA_STORAGE.Where(r => r.Id.ToString().Equals(url)).FirstOrDefault() != null)
            {
                context.Dispose();
                return true; 
            }
            context.Dispose();
            return false;
        }

        public override byte[] GetData(String url)
        {
            var context = GetContext();
            // FirstOrDefault returns null for an unknown URL, so the ReportTemplate read below
            // throws in that case.
            var query = context.tblREPORT_XTRA_STORAGE.Where(r => r.Id.ToString().Equals(url)).FirstOrDefault();
            // SetData and SetNewData store the layout as Base64; a template stored as plain XML is
            // returned as its UTF-8 bytes, as the report pages read it.
            byte[] result;
            try
            {
                result = Convert.FromBase64String(query.ReportTemplate);
            }
            catch (FormatException)
            {
                result = Encoding.UTF8.GetBytes(query.ReportTemplate);
            }
			context.Dispose();
			return result;
        }

        public override Dictionary<string, string> GetUrls()
        {
            var context = GetContext();
            // Keys are row Ids, values are display names; a null Id or Name would break
            // ToDictionary.
            var result = context.tblREPORT_XTRA_STORAGE.ToDictionary(x => x.Id.ToString(), x => x.Name);
			context.Dispose();
			return result;
		}

		public override bool IsValidUrl(String name)
        {
			return true;
		}

		public override void SetData(XtraReport report, string id)
        {
            var context = GetContext();
            // Overwrites by Id; default reports are refused so their shipped layout is kept.
            var query = context.tblREPORT_XTRA_STORAGE.Where(r => r.Id.ToString().Equals(id)).FirstOrDefault();
            if (query == null)
                throw new Exception("Report cannot be saved");
            if (query.DefaultReport)
                throw new FaultException("Dieser Report ist ein Standardreport und kann nicht unter dem gleichen Namen gespeichert werden. Bitte speichern Sie den Report unter einem anderen Namen.");

            using (MemoryStream ms = new MemoryStream())
            {
                report.Name = query.Name;
                report.SaveLayoutToXml(ms);
                // ToArray returns only the written length of the stream, so no trailing
                // buffer bytes end up in the Base64.
                var bytes = ms.ToArray(); 
                query.ReportTemplate = Convert.ToBase64String(bytes);
            }
            // DisplayName is set only after the save succeeds, so a failed save leaves the
            // designer's name unchanged.
            context.SaveChanges();
            // Avoids XRDesignerRuntimeException: Unable to find the '...' report in the report storage.
            report.DisplayName = query.Name;

            context.Dispose();
        }

        public override string SetNewData(XtraReport report, string name)
        {
			var context = GetContext();
			bool newrep = false;
            // Lookup is by name, so saving under an existing name overwrites that row unless it is
            // a default report.
            var query = context.tblREPORT_XTRA_STORAGE.Where(r => r.Name.ToString().Equals(name)).FirstOrDefault();
            if (query == null)
            {
                query = new tblREPORT_XTRA_STORAGE();
                newrep = true;
            }
            else
            {
                if (query.DefaultReport)
                {
                    throw new FaultException("Dieser Report ist ein Standardreport und kann nicht unter dem gleichen Namen gespeichert werden. Bitte speichern Sie den Report unter einem anderen Namen.");
                }
            }

			using (MemoryStream ms = new MemoryStream())
            {
                query.Name = name;
                report.Name = name;
                report.SaveLayoutToXml(ms);
                var bytes = ms.ToArray(); 
                query.ReportTemplate = Convert.ToBase64String(bytes);
            }
            // Only new rows are added; existing rows are tracked and updated by SaveChanges.
            if (newrep)
            {
                context.tblREPORT_XTRA_STORAGE.Add(query);
            }
            context.SaveChanges();
            // Avoids XRDesignerRuntimeException: Unable to find the '...' report in the report storage.
            report.DisplayName = name;

            context.Dispose();
            // Id is read after SaveChanges so that a newly inserted row already has its
            // database-generated key.
            return query.Id.ToString();
        }

        Brabenia.TimeCard.DbMgr.CtxTcPublic GetContext()
        {
            var context = new Brabenia.TimeCard.DbMgr.CtxTcPublic(TcCore.DbConnectionString.ConnectionStringFactory.CreateConnection(new ApplicationProperties()), false);
            // The storage is registered once for the whole application, so each call works as the
            // user of its own request.
            context.SetCurrentUser((System.Web.HttpContext.Current?.Session?["Webclient"] as Webclient)?._timeCardUsername ?? user);
			return context;
        }
    }
}
