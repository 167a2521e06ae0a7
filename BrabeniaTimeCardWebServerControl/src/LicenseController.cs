/*
 * Serves the licence settings page and the JSON endpoints behind it: listing stored, inactive and
 * ExchangeSync calendar licences, showing per-type totals and free counts, activating paid and
 * test licences, renewing tokens, and deleting, exporting and importing licence rows. Nearly every
 * action takes the Webclient kept in session under "Webclient" and opens a short-lived agent
 * context through CreateAgentCtx for its database work. Some settings and login reads go through
 * timecardDB instead. Most actions answer with an ErrorResultView serialized by Newtonsoft.Json,
 * where Code 0 means success and other codes mark the failure path taken. After a successful
 * activation or renewal, InitRightsManager is called again so the session's rights follow the
 * licences now stored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Net.NetworkInformation;
using System.Web;
using System.Web.Mvc;

using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using System.Threading.Tasks;
using System.Data.Entity.Infrastructure;
using System.Web.Hosting;
using System.IO;
using System.Text;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.EntityFramework;
using Newtonsoft.Json;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Security;
using Brabenia.TimeCard.DbMgr;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Brabenia.TimeCard.Core.Licence;
using System.Data.Entity;
using System.Text.Json.Nodes;
using System.Data.Entity.Core.Objects;
using TcCore.ExchangeSync;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// Controller behind the licence page's grid and dialogs. Access is gated either by
    /// TcUserAuthorizationFilter attributes or by explicit IsFunctionAllowed checks that throw a
    /// plain Exception.
    /// </summary>
    public class LicenseController : TcDbController
    {
        /// <summary>
        /// Renders the licence page, or the DemoVersion view when the demo setting is true. The
        /// ViewBag permission flags tell the view which grid operations to offer. ViewBag.Id
        /// carries the first stored licence id, or -1 when there is none or the lookup fails.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.LICENSEMANAGEMENT, Operations = Operation.READ)]
        // GET: License
        public ActionResult Index()
        {
            this.ViewBag.PageName = "Einstellungen Lizenz";

            // Set to false up front so the flag has a value even on the demo path, which returns
            // before the licence state is read.
            this.ViewBag.IsSBEActivated = false;

            // The session must hold a Webclient under this key; the value is used below without a
            // null check.
            Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;

            ViewBag.IsInsertAllowed = webclient.IsFunctionAllowed(Function.LICENSEMANAGEMENT, Operation.INSERT);
            ViewBag.IsUpdateAllowed = webclient.IsFunctionAllowed(Function.LICENSEMANAGEMENT, Operation.UPDATE);
            ViewBag.IsDeleteAllowed = webclient.IsFunctionAllowed(Function.LICENSEMANAGEMENT, Operation.DELETE);
            ViewBag.Name = Brabenia.TimeCard.WebServer.Data.Models.DbHelper.GetCurrentPersonName(timecardDB);

            int licenseid = -1;

            // A missing setting row and a null BooleanValue both give null here. Only an explicit
            // true switches to the demo view.
            bool? isDemo = timecardDB.tblSETTINGS.Where(t => t.Key == "timecard.web.isdemo").Select(t => t.BooleanValue).FirstOrDefault();

            if (isDemo.HasValue && isDemo.Value)
            {
                return View("DemoVersion");
            }

            // Refreshed before licstate is read, so the SmallbusinessEdition flag below comes from
            // the current state.
            webclient.RefreshLicenceStateLicenceState();
            TIMECARDEntities.LicenseState liscencestate = webclient.licstate;

            // HasFlag tests one bit only, so the page counts as SmallbusinessEdition even when
            // other licence flags are set as well.
            ViewBag.IsSBEActivated = liscencestate.HasFlag(TIMECARDEntities.LicenseState.SmallbusinessEditon);

            using (ContextTIMECARD agentTimeCardCtx = webclient.CreateAgentCtx())
            {
                try
                {
                    // Any() keeps FirstOrDefault from returning null and failing on .Id when the
                    // table is empty. Any exception is swallowed, which leaves licenseid at -1.
                    if (agentTimeCardCtx.tblLICENSE.Any())
                    {
                        licenseid = agentTimeCardCtx.tblLICENSE.FirstOrDefault().Id;
                    }
                }
                catch (Exception)
                {
                }
            }

            ViewBag.Id = licenseid;

            return View();
        }

        /// <summary>
        /// Per-controller list of temporary licence entries; in this controller only Delete touches
        /// it.
        /// </summary>
        List<LicenseTempView> TempLics = new List<LicenseTempView>();

        /// <summary>
        /// Builds the licence grid rows from three sources, in this order: licences in
        /// viewValidLicenses, licences in viewAllLicences whose key is not among the valid ones,
        /// and ExchangeSync calendar licences. DevExtreme's DataSourceLoader then applies the
        /// grid's paging, sorting and filtering from loadOptions to the in-memory list before it is
        /// serialized.
        /// </summary>
        [HttpGet]
        public ActionResult GetLicenses(DataSourceLoadOptions loadOptions)
        {
            Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;

            // Either READ right is enough here, while Index's attribute demands LICENSEMANAGEMENT
            // READ. Holding neither raises a plain Exception with a German message instead of
            // returning an error object.
            if (!(webclient.IsFunctionAllowed(Function.LICENSEMANAGEMENT, Operation.READ) || webclient.IsFunctionAllowed(Function.LICENSEADMINISTRATION, Operation.READ)))
            {
                throw new Exception("Sie sind nicht berechtigt diese Seite aufzurufen, bitte wenden Sie sich an den Systemadministrator. Benötiges Recht: timeCard Einrichten Lesen");
            }
            List<LicenseView> licsView = new List<LicenseView>();
            LicenseView view = null;

            using (ContextTIMECARD agentTimeCardCtx = webclient.CreateAgentCtx())
            {
                // Materialized with ToList, so the keys taken below form an in-memory sequence
                // that Entity Framework turns into an IN list in the viewAllLicences filter.
                var validLics = agentTimeCardCtx.viewValidLicenses.ToList();

                foreach (var lic in validLics)
                {
                    view = new LicenseView();
                    view.Id = lic.Id;

                    try
                    {
                        // Splits the key into groups of four for display. A 16-character key
                        // "ABCDEFGHIJKLMNOP" becomes "ABCD-EFGHIJKLMNOP", then
                        // "ABCD-EFGH-IJKLMNOP", then "ABCD-EFGH-IJKL-MNOP". Each Insert index
                        // counts the hyphens already added.
                        view.LicKey = lic.Key.Insert(4, "-").Insert(9, "-").Insert(14, "-");
                    }
                    catch
                    {
                        // A key shorter than 12 characters makes one of the Insert calls throw
                        // ArgumentOutOfRangeException, and a null key throws as well. In both
                        // cases the raw key is shown unchanged.
                        view.LicKey = lic.Key;
                    }
                    view.Count = lic.Count;
                    // A count of zero or below shows as an empty cell instead of 0.
                    view.CountString = lic.Count > 0 ? lic.Count.ToString() : string.Empty;
                    view.TypeName = GetLicenceName(lic.NameType);
                    view.ActivationDate = lic.ActivationDate;
                    view.LicenseExpirationDate = lic.LicenseExpirationDate;
                    view.TokenExpirationDate = lic.TokenExpiration;
                    // Valid licences get Active 0 while LicenseExpirationDate is still after the
                    // current time, and 2 once it has passed. The comparison uses DateTime.Now, so
                    // the time of day counts.
                    view.Active = lic.LicenseExpirationDate > DateTime.Now ? 0 : 2;
                    licsView.Add(view);
                }

                // These are the keys of the valid licences. The next loop skips them, so a licence
                // present in both views is listed once, with its valid-view values.
                var ids = validLics.Select(l => l.Key);

                foreach (var lic in agentTimeCardCtx.viewAllLicences.Where(l => !ids.Contains(l.Key)).ToList())
                {
                    view = new LicenseView();
                    view.Id = lic.Id;
                    try
                    {
                        view.LicKey = lic.Key.Insert(4, "-").Insert(9, "-").Insert(14, "-");
                    }
                    catch
                    {
                        view.LicKey = lic.Key;
                    }
                    view.Count = lic.Count;
                    view.CountString = lic.Count > 0 ? lic.Count.ToString() : string.Empty;
                    view.TypeName = GetLicenceName(lic.NameType);
                    view.ActivationDate = lic.ActivationDate;
                    view.LicenseExpirationDate = lic.LicenseExpirationDate;
                    view.TokenExpirationDate = lic.TokenExpiration;
                    // A licence outside the valid view gets 1 when its activation date lies after
                    // today and 2 otherwise; this loop never produces 0.
                    view.Active = lic.ActivationDate > DateTime.Today ? 1 : 2;
                    licsView.Add(view);
                }

                // ExchangeSync calendar licences do not come from the agent context. They are
                // appended from ExchangeSyncLicence.LicencesCal with synthetic ids.
                var exchangeCalLics = ExchangeSyncLicence.LicencesCal;
                // Synthetic ids count down as -100, -101, -102 and so on, so each ExchangeSync row
                // gets its own negative id.
                int id = -100;
                foreach (var elic in exchangeCalLics)
                {
                    // ValidTo.AddDays(1).AddSeconds(-1) turns a ValidTo at 00:00:00 into 23:59:59
                    // of that same day, and that value also serves as the token expiry. Active is
                    // 0 while ValidTo is today or later and 2 afterwards. LicKey holds the
                    // company, not a key, and CountString shows the user count even when it is 0.
                    var evelic = new LicenseView() { Id = id, LicKey = elic.Company, Count = elic.Users, CountString = elic.Users.ToString(), ActivationDate = elic.ValidFrom, LicenseExpirationDate = (elic.ValidTo.AddDays(1)).AddSeconds(-1), TokenExpirationDate = (elic.ValidTo.AddDays(1)).AddSeconds(-1), TypeName = "ExchangeSync Mitarbeiterlizenz", Active = elic.ValidTo >= DateTime.Today ? 0 : 2 };
                    licsView.Add(evelic);
                    id--;
                }
            }
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(licsView, loadOptions)), "application/json");
        }

        /// <summary>
        /// Maps NameType codes to German display names for the grid. Any code not listed, and null,
        /// is returned as it came in.
        /// </summary>
        private string GetLicenceName(string name)
        {
            switch (name)
            {
                case "SmallBusinessEditionTR": return "SmallBusinessEdition";
                case "FreeTestLicence": return "Testlizenz";
                case "NFRLicence": return "NFR Lizenz";
                case "TimerecordingBase": return "Zeiterfassung Basislizenz";
                case "Timerecording": return "Zeiterfassung Mitarbeiterlizenz";
                case "AccesscontrolBase": return "Zutrittskontrolle Basislizenz";
                case "Accesscontrol": return "Zutrittskontrolle Mitarbeiterlizenz";
                case "eAUBase": return "AU Basislizenz";
                case "eAU": return "AU Mitarbeiterlizenz";
                case "Lohn": return "Lohn Mitarbeiterlizenz";
                case "LohnBase": return "Lohn Basislizenz";
                case "ExchangeSync": return "ExchangeSync Calendar Mitarbeiterlizenz";
                case "ExchangeSyncBase": return "ExchangeSync Calendar Basislizenz";
                case "AutoResponder": return "ExchangeSync Autoresponder Mitarbeiterlizenz";
                case "AutoResponderBase": return "ExchangeSync Autoresponder Basislizenz";
                default: return name;
            }
        }

        /// <summary>
        /// Returns one licence's id, activation date and key, together with totals and free counts
        /// per licence type, as JSON. When LicenseId matches no row, the defaults stay: Id -1, the
        /// current time as activation date, and an empty key. The counts are filled either way.
        /// </summary>
        [HttpGet]
        public ActionResult GetLicById(int LicenseId, DataSourceLoadOptions loadOptions)
        {
            Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;

            if (!(webclient.IsFunctionAllowed(Function.LICENSEMANAGEMENT, Operation.READ) || webclient.IsFunctionAllowed(Function.LICENSEADMINISTRATION, Operation.READ)))
            {
                throw new Exception("Sie sind nicht berechtigt diese Seite aufzurufen, bitte wenden Sie sich an den Systemadministrator. Benötiges Recht: timeCard Einrichten Lesen");
            }

            LicenseView lic = new LicenseView()
            {
                Id = -1,
                ActivationDate = DateTime.Now,
                LicKey = string.Empty
            };

            using (ContextTIMECARD agentTimeCardCtx = webclient.CreateAgentCtx())
            {
                // Find looks the row up by primary key and returns null for an unknown id.
                var licDb = agentTimeCardCtx.tblLICENSE.Find(LicenseId);

                if (licDb != null)
                {
                    lic.Id = licDb.Id;
                    lic.ActivationDate = licDb.ActivationDate;
                    lic.LicKey = licDb.Key;
                }
            }

            // Each helper opens and disposes its own agent context and returns 0 on any failure,
            // so one failing count leaves the others intact.
            lic.SumLicAc = GetAcTotalLics();
            lic.SumLicTimerecording = GetTimerecordingTotalLics();
            lic.SumLicTA = GetTerminalAppTotalLics();
            lic.SumLiceAU = GetEAUTotalLics();
            lic.SumWageLic = GetWageTotalLics();
            lic.SumLicExchSyncCal = GetESCalTotalLics();
            lic.SumLicExchSyncAuto = GetESAutoTotalLics();

            lic.FreeLicAc = GetAcFreeLics();
            lic.FreeLicTimerecording = GetTimerecordingFreeLics();
            lic.FreeLicTA = GetTerminalAppFreeLics();
            lic.FreeLiceAU = GetEAUFreeLics();
            lic.FreeWageLic = GetWageFreeLics();
            lic.FreeLicExchSyncCal = GetESCalFreeLics();
            lic.FreeLicExchSyncAuto = GetESAutoFreeLics();

            return Content(JsonConvert.SerializeObject(lic), "application/json");
        }

        /// <summary>
        /// Removes the first TempLics entry whose LicCode equals key. When nothing matches, Remove
        /// gets null, finds nothing and leaves the list as it was. Nothing is returned to the
        /// client.
        /// </summary>
        [HttpDelete]
        [TcUserAuthorizationFilter(Function = Function.LICENSEMANAGEMENT, Operations = Operation.UPDATE | Operation.DELETE)]
        public async Task Delete(string key)
        {
            var item = new ErrorResultView() { Code = 0, Text = "Liste geleert" };

            var tempLic = TempLics.FirstOrDefault(lic => lic.LicCode == key);

            TempLics.Remove(tempLic);
        }   

        /// <summary>
        /// Activates a licence key the user typed in. It checks in order for client registration
        /// data, a contact person and a partner, and returns Code 1 with a message at the first one
        /// missing. It then gathers the consent flags, domain name and machine name, builds an
        /// ActivationInput4 and calls Licence.Activate. Success gives Code 0 with the newest
        /// licence id; activation errors and exceptions give Code 1.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> AddLicense(LicenseView licenseDetails)
        {
            Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;

            // Either INSERT right passes. Without both, the method throws instead of returning a
            // Code 1 result.
            if (!(webclient.IsFunctionAllowed(Function.LICENSEMANAGEMENT, Operation.INSERT) || webclient.IsFunctionAllowed(Function.LICENSEADMINISTRATION, Operation.INSERT)))
            {
                throw new Exception("Sie sind nicht berechtigt diese Seite aufzurufen, bitte wenden Sie sich an den Systemadministrator. Benötiges Recht: timeCard Einrichten Anlegen");
            }

            ErrorResultView result = new ErrorResultView();
            result.Code = 0;
            result.Text = "Neue Lizenz wurde aktiviert";
            // Id stays -1 on every path except a successful activation that finds licence rows.
            result.Id = -1;

            using (ContextTIMECARD agentTimeCardCtx = webclient.CreateAgentCtx())
            {
                try
                {
                    tblREGISTRATIONDATA regData = agentTimeCardCtx.GetClientRegistrationData();

                    if (regData is null)
                    {
                        result.Code = 1;
                        result.Text = "Ihre Registrierungsdaten müssen vor einer Aktivierung hinterlegt werden.";
                        return Content(JsonConvert.SerializeObject(result), "application/json");
                    }

                    int contactpersonId = 0;

                    // The settings key naming the contact person setting is read from
                    // viewSettingsKeyname through timecardDB, while the person check below runs on
                    // the agent context.
                    string keyContactPersonId = timecardDB.viewSettingsKeyname.Select(t => t.KeyContactPersonId).FirstOrDefault();

                    tblSETTINGS contactPersonIdSettings = timecardDB.tblSETTINGS.Where(t => t.Key == keyContactPersonId).FirstOrDefault();

                    if (contactPersonIdSettings != null)
                    {

                        // The stored IntValue must match an existing person. A null value or an id
                        // with no person ends with Code 1, the same as a missing setting.
                        if (agentTimeCardCtx.tblPERSON.Any(p => p.Id == contactPersonIdSettings.IntValue))
                        {
                            contactpersonId = contactPersonIdSettings.IntValue ?? 0;
                        }
                        else
                        {
                            result.Code = 1;
                            result.Text = "Eine Kontaktperson muss in den Registrierungsdaten hinterlegt werden.";
                            return Content(JsonConvert.SerializeObject(result), "application/json");
                        }
                    }
                    else
                    {
                        result.Code = 1;
                        result.Text = "Eine Kontaktperson muss in den Registrierungsdaten hinterlegt werden.";
                        return Content(JsonConvert.SerializeObject(result), "application/json");
                    }

                    string partnerToken = "";
                    var partner = agentTimeCardCtx.GetPartner();

                    // A partner passes if it has linked registration data or a non-blank token.
                    // The copied token may still be null or blank when only registration data is
                    // linked.
                    if (partner != null && (partner.refRegistrationData != null || !string.IsNullOrWhiteSpace(partner.PartnerToken)))
                    {
                        if (partner != null)
                        {
                            partnerToken = partner.PartnerToken;
                        }
                    }
                    else
                    {
                        result.Code = 1;
                        result.Text = "Kein Partner hinterlegt";
                        return Content(JsonConvert.SerializeObject(result), "application/json");
                    }

                    string maschinenname = "";

                    // If the machine name cannot be read, the error is logged and activation goes
                    // on with an empty name.
                    try
                    {

                        maschinenname = System.Environment.MachineName;
                    }
                    catch (Exception e)
                    {
                        log.Error(e);
                    }


                    bool marketing = false;

                    // SingleOrDefault throws when more than one consent row exists for this person
                    // and key; that exception reaches the general catch and gives Code 1. A stored
                    // consent overwrites Informing on the loaded regData entity, and a null
                    // BooleanValue counts as false.
                    tblUSERSETTINGS settingsInforming = agentTimeCardCtx.tblUSERSETTINGS.SingleOrDefault(x => x.refPerson == contactpersonId && x.Key == tblUSERSETTINGS.USER_HAS_GIVEN_CONSENT_FOR_IMPORTANT_INFORMATION);
                    if (settingsInforming != null) regData.Informing = settingsInforming.BooleanValue ?? false;


                    tblUSERSETTINGS settingsMarketing = agentTimeCardCtx.tblUSERSETTINGS.SingleOrDefault(x => x.refPerson == contactpersonId && x.Key == tblUSERSETTINGS.USER_HAS_GIVEN_CONSENT_FOR_GENERAL_INFORMATION);
                    if (settingsMarketing != null) marketing = settingsMarketing.BooleanValue ?? false;

                    string Domainname = string.Empty;

                    // FirstOrDefault is used directly, so an empty viewSettingsKeyname throws and
                    // ends in the general catch. When no setting row has that key, an empty server
                    // URL is sent.
                    string keyDomainName = agentTimeCardCtx.viewSettingsKeyname.FirstOrDefault().KeyDomainName;
                    var sett = agentTimeCardCtx.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyDomainName));
                    if (sett != null) Domainname = sett.StringValue;


                    // The client block is filled from the registration record, plus the partner
                    // token, the marketing consent read above and the domain name as server URL.
                    Licence.Responses.EnterpriseResult2 client = new Licence.Responses.EnterpriseResult2()
                    {
                        pCountry = regData.Country
                    ,
                        pEmail = regData.Email
                    ,
                        pFirstname = regData.Firstname
                    ,
                        pSurname = regData.Surname
                    ,
                        pStreet = regData.Street
                    ,
                        pPartnerCode = partnerToken
                    ,
                        pName = regData.CompanyName
                    ,
                        pPostalCode = regData.PostCode
                    ,
                        pInforming = regData.Informing
                    ,
                        pCity = regData.City
                    ,
                        pMarketing = marketing
                    ,
                        pServerURL = Domainname
                    };
                    // Intermediary starts as an empty object, so it is set even when no
                    // intermediary registration exists.
                    LicenceDataContracts.ActivationInput4 input = new LicenceDataContracts.ActivationInput4
                    {
                        Client = client,
                        Intermediary = new LicenceDataContracts.IntermediaryResult(),
                        maschineName = maschinenname,
                        tcVersion = TcCore.utils.Versioning.Version
                    };

                    tblREGISTRATIONDATA interData = agentTimeCardCtx.GetIntermediaryRegistrationData();

                    if (interData != null)
                    {
                        input.Intermediary =
                            new LicenceDataContracts.IntermediaryResult
                            {
                                pCountry = interData.Country
                        ,
                                pEmail = interData.Email
                        ,
                                pFirstname = interData.Firstname
                        ,
                                pSurname = interData.Surname
                        ,
                                pStreet = interData.Street
                        ,
                                pName = interData.CompanyName
                        ,
                                pPostalCode = interData.PostCode
                        ,
                                pCity = interData.City
                            };
                    }

                    input.pLicences = new List<LicenceDataContracts.LicenceCodeAndDate>();

                    // Normalises the typed key. The multiplication sign × becomes the letter x and
                    // hyphens are dropped, so "ABCD-EFGH-IJKL-MNOP" is sent as "ABCDEFGHIJKLMNOP",
                    // the unformatted form that GetLicenses splits again for display.
                    string lickey = licenseDetails.LicKey.Replace("×", "x").Replace("-", "");
                    // The chosen date is cut to midnight and then shifted by the server's current
                    // UTC offset. With an offset of +02:00, for example, the date is sent at 02:00
                    // of that day.
                    input.pLicences.Add(new LicenceDataContracts.LicenceCodeAndDate()
                    {
                        pLicenceCode = lickey,
                        pDate = licenseDetails.ActivationDate.Date.Add(DateTimeOffset.Now.Offset)
                    });


                    // Activate returns the errors per licence code; null or an empty list means
                    // success.
                    var errorlist = await Brabenia.TimeCard.Core.Licence.Licence.Activate(agentTimeCardCtx, input);
                    if (errorlist != null && errorlist.Count() > 0)
                    {
                        string message = "";
                        foreach (var error in errorlist)
                        {
                            // Each error adds the licence code, a localized message and the
                            // numeric code on its own line. All line breaks are turned into <br>
                            // afterwards so the text shows as HTML.
                            message += error.pLicenceCode + " - " + Brabenia.TimeCard.Language.ErrormessageHelper.GetErrorMessage(error.errorCode) + " " + Brabenia.TimeCard.Language.TextResource.Dlg_Lic_Errorcode + ": " + error.errorCode.ToString() + " " + System.Environment.NewLine;

                        }
                        result.Code = 1;
                        result.Text = ("Fehler beim Aktivieren folgender Lizenz: " + System.Environment.NewLine + message).Replace(System.Environment.NewLine, "<br>");
                    }
                    else
                    {
                        result.Code = 0;
                        result.Text = "Die Lizenz wurde erfolgreich aktiviert.";

                        // Any() guards FirstOrDefault; the row with the highest Id is reported as
                        // the new licence.
                        if (agentTimeCardCtx.tblLICENSE.Any())
                        {
                            result.Id = agentTimeCardCtx.tblLICENSE.OrderByDescending(data => data.Id).FirstOrDefault().Id;
                        }
                        // The rights manager is rebuilt from the first login record, so the
                        // session's rights reflect the licences now stored.
                        var logindata = timecardDB.viewLOGINDATA.FirstOrDefault();
                        webclient.InitRightsManager(logindata.UserName, logindata.PersonId, webclient.Elevated, timecardDB);
                    }
                }
                catch (TcCore.Licence.Http409ConfictException)
                {
                    // A licence server conflict gets its own localized text instead of exception
                    // details.
                    result.Code = 1;
                    result.Text = "Fehler beim Aktivieren der Lizenz: " + System.Environment.NewLine + Brabenia.TimeCard.Language.TextResource.Dlg_Licserver_409Conflict;
                    return Content(JsonConvert.SerializeObject(result));
                }
                catch (Exception e)
                {

                    result.Code = 1;
                    // The exception itself is serialized into the message. The Error handler logs
                    // each member that fails to serialize and marks it handled, and
                    // ReferenceLoopHandling.Ignore skips cycles, so such problems are passed over
                    // instead of stopping the serialization.
                    result.Text = "Fehler beim Aktivieren der Lizenz: " + System.Environment.NewLine + JsonConvert.SerializeObject(e, new JsonSerializerSettings
                    {
                        Formatting = Formatting.Indented,
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                        Error = (sender, args) =>
                        {
                            try
                            {
                                log.Warn(args.ErrorContext.Error.Message);
                            }
                            catch (Exception ex)
                            {
                                log.Fatal(ex);
                            }

                            args.ErrorContext.Handled = true;
                        }
                    });
                    log.Fatal("Fehler beim Aktivieren der Lizenz: " + result.Text);

                    return Content(JsonConvert.SerializeObject(result), "application/json");
                }
            }

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Total valid licences of type Timerecording, read from the Count output parameter that
        /// uspGetValidLicenseCount fills. Any failure is logged at debug level and yields 0. This
        /// includes the procedure failing and an output value that cannot be unboxed to int, such
        /// as DBNull.
        /// </summary>
        private int GetTimerecordingTotalLics()
        {
            int liccount = 0;

            Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;

            using (ContextTIMECARD agentTimeCardCtx = webclient.CreateAgentCtx())
            {

                ObjectParameter countLicAc = new ObjectParameter("Count", typeof(int));
                eLicenceType erg = new eLicenceType();


                string pLicenceType = null;
                try
                {
                    pLicenceType = "Timerecording";

                    agentTimeCardCtx.uspGetValidLicenseCount(pLicenceType, countLicAc);
                    if (countLicAc != null)
                    {
                        liccount = (int)countLicAc.Value;
                    }
                }
                catch (Exception e)
                {
                    log.Debug("Error CountLicenses: " + e);
                }
            }

            return liccount;
        }

        /// <summary>
        /// Same steps as GetTimerecordingTotalLics, for licence type TerminalApp. GetLicenceName
        /// has no display name for this type.
        /// </summary>
        private int GetTerminalAppTotalLics()
        {
            int liccount = 0;

            Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;

            using (ContextTIMECARD agentTimeCardCtx = webclient.CreateAgentCtx())
            {

                ObjectParameter countLicAc = new ObjectParameter("Count", typeof(int));
                eLicenceType erg = new eLicenceType();


                string pLicenceType = null;
                try
                {
                    pLicenceType = "TerminalApp";

                    agentTimeCardCtx.uspGetValidLicenseCount(pLicenceType, countLicAc);
                    if (countLicAc != null)
                    {
                        liccount = (int)countLicAc.Value;
                    }
                }
                catch (Exception e)
                {
                    log.Debug("Error CountLicenses: " + e);
                }
            }

            return liccount;
        }

        /// <summary>
        /// Same steps as GetTimerecordingTotalLics, for licence type Lohn, whose grid name is the
        /// Lohn employee licence.
        /// </summary>
        private int GetWageTotalLics()
        {
            int liccount = 0;

            Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;

            using (ContextTIMECARD agentTimeCardCtx = webclient.CreateAgentCtx())
            {

                ObjectParameter countLicAc = new ObjectParameter("Count", typeof(int));
                eLicenceType erg = new eLicenceType();

                string pLicenceType = null;
                try
                {
                    pLicenceType = "Lohn";

                    agentTimeCardCtx.uspGetValidLicenseCount(pLicenceType, countLicAc);
                    if (countLicAc != null)
                    {
                        liccount = (int)countLicAc.Value;
                    }
                }
                catch (Exception e)
                {
                    log.Debug("Error CountLicenses: " + e);
                }
            }

            return liccount;
        }

        /// <summary>
        /// Same steps as GetTimerecordingTotalLics, for licence type eAU; on any failure it yields
        /// 0.
        /// </summary>
        private int GetEAUTotalLics()
        {
            int liccount = 0;

            Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;

            using (ContextTIMECARD agentTimeCardCtx = webclient.CreateAgentCtx())
            {

                ObjectParameter countLicAc = new ObjectParameter("Count", typeof(int));
                eLicenceType erg = new eLicenceType();

                string pLicenceType = null;
                try
                {
                    pLicenceType = "eAU";

                    agentTimeCardCtx.uspGetValidLicenseCount(pLicenceType, countLicAc);
                    if (countLicAc != null)
                    {
                        liccount = (int)countLicAc.Value;
                    }
                }
                catch (Exception e)
                {
                    log.Debug("Error CountLicenses: " + e);
                }
            }

            return liccount;
        }

        /// <summary>
        /// Same steps as GetTimerecordingTotalLics, for licence type Accesscontrol.
        /// </summary>
        private int GetAcTotalLics()
        {
            int liccount = 0;

            Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;

            using (ContextTIMECARD agentTimeCardCtx = webclient.CreateAgentCtx())
            {

                ObjectParameter countLicAc = new ObjectParameter("Count", typeof(int));
                eLicenceType erg = new eLicenceType();


                string pLicenceType = null;

                try
                {
                    pLicenceType = "Accesscontrol";

                    agentTimeCardCtx.uspGetValidLicenseCount(pLicenceType, countLicAc);
                    if (countLicAc != null)
                    {
                        liccount = (int)countLicAc.Value;
                    }
                }
                catch (Exception e)
                {
                    log.Debug("Error CountLicenses: " + e);
                }
            }

            return liccount;
        }

        /// <summary>
        /// Same steps as GetTimerecordingTotalLics, for licence type ExchangeSync. This counts
        /// database licences only, not the entries from ExchangeSyncLicence.LicencesCal shown in
        /// the grid.
        /// </summary>
        private int GetESCalTotalLics()
        {
            int liccount = 0;

            Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;

            using (ContextTIMECARD agentTimeCardCtx = webclient.CreateAgentCtx())
            {

                ObjectParameter countLicAc = new ObjectParameter("Count", typeof(int));
                eLicenceType erg = new eLicenceType();


                string pLicenceType = null;
                try
                {
                    pLicenceType = "ExchangeSync";

                    agentTimeCardCtx.uspGetValidLicenseCount(pLicenceType, countLicAc);
                    if (countLicAc != null)
                    {
                        liccount = (int)countLicAc.Value;
                    }
                }
                catch (Exception e)
                {
                    log.Debug("Error CountLicenses: " + e);
                }
            }

            return liccount;
        }
        /// <summary>
        /// Same steps as GetTimerecordingTotalLics, for licence type AutoResponder.
        /// </summary>
        private int GetESAutoTotalLics()
        {
            int liccount = 0;

            Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;

            using (ContextTIMECARD agentTimeCardCtx = webclient.CreateAgentCtx())
            {

                ObjectParameter countLicAc = new ObjectParameter("Count", typeof(int));
                eLicenceType erg = new eLicenceType();


                string pLicenceType = null;
                try
                {
                    pLicenceType = "AutoResponder";

                    agentTimeCardCtx.uspGetValidLicenseCount(pLicenceType, countLicAc);
                    if (countLicAc != null)
                    {
                        liccount = (int)countLicAc.Value;
                    }
                }
                catch (Exception e)
                {
                    log.Debug("Error CountLicenses: " + e);
                }
            }

            return liccount;
        }

        /// <summary>
        /// Count from uspGetFreeLics for licence type Timerecording. The output parameter is
        /// handled as in the total helpers, and any failure yields 0.
        /// </summary>
        private int GetTimerecordingFreeLics()
        {
            int liccount = 0;

            Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;

            using (ContextTIMECARD agentTimeCardCtx = webclient.CreateAgentCtx())
            {

                ObjectParameter countLicAc = new ObjectParameter("Count", typeof(int));
                eLicenceType erg = new eLicenceType();


                string pLicenceType = null;
                try
                {
                    pLicenceType = "Timerecording";

                    agentTimeCardCtx.uspGetFreeLics(pLicenceType, countLicAc);
                    if (countLicAc != null)
                    {
                        liccount = (int)countLicAc.Value;
                    }
                }
                catch (Exception e)
                {
                    log.Debug("Error CountLicenses: " + e);
                }
            }

            return liccount;
        }
        /// <summary>
        /// Free count for licence type TerminalApp, taken from uspGetFreeLics in the same way.
        /// </summary>
        private int GetTerminalAppFreeLics()
        {
            int liccount = 0;

            Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;

            using (ContextTIMECARD agentTimeCardCtx = webclient.CreateAgentCtx())
            {

                ObjectParameter countLicAc = new ObjectParameter("Count", typeof(int));
                eLicenceType erg = new eLicenceType();


                string pLicenceType = null;
                try
                {
                    pLicenceType = "TerminalApp";

                    agentTimeCardCtx.uspGetFreeLics(pLicenceType, countLicAc);
                    if (countLicAc != null)
                    {
                        liccount = (int)countLicAc.Value;
                    }
                }
                catch (Exception e)
                {
                    log.Debug("Error CountLicenses: " + e);
                }
            }

            return liccount;
        }

        /// <summary>
        /// Free count for licence type eAU, taken from uspGetFreeLics in the same way.
        /// </summary>
        private int GetEAUFreeLics()
        {
            int liccount = 0;

            Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;

            using (ContextTIMECARD agentTimeCardCtx = webclient.CreateAgentCtx())
            {

                ObjectParameter countLicAc = new ObjectParameter("Count", typeof(int));
                eLicenceType erg = new eLicenceType();

                string pLicenceType = null;
                try
                {
                    pLicenceType = "eAU";

                    agentTimeCardCtx.uspGetFreeLics(pLicenceType, countLicAc);
                    if (countLicAc != null)
                    {
                        liccount = (int)countLicAc.Value;
                    }
                }
                catch (Exception e)
                {
                    log.Debug("Error CountLicenses: " + e);
                }
            }

            return liccount;
        }

        /// <summary>
        /// Free count for licence type Lohn, taken from uspGetFreeLics in the same way.
        /// </summary>
        private int GetWageFreeLics()
        {
            int liccount = 0;

            Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;

            using (ContextTIMECARD agentTimeCardCtx = webclient.CreateAgentCtx())
            {

                ObjectParameter countLicAc = new ObjectParameter("Count", typeof(int));
                eLicenceType erg = new eLicenceType();

                string pLicenceType = null;
                try
                {
                    pLicenceType = "Lohn";

                    agentTimeCardCtx.uspGetFreeLics(pLicenceType, countLicAc);
                    if (countLicAc != null)
                    {
                        liccount = (int)countLicAc.Value;
                    }
                }
                catch (Exception e)
                {
                    log.Debug("Error CountLicenses: " + e);
                }
            }

            return liccount;
        }

        /// <summary>
        /// Free count for licence type Accesscontrol, taken from uspGetFreeLics in the same way.
        /// </summary>
        private int GetAcFreeLics()
        {
            int liccount = 0;

            Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;

            using (ContextTIMECARD agentTimeCardCtx = webclient.CreateAgentCtx())
            {

                ObjectParameter countLicAc = new ObjectParameter("Count", typeof(int));
                eLicenceType erg = new eLicenceType();


                string pLicenceType = null;

                try
                {
                    pLicenceType = "Accesscontrol";

                    agentTimeCardCtx.uspGetFreeLics(pLicenceType, countLicAc);
                    if (countLicAc != null)
                    {
                        liccount = (int)countLicAc.Value;
                    }
                }
                catch (Exception e)
                {
                    log.Debug("Error CountLicenses: " + e);
                }
            }

            return liccount;
        }

        /// <summary>
        /// Free count for licence type ExchangeSync, taken from uspGetFreeLics in the same way.
        /// </summary>
        private int GetESCalFreeLics()
        {
            int liccount = 0;

            Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;

            using (ContextTIMECARD agentTimeCardCtx = webclient.CreateAgentCtx())
            {

                ObjectParameter countLicAc = new ObjectParameter("Count", typeof(int));
                eLicenceType erg = new eLicenceType();


                string pLicenceType = null;
                try
                {
                    pLicenceType = "ExchangeSync";

                    agentTimeCardCtx.uspGetFreeLics(pLicenceType, countLicAc);
                    if (countLicAc != null)
                    {
                        liccount = (int)countLicAc.Value;
                    }
                }
                catch (Exception e)
                {
                    log.Debug("Error CountLicenses: " + e);
                }
            }

            return liccount;
        }
        /// <summary>
        /// Free count for licence type AutoResponder, taken from uspGetFreeLics in the same way.
        /// </summary>
        private int GetESAutoFreeLics()
        {
            int liccount = 0;

            Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;

            using (ContextTIMECARD agentTimeCardCtx = webclient.CreateAgentCtx())
            {

                ObjectParameter countLicAc = new ObjectParameter("Count", typeof(int));
                eLicenceType erg = new eLicenceType();


                string pLicenceType = null;
                try
                {
                    pLicenceType = "AutoResponder";

                    agentTimeCardCtx.uspGetFreeLics(pLicenceType, countLicAc);
                    if (countLicAc != null)
                    {
                        liccount = (int)countLicAc.Value;
                    }
                }
                catch (Exception e)
                {
                    log.Debug("Error CountLicenses: " + e);
                }
            }

            return liccount;
        }

        /// <summary>
        /// Requests a test licence. It picks registration data, asks SQL Server for a sequential
        /// GUID to send as uuid, adds the newest partner's token if there is one, and calls
        /// ActivateTestLicence. Result codes: 11 for missing registration data, 13 for a database
        /// failure, 14 for errors returned by activation, 15 for an exception during activation,
        /// and 0 for success with the newest licence id.
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.LICENSEMANAGEMENT, Operations = Operation.UPDATE)]
        public async Task<ActionResult> AddTestLicense()
        {
            ErrorResultView result = new ErrorResultView();
            result.Code = 0;
            result.Text = "Testlizenz wurde aktiviert";
            result.Id = -1;

            string maschinenname = "";

            string uuid;
            Guid g = new Guid();
            g = new Guid();
            uuid = g.ToString();

            Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;
            using (ContextTIMECARD agentTimeCardCtx = webclient.CreateAgentCtx())
            {

                // Only registration rows without a linked partner qualify, and the highest Id
                // wins.
                var regData =
                    agentTimeCardCtx.tblREGISTRATIONDATA
                        .Where(data => data.tblPARTNER.Count() == 0) //NOTE: no premium partners bevorzugen
                        .OrderByDescending(data => data.Id)
                        .FirstOrDefault();

                if (regData is null)
                {
                    result.Code = 11;
                    result.Text = Brabenia.TimeCard.Language.TextResource.Dlg_RegistrationData_needed + " " + Brabenia.TimeCard.Language.TextResource.Dlg_ActivationError;
                    return Content(JsonConvert.SerializeObject(result), "application/json");
                }


                try
                {
                    maschinenname = System.Environment.MachineName;
                }
                catch (Exception e)
                {
                    log.Error(e);
                }

                try
                {
                    // Switches to the TIMECARD database and creates a temp table whose column
                    // defaults to NEWSEQUENTIALID. It inserts one row, reads its value into @uuid,
                    // drops the table and returns the value as ExistingID. SQL Server allows
                    // NEWSEQUENTIALID only as a column default, which is why the temp table is
                    // needed.
                    var code = "use TIMECARD\r\n" +
                        "\t                    CREATE TABLE #SequetialTable (ExistingID uniqueidentifier DEFAULT newSequentialID());\r\n" +
                        "\r\n" +
                        "\t                    INSERT INTO #SequetialTable DEFAULT VALUES;\r\n" +
                        "\t                    DECLARE @uuid uniqueidentifier;\r\n" +
                        "\t                    SELECT @uuid = ExistingID FROM #SequetialTable order by ExistingID desc;\r\n" +
                        "\r\n" +
                        "\t                    DROP TABLE #SequetialTable;\r\n" +
                        "\t                    Select @uuid as 'ExistingID';";

                    // First() throws when no row comes back. Like a connection failure, that ends
                    // with Code 13 and a generic localized database message.
                    uuid = agentTimeCardCtx.Database.SqlQuery<Guid>(code).First().ToString();

                }
                catch (Exception e)
                {
                    log.Error(e);
                    result.Code = 13;
                    result.Text = Brabenia.TimeCard.Language.TextResource.Dlg_DBError_Common;
                    return Content(JsonConvert.SerializeObject(result), "application/json");
                }


                string partnerToken = "";
                // Unlike AddLicense, a missing partner is allowed here; the partner code is then
                // an empty string.
                var partner = agentTimeCardCtx.tblPARTNER.OrderByDescending(data => data.Id).FirstOrDefault();
                if (partner != null)
                {
                    partnerToken = partner.PartnerToken;
                }

                LicenceDataContracts.ActivationTestLicenceInput2 input = new LicenceDataContracts.ActivationTestLicenceInput2
                {
                    pCountry = regData.Country
                ,
                    pEmail = regData.Email
                ,
                    pFirstname = regData.Firstname
                ,
                    pSurname = regData.Surname
                ,
                    pStreet = regData.Street
                ,
                    pPartnerCode = partnerToken
                ,
                    pName = regData.CompanyName
                ,
                    pPostalCode = regData.PostCode
                ,
                    pInforming = regData.Informing
                ,
                    pCity = regData.City,
                    uuid = uuid,
                    maschineName = maschinenname,
                    tcVersion = TcCore.utils.Versioning.Version
                };
                try
                {
                    var errorlist = await Brabenia.TimeCard.Core.Licence.Licence.ActivateTestLicence(agentTimeCardCtx, input);
                    if (errorlist != null && errorlist.Count() > 0)
                    {
                        string message = "";
                        foreach (var error in errorlist)
                        {
                            message += Brabenia.TimeCard.Language.ErrormessageHelper.GetErrorMessage(error.errorCode) + " " + Brabenia.TimeCard.Language.TextResource.Dlg_Lic_Errorcode + ": " + error.errorCode.ToString() + System.Environment.NewLine;
                        }

                        // Line breaks become <br> only after the whole message is built.
                        result.Code = 14;
                        result.Text = Brabenia.TimeCard.Language.TextResource.Dlg_Error_Activating_lics + System.Environment.NewLine + message;
                        result.Text = result.Text.Replace(System.Environment.NewLine, "<br>");
                    }
                    else
                    {
                        result.Code = 0;
                        result.Text = Brabenia.TimeCard.Language.TextResource.Dlg_Testlic_Activated;
                        if (agentTimeCardCtx.tblLICENSE.Any())
                        {
                            result.Id = agentTimeCardCtx.tblLICENSE.OrderByDescending(data => data.Id).FirstOrDefault().Id;
                        }
                        var logindata = timecardDB.viewLOGINDATA.FirstOrDefault();
                        webclient.InitRightsManager(logindata.UserName, logindata.PersonId, webclient.Elevated, timecardDB);
                    }

                }
                catch (TcCore.Licence.Http409ConfictException e)
                {
                    // Both catches give Code 15. The conflict case shows the localized 409 text;
                    // any other exception shows its JSON serialization.
                    log.Fatal(e);
                    result.Code = 15;
                    result.Text = Brabenia.TimeCard.Language.TextResource.Dlg_Licserver_Commonerror + "\n" + Brabenia.TimeCard.Language.TextResource.Dlg_Licserver_409Conflict;
                }
                catch (Exception e)
                {
                    log.Fatal(e);
                    result.Code = 15;
                    result.Text = Brabenia.TimeCard.Language.TextResource.Dlg_Licserver_Commonerror + "\n" + JsonConvert.SerializeObject(e);
                }


            }
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Exports all licence and token rows as an indented JSON file named Lics.export, in the
        /// LicenseExport shape that ImportLic reads back. Each row is copied column by column into
        /// a new entity, so related objects reachable from the tracked rows are not serialized.
        /// With no licence rows, no file is produced and the Code 0 JSON result is returned. An
        /// exception gives Code 16 with the exception text.
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.LICENSEMANAGEMENT, Operations = Operation.UPDATE)]
        public ActionResult ExportLic()
        {
            ErrorResultView result = new ErrorResultView();
            result.Code = 0;
            result.Text = "Lizenzen wurden erfolgreich exportiert";
            try
            {
                Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;
                using (ContextTIMECARD agentTimeCardCtx = webclient.CreateAgentCtx())
                {
                    if (agentTimeCardCtx.tblLICENSE.Count() > 0)
                    {
                        List<tblLICENSE> destLics = new List<tblLICENSE>();
                        List<tblLICENSETOKEN> destTokens = new List<tblLICENSETOKEN>();
                        foreach (var srcLic in agentTimeCardCtx.tblLICENSE)
                        {
                            destLics.Add(new tblLICENSE() { Id = srcLic.Id, ActivationDate = srcLic.ActivationDate, Count = srcLic.Count, Key = srcLic.Key, LicenceSignature = srcLic.LicenceSignature, LicenseExpirationDate = srcLic.LicenseExpirationDate, NameType = srcLic.NameType });
                        }
                        foreach (var token in agentTimeCardCtx.tblLICENSETOKEN)
                        {
                            destTokens.Add(new tblLICENSETOKEN() { Id = token.Id, refLicense = token.refLicense, Token = token.Token, TokenExpiration = token.TokenExpiration, TokenSignature = token.TokenSignature });
                        }
                        TcCore.Licence.ExportModels.LicenseExport licenseExport = new TcCore.Licence.ExportModels.LicenseExport();
                        licenseExport.Licence = destLics;
                        licenseExport.Token = destTokens;
                        string filename = "Lics.export";
                        string jsonString = JsonConvert.SerializeObject(licenseExport, Formatting.Indented, new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });

                        // The file is encoded as UTF-8, which matches the Encoding.UTF8 decoding
                        // in ImportLic.
                        return File(Encoding.UTF8.GetBytes(jsonString), "application/octet-stream", filename);
                    }
                }
            }
            catch (Exception e)
            {
                log.Fatal("Fehler bei dem Export von Lizenzen: " + e);
                result.Code = 16;
                result.Text = "Fehler bei dem Export von Lizenzen: " + e;
            }
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Shows the upload page for ImportLic.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.LICENSEMANAGEMENT, Operations = Operation.INSERT)]
        public ActionResult Import()
        {
            return View();
        }

        /// <summary>
        /// Replaces all stored licences and tokens with the contents of an uploaded export file
        /// inside one transaction. Existing rows are deleted and saved first, then the file is
        /// parsed and its rows are added. An empty licence list or any exception rolls the
        /// transaction back, which brings the previous rows back. Exceptions are rethrown after the
        /// rollback instead of being reported as a result.
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.LICENSEMANAGEMENT, Operations = Operation.UPDATE)]
        public ActionResult ImportLic()
        {
            // The upload must come in the form field "file". Without it, file is null and the
            // first access throws inside the try.
            var file = Request.Files["file"];
            ErrorResultView result = new ErrorResultView();
            result.Code = 0;
            result.Text = "Lizenzen wurden erfolgreich importiert";

            List<tblLICENSE> licsToImport = null;
            List<tblLICENSETOKEN> tokenToImport = null;
            System.Data.Entity.DbContextTransaction dbContextTransaction = null;

            try
            {
                Stream stream = file.InputStream;
                byte[] bytes;
                using (var binaryReader = new BinaryReader(stream))
                {
                    // Reads the whole stream in one call; the int cast limits this to streams
                    // under 2 GB.
                    bytes = binaryReader.ReadBytes((int)stream.Length);
                }

                string text = Encoding.UTF8.GetString(bytes);

                Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;

                using (ContextTIMECARD agentTimeCardCtx = webclient.CreateAgentCtx())
                {
                    dbContextTransaction = agentTimeCardCtx.Database.BeginTransaction();

                    // Tokens are removed before licences because tokens point to licences through
                    // refLicense.
                    agentTimeCardCtx.tblLICENSETOKEN.RemoveRange(agentTimeCardCtx.tblLICENSETOKEN);
                    agentTimeCardCtx.tblLICENSE.RemoveRange(agentTimeCardCtx.tblLICENSE);

                    // The deletions are saved inside the transaction, so a later rollback restores
                    // them.
                    agentTimeCardCtx.SaveChanges();

                    // The JSON is parsed only after the deletions, so a malformed file throws here
                    // and the catch rolls the deletions back.
                    TcCore.Licence.ExportModels.LicenseExport licenseExport = JsonConvert.DeserializeObject<TcCore.Licence.ExportModels.LicenseExport>(text);

                    licsToImport = licenseExport.Licence;
                    tokenToImport = licenseExport.Token;

                    // A file with an empty licence list would leave no licences at all, so this
                    // path rolls back and returns Code 11. A missing licence list makes Count()
                    // throw, which ends in the catch instead.
                    if (licsToImport.Count() == 0)
                    {
                        dbContextTransaction.Rollback();
                        result.Code = 11;
                        result.Text = "Lizenzen konnten nicht importiert werden";
                        return Content(JsonConvert.SerializeObject(result), "application/json");
                    }


                    agentTimeCardCtx.tblLICENSE.AddRange(licsToImport);
                    agentTimeCardCtx.tblLICENSETOKEN.AddRange(tokenToImport);

                    agentTimeCardCtx.SaveChanges();

                    // Commit makes the deletions and the imported rows permanent together.
                    dbContextTransaction.Commit();
                }
            }
            catch (Exception e)
            {
                // Rollback undoes everything written since BeginTransaction; the exception then
                // propagates to the caller.
                if (dbContextTransaction != null) dbContextTransaction.Rollback();
                throw e;
            }
            finally
            {
                // Dispose releases the transaction after a commit or rollback. The transaction is
                // null when the failure happened before BeginTransaction.
                dbContextTransaction?.Dispose();
            }

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Runs LicenceCheck.Check and turns the log entries it wrote into a report. Check receives
        /// five agent contexts, the flag true and an eAU context; a sixth context reads tblLOG
        /// afterwards. A return value below -1 gives Code 18. Otherwise the result is Code 0, with
        /// text built from the TokenRenewing log entries written since the check started.
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.LICENSEMANAGEMENT, Operations = Operation.DELETE)]
        public async Task<ActionResult> RenewLic()
        {
            ErrorResultView result = new ErrorResultView();
            result.Code = 0;
            result.Text = Brabenia.TimeCard.Language.ErrormessageHelper.GetErrorMessage(Brabenia.TimeCard.Language.ErrorCode.TEXTKEY_TOKENRENEWAL_SUCCESS);
            try
            {
                // Taken before the check, so the log query below only sees entries newer than this
                // moment. Any matching entries written in that window by other requests are picked
                // up too.
                DateTime datetimeBeforeCheck = DateTime.Now;
                Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;
                using (ContextTIMECARD agentTimeCardCtx = webclient.CreateAgentCtx())
                using (ContextTIMECARD agentTimeCardCtx2 = webclient.CreateAgentCtx())
                using (ContextTIMECARD agentTimeCardCtx3 = webclient.CreateAgentCtx())
                using (ContextTIMECARD agentTimeCardCtx4 = webclient.CreateAgentCtx())
                using (ContextTIMECARD agentTimeCardCtx5 = webclient.CreateAgentCtx())
                using (eAU_DbMgr.ContextEAU agenteAUCtx = new eAU_DbMgr.ContextEAU(webclient.InitConnectioneEAU()))
                using (ContextTIMECARD agentTimeCardCtx6 = webclient.CreateAgentCtx())
                {
                    var error = await TcCore.Licence.Task.LicenceCheck.Check(agentTimeCardCtx, agentTimeCardCtx2, agentTimeCardCtx3, agentTimeCardCtx5, true, agenteAUCtx, agentTimeCardCtx4);
                    // Return values of -1 and above count as a completed check; only values below
                    // -1, such as -2, are treated as failure.
                    if(error < -1) 
                    {
                        result.Code = 18;
                        result.Text = Brabenia.TimeCard.Language.ErrormessageHelper.GetErrorMessage(Brabenia.TimeCard.Language.ErrorCode.EXCEPTION_TOKENRENEWAL);
                    }
                    else
                    {
                        result.Code = 0;
                        result.Text = AddBr(Brabenia.TimeCard.Language.ErrormessageHelper.GetErrorMessage(Brabenia.TimeCard.Language.ErrorCode.TEXTKEY_TOKENRENEWAL_RESULT));
                        // Keeps entries newer than datetimeBeforeCheck with CallSite "License" and
                        // AdditionalInfo "TokenRenewing", read on the sixth context.
                        var logs = agentTimeCardCtx6.tblLOG.Where(l => l.LoggedOnDate > datetimeBeforeCheck && l.CallSite == "License" && l.AdditionalInfo == "TokenRenewing").ToList();
                        foreach (var logEntry in logs)
                        {
                            // Entries of type LicenceAndTokenError hold a JSON list of per-token
                            // results in Message, and each Value is expected to be a token GUID.
                            if (logEntry.Type == nameof(TcCore.Licence.LicenceAndTokenError))
                            {
                                var tokenErrors = JsonConvert.DeserializeObject<List<TcCore.Licence.LicenceAndTokenError>>(logEntry.Message);
                                foreach (var tokenError in tokenErrors)
                                {
                                    string licKey = null;
                                    try
                                    {
                                        // Maps the token GUID to its licence key by joining tokens
                                        // to licences on refLicense, then formats the key in
                                        // four-character groups. A Value that is not a GUID throws
                                        // FormatException, which is logged, and the raw Value is
                                        // shown instead.
                                        Guid guid = Guid.Parse(tokenError.Value);
                                        licKey = agentTimeCardCtx6.tblLICENSE.Join(agentTimeCardCtx6.tblLICENSETOKEN, l => l.Id, t => t.refLicense, (l, t) => new { l, t }).Where(wl => wl.t.Token == guid).Select(wl => wl.l.Key).FirstOrDefault();
                                        if (licKey != null)
                                        {
                                            licKey = licKey.Insert(4, "-").Insert(9, "-").Insert(14, "-");
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        log.Debug(JsonConvert.SerializeObject(e));
                                    }
                                    // Each per-token result appends one line ended by two breaks
                                    // through AddBr. OK results carry no key, while the other
                                    // reasons are prefixed with the key or the raw Value.
                                    if (tokenError.ReasonId == TcCore.Licence.ErrorCode.OK)
                                    {
                                        result.Text += AddBr(Brabenia.TimeCard.Language.ErrormessageHelper.GetErrorMessage(Brabenia.TimeCard.Language.ErrorCode.TEXTKEY_TOKENRENEWAL_SUCCESS));
                                    }
                                    else if (tokenError.ReasonId == TcCore.Licence.ErrorCode.UNEXPECTED)
                                    {
                                        result.Text += AddBr((licKey ?? tokenError.Value) + ": "+ Brabenia.TimeCard.Language.ErrormessageHelper.GetErrorMessage(Brabenia.TimeCard.Language.ErrorCode.TEXTKEY_TOKENRENEWAL_UNKNOWN));
                                    }
                                    else if (tokenError.ReasonId == TcCore.Licence.ErrorCode.LIC_EXPIRED)
                                    {
                                        result.Text += AddBr((licKey ?? tokenError.Value) + ": " + Brabenia.TimeCard.Language.ErrormessageHelper.GetErrorMessage(Brabenia.TimeCard.Language.ErrorCode.TEXTKEY_TOKENRENEWAL_LIC_EXPIRED));
                                    }
                                    else if (tokenError.ReasonId == TcCore.Licence.ErrorCode.TOKEN_EXPIRED)
                                    {
                                        result.Text += AddBr((licKey ?? tokenError.Value) + ": " + Brabenia.TimeCard.Language.ErrormessageHelper.GetErrorMessage(Brabenia.TimeCard.Language.ErrorCode.TEXTKEY_TOKENRENEWAL_TOKEN_UNAVAILABLE));
                                    }
                                    else if (tokenError.ReasonId == TcCore.Licence.ErrorCode.TOKEN_UNKNOWN)
                                    {
                                        result.Text += AddBr((licKey ?? tokenError.Value) + ": " + Brabenia.TimeCard.Language.ErrormessageHelper.GetErrorMessage(Brabenia.TimeCard.Language.ErrorCode.TEXTKEY_TOKENRENEWAL_TOKEN_UNKNOWN));
                                    }
                                    else if (tokenError.ReasonId == TcCore.Licence.ErrorCode.SKIP)
                                    {
                                        result.Text += AddBr("Übersprungen");
                                    }
                                    else if (tokenError.ReasonId == TcCore.Licence.ErrorCode.NUT_SERVICE_CONFLICT)
                                    {
                                        // A conflict replaces all the text collected so far with
                                        // this one line, while the other reasons append.
                                        result.Text = AddBr((licKey ?? tokenError.Value) + ": " + Brabenia.TimeCard.Language.TextResource.Dlg_Licserver_409Conflict);
                                    }
                                    else
                                    {
                                        result.Text += AddBr("Unbekannter Fehler");
                                    }
                                }
                            }
                            else if (logEntry.Type == typeof(TcCore.Licence.Http409ConfictException).FullName)
                            {
                                result.Text = Brabenia.TimeCard.Language.ErrormessageHelper.GetErrorMessage(Brabenia.TimeCard.Language.ErrorCode.EXCEPTION_LICSERVER_409CONFLICT);
                            }
                            else if (logEntry.Type == "Exception")
                            {
                                result.Text = "Exception:\n" + JsonConvert.SerializeObject(logEntry);
                            }
                            else
                            {
                                result.Text = "Unbekannter Fehler:\n" + JsonConvert.SerializeObject(logEntry);
                            }
                        }

                    }


                    // Runs after every completed check, whatever its result. It is skipped only
                    // when an exception jumps to the catch.
                    var logindata = timecardDB.viewLOGINDATA.FirstOrDefault();
                    webclient.InitRightsManager(logindata.UserName, logindata.PersonId, webclient.Elevated, timecardDB);
                }
            }
            catch (Exception e)
            {
                log.Fatal(e);

                // Any exception, including one thrown while the log entries are parsed, ends with
                // Code 18, the localized renewal error and the exception as JSON.
                result.Code = 18;
                result.Text = Brabenia.TimeCard.Language.ErrormessageHelper.GetErrorMessage(Brabenia.TimeCard.Language.ErrorCode.EXCEPTION_TOKENRENEWAL) + "\n" + JsonConvert.SerializeObject(e);
            }
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Appends two HTML line breaks, so "A" becomes "A&lt;br /&gt;&lt;br /&gt;". The renewal
        /// report is built from these pieces and shown as HTML.
        /// </summary>
        private string AddBr(string text)
        {
            return text + "<br /><br />";
        }

        /// <summary>
        /// Deletes every licence row whose key equals the selected licence's key with hyphens
        /// removed. An unknown id changes nothing and still returns Code 0. An exception returns
        /// Code 17 with the exception text.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.LICENSEMANAGEMENT, Operations = Operation.DELETE)]
        public ActionResult DeleteLic(int licId)
        {
            ErrorResultView result = new ErrorResultView();
            result.Code = 0;
            result.Text = "Lizenz wurde erfolgreich gelöscht";

            try
            {
                Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;
                using (ContextTIMECARD agentTimeCardCtx = webclient.CreateAgentCtx())
                {
                    var selectedLic = agentTimeCardCtx.tblLICENSE.Find(licId);
                    if (selectedLic != null)
                    {
                        // Keys are compared in hyphen-free form: a selected key stored as
                        // "ABCDEFGHIJKLMNOP" matches itself and every other row with that same
                        // key, so duplicates go together.
                        agentTimeCardCtx.tblLICENSE.RemoveRange(agentTimeCardCtx.tblLICENSE.Where(tlic => tlic.Key.Equals(selectedLic.Key.Replace("-", ""))));
                        agentTimeCardCtx.SaveChanges();
                    }
                }
            }
            catch (Exception e)
            {
                log.Debug(e);
                result.Code = 17;
                result.Text = "Lizenz konnte nicht gelöscht werden: " + e;
            }

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }
    }
}
