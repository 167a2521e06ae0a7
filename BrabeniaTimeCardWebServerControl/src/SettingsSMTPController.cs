/*
 * Backs an SMTP settings page. Index prepares the view with the caller's insert, update and delete
 * rights, GetAuthMode feeds a lookup of the two authentication modes, GetSettings reads every SMTP
 * value from the settings table, UpdateSettings writes them back, and SendTestMail triggers a test
 * mail. Each data action takes the Webclient from the session and opens a context from it. It then
 * resolves the real setting keys through the first row of viewSettingsKeyname before touching
 * tblSETTINGS. Reads and writes pair up per key, so a field added to one method needs the same key
 * and default in the other. The password and client secret are never sent back, and blank values
 * leave the stored ones in place.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// timecardDB and log, used below, are not declared in this class, so they come from
    /// TcDbController.
    /// </summary>
    public class SettingsSMTPController : TcDbController
    {
        // GET: /SettingsSMTP/
        [TcUserAuthorizationFilter(Function = Function.SETTINGS_SMTP,  Operations = Operation.VIEW_OVERVIEW)]
        public ActionResult Index()
        {
            ViewBag.PageName = "SMTP Einstellungen";
            // Relies on the session holding a Webclient under "Webclient"; otherwise the as-cast
            // yields null and the permission checks below throw.
            Webclient wc = HttpContext.Session["Webclient"] as Webclient;

            // The filter attribute only guarantees VIEW_OVERVIEW, so insert, update and delete
            // rights are checked separately here and handed to the view as flags.
            ViewBag.IsInsertAllowed = wc.IsFunctionAllowed(Function.SETTINGS_SMTP, Operation.INSERT_NEW);
            ViewBag.IsUpdateAllowed = wc.IsFunctionAllowed(Function.SETTINGS_SMTP, Operation.UPDATE);
            ViewBag.IsDeleteAllowed = wc.IsFunctionAllowed(Function.SETTINGS_SMTP, Operation.DELETE);
            // Uses timecardDB directly, unlike the data actions, which open a context from the
            // Webclient.
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

			return View();
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.SETTINGS_SMTP, Operations = Operation.VIEW_OVERVIEW)]
        public ActionResult GetAuthMode(DataSourceLoadOptions loadOptions)
        {
            // The list is fixed in code; ids 1 and 2 are the values kept in the AuthMode setting,
            // and 1 is the fallback used by GetSettings and UpdateSettings.
            var result = new System.Collections.Generic.List<AuthModeView>();
            result.Add(new AuthModeView { Id = 1, Name = "Basic" });
            result.Add(new AuthModeView { Id = 2, Name = "Office365" });

            // DataSourceLoader applies the client's filter, sort and paging from loadOptions to
            // the two entries; ordering by Id first puts Basic before Office365 when no sort is
            // sent.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(result.OrderBy(t => t.Id), loadOptions)), "application/json");
        }

        /// <summary>
        /// Holt die Einstellungen für den SMTP Server.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.SETTINGS_SMTP, Operations = Operation.VIEW_OVERVIEW)]
        public ActionResult GetSettings()
        {
            // Filled field by field below; each field gets a fixed default when its tblSETTINGS
            // row is missing, so the client always receives every property set.
            SettingsSMTPView smtpSettings = new SettingsSMTPView();

            // Context holen.
            Webclient wc = HttpContext.Session["Webclient"] as Webclient;

            using (ContextTIMECARD ctx = wc.CreateAgentCtx())
            {
                // Hole die Einstellungen zum Server.

                // Adress
                string keySmtpServer = ctx.viewSettingsKeyname.FirstOrDefault().KeySmtpServer;
                // The key name comes from the first row of viewSettingsKeyname, queried again for
                // every setting; if that view returns no row, FirstOrDefault yields null and
                // reading the key throws.
                tblSETTINGS settings = ctx.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keySmtpServer));

                if(null == settings)
                {
                    // A missing row yields the literal "smtp server", not an empty string as the
                    // other text settings do.
                    smtpSettings.Serveradress = "smtp server";
                }
                else
                {
                    smtpSettings.Serveradress = settings.StringValue;
                }
                
                // SMTP Enabled
                string keySmtpEnabled = ctx.viewSettingsKeyname.FirstOrDefault().KeySmtpEnabled;
                settings = ctx.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keySmtpEnabled));

                if (null == settings)
                {
                    smtpSettings.Enabled = false;
                }
                else
                {
                    // A row whose BooleanValue is null counts as false, the same as no row at all.
                    smtpSettings.Enabled = settings.BooleanValue.GetValueOrDefault();
                }

                // SMTP Security
                string keySecurity = ctx.viewSettingsKeyname.FirstOrDefault().KeySmtpSecurity;
                settings = ctx.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keySecurity));

                if (null == settings)
                {
                    smtpSettings.Security = false;
                }
                else
                {
                    smtpSettings.Security = settings.BooleanValue.GetValueOrDefault();
                }

                // Port
                string keyPort = ctx.viewSettingsKeyname.FirstOrDefault().KeySmtpPort;
                settings = ctx.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyPort));

                if(null == settings)
                {
                    smtpSettings.Port = 0;
                }
                else
                {
                    // The port is read from the FloatValue column; no row or a null value gives 0,
                    // and UpdateSettings also stores 0 when no port was posted.
                    smtpSettings.Port = settings.FloatValue.GetValueOrDefault();   
                }
                
                // UserName
                string keyUserName = ctx.viewSettingsKeyname.FirstOrDefault().KeySmtpUser;
                settings = ctx.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyUserName));

                if(null == settings)
                {
                    smtpSettings.Username = "";
                }
                else
                {
                    // A null StringValue becomes "", so the client never receives null for the
                    // user name.
                    smtpSettings.Username = settings.StringValue ?? "";
                }
                
                // UserPassword
                string keyUserPassword = ctx.viewSettingsKeyname.FirstOrDefault().KeySmtpPassword;
                settings = ctx.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyUserPassword));

                // Both branches give an empty string, so the stored password is never returned.
                // With the IsNullOrEmpty check in UpdateSettings, a form posted back with this
                // blank field keeps the existing password.
                if (null == settings)
                {
                    smtpSettings.Password = "";
                }
                else
                {
                    smtpSettings.Password = "";
                }
                
                // Sender MailAdress
                string keySendMailAdress = ctx.viewSettingsKeyname.FirstOrDefault().KeySmtpSender;
                settings = ctx.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keySendMailAdress));

                if(null == settings)
                {
                    smtpSettings.SenderMailAdress = "";
                }
                else
                {
                    smtpSettings.SenderMailAdress = settings.StringValue ?? "";
                }

                // Certificate
                string keyUseCertificate = ctx.viewSettingsKeyname.FirstOrDefault().KeySmtpCert;
                settings = ctx.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyUseCertificate));

                if (null == settings)
                {
                    smtpSettings.Certificate = false;
                }
                else
                {
                    smtpSettings.Certificate = settings.BooleanValue.GetValueOrDefault();
                }

                // Certificate Path
                string keyCertificatePath = ctx.viewSettingsKeyname.FirstOrDefault().KeySmtpCertPath;
                settings = ctx.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyCertificatePath));

                if (null == settings)
                {
                    smtpSettings.CertificatePath = "";
                }
                else
                {
                    smtpSettings.CertificatePath = settings.StringValue ?? "";
                }

                // SMTP Authmode
                string keySmtpAuthMode = ctx.viewSettingsKeyname.FirstOrDefault().KeySmtpAuthMode;
                settings = ctx.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keySmtpAuthMode));

                if (null == settings)
                {
                    smtpSettings.AuthMode = 1;
                }
                else
                {
                    // GetValueOrDefault(1) maps a row with a null IntValue to 1 (Basic), matching
                    // the missing-row case.
                    smtpSettings.AuthMode = settings.IntValue.GetValueOrDefault(1);
                }

                // Office 365 AppId
                string keySMTP365AppId = ctx.viewSettingsKeyname.FirstOrDefault().KeySmtp365AppId;
                settings = ctx.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keySMTP365AppId));

                if (null == settings)
                {
                    smtpSettings.AppId365 = string.Empty;
                }
                else
                {
                    smtpSettings.AppId365 = settings.StringValue ?? "";
                }

                // Client Secret
                string keySMTP365ClientSecret = ctx.viewSettingsKeyname.FirstOrDefault().KeySmtp365ClientSecret;
                settings = ctx.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keySMTP365ClientSecret));

                // Like the password, the client secret always goes back empty, whether or not one
                // is stored.
                if (null == settings)
                {
                    smtpSettings.ClientSecret365 = string.Empty;
                }
                else
                {
                    smtpSettings.ClientSecret365 = "";
                }

                // Tenant
                string keySmtp365tenantId = ctx.viewSettingsKeyname.FirstOrDefault().KeySmtp365tenantId;
                settings = ctx.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keySmtp365tenantId));

                if (null == settings)
                {
                    smtpSettings.Tenant365 = string.Empty;
                }
                else
                {
                    smtpSettings.Tenant365 = settings.StringValue ?? "";
                }
            }

            // The context is already disposed here; smtpSettings holds only values read earlier,
            // so serializing it needs no database access.
            return Content(JsonConvert.SerializeObject(smtpSettings), "application/json");
        }

        /// <summary>
        /// Speichert die SMTP Einstellungen.
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.SETTINGS_SMTP, Operations = Operation.INSERT_NEW | Operation.UPDATE)]
        public ActionResult UpdateSettings(SettingsSMTPView settings)
        {
            // Starts as the success result with Code 0; the guard sets Code 10 and the catch sets
            // Code 12.
            ErrorResultView error = new ErrorResultView();
            error.Code = 0;
            error.Text = "Die Einstellungen wurde erfolgreich geändert.";

            // Only the server address is required up front; the other fields may be null and are
            // handled per setting below.
            if (null == settings || null == settings.Serveradress)
            {
                error.Code = 10;
                error.Text = "Die Einstellungen konnten nicht gespeichert werden.";
                return Content(JsonConvert.SerializeObject(error), "application/json");
            }

            try
            {
                // Context holen.
                Webclient wc = HttpContext.Session["Webclient"] as Webclient;

                // ctx is passed into every InsertOrCreate call and SaveChangesWithoutNotify is
                // called once at the end, so an exception in any earlier call jumps to the catch
                // before that save runs.
                using (ContextTIMECARD ctx = wc.CreateAgentCtx())
                {
                    // Adress
                    tblSETTINGS.InsertOrCreate(ctx.viewSettingsKeyname.FirstOrDefault().KeySmtpServer, 
                        settings.Serveradress, ctx);

                    // Port
                    tblSETTINGS.InsertOrCreate(ctx.viewSettingsKeyname.FirstOrDefault().KeySmtpPort, 
                        settings.Port.GetValueOrDefault(), ctx);

                    // SMTP Aktivieren
                    tblSETTINGS.InsertOrCreate(ctx.viewSettingsKeyname.FirstOrDefault().KeySmtpEnabled, 
                        settings.Enabled, ctx);

                    // SMTP Security
                    tblSETTINGS.InsertOrCreate(ctx.viewSettingsKeyname.FirstOrDefault().KeySmtpSecurity, 
                        settings.Security, ctx);

                    // UserName
                    tblSETTINGS.InsertOrCreate(ctx.viewSettingsKeyname.FirstOrDefault().KeySmtpUser, 
                        settings.Username, ctx);

                    // UserPassword
                    if (!string.IsNullOrEmpty(settings.Password))
                        tblSETTINGS.InsertOrCreate(ctx.viewSettingsKeyname.FirstOrDefault().KeySmtpPassword, 
                            settings.Password, ctx);

                    // Send MailAdress
                    tblSETTINGS.InsertOrCreate(ctx.viewSettingsKeyname.FirstOrDefault().KeySmtpSender, 
                        settings.SenderMailAdress, ctx);
                    
                    // Certifiacte key
                    tblSETTINGS.InsertOrCreate(ctx.viewSettingsKeyname.FirstOrDefault().KeySmtpCert, 
                        settings.Certificate, ctx);

                    // Certificate Path
                    tblSETTINGS.InsertOrCreate(ctx.viewSettingsKeyname.FirstOrDefault().KeySmtpCertPath,
                        settings.CertificatePath ?? "", ctx);
                    
                    // Values below 1 are raised to 1; for example, 0 or -3 becomes 1 (Basic),
                    // while values above 2 are stored as posted.
                    if(settings.AuthMode < 1)
                    {
                        settings.AuthMode = 1;
                    }

                    // SMTP AuthMode
                    tblSETTINGS.InsertOrCreate(ctx.viewSettingsKeyname.FirstOrDefault().KeySmtpAuthMode,
                        settings.AuthMode, ctx);

                    // Office 365 AppId
                    tblSETTINGS.InsertOrCreate(ctx.viewSettingsKeyname.FirstOrDefault().KeySmtp365AppId,
                        settings.AppId365, ctx);

                    // Client Secret Key
                    if (!string.IsNullOrEmpty(settings.ClientSecret365))
                        tblSETTINGS.InsertOrCreate(ctx.viewSettingsKeyname.FirstOrDefault().KeySmtp365ClientSecret,
                            settings.ClientSecret365, ctx);

                    // Tenant
                    tblSETTINGS.InsertOrCreate(ctx.viewSettingsKeyname.FirstOrDefault().KeySmtp365tenantId,
                        settings.Tenant365, ctx);

                    // Save without notify.
                    ctx.SaveChangesWithoutNotify();
                }
            }
            catch (System.Exception ex)
            {
                // Any failure lands here, including a missing Webclient or an empty
                // viewSettingsKeyname; the exception message is appended directly after the
                // sentence with no separator.
                error.Code = 12;
                error.Text = "Beim Speichern der Einstellungen ist ein Fehler aufgetreten." + ex.Message;
                return Content(JsonConvert.SerializeObject(error), "application/json");
            }

            // Reached only when every write and the save succeeded, so Code is still 0.
            return Content(JsonConvert.SerializeObject(error), "application/json");
        }

        /// <summary>
        /// Sende einen Test Email an eine bestimmte Adress.
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.SETTINGS_SMTP, Operations = Operation.INSERT_NEW | Operation.UPDATE)]
        public ActionResult SendTestMail(SettingsSMTPView settings)
        {
            // Code stays 0 on success and on failure alike; only Text tells the client which one
            // happened.
            ErrorResultView error = new ErrorResultView();
            error.Code = 0;
            error.Text = "Die Einstellungen wurde erfolgreich geändert.";

            try
            {
                // Context holen.
                Webclient wc = HttpContext.Session["Webclient"] as Webclient;

                using (ContextTIMECARD ctx = wc.CreateAgentCtx())
                {
                    // log.Fatal carries this progress message as well as the failure entry written
                    // in the catch.
                    log.Fatal("Test-E-Mail wird generiert...");

                    // A null settings object also fails on this line, with a
                    // NullReferenceException, and the catch turns it into the same kind of error
                    // text.
                    if (string.IsNullOrEmpty(settings.Serveradress))
                    {
                        throw new Exception("Die Adresse vom SMTP Server muss angegeben werden.");
                    }

                    // Only presence is checked, so a port of 0 passes.
                    if (!settings.Port.HasValue)
                    {
                        throw new Exception("Server SMTP Port muss angegeben werden.");
                    }

                    string body = "Diese Email wird verschickt, um zu prüfen, ob die Konfiguration korrekt ist.";
                    string subject = "timeCard SMTP Konfigurationstest";

                    // Only body, subject and TestMailAdress reach the stored procedure. The posted
                    // server, port and credentials are checked above but not passed on, and
                    // TestMailAdress itself is not checked.
                    ctx.uspSendEmailToSingleEmail(body, subject, settings.TestMailAdress);

                    // Reaching this point means the procedure call returned without an exception,
                    // not that the mail arrived, so the text points the user to the alarm messages
                    // and the outbox.
                    string retvalText = "Email-Sendungsversuch wurde durchgeführt." +
                                        "\nEs dauert bis zu einer Minute bis zum Erhalt der E-Mail." +
                                        "\nBitte prüfen Sie die timeCard Alarmmeldungen und den Postausgang auf eventuelle Fehlermeldungen.";

                    error.Text = retvalText;
                }
            }
            catch (Exception e)
            {
                // Only e.Message goes into the text returned to the client; the full exception,
                // including its stack trace, is written to the log.
                string info = string.Format("Email konnte nicht gesendet werden. {0}", e.Message);

                log.Fatal(info + e);

                error.Text = info;
            }


            // Single exit for both outcomes; the catch only rewrites Text.
            return Content(JsonConvert.SerializeObject(error), "application/json");
        }
    }
}
