/*
 * Serves the database backup settings page. Index and FileManagerPartial render views, while
 * GetSettings and UpdateSettings read and write the backup settings rows in tblSETTINGS.
 * GetBackups lists backup files from the resolved folder, and CreateBackup runs a backup of two
 * databases. Most actions take the Webclient stored under the session key "Webclient" and open an
 * agent context from it. Settings row keys come from the first row of viewSettingsKeyname:
 * KeyDbSave names the main backup row and KeySaveMonth names the keep-first-day row. Results are
 * written as JSON content, and UpdateSettings and CreateBackup report failures through
 * ErrorResultView codes instead of throwing.
 */
using System;
using System.Web.Mvc;
using Brabenia.TimeCard.Core;
using System.IO;
using Newtonsoft.Json;
using System.Collections.Generic;
using Brabenia.TimeCard.WebServer.Models;
using DevExtreme.AspNet.Mvc;
using DevExtreme.AspNet.Data;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Security;
using Brabenia.TimeCard.WebServer.Data.Models;
using CommonDBMgr;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using System.Linq;

namespace Brabenia.TimeCard.WebServer.Controllers
{

    public class SettingsDatabaseController : TcDbController
    {
        [TcUserAuthorizationFilter(Function = Function.DatabaseSettings, Operations = Operation.READ, Order = 0)]
        public ActionResult Index()
        {
            ViewBag.PageName = "Einstellungen Datensicherung";
            var clientSession = HttpContext.Session["Webclient"] as Webclient;
            // The filter only enforces READ, so the insert, update and delete rights are looked up
            // here and passed to the view as separate flags.
            ViewBag.IsInsertAllowed = clientSession.IsFunctionAllowed(Function.DatabaseSettings, Operation.INSERT);
            ViewBag.IsUpdateAllowed = clientSession.IsFunctionAllowed(Function.DatabaseSettings, Operation.UPDATE);
            ViewBag.IsDeleteAllowed = clientSession.IsFunctionAllowed(Function.DatabaseSettings, Operation.DELETE);
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            return View();
        }

        public class SettingsDatabaseControllerFileManagerSettings
        {
            /// <summary>
            /// This fixed folder is the only model FileManagerPartial hands to its partial view.
            /// </summary>
            public const string RootFolder = @"C:\Temp\";

            public static string Model
            {
                get { return RootFolder; }
            }
        }


        [ValidateInput(false)]
        [TcUserAuthorizationFilter(Function = Function.DatabaseSettings, Operations = Operation.READ, Order = 0)]
        public ActionResult FileManagerPartial()
        {
            return PartialView("_FileManagerPartial", SettingsDatabaseControllerFileManagerSettings.Model);
        }

        [HttpGet]
        public ActionResult GetSettings()
        {
            var clientSession = HttpContext.Session["Webclient"] as Webclient;
            // GetSettings has no filter attribute, so access is checked inline. READ on either
            // DatabaseSettings or Setups is enough, and the call throws only when both are
            // missing.
            if (!clientSession.IsFunctionAllowed(Function.DatabaseSettings, Operation.READ) && !clientSession.IsFunctionAllowed(Function.Setups, Operation.READ))
            {
                throw new Exception("Sie sind nicht berechtigt diese Seite aufzurufen, bitte wenden Sie sich an den Systemadministrator. Benötiges Recht: timeCard Einrichten Lesen");
            }
            var view = new SettingsDatabaseView();

            using (var context = clientSession.CreateAgentCtx())
            {
                // One KeyDbSave row carries three values: the retention days in IntValue, the
                // delete flag in BooleanValue and the path in StringValue.
                var keySave = context.viewSettingsKeyname.FirstOrDefault().KeyDbSave;
                var settings = context.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keySave));
                // The configured path with "<ProgramData>" replaced by the common application data
                // folder. For example, "<ProgramData>\Backup" becomes something like
                // "C:\ProgramData\Backup".
                var config = clientSession.Config.Get(Settings.DBBACKUPPATH).Replace("<ProgramData>", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                if (settings == null)
                {
                    // With no stored row, defaults apply: 10 days, deletion off and the configured
                    // path.
                    view.DaysDeleteBackup = 10;
                    view.Delete = false;
                    view.BackupPath = config;
                }
                else
                {
                    view.DaysDeleteBackup = settings.IntValue.GetValueOrDefault(10);
                    view.Delete = settings.BooleanValue.GetValueOrDefault();
                    // A null StringValue stays null through "?.", so the configured path is used
                    // instead.
                    var backuppath = settings.StringValue?.Replace("<ProgramData>", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                    view.BackupPath = backuppath ?? config;
                }

                // Keeping the first-of-month backup is stored in a separate row. When that row is
                // missing, the flag is false.
                var keyDatabaseSaveMonth = context.viewSettingsKeyname.FirstOrDefault().KeySaveMonth;
                var settingsMonth = context.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyDatabaseSaveMonth));
                if (settingsMonth == null)
                {
                    view.KeepBackupFirstDay = false;
                }
                else
                {
                    view.KeepBackupFirstDay = settingsMonth.BooleanValue.GetValueOrDefault();
                }
            }

            return Content(JsonConvert.SerializeObject(view), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.DatabaseSettings, Operations = Operation.READ, Order = 0)]
        public ActionResult GetBackups(DataSourceLoadOptions loadOptions)
        {
            List<BackupView> views = new List<BackupView>();
            var clientSession = HttpContext.Session["Webclient"] as Webclient;
            using (var context = clientSession.CreateAgentCtx())
            {
                var keySave = context.viewSettingsKeyname.FirstOrDefault().KeyDbSave;
                var setting = context.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keySave));
                var configpath = clientSession.Config.Get(Settings.DBBACKUPPATH);
                string backuppath = "";
                if (setting == null)
                {
                    backuppath = configpath.Replace("<ProgramData>", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                }
                else
                {
                    // Unlike GetSettings, the token replacement is done after this choice, so both
                    // the stored path and the configured path get "<ProgramData>" resolved.
                    backuppath = setting.StringValue ?? configpath;
                }
                backuppath = backuppath.Replace("<ProgramData>", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                try
                {
                    // The pattern test is always true for a new DirectoryInfo. A missing or
                    // unreadable folder surfaces when GetFiles is called, is caught below and
                    // logged, and the grid then receives an empty list.
                    if (new DirectoryInfo(backuppath) is DirectoryInfo d)
                    {
                        BackupView backup = new BackupView();
                        foreach (var file in d.GetFiles())
                        {
                            // Contains is used, not an extension check, so a name such as
                            // "tc.bak.old" is listed as well.
                            if (file.Name.Contains(".bak") || file.Name.Contains(".zip"))
                            {
                                backup = new BackupView();
                                backup.FileName = file.Name;
                                backup.Created = file.CreationTime;
                                views.Add(backup);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    log.Fatal("Datensicherungspfad kann nicht gefunden werden." + e);
                }

            }
            // DataSourceLoader applies the grid's paging, sorting and filtering from loadOptions
            // to the in-memory list.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(views, loadOptions)), "application/json");
        }

        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.DatabaseSettings, Operations = (Operation.INSERT | Operation.UPDATE), Order = 0)]
        public ActionResult UpdateSettings(SettingsDatabaseView settings)
        {
            // Code 0 means success. The other codes used in this controller are 10 for missing
            // input, 12 for a save error and 13 for a backup error.
            var view = new ErrorResultView();
            view.Code = 0;
            view.Text = "Die Einstellungen wurde erfolgreich geändert.";
            if (settings == null)
            {
                view.Code = 10;
                view.Text = "Die Einstellungen konnten nicht gespeichert werden.";
                return Content(JsonConvert.SerializeObject(view), "application/json");
            }

            try
            {
                var clientSession = HttpContext.Session["Webclient"] as Webclient;
                using (var context = clientSession.CreateAgentCtx())
                {

                    // The first, second and fourth calls all target KeyDbSave with int, bool and
                    // string values. This mirrors GetSettings, which reads IntValue, BooleanValue
                    // and StringValue from that one row.
                    tblSETTINGS.InsertOrCreate(context.viewSettingsKeyname.FirstOrDefault().KeyDbSave, settings.DaysDeleteBackup, context);
                    tblSETTINGS.InsertOrCreate(context.viewSettingsKeyname.FirstOrDefault().KeyDbSave, settings.Delete, context);
                    tblSETTINGS.InsertOrCreate(context.viewSettingsKeyname.FirstOrDefault().KeySaveMonth, settings.KeepBackupFirstDay, context);
                    tblSETTINGS.InsertOrCreate(context.viewSettingsKeyname.FirstOrDefault().KeyDbSave, settings.BackupPath, context);
                    // The session config also takes the new path, so later reads fall back to it
                    // when the row has no StringValue.
                    clientSession.Config.Add(Settings.DBBACKUPPATH, settings.BackupPath);
                    // Nothing is persisted until all four writes are staged. Any exception before
                    // or during saving returns code 12.
                    context.SaveChangesWithoutNotify();
                }

            }
            catch (Exception)
            {
                view.Code = 12;
                view.Text = $"Beim Speichern der Einstellungen ist ein Fehler aufgetreten.";
                return Content(JsonConvert.SerializeObject(view), "application/json");
            }
            return Content(JsonConvert.SerializeObject(view), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.CreateBackup, Operations = Operation.INSERT, Order = 0)]
        public ActionResult CreateBackup()
        {
            var view = new ErrorResultView();
            view.Code = 0;
            view.Text = "Die Sicherung wurde erfolgreich angelegt.";

            try
            {
                Webclient clientSession = HttpContext.Session["Webclient"] as Webclient;
                var tcConnection = clientSession.InitConnection();
                var eauConnection = clientSession.InitConnectioneEAU();
                // The timeCard connection and the EAU connection are both passed, so one request
                // backs up both databases.
                DatabaseBackup.BackupTCandAUDatabases(tcConnection, eauConnection);
            }
            catch (Exception e)
            {
                view.Code = 13;
                // The error text carries the whole exception serialized to JSON after the message.
                view.Text = $"Beim Erstellen der Sicherung ist ein Fehler aufgetreten: " + JsonConvert.SerializeObject(e);
            }
            return Content(JsonConvert.SerializeObject(view), "application/json");
        }
    }
}
