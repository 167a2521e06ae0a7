/*
 * Builds a report file on request from a stored report layout. RunReport reads JSON report
 * parameters and looks up the layout by name in the timecard database. It turns the stored
 * template into bytes: it decrypts encrypted templates, and otherwise reads the text as Base64,
 * falling back to raw UTF-8 text. It then loads the layout into an XtraReport, fills in the
 * report's parameters and exports it in the requested format. The result always comes back as an
 * octet-stream download, and most failures come back as ASCII error text in that same download
 * rather than as an HTTP error status.
 */
using System;
using System.Linq;
using System.IO;
using System.Web.Mvc;
using System.Text;
using DevExpress.XtraReports.UI;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.WebServer.Data.Models;
using DevExpress.DataAccess.Wizard.Services;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    [BrabeniaAuthorize]
    public class ReportApiController : TcDbController
    {


        /// <summary>
        /// Takes the whole request as one JSON string. The keys the code reads are name,
        /// exportFormat and a parameters dictionary of string values.
        /// </summary>
        [HttpPost]
        public ActionResult RunReport(string rParameters)
        {
            // Stays "empty" if no stored report has the given name, so the client gets that word
            // as the file body.
            byte[] b = Encoding.ASCII.GetBytes("empty");
            ReportParameters param = null;
            string filename = "report";
            try
            {
                param = JsonConvert.DeserializeObject<ReportParameters>(rParameters);
            }
            catch (Exception ex)
            {
                b = Encoding.ASCII.GetBytes("Error: can´t deserialize parameter string" + ex);
                // The deserialization error is sent with an empty download name, unlike the normal
                // path.
                return File(b, System.Net.Mime.MediaTypeNames.Application.Octet, "");
            }

            using (var report = new XtraReport())
            {


                // use the name from the JSON parameter
                if (param.name != null && param.name.Length > 0)
                {
                    // FirstOrDefault picks a single row if several rows share the name; null means
                    // no match.
                    tblREPORT_XTRA_STORAGE storage = timecardDB.tblREPORT_XTRA_STORAGE
                        .Where(r =>
                        r.Name == param.name
                       ).FirstOrDefault();

                    if (storage != null)
                    {
                        byte[] templateBytes = null;
                        if (storage.Encrypted)
                        {
                            // Encrypted rows hold Base64 ciphertext, and decrypt hands back the
                            // plain template as UTF-8 bytes.
                            templateBytes = decrypt(Convert.FromBase64String(storage.ReportTemplate));
                        }
                        else
                        {
                            // Unencrypted rows may hold Base64 or plain layout XML. A
                            // FormatException from the Base64 decode sends the text down the UTF-8
                            // path instead.
                            try
                            {
                                templateBytes = Convert.FromBase64String(storage.ReportTemplate);
                            }
                            catch (Exception)
                            {
                                templateBytes = Encoding.UTF8.GetBytes(storage.ReportTemplate);
                            }
                        }

                        MemoryStream ms = new MemoryStream(templateBytes);
                        report.LoadLayoutFromXml(ms, true);

                        // Request keys with no matching report parameter are skipped by the null
                        // check below.
                        foreach (string key in param.parameters.Keys)
                        {



                            if (report.Parameters[key] != null)
                            {
                                // parameters can have single or multivalues (array), depending on the setting in report designer
                                DevExpress.XtraReports.Parameters.Parameter p = report.Parameters[key];
                                if (p != null)
                                {
                                    string val = param.parameters[key];
                                    if (p.MultiValue)
                                    {
                                        // For example, "3, 5,,7" splits into "3", " 5", "", "7".
                                        // Trimming and dropping empty entries leaves "3","5","7",
                                        // which becomes int[] {3,5,7} for an int parameter.
                                        string[] strParameters = val.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                                        if (p.Type == typeof(int))
                                        {
                                            // int.Parse requires every remaining entry to be an
                                            // integer.
                                            p.Value = strParameters.Select(int.Parse).ToArray();
                                        }
                                        else if (p.Type == typeof(long))
                                        {
                                            p.Value = strParameters.Select(long.Parse).ToArray();
                                        }
                                        else if (p.Type == typeof(string))
                                        {
                                            p.Value = strParameters;
                                        }
                                        else
                                        {
                                            // Multi-value parameters of any other type get the
                                            // trimmed string array as it is.
                                            p.Value = strParameters;
                                        }


                                    }
                                    else
                                    {
                                        // Single-value parameters get the raw string, with no
                                        // trimming or conversion.
                                        p.Value = val;
                                    }


                                }
                            }
                        }


                        // wichtige Angaben überschreiben, falls das bei der Report-Definition vergessen wruden ist
                        if (report.Parameters["current_tc_db_user_id"] != null)
                        {
                            // Runs after the request values are applied, so a client-supplied
                            // current_tc_db_user_id is replaced by the id from the database
                            // helper.
                            report.Parameters["current_tc_db_user_id"].Value = DbHelper.GetCurrentPersonId(timecardDB);
                        }





                        MemoryStream memoryStream = new MemoryStream();
                        try
                        {
                            // Registered before export, because the export is the step that runs
                            // the report's data queries.
                            report.AddService(typeof(IConnectionProviderService), new TimeCardConnectionProviderService());

                            // export the file
                            switch (param.exportFormat)
                            {
                                case "csv":
                                    report.ExportToCsv(memoryStream);
                                    break;
                                case "xlsx":
                                    report.ExportToXlsx(memoryStream);
                                    break;
                                case "xls":
                                    report.ExportToXls(memoryStream);
                                    break;
                                case "pdf":
                                    report.ExportToPdf(memoryStream);
                                    break;
                                case "html":
                                    report.ExportToHtml(memoryStream);
                                    break;
                                case "docx":
                                    report.ExportToDocx(memoryStream);
                                    break;
                                case "txt":
                                    report.ExportToText(memoryStream);
                                    break;
                            }

                            b = memoryStream.ToArray();

                        }
                        catch (Exception e)
                        {
                            string msg = e.Message;
                            // The message names the format that failed, and the export exception
                            // is caught here rather than thrown to the caller.
                            b = Encoding.ASCII.GetBytes("Error: Export to format: " + param.exportFormat + " failed!   " + msg);
                            log.Error(msg);
                        }

                    }
                }
                else
                {
                    // Reached when name is null or empty, and echoes both request values back to
                    // the client.
                    b = Encoding.ASCII.GetBytes("Error: can´t read parameters! name: " + param.name + "  exportFormat: " + param.exportFormat);
                }
            }
            // Every path except the deserialization error ends here with the name "report" and no
            // file extension.
            return File(b, System.Net.Mime.MediaTypeNames.Application.Octet, filename);
        }

        private byte[] decrypt(byte[] encryptedTemplateByte)
        {
            // The key is the UTF-8 encoding of this fixed string.
            byte[] key = Encoding.UTF8.GetBytes("<REPORT_TEMPLATE_KEY>");

            // CryptoUtils.DecryptBytes returns a string, which is encoded back to UTF-8 bytes for
            // the layout loader.
            return Encoding.UTF8.GetBytes(CryptoUtils.DecryptBytes(encryptedTemplateByte, key));
        }
    }


}
