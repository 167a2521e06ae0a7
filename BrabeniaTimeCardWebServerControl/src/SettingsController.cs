/*
 * Serves an admin settings page and a JSON API behind it, both using the Webclient object kept in
 * the session for permission checks and database contexts. GetSettings reads each
 * installation-wide option by a key name taken from the first row of a key-name view, falls back
 * to a per-key default when a row is missing, and adds the active general free fields with their
 * installation values. UpdateSettings checks the posted view in a fixed order and returns an
 * ErrorResultView with a result code as soon as a check fails. Otherwise it writes every option
 * and free field through one agent context and saves once. When the server address differs from
 * the stored one, or none was stored, ConfigServerUrl then puts its host into the content security
 * policy header of the web terminal's web.config, and the client is told to log in again.
 */
using Newtonsoft.Json;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using System.Xml;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// Admin settings controller: reads and writes installation-wide options and free fields, and
    /// rewrites the web terminal's content security policy when the server address changes.
    /// </summary>
    public class SettingsController : TcDbController
    {
        /// <summary>
        /// Renders the settings page after the filter has checked read rights. The three ViewBag
        /// flags tell the view which insert, change and delete controls the current login may use,
        /// and no settings data is put into the ViewBag here.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.Einstellungen, Operations = Operation.Leserechte)]
        public ActionResult Index()
        {
            ViewBag.PageName = "Einstellungen";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB); 
            // The Webclient stored under the session key "Webclient" holds the rights of the
            // logged-in user and is read again by each action below.
            var loginData = HttpContext.Session["Webclient"] as Webclient;

            ViewBag.IsInsertAllowed = loginData.IsFunctionAllowed(Function.Einstellungen, Operation.Neuanlagen);
            ViewBag.IsUpdateAllowed = loginData.IsFunctionAllowed(Function.Einstellungen, Operation.Ändern);
            ViewBag.IsDeleteAllowed = loginData.IsFunctionAllowed(Function.Einstellungen, Operation.Löschen);

            return View();
        }

        /// <summary>
        /// This action has no authorization attribute, so its only permission check is the one
        /// inside the method. A missing right throws an exception instead of returning a result
        /// code.
        /// </summary>
        [HttpGet]
        public ActionResult GetSettings()
        {
            var loginData = HttpContext.Session["Webclient"] as Webclient;

            // Read access on either settings or system update is enough to load the data.
            if (!loginData.IsFunctionAllowed(Function.Einstellungen, Operation.Leserechte) && !loginData.IsFunctionAllowed(Function.SystemUpdate, Operation.Leserechte))
            {
                // The message names the settings read right even when the caller lacked both
                // rights checked above.
                throw new Exception($"Sie sind nicht berechtigt diese Seite aufzurufen, bitte wenden Sie sich an den Systemadministrator. Benötiges Recht: timeCard Einrichten Lesen");
            }

            // -1 stays in ReminderDays when the key is missing or holds no integer value.
            var loginView = new SettingsView
            { 
                ReminderDays = -1
            };
            // Key names and most values are read through this agent context, which is disposed
            // when the block ends. The free field definitions and the fixed-key flags further down
            // come from the inherited timecardDB instead.
            using (var db = loginData.CreateAgentCtx())
            {
                // Each key name comes from the first row of viewSettingsKeyname, and the view is
                // queried again for every key, so seventeen lookups run before any value is read.
                var manualServerUrlkey = db.viewSettingsKeyname.FirstOrDefault().KeyDomainName;
                var eloServerUrlkey = db.viewSettingsKeyname.FirstOrDefault().ELODomainName;
                var licenseMessagekey = db.viewSettingsKeyname.FirstOrDefault().LicenseMessageProfile;
                var bookingImageKey = db.viewSettingsKeyname.FirstOrDefault().KeyBookingImage;
                var requireStrongPasswordKey = db.viewSettingsKeyname.FirstOrDefault().KeyRequireStrongPassword;
                var halfHolidayAllowedKey = db.viewSettingsKeyname.FirstOrDefault().KeyHalfHolidayAllowed;
                var reminderDaysKey = db.viewSettingsKeyname.FirstOrDefault().KeyReminderDays;
                var fileAttachmentPathKey = db.viewSettingsKeyname.FirstOrDefault().KeyFileAttachmentPath;
                var hideBalanceOnTerminal = db.viewSettingsKeyname.FirstOrDefault().HideBalanceOnDevice;
                var transmitProjectsToLegacyDevicesKey = db.viewSettingsKeyname.FirstOrDefault().TransmitProjectsToLegacyDevices;
                var employeeIdAlphaKey = db.viewSettingsKeyname.FirstOrDefault().KeyEmployeeIdAlpha;
                var winAuthActiveKey = db.viewSettingsKeyname.FirstOrDefault().KeyWinAuthActive;
                var ldapPathKey = db.viewSettingsKeyname.FirstOrDefault().KeyLDAPPath;
                var winAuthPortKey = db.viewSettingsKeyname.FirstOrDefault().KeyWinAuthPort;
                var exchSyncDomainNamesKey = db.viewSettingsKeyname.FirstOrDefault().KeyExchangeSyncDomainNames;
                var monthEndClosingAutomaticKey = db.viewSettingsKeyname.FirstOrDefault().KeyMonthEndClosingAutomatic;
                var partnerSupportLinkKey = db.viewSettingsKeyname.FirstOrDefault().KeyPartnerSupportLink;
                // Settings rows are matched by exact key; if several rows share a key, whichever
                // row the query returns first is used.
                var manualServerUrl = db.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(manualServerUrlkey));
                if (manualServerUrl == null)
                {
                    // A missing row yields a fixed default string so the form field is never
                    // blank; an existing row whose StringValue is null passes null on.
                    loginView.ManualServerURL = "https://hierstehtihrhostname:undevtlPort"; 
                }
                else
                {
                    loginView.ManualServerURL = manualServerUrl.StringValue;
                }

                var eloServerUrl = db.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(eloServerUrlkey));
                if (eloServerUrl == null)
                {
                    loginView.ELOServerURL = string.Empty;
                }
                else
                {
                    loginView.ELOServerURL = eloServerUrl.StringValue;
                }

                var licenseMesasgeFilter = db.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(licenseMessagekey));
                if (licenseMesasgeFilter == null)
                {
                    // -1 is returned only when the row is missing; a row whose IntValue is null
                    // becomes 0 through GetValueOrDefault.
                    loginView.LicenseMessageProfile = -1;
                }
                else
                {
                    loginView.LicenseMessageProfile = licenseMesasgeFilter.IntValue.GetValueOrDefault();
                }

                var bookingImage = db.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(bookingImageKey));
                if (bookingImage == null)
                {
                    // Both a missing row and a row with a null BooleanValue give false.
                    loginView.BookingPictures = false;
                }
                else
                {
                    loginView.BookingPictures = bookingImage.BooleanValue.GetValueOrDefault();
                }

                var employeeIdAlpha = db.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(employeeIdAlphaKey));
                // Written as an explicit HasValue check, but the result matches GetValueOrDefault:
                // missing row or null value both give false.
                if (employeeIdAlpha == null || !employeeIdAlpha.BooleanValue.HasValue)
                {
                    loginView.IsEmployeeIdAlpha = false;
                }
                else
                {
                    loginView.IsEmployeeIdAlpha = employeeIdAlpha.BooleanValue.Value;
                }

                // hideBalanceOnTerminal holds the key name, while hideBalanceOnDevice holds the
                // settings row found for it.
                var hideBalanceOnDevice = db.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(hideBalanceOnTerminal));
                if (hideBalanceOnDevice != null)
                {
                    if (hideBalanceOnDevice.BooleanValue.HasValue)
                    {
                        loginView.HideBalanceOnTerminal = hideBalanceOnDevice.BooleanValue.Value;
                    }
                    else
                    {
                        loginView.HideBalanceOnTerminal = false;
                    }
                }
                else
                {
                    loginView.HideBalanceOnTerminal = false;
                }


                // These fixed-key settings are read through timecardDB, while UpdateSettings
                // writes them through the agent context.
                var bookingMap = timecardDB.tblSETTINGS.Where(t => t.Key == "timecard.web.showbookingmap").Select(t => t.BooleanValue).FirstOrDefault();
                // A missing row and a null value both read as false.
                loginView.BookingMap = bookingMap.HasValue && bookingMap.Value;

                var halfHolidayAllowed = db.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(halfHolidayAllowedKey));
                if (halfHolidayAllowed == null)
                {
                    // A missing row means half holidays are allowed; a row with a null value means
                    // they are not.
                    loginView.HalfHolidayAllowed = true;
                }
                else
                {
                    // For a present row, GetValueOrDefault turns a null value into false, unlike a
                    // missing row, which gives true above.
                    loginView.HalfHolidayAllowed = halfHolidayAllowed.BooleanValue.GetValueOrDefault();
                }

                // A stored 0 is passed on as 0; only a missing row or a null IntValue keeps the -1
                // set when the view was created.
                var reminderDays = db.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(reminderDaysKey));
                if (reminderDays != null)
                {
                    if(reminderDays.IntValue.HasValue)
                    {
                        loginView.ReminderDays = reminderDays.IntValue.Value;
                    }
                }              

                var fileAttachmentPath = db.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(fileAttachmentPathKey));
                if (fileAttachmentPath == null)
                {
                    // Without a stored row the path defaults to C:/Temp, written with forward
                    // slashes.
                    loginView.FileAttachmentPath = "C:/Temp";
                }
                else
                {
                    loginView.FileAttachmentPath = fileAttachmentPath.StringValue;
                }

                var transmitProjectsToLegacyDevices = db.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(transmitProjectsToLegacyDevicesKey));
                if (transmitProjectsToLegacyDevices == null)
                {
                    // Likewise, a missing row enables transmitting projects to legacy devices,
                    // while a null value disables it.
                    loginView.TransmitProjectsToLegacyDevices = true;
                }
                else
                {
                    loginView.TransmitProjectsToLegacyDevices = transmitProjectsToLegacyDevices.BooleanValue.GetValueOrDefault();
                }

                // The cast to bool? lets FirstOrDefault return null when no row exists, and that
                // reads as false.
                var hasCorrAppSetting = timecardDB.tblSETTINGS.Where(t => t.Key == "timecard.web.hascorrapp").Select(t => (bool?)t.BooleanValue).FirstOrDefault();
                loginView.HasCorrApp = hasCorrAppSetting.HasValue && hasCorrAppSetting.Value;

                // BooleanValue is already nullable here, so a missing row gives null without a
                // cast, and null reads as false.
                var carrAppBookingSetting = timecardDB.tblSETTINGS.Where(t => t.Key == "timecard.corrapp.bookings").Select(t => t.BooleanValue).FirstOrDefault();
                loginView.HasCorrAppBookings = carrAppBookingSetting.HasValue && carrAppBookingSetting.Value;

                var carrAppEvalSetting = timecardDB.tblSETTINGS.Where(t => t.Key == "timecard.corrapp.eval").Select(t => t.BooleanValue).FirstOrDefault();
                loginView.HasCorrAppEval = carrAppEvalSetting.HasValue && carrAppEvalSetting.Value;

                var carrAppPauseSetting = timecardDB.tblSETTINGS.Where(t => t.Key == "timecard.corrapp.pause").Select(t => t.BooleanValue).FirstOrDefault();
                loginView.HasCorrAppPause = carrAppPauseSetting.HasValue && carrAppPauseSetting.Value;

                var corrAppAZSetting = timecardDB.tblSETTINGS.Where(t => t.Key == "timecard.corrapp.azprofil").Select(t => (bool?)t.BooleanValue).FirstOrDefault();
                loginView.HasCorrAppAZProfil = corrAppAZSetting.HasValue && corrAppAZSetting.Value;

                // Collects one entry per general free field, whether or not an installation value
                // exists for it.
                var freeFields = new List<FreeFieldEntryView>();

                // Only active system_general fields are listed, ordered by OrderNo; AsNoTracking
                // keeps these reads out of change tracking.
                var query = from freeField in timecardDB.tblFREE_FIELD.AsNoTracking()
                            where freeField.eType == (int)FreeFieldType.system_general && freeField.Active
                            orderby freeField.OrderNo
                            select freeField;

                // Each field triggers its own lookup in tblFREEFIELD_INSTALLATION through the
                // agent context, so ten active fields mean ten further queries.
                foreach (var freeField in query)
                {
                    // Id -1 marks a field that has no installation value yet; the value then
                    // starts empty.
                    var freeFieldEntry = new FreeFieldEntryView
                    {
                        Id = -1,
                        FreeFieldId = freeField.Id,
                        DataType = freeField.eDataType,
                        Name = freeField.Name,
                        Lookup = freeField.Lookup,
                        Value = string.Empty
                    };

                    // Only the first installation row for each field is shown.
                    var freeFieldInstallation = db.tblFREEFIELD_INSTALLATION.FirstOrDefault(t => t.refFreeField == freeField.Id);
                    if (freeFieldInstallation != null)
                    {
                        freeFieldEntry.Id = freeFieldInstallation.Id;
                        freeFieldEntry.Value = freeFieldInstallation.Value;
                    }

                    freeFields.Add(freeFieldEntry);
                }

                // The array keeps the OrderNo order of the query above.
                loginView.FreeFields = freeFields.ToArray();

                var exchangeSyncDomainNames = db.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(exchSyncDomainNamesKey));
                if (exchangeSyncDomainNames == null)
                {
                    // A missing row gives an empty string, while a row whose StringValue is null
                    // passes null on.
                    loginView.ExchSyncDomainNames = "";
                }
                else
                {
                    loginView.ExchSyncDomainNames = exchangeSyncDomainNames.StringValue;
                }

                var monthEndClosingAutomatic = db.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(monthEndClosingAutomaticKey));
                if (monthEndClosingAutomatic == null || !monthEndClosingAutomatic.BooleanValue.HasValue)
                {
                    loginView.MonthEndClosingAutomatic = false;
                }
                else
                {
                    loginView.MonthEndClosingAutomatic = monthEndClosingAutomatic.BooleanValue.Value;
                }

                //Partner Support E-Mail
                var partnerSupportLink = db.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(partnerSupportLinkKey));
                if (partnerSupportLink == null)
                {
                    loginView.PartnerSupportLink = string.Empty;
                }
                else
                {
                    // A null stored link is returned as an empty string, so the client never
                    // receives null.
                    loginView.PartnerSupportLink = !string.IsNullOrEmpty(partnerSupportLink.StringValue) ? partnerSupportLink.StringValue : string.Empty;
                }
            }

            // The view is serialized with Json.NET and returned as raw content, so property names
            // follow SettingsView as Json.NET writes them.
            return Content(JsonConvert.SerializeObject(loginView), "application/json");
        }

        /// <summary>
        /// The filter is given the insert and change operations combined as flags. Result codes, in
        /// check order: 10 for a missing body or empty address, 12 for localhost, 10 for a
        /// malformed address, 13 for an IP host, 11 for the personnel-number rule, 15 or 14 for the
        /// support link, 20 for a non-https address, 12 for a failed save, then 999 or 0.
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.Einstellungen, Operations = Operation.Neuanlagen | Operation.Ändern)]
        public ActionResult UpdateSettings(SettingsView settings)
        {
            // The result starts as success with code 0; each failing check overwrites code and
            // text and returns at once.
            var result = new ErrorResultView
            {
                Code = 0,
                Text = "Die Einstellungen wurden erfolgreich geändert."
            };

            // A missing body or an empty server address is rejected before any other check.
            if (settings == null || string.IsNullOrEmpty(settings.ManualServerURL))
            {
                result.Code = 10;
                result.Text = "Die Einstellungen konnten nicht gespeichert werden.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            settings.ManualServerURL = settings.ManualServerURL.TrimEnd('/');

            // Kein localhost in der URL erlauben
            if (settings.ManualServerURL.ToLower().StartsWith("http://localhost") || settings.ManualServerURL.ToLower().StartsWith("https://localhost"))
            {
                result.Code = 12;
                result.Text = "localhost ist keine gültige Server URL";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // A malformed address is rejected here, before the try block below.
            if (!Uri.TryCreate(settings.ManualServerURL, UriKind.Absolute, out Uri webServerUri))
            {
                result.Code = 10;
                result.Text = "Die Einstellungen konnten nicht gespeichert werden.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // HostNameType tells a DNS name from a literal IPv4 or IPv6 address in the parsed URI.
            UriHostNameType hostNameType = webServerUri.HostNameType;

            // Bare IPv4 or IPv6 hosts are refused because the policy is written per host name.
            if(hostNameType == UriHostNameType.IPv4 || hostNameType == UriHostNameType.IPv6)
            {
                result.Code = 13;
                result.Text = "Die Webserver URL kann keine IPv4 oder IPv6 Adresse sein.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // Switching back to numeric personnel numbers is refused once any person has an
            // alphanumeric number; turning the option on is always allowed.
            if (!settings.IsEmployeeIdAlpha)
            {
                // The check runs against timecardDB, and one person with a non-empty
                // PersonalNoAlpha is enough to block the switch.
                var exist = timecardDB.tblPERSON.Where(t => !string.IsNullOrEmpty(t.PersonalNoAlpha)).Any();

                if (exist)
                {
                    result.Code = 11;
                    result.Text = "Die Personalnummer muss alphanumerisch bleiben, es gibt bereits alphanumerische Personalnummern.";
                    return Content(JsonConvert.SerializeObject(result), "application/json");
                }
            }

            // A bare "mailto:" counts as empty, passes validation and is stored unchanged.
            if (!string.IsNullOrWhiteSpace(settings.PartnerSupportLink) && !settings.PartnerSupportLink.Equals("mailto:"))
            {
                if (settings.PartnerSupportLink.StartsWith("mailto:"))
                {
                    var emailMask = "^mailto:[^\\s@]+@[^\\s@]+\\.[^\\s@]+$";

                    // Addresses containing the reserved vendor name are refused, in any letter
                    // case.
                    if (!Regex.IsMatch(settings.PartnerSupportLink, emailMask, RegexOptions.IgnoreCase) ||
                        settings.PartnerSupportLink.ToLower().Contains("tcvendor"))
                    {
                        result.Code = 15;
                        result.Text = "Die eingegebene Partnersupport E-Mail-Adresse ist ungültig.";
                        return Content(JsonConvert.SerializeObject(result), "application/json");
                    }

                }
                else
                {
                    // Anything other than a mailto link must be an absolute http or https URL; any
                    // other scheme or an unparsable value returns code 14.
                    if (Uri.TryCreate(settings.PartnerSupportLink, UriKind.Absolute, out var uriResult))
                    {
                        // The host is lowercased so the domain suffix checks below ignore letter
                        // case.
                        var host = uriResult.Host.ToLower();

                        // Hosts ending in the reserved vendor domains are refused, including their
                        // subdomains.
                        if ((uriResult.Scheme != Uri.UriSchemeHttp && uriResult.Scheme != Uri.UriSchemeHttps) ||
                            host.EndsWith("tcvendor.example") || host.EndsWith("tcvendor-de.example"))
                        {
                            result.Code = 14;
                            result.Text = "Die eingegebene Partnersupport URL ist ungültig.";
                            return Content(JsonConvert.SerializeObject(result), "application/json");
                        }
                    }
                    else
                    {
                        result.Code = 14;
                        result.Text = "Die eingegebene Partnersupport URL ist ungültig.";
                        return Content(JsonConvert.SerializeObject(result), "application/json");
                    }
                }
            }

            // Stays true unless a stored server address exists and equals the posted one; it
            // decides whether the policy is rewritten after saving.
            var manualUrl = true;

            

            // This https check comes after all other validations, so an http address reports only
            // code 20 and nothing is stored.
            if (settings.ManualServerURL.StartsWith("https://"))
            {
                try
                {
                    // A new agent context is created for the writes, separate from the one used in
                    // GetSettings, and disposed after SaveChanges.
                    using (var db = (HttpContext.Session["Webclient"] as Webclient).CreateAgentCtx())
                    {
                        var dbManualServerUrl = db.viewSettingsKeyname.FirstOrDefault().KeyDomainName;
                        var existingItem = db.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(dbManualServerUrl));
                        if (existingItem != null)
                        {
                            // With no stored server address, manualUrl stays true, so saving for
                            // the first time also rewrites the policy and returns code 999.
                            manualUrl = settings.ManualServerURL != existingItem.StringValue;
                        }
                        // InsertOrCreate is called once per key with the context it must use;
                        // strings, integers and booleans are passed as they come from the posted
                        // view, and SaveChanges is called only once, at the end of the block.
                        tblSETTINGS.InsertOrCreate(db.viewSettingsKeyname.FirstOrDefault().KeyDomainName, settings.ManualServerURL, db);
                        tblSETTINGS.InsertOrCreate(db.viewSettingsKeyname.FirstOrDefault().ELODomainName, settings.ELOServerURL, db);
                        tblSETTINGS.InsertOrCreate(db.viewSettingsKeyname.FirstOrDefault().LicenseMessageProfile, settings.LicenseMessageProfile, db);
                        tblSETTINGS.InsertOrCreate(db.viewSettingsKeyname.FirstOrDefault().KeyBookingImage, settings.BookingPictures, db);
                        tblSETTINGS.InsertOrCreate(db.viewSettingsKeyname.FirstOrDefault().KeyHalfHolidayAllowed, settings.HalfHolidayAllowed, db);
                        // If the client sends back the -1 that GetSettings uses for a missing
                        // value, -1 is stored as the reminder-days value.
                        tblSETTINGS.InsertOrCreate(db.viewSettingsKeyname.FirstOrDefault().KeyReminderDays, settings.ReminderDays, db);
                        tblSETTINGS.InsertOrCreate(db.viewSettingsKeyname.FirstOrDefault().KeyFileAttachmentPath, settings.FileAttachmentPath, db);
                        tblSETTINGS.InsertOrCreate(db.viewSettingsKeyname.FirstOrDefault().HideBalanceOnDevice, settings.HideBalanceOnTerminal, db);
                        tblSETTINGS.InsertOrCreate(db.viewSettingsKeyname.FirstOrDefault().KeyEmployeeIdAlpha, settings.IsEmployeeIdAlpha, db);
                        tblSETTINGS.InsertOrCreate(db.viewSettingsKeyname.FirstOrDefault().TransmitProjectsToLegacyDevices, settings.TransmitProjectsToLegacyDevices, db);

                        // The fixed-key flags are written through the agent context, although
                        // GetSettings reads them through timecardDB.
                        tblSETTINGS.InsertOrCreate("timecard.web.showbookingmap", settings.BookingMap, db);

                        tblSETTINGS.InsertOrCreate("timecard.web.hascorrapp", settings.HasCorrApp, db);

                        tblSETTINGS.InsertOrCreate("timecard.corrapp.bookings", settings.HasCorrAppBookings, db);

                        tblSETTINGS.InsertOrCreate("timecard.corrapp.eval", settings.HasCorrAppEval, db);

                        tblSETTINGS.InsertOrCreate("timecard.corrapp.pause", settings.HasCorrAppPause, db);

                        tblSETTINGS.InsertOrCreate("timecard.corrapp.azprofil", settings.HasCorrAppAZProfil, db);

                        tblSETTINGS.InsertOrCreate(db.viewSettingsKeyname.FirstOrDefault().KeyExchangeSyncDomainNames, settings.ExchSyncDomainNames, db);

                        //Monat automatisch abschließen
                        tblSETTINGS.InsertOrCreate(db.viewSettingsKeyname.FirstOrDefault().KeyMonthEndClosingAutomatic, settings.MonthEndClosingAutomatic, db);

                        // A null support link is stored as an empty string, so the setting row is
                        // kept with no link.
                        tblSETTINGS.InsertOrCreate(db.viewSettingsKeyname.FirstOrDefault().KeyPartnerSupportLink, settings.PartnerSupportLink != null ? settings.PartnerSupportLink : string.Empty, db);

                        // Rows are matched by FreeFieldId; the Id sent by the client is not used,
                        // and -1 entries create a new installation row.
                        if (settings.FreeFields != null)
                        {
                            // Entries are processed in the order the client sent them, each with
                            // its own lookup by FreeFieldId.
                            for (int i = 0; i < settings.FreeFields.Length; i++)
                            {
                                int freeFieldId = settings.FreeFields[i].FreeFieldId;

                                var free = db.tblFREEFIELD_INSTALLATION.FirstOrDefault(t => t.refFreeField == freeFieldId);

                                if (free != null)
                                {
                                    // A null value is stored as an empty string, so a cleared
                                    // field keeps its row.
                                    free.Value = settings.FreeFields[i].Value ?? string.Empty;
                                }
                                else
                                {
                                    // A new installation row only gets the field reference and
                                    // value; nothing else from the posted entry is copied.
                                    free = new tblFREEFIELD_INSTALLATION
                                    {
                                        refFreeField = settings.FreeFields[i].FreeFieldId,
                                        Value = settings.FreeFields[i].Value ?? string.Empty
                                    };
                                    db.tblFREEFIELD_INSTALLATION.Add(free);
                                }
                            }
                        }

                        // All settings and free-field changes of this request are saved here
                        // through the agent context.
                        db.SaveChanges();
                    }
                }
                catch (Exception)
                {
                    // Code 12 is also used for the localhost rejection, so the code alone does not
                    // tell the client which failure occurred.
                    result.Code = 12;
                    // The exception itself is discarded, and nothing from the request has been
                    // saved when it comes from SaveChanges.
                    result.Text = "Beim Speichern der Einstellungen ist ein Fehler aufgetreten.";

                    return Content(JsonConvert.SerializeObject(result), "application/json");
                }

                // The policy is rewritten only after the save succeeded, and result code 999 tells
                // the client it must log in again.
                if (manualUrl)
                {
                    // The trimmed address is passed on. This call sits outside the try block, so
                    // an exception from rewriting web.config leaves UpdateSettings after the
                    // settings have already been saved.
                    ConfigServerUrl(settings.ManualServerURL);
                    result.Code = 999;
                    result.Text = "Aufgrund der Änderung der Webserver-Adresse wird der Webserver automatisch neu gestartet. Sie müssen sich daher erneut an timeCard anmelden";
                }
            }
            else
            {
                // Only reached after all earlier checks passed, so an http address with every
                // other value valid still saves nothing.
                result.Code = 20;
                result.Text = "Achtung: Die Webserver URL muss mit 'https://' beginnen. Die Einstellungen wurden nicht gespeichert.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // Reached with code 0 when the address is unchanged, or 999 when the policy was
            // rewritten.
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Regenerates the content security policy from a fixed template and writes it into the web
        /// terminal's web.config, so any manual change to that header value is replaced.
        /// </summary>
        private void ConfigServerUrl(string serverurl)
        {
            // A server address that is not an absolute URI leaves web.config untouched without
            // reporting it.
            if (Uri.TryCreate(serverurl, UriKind.Absolute, out var result))
            {
                var policy = "default-src 'self' #SERVER_URL#; script-src 'self' 'unsafe-inline' 'unsafe-eval' cdnjs.cloudflare.com 127.0.0.1:8800 devserver.example:8801; connect-src 'self' license01.tcvendor.example *.datev.de support.tcvendor.example; img-src 'self' *.openstreetmap.de data:; style-src 'self' 'unsafe-inline';base-uri 'self';form-action 'self'";
                policy = policy.TrimEnd('/').Replace("#SERVER_URL#", result.Host + ":*");

                // The policy lives in the WebTerminal folder under the installation path, not in
                // this application's own configuration.
                string webclientPath = System.IO.Path.Combine((HttpContext.Session["Webclient"] as Webclient).Config.Get(Core.Settings.InstallationPath), @"WebTerminal");

                // The file is loaded and saved again in full; only the one attribute value below
                // changes in the document.
                XmlDocument doc = new XmlDocument();
                doc.Load(System.IO.Path.Combine(webclientPath, @"web.config"));
                // Only the first Content-Security-Policy header entry is rewritten; a web.config
                // without that entry makes the indexer fail.
                var node = doc.DocumentElement.SelectNodes("/configuration/system.webServer/httpProtocol/customHeaders/add[@name='Content-Security-Policy']")[0];
                // The whole value attribute is replaced, not merged with the existing policy.
                node.Attributes["value"].Value = policy;

                // The file is written back to the same path it was loaded from, overwriting it.
                doc.Save(System.IO.Path.Combine(webclientPath, @"web.config"));
            }
        }
    }
}
