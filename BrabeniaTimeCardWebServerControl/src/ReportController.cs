/*
 * Serves the report pages and the JSON endpoints used to manage stored report layouts: listing,
 * reading details, deleting, rewriting permissions, exporting, importing, viewing and designing.
 * Each layout lives in a tblREPORT_XTRA_STORAGE row. Its ReportTemplate string may hold Base64
 * layout XML or plain XML text. When Encrypted is set, it holds Base64 of bytes produced by
 * CryptoUtils. Import, Viewer and Designer turn that string back into XML bytes and load them into
 * an XtraReport, using the private encrypt and decrypt pair, which share one key. Results go back
 * as JSON via JsonConvert, often inside an ErrorResultView where Code 0 means success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Mvc;
using System.Web;
using Newtonsoft.Json;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Web;
using System.Data.Entity.Core.Objects;
using System.Data.Entity;
using System.Net;
using System.Data.Entity.Validation;
using DevExtreme.AspNet.Mvc;
using DevExtreme.AspNet.Data;
using System.Text.Json;
using Brabenia.TimeCard.WebServer.Security;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.EntityFramework;
using System.Text;
using Brabenia.TimeCard.Core;
using Common.Logging;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Data.Models;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// These two attributes apply to every action below, in addition to each action's own
    /// TcUserAuthorizationFilter, and timecardDB comes from the TcDbController base.
    /// </summary>
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class ReportController : TcDbController
    {
        // GET: Report
        [TcUserAuthorizationFilter(Function = Function.Reports, Operations = Operation.Edit)]
        public ActionResult Index()
        {
            ViewBag.PageName = "Berichtsdesigner";
            ViewBag.Name = Data.Models.DbHelper.GetCurrentPersonName(timecardDB);
            return View();
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.Reports, Operations = Operation.Edit)]
        public ActionResult GetReports(DataSourceLoadOptions loadOptions, bool? showSystemReports, bool? reportsForDesigner)
        {
            List<ReportView> list = new List<ReportView>();
            int userId = Data.Models.DbHelper.GetCurrentPersonId(timecardDB);
            // First() throws when the current person id has no tblPERSON row, so the request fails
            // instead of returning an empty list.
            tblPERSON person = (from p in timecardDB.tblPERSON where p.Id.Equals(userId) select p).First();
            bool permission = false;
            // A missing query value counts as false for both flags.
            bool forDesigner = reportsForDesigner == null ? false : (bool)reportsForDesigner;
            bool showSysReports = showSystemReports == null ? false : (bool)showSystemReports;
            foreach (tblREPORT_XTRA_STORAGE xtraStorage in timecardDB.tblREPORT_XTRA_STORAGE)
            {

                // The flag is reset for every report so a grant found for one report never carries
                // over to the next.
                permission = false;
                // check whether user has report permission via an group he  is part of
                if (person.ltblPERSON_GROUPS.Any())
                {
                    foreach (var department in person.ltblPERSON_GROUPS)
                    {
                        if (xtraStorage.ltblREPORTPERMISSION.Where(rp => rp.refReport == xtraStorage.Id && (rp.refPerson == userId ||
                                                                                                     rp.refGroup == department.refGroup)).Any())
                        {
                            permission = true;
                            break;
                        }
                    }
                }
                // check whether user has permission via is person permission
                else if (xtraStorage.ltblREPORTPERMISSION.Where(rp => rp.refReport == xtraStorage.Id && (rp.refPerson == userId)).Any())
                {
                    permission = true;
                }
                ReportView reportView = new ReportView { ID = xtraStorage.Id, ReportName = xtraStorage.Name, IsSystemReport = xtraStorage.SystemReport };
                // The designer mode lists every report regardless of permission, but system
                // reports are still dropped unless requested. For example, a system report with
                // forDesigner true and showSysReports false is omitted.
                if (permission || forDesigner)
                {
                    // don't show system reports when option is not selected
                    if(!reportView.IsSystemReport || showSysReports) 
                        list.Add(reportView);
                }
            }
            
            // DataSourceLoader applies the grid's paging, sorting and filtering from loadOptions
            // to the in-memory list before it is serialized.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(list, loadOptions)), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.Reports, Operations = Operation.Edit)]
        [HttpGet]
        public ActionResult GetDetails(int Id)
        {

            // An unknown id returns ID -1 with an empty name and no id arrays, which the caller
            // can use to detect a missing report.
            ReportView rd = new ReportView { ID = -1, ReportName = string.Empty, IsSystemReport = false };
            var report = timecardDB.tblREPORT_XTRA_STORAGE.Find(Id);
            if (report != null)
            {
                rd.ID = Id;
                rd.ReportName = report.Name;
                // A row counts as a person grant only when refPerson is zero or more, and as a
                // group grant only when refGroup is zero or more.
                rd.PersonIDs = report.ltblREPORTPERMISSION.Where(p => p.refPerson >= 0).Select(r => r.refPerson).ToArray();
                rd.GroupIDs = report.ltblREPORTPERMISSION.Where(p => p.refGroup >= 0).Select(r => r.refGroup).ToArray();
                rd.IsEncrypted = report.Encrypted;
            }

            return Content(JsonConvert.SerializeObject(rd), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.Reports, Operations = Operation.Edit)]
        public ActionResult GetPersonReportPermission(DataSourceLoadOptions loadOptions)
        {
            List<PersonReportView> personPerReportViews = new List<PersonReportView>();
            foreach(var person in timecardDB.tblPERSON)
            {
                // The department is looked up per person as of today and comes back through the
                // out parameter.
                timecardDB.GetDepartment(person.Id, DateTime.Today, out string department);
                // ReportPermission is false for every person returned, because this list does not
                // consult ltblREPORTPERMISSION.
                bool permission = false;
                PersonReportView prv = new PersonReportView
                {
                    Id = person.Id,
                    Number = person.PersonalNo.GetValueOrDefault(),
                    Name = person.Firstname + ", " + person.Surname,
                    Department = department,
                    ReportPermission = permission
                };
                personPerReportViews.Add(prv);
            }
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(personPerReportViews, loadOptions)), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.Reports, Operations = Operation.Delete)]
        public ActionResult Delete(int Id)
        {
            // The success text is the default and is replaced only when the report is not found.
            ErrorResultView methodResult = new ErrorResultView { Code = 0, Text = "Der ausgewählte Report wurde gelöscht." };
            var report = timecardDB.tblREPORT_XTRA_STORAGE.Find(Id);
            if (report == null)
            {
                methodResult.Code = 1;
                methodResult.Text = "Zu löschender Report existiert nicht mehr.";
            }
            else
            {
                // Marking the entity Deleted takes effect only on the SaveChanges call below,
                // which is also handed methodResult and an error text.
                timecardDB.Entry<tblREPORT_XTRA_STORAGE>(report).State = EntityState.Deleted;
                timecardDB.SaveChanges(methodResult, "Fehler beim Löschen des Reports");
            }
            return Content(JsonConvert.SerializeObject(methodResult), "application/json");
        }


        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.Reports, Operations = Operation.Update)]
        public ActionResult Update(ReportView reportDetails)
        {
            ErrorResultView methodResult = new ErrorResultView { Code = 0, Text = "Der ausgewählte Report wurde geändert." };
            // An id with no row, such as the -1 that GetDetails returns, creates a new report
            // instead, so this action both inserts and updates.
            var report = timecardDB.tblREPORT_XTRA_STORAGE.Find(reportDetails.ID);
            if (report == null)
            {
                report = new tblREPORT_XTRA_STORAGE();
                timecardDB.tblREPORT_XTRA_STORAGE.Add(report);
                methodResult.Text = "Der neue Report wurde hinzugefügt.";
            }
            if (reportDetails.GroupIDs != null)
            {
                foreach (int gId in reportDetails.GroupIDs)
                {
                    // A group grant is added only if none exists yet for that group, which keeps
                    // duplicate ids in GroupIDs from creating duplicate rows.
                    if (!report.ltblREPORTPERMISSION.Where(s => s.refGroup == gId).Select(p => p.Id).Any())
                    {
                        // For a new report, Id is still 0 here. The row is also linked through the
                        // collection it is added to.
                        ltblREPORTPERMISSION permission = new ltblREPORTPERMISSION { refGroup = gId, refReport = report.Id };
                        report.ltblREPORTPERMISSION.Add(permission);
                    }
                }
            }
            if (reportDetails.PersonIDs != null)
            {
                foreach (int pId in reportDetails.PersonIDs)
                {
                    // Same duplicate check as for groups, applied to person grants.
                    if (!report.ltblREPORTPERMISSION.Where(s => s.refPerson == pId).Select(p => p.Id).Any())
                    {
                        ltblREPORTPERMISSION permission = new ltblREPORTPERMISSION { refPerson = pId, refReport = report.Id };
                        report.ltblREPORTPERMISSION.Add(permission);
                    }
                }
            }
            ltblREPORTPERMISSION rp = null;
            // This pass removes grants that the request no longer lists. It walks from the end so
            // that entries leaving the collection when marked Deleted do not shift the ones still
            // to visit.
            for (int i = report.ltblREPORTPERMISSION.Count - 1; i >= 0; i--)
            {
                rp = report.ltblREPORTPERMISSION.ElementAt(i);
                int inArrayGroup = -1;
                int inArrayPerson = -1;
                if (reportDetails.PersonIDs != null)
                {
                    // A null array leaves the index at -1, so that side never keeps a row.
                    inArrayPerson = Array.IndexOf(reportDetails.PersonIDs, rp.refPerson);
                }
                if (reportDetails.GroupIDs != null)
                {
                    inArrayGroup = Array.IndexOf(reportDetails.GroupIDs, rp.refGroup);
                }
                // A row is dropped only when neither its person nor its group appears in the
                // request. For example, with PersonIDs [5] and GroupIDs null, a row for person 5
                // stays and a row for person 7 is deleted. If both arrays are null, every grant is
                // deleted.
                if (inArrayGroup <= -1 && inArrayPerson <= -1)
                {
                    timecardDB.Entry<ltblREPORTPERMISSION>(rp).State = EntityState.Deleted;
                }
            }
            timecardDB.SaveChanges(methodResult, "Fehler beim Einfügen oder Ändern des Reports");
            // Id is read after saving so a newly inserted report returns its generated key.
            methodResult.Id = report.Id;
            return Content(JsonConvert.SerializeObject(methodResult), "application/json");
        }

        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.Reports, Operations = Operation.Edit)]
        public ActionResult ExportEncrypted(int Id)
        {
            ErrorResultView methodResult = new ErrorResultView { Code = 0, Text = "Der ausgewählte Report wurde exportiert." };
            var report = timecardDB.tblREPORT_XTRA_STORAGE.Find(Id);
            if (report == null)
            {
                methodResult.Code = 1;
                methodResult.Text = "Zu exportierender Report existiert nicht mehr.";
            }
            else
            {
                // The .trps extension is what ImportReport checks to treat an upload as encrypted.
                string fileName = "reportTemplateExport.trps";
                byte[] encryptedTemplate = null;

                try
                {
                    using (XtraReport xrToExport = new XtraReport())
                    {

                        // Loading the layout tests whether the stored string is Base64 of a layout
                        // that loads. Only then is the decoded XML text encrypted.
                        var stream = new MemoryStream(Convert.FromBase64String(report.ReportTemplate));
                        xrToExport.LoadLayoutFromXml(stream);
                        encryptedTemplate = encrypt(Encoding.UTF8.GetString(Convert.FromBase64String(report.ReportTemplate)));
                    }
                }
                catch (System.Exception e)
                {
                    // If decoding or loading throws, the stored string is encrypted exactly as it
                    // is.
                    encryptedTemplate = encrypt(report.ReportTemplate);
                }
                // The download holds Base64 text of the encrypted bytes, which ImportReport
                // reverses with FromBase64String followed by decrypt.
                var encodedString = Convert.ToBase64String(encryptedTemplate);
                return File(Encoding.UTF8.GetBytes(encodedString), "application/octet-stream", fileName);
            }
            // Reached only when the report was not found, since the found branch returns the file
            // directly.
            return Content(JsonConvert.SerializeObject(methodResult), "application/json");
        }

        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.Reports, Operations = Operation.Edit)]
        public ActionResult Export(int Id)
        {
            ErrorResultView methodResult = new ErrorResultView { Code = 0, Text = "Der ausgewählte Report wurde exportiert." };
            var report = timecardDB.tblREPORT_XTRA_STORAGE.Find(Id);
            if (report == null)
            {
                methodResult.Code = 1;
                methodResult.Text = "Zu exportierender Report existiert nicht mehr.";
            }
            else
            {
                string fileName = "reportTemplateExport.xml";
                byte[] base64BytesContentToFileSystem = null;
                // By default the stored string is written out unchanged.
                base64BytesContentToFileSystem = Encoding.UTF8.GetBytes(report.ReportTemplate);
                try
                {
                    // This call only tests whether the stored string is valid Base64. Its result
                    // is not used.
                    Convert.FromBase64String(report.ReportTemplate);
                }
                catch(Exception e)
                {
                    // A template that is not Base64, such as plain layout XML, is Base64-encoded
                    // first. The exported .xml therefore always holds Base64 text, which the
                    // unencrypted import branch expects.
                    base64BytesContentToFileSystem = Encoding.UTF8.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(report.ReportTemplate)));
                }
                return File(base64BytesContentToFileSystem, "application/octet-stream", fileName);
            }
            return Content(JsonConvert.SerializeObject(methodResult), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.Reports, Operations = Operation.Insert)]
        public ActionResult Import()
        {
            return View();
        }

        [TcUserAuthorizationFilter(Function = Function.Reports, Operations = Operation.Insert)]
        [HttpPost]
        public ActionResult ImportReport()
        {
            
            // The upload is read from the form field named file. If that field is absent, the next
            // access fails and the outer catch answers 400.
            var fileContent = Request.Files["file"];
            tblREPORT_XTRA_STORAGE reportTemplate = null;
            try
            {
                bool isEncrypted = false;

                Stream fileBytes = fileContent.InputStream;
                // Encryption is decided by a substring of the file name, not by its content, so a
                // name like a.trps.xml also counts as encrypted.
                if (fileContent.FileName.Contains(".trps"))
                {
                    isEncrypted = true;
                }

                DateTime dt = DateTime.Now;
                dt.ToString("yyyy-MM-dd");

                // This placeholder name is replaced by the layout's own name once the layout
                // loads.
                reportTemplate = new tblREPORT_XTRA_STORAGE { Name = "import..." + dt.ToString() };

                byte[] bytes;
                using (BinaryReader br = new BinaryReader(fileBytes))
                {
                    // The whole stream is read at once, with its length cast to Int32.
                    bytes = br.ReadBytes((Int32)fileBytes.Length);
                }


                using (XtraReport xr = new XtraReport())
                {
                    try
                    {
                        byte[] decryptedBytes = null;
                        if (isEncrypted)
                        {
                            reportTemplate.Encrypted = isEncrypted;
                            // The uploaded Base64 text is stored unchanged, so Viewer and Designer
                            // later decrypt it the same way it is decrypted here.
                            reportTemplate.ReportTemplate = Encoding.UTF8.GetString(bytes);
                            // Install decipher
                            byte[] ident = Convert.FromBase64String(reportTemplate.ReportTemplate);
                            decryptedBytes = decrypt(ident);
                        }
                        else
                        {
                            reportTemplate.Encrypted = false;
                            reportTemplate.ReportTemplate = Encoding.UTF8.GetString(bytes);
                            // An unencrypted upload must be Base64 text. Plain XML makes
                            // FromBase64String throw, and the inner catch returns 400 with the
                            // message.
                            decryptedBytes = Convert.FromBase64String(reportTemplate.ReportTemplate);
                        }

                        var stream = new MemoryStream(decryptedBytes);
                        // Loading the layout validates the template, so only a file that loads
                        // reaches Add and SaveChanges.
                        xr.LoadLayoutFromXml(stream);
                        reportTemplate.Name = xr.Name;
                        timecardDB.tblREPORT_XTRA_STORAGE.Add(reportTemplate);
                        timecardDB.SaveChanges();
                    }
                    catch (Exception e)
                    {
                        // The inner catch covers decoding, decryption, layout loading and saving.
                        // The outer catch covers the file access and stream read. Both log at Info
                        // level and return the exception message with status 400.
                        log.Info(e.Message);
                        HttpContext.Response.StatusCode = 400;
                        return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, e.Message);
                    }
                }
            }
            catch(Exception e)
            {
                log.Info(e.Message);
                HttpContext.Response.StatusCode = 400;
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, e.Message);
            }
            // On success, the new report's Id is sent as the status description.
            return new HttpStatusCodeResult(System.Net.HttpStatusCode.OK, reportTemplate.Id.ToString());
        }

        [TcUserAuthorizationFilter(Function = Function.Reports, Operations = Operation.Edit)]
        public ActionResult ReportSelection()
        {
            ViewBag.PageName = "Reportauswahl";
            ViewBag.Name = Data.Models.DbHelper.GetCurrentPersonName(timecardDB);
            return View();
        }

        [TcUserAuthorizationFilter(Function = Function.Reports, Operations = Operation.Edit)]
        public ActionResult Viewer(int Id)
        {
            // Create a new report instance.
            XtraReport report = new XtraReport();
            // An id of zero or less, or one with no row, leaves the viewer with an empty
            // XtraReport.
            if (Id > 0)
            {
                var xtraStorage = timecardDB.tblREPORT_XTRA_STORAGE.Find(Id);
                if (xtraStorage != null)
                {
                    byte[] decryptedBytes = null;
                    if (xtraStorage.Encrypted)
                    {
                        // Encrypted templates have no fallback, so a failing decrypt propagates
                        // out of the action.
                        decryptedBytes = decrypt(Convert.FromBase64String(xtraStorage.ReportTemplate));
                    }
                    else
                    {
                        try
                        {

                            // Unencrypted templates are accepted either as Base64 or, if decoding
                            // throws, as raw XML text.
                            decryptedBytes = Convert.FromBase64String(xtraStorage.ReportTemplate);
                        }
                        catch(Exception e)
                        {
                            decryptedBytes = Encoding.UTF8.GetBytes(xtraStorage.ReportTemplate);
                        }
                    }
                    var stream = new MemoryStream(decryptedBytes);
                    // Load a report layout from a memory stream.
                    report.LoadLayoutFromXml(stream);
                    // Only layouts that declare a parameter with this name receive the current
                    // person id, which lets their queries depend on the signed-in user.
                    if(report.Parameters["current_tc_db_user_id"] != null)
                    {
                        report.Parameters["current_tc_db_user_id"].Value = Data.Models.DbHelper.GetCurrentPersonId(timecardDB);
                    }
                }
            }
            // Create a cached report source within a 'using' statement to ensure timely disposal.
            using (CachedReportSourceWeb cachedReport = new CachedReportSourceWeb(report))
            {
                return View(cachedReport);
            }
        }

        [TcUserAuthorizationFilter(Function = Function.Reports, Operations = Operation.Print)]
        public ActionResult Designer(int Id)
        {
            var reportToBeEdited = timecardDB.tblREPORT_XTRA_STORAGE.Find(Id);
            // An unknown id opens the designer view with no model.
            if(reportToBeEdited == null)
            {
                return View("Designer");
            }
            XtraReport report = new XtraReport();
            byte[] decryptedBytes = null;
            if (reportToBeEdited.Encrypted)
            {
                // The same decoding as in Viewer applies: decrypt for encrypted rows, and Base64
                // with a raw-text fallback otherwise.
                decryptedBytes = decrypt(Convert.FromBase64String(reportToBeEdited.ReportTemplate));
            }
            else
            {
                try
                {

                    decryptedBytes = Convert.FromBase64String(reportToBeEdited.ReportTemplate);
                }
                catch (Exception e)
                {
                    decryptedBytes = Encoding.UTF8.GetBytes(reportToBeEdited.ReportTemplate);
                }
            }
            var stream = new MemoryStream(decryptedBytes);
            // Load a report layout from a memory stream.
            report.LoadLayoutFromXml(stream);

            // As in Viewer, the current person id is filled in only when the layout declares this
            // parameter.
            if (report.Parameters["current_tc_db_user_id"] != null)
            {
                report.Parameters["current_tc_db_user_id"].Value = Data.Models.DbHelper.GetCurrentPersonId(timecardDB);
            }

            using (CachedReportSourceWeb cachedReport = new CachedReportSourceWeb(report))
            {
                return View("Designer", report);
            }
        }

        /// <summary>
        /// Takes layout XML as text. It uses the same key bytes as decrypt, so anything it returns
        /// can be read back by decrypt.
        /// </summary>
        private byte[] encrypt(string xmlTemplate)
        {
            byte[] Key = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER_");

            return CryptoUtils.EncryptString(xmlTemplate, Key);

        }

        private byte[] decrypt(byte[] encryptedTemplateByte)
        {
            // Install decipher
            byte[] Key = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER_");

            // DecryptBytes yields a string, which is re-encoded as UTF-8 so callers can feed it to
            // LoadLayoutFromXml through a MemoryStream.
            return Encoding.UTF8.GetBytes(CryptoUtils.DecryptBytes(encryptedTemplateByte, Key));

        }
    }
}
