/*
 * Serves the sick-note pages: it lists illnesses with their messages and certificate states as
 * JSON for grids, records new sick-note messages and certificates, uploads and serves certificate
 * images, prints a certificate as PDF, and reads and writes the module settings. Most actions
 * first build the list of person ids the session's Webclient may see, and they refuse or skip
 * anything outside it. Writes go to timecardDB. For illnesses whose eAUAllowed is true,
 * TransferIllnesToeAU also copies them into a second database, opened per call through ContextEAU.
 * SubmitSickNote and AddAU save first, then refresh sick days, transfer and raise user
 * notifications, in that order.
 */
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using eAU_DbMgr;
using Newtonsoft.Json;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.EAU;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public partial class IllnessController : TcDbController
    {
        /// <summary>
        /// Filled by GetAttachmentPath on its first successful lookup with the attachment root plus
        /// a folder named after one person; stays null while the root setting is missing.
        /// </summary>
        private string AttachmentPath; // Specifies path of the current person

        // =============================================================================================

        [TcUserAuthorizationFilter(Function = Function.AUManager, Operations = Operation.Read)]
        public ActionResult Index(int? id, bool? onlySelf)
        {
            // The Webclient kept in the session answers every permission check and builds the eAU
            // connection used below.
            Webclient cl = HttpContext.Session["Webclient"] as Webclient;

            // Create and Update rights are checked separately because the action filter only
            // demands Read.
            ViewBag.IsInsertAllowed = cl.IsFunctionAllowed(Function.AUManager, Operation.Create);
            ViewBag.IsUpdateAllowed = cl.IsFunctionAllowed(Function.AUManager, Operation.Update);

            // A missing id becomes 0, and GetSickNotes only narrows to one illness when illnessId
            // is above 0.
            int selectedId = id.HasValue ? id.Value : 0;

            ViewBag.PageName = Brabenia.TimeCard.Illness.Illness.DisplayPage;
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            ViewBag.CurrentPersonId = DbHelper.GetCurrentPersonId(timecardDB);
            ViewBag.IllnessId = selectedId;
            bool selfonly = false;

            if (onlySelf.HasValue)
            {
                selfonly = onlySelf.Value;
            }

            ViewBag.OnlySelf = selfonly;

            // Fallbacks for an unreachable eAU database or a missing settings row: 14 selectable
            // days back and eAU 2.0 off.
            bool useEAU_2_0 = false;
            int maxDaysBeforeToday = 14;

            try
            {
                // The eAU database is opened just for this read. Any exception, including a failed
                // connection, is swallowed by the empty catch, so the page still renders with the
                // fallbacks.
                using (ContextEAU aucontext = new ContextEAU(cl.InitConnectioneEAU()))
                {
                    // ************************************************
                    // Limitation of the selection of the date settings
                    eAU_Entity.EntityFramework.tblSETTING setting = aucontext.tblSETTINGS.FirstOrDefault();

                    if (setting != null)
                    {
                        maxDaysBeforeToday = setting.MaxDaysBeforeToday;
                        // eAU 2.0 mode is on from the configured switch date onward, compared with
                        // today's date without time, so a switch date equal to today already
                        // counts.
                        useEAU_2_0 = DateTime.Today >= setting.eAU_2_0;
                    }
                }
            }
            catch
            {
            }

            ViewBag.UseEAU_2_0 = useEAU_2_0;
            ViewBag.MaxDaysBeforeToday = maxDaysBeforeToday;

            // ************************************************

            return View();
        }

        [TcUserAuthorizationFilter(Function = Function.AUManager, Operations = Operation.Read | Operation.Create | Operation.Update | Operation.Configure)]
        public ActionResult EAUManager()
        {
            ViewBag.PageName = Brabenia.TimeCard.Illness.Illness.EAUManager;
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

            // Build the transfer url
            string keyDomainName = timecardDB.viewSettingsKeyname.FirstOrDefault().KeyDomainName;
            // The domain setting is found through a key name taken from the settings key view.
            // Without a non-empty value no link can be built, so a separate view is returned
            // instead.
            tblSETTINGS domainSetting = timecardDB.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyDomainName));
            if (domainSetting == null || String.IsNullOrEmpty(domainSetting.StringValue))
            {
                return View("DomainNameMissing");
            }

            // Only the scheme of the current request is reused, so the link matches http or https
            // of this page, while host and port come from settings.
            Uri solOri = Request.Url;
            // The port defaults to 4447 and is replaced only when the eAU port setting exists and
            // holds an integer.
            int port = 4447;
            uspGetSettings_Result portSetting = timecardDB.uspGetSettings(timecardDB.viewSettingsKeyname.FirstOrDefault().eAUPort).FirstOrDefault();
            if (portSetting != null)
            {
                if (portSetting.IntValue.HasValue)
                {
                    port = portSetting.IntValue.Value;
                }
            }

            // The placeholder is overwritten at once by the stored domain value.
            string host = "keinHostnameInSettings";
            host = domainSetting.StringValue;

            // UriBuilder parses the stored value, so a bare host name and a full URL with scheme
            // and path both reduce to just the host on the next line.
            UriBuilder sol = new UriBuilder(host);

            host = sol.Host;
            // A new random secret is generated on every visit, and a one-time code is computed
            // from it for the current UTC time.
            string secret = Brabenia.TimeCard.Core.Totp.Base32.Random(20);
            var actual = new Brabenia.TimeCard.Core.Totp.Totp(secret, "timeCard", 1, Brabenia.TimeCard.Core.Totp.Digest.Sha256, 6);
            var now = DateTime.Now.ToUniversalTime();

            // The code string is parsed to an int for the URL; if parsing fails, code stays 0.
            int.TryParse(actual.At(now), out var code);

            Webclient cl = HttpContext.Session["Webclient"] as Webclient;

            try
            {
                using (ContextEAU aucontext = new ContextEAU(cl.InitConnectioneEAU()))
                {
                    try
                    {
                        // Upsert of the single row keyed Secret: created when missing, otherwise
                        // overwritten, together with the UTC time the code was computed for.
                        eAU_Entity.EntityFramework.tblCONFIGURATION config = aucontext.tblCONFIGURATIONs.Where(x => x.Key == "Secret").FirstOrDefault();
                        if (config == null)
                        {
                            config = new eAU_Entity.EntityFramework.tblCONFIGURATION { Key = "Secret" };
                            aucontext.tblCONFIGURATIONs.Add(config);
                        }

                        config.StringValue = secret;
                        config.TimestampValue = now;
                        aucontext.SaveChanges();
                    }
                    catch (Exception ex)
                    {
                        // Failures are only logged at debug level, and the link is still built
                        // even though the secret was not stored.
                        log.Debug("Exception 1 " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Debug("Exception 2 " + ex.Message);
            }

            string url = solOri.Scheme + "://" + host + ":" + port.ToString() + "?key=" + code.ToString();
            ViewBag.Url = url;
            return View();
        }

        [TcUserAuthorizationFilter(Function = Function.AUManager, Operations = Operation.Read)]
        public ActionResult DisplayAUImage(int? id)
        {
            // The id here is an illness state id. It is resolved to its illness to find the owning
            // person for the rights check.
            Webclient hc = HttpContext.Session["Webclient"] as Webclient;
            bool allowAllTeams = hc.IsFunctionAllowed(Function.AUManager, Operation.SelectAllTeams);
            bool allowAllDepartments = hc.IsFunctionAllowed(Function.AUManager, Operation.SelectAllDepartments);
            List<int> allowedPersons = DbHelper.GetAllowedPersons(timecardDB, allowAllTeams, allowAllDepartments, true);

            ltblILLNESS_STATE aUState = timecardDB.ltblILLNESS_STATE.Where(t => t.Id == id).FirstOrDefault();
            if (aUState  == null)
            {
                // Problems are reported by throwing, so the caller gets an error response rather
                // than a file.
                throw new Exception(Brabenia.TimeCard.Illness.Illness.ErrorSickNoteNotFound);
            }

            int personId;
            personId = aUState.tblILLNESS.refPerson;

            if (!allowedPersons.Contains(personId))
            {
                throw new Exception(Brabenia.TimeCard.Illness.Illness.MissingRights);
            }

            // Only the first attachment of the state is served.
            var attachment = aUState.tblFILEATTACHMENT.FirstOrDefault();

            if (attachment == null)
            {
                throw new Exception(Brabenia.TimeCard.Illness.Illness.ErrorNoImage);
            }

            // The folder comes from GetAttachmentPath for the attachment's first linked person.
            // The stored file name is then used as a search pattern in that folder, and the first
            // match is read.
            var documentSettings = GetAttachmentPath(attachment.tblPERSON.FirstOrDefault().Id);
            var documentPath = Directory.GetFiles(documentSettings, attachment.Filename).FirstOrDefault();

            if (documentPath != null)
            {
                byte[] data = null;
                data = System.IO.File.ReadAllBytes(documentPath);

                // Content type follows the stored name's extension, ignoring case: PDF inline, JPG
                // and PNG both as image/jpeg, anything else as a download under its stored name.
                if (attachment.Filename.ToUpper().EndsWith(".PDF"))
                {
                    return File(data, "application/pdf");
                }

                if (attachment.Filename.ToUpper().EndsWith(".JPG") || attachment.Filename.ToUpper().EndsWith(".PNG"))
                {
                    return File(data, "image/jpeg");
                }

                return File(data, "application/download-me", attachment.Filename);
            }
            else
            {
                throw new Exception(Brabenia.TimeCard.Illness.Illness.ErrorImageNotFound);
            }
        }

        [TcUserAuthorizationFilter(Function = Function.AUManager, Operations = Operation.Configure)]
        public ActionResult Config()
        {
            ViewBag.PageName = Brabenia.TimeCard.Illness.Illness.ConfigPage;
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

            List<MessageProfileView> mpv = new List<MessageProfileView>();
            // Columns are renamed on the way: SendToSupervisor feeds SendToPersonalSupervisor and
            // SendToPerson feeds SendToMe.
            mpv.AddRange(timecardDB.tblMESSAGEPROFILE.Select(t => new MessageProfileView()
            {
                Id = t.Id,
                Name = t.Name,
                SendToDepartment = t.SendToDepartment,
                SendToDepartmentLeader = t.SendToDepartmentLeader,
                SendToGroup = t.SendToGroup,
                SendToGroupLeader = t.SendToGroupLeader,
                SendToPersonalSupervisor = t.SendToSupervisor,
                SendToMe = t.SendToPerson
            }).ToList());

            return View(mpv);
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.AUManager, Operations = Operation.Create)]
        public ActionResult GetAUState(DateTime startDate, DateTime endDate, int personId, int? refIllness)
        {
            // Answers whether the given span, possibly widened by an existing illness's messages,
            // is longer than the person's required period, returning the day count and the limit
            // as JSON.
            Webclient hc = HttpContext.Session["Webclient"] as Webclient;
            bool allowAllTeams = hc.IsFunctionAllowed(Function.AUManager, Operation.SelectAllTeams);
            bool allowAllDepartments = hc.IsFunctionAllowed(Function.AUManager, Operation.SelectAllDepartments);
            List<int> allowedPersons = DbHelper.GetAllowedPersons(timecardDB, allowAllTeams, allowAllDepartments, true);

            // Times are dropped so the day count below works on whole days.
            DateTime start = startDate.Date;
            DateTime end = endDate.Date;

            // When an existing illness is given, its person replaces personId and its messages can
            // widen the span.
            if (refIllness.HasValue)
            {
                tblILLNESS illness = timecardDB.tblILLNESS.Where(t => t.Id == refIllness.Value).FirstOrDefault();

                if (illness != null)
                {
                    personId = illness.refPerson;

                    // Messages are walked in Id order. A message with both dates only widens start
                    // and end outward. A message missing either date resets the span to the
                    // requested dates, so only messages after the last such one keep their
                    // widening. Example: request 3rd–5th and a message 1st–4th move start to the
                    // 1st; a later message without dates brings back 3rd–5th.
                    foreach (ltblILLNESS_MESSAGE message in illness.ltblILLNESS_MESSAGE.OrderBy(t => t.Id))
                    {
                        if (message.From.HasValue)
                        {
                            if (message.To.HasValue)
                            {
                                if (message.From.Value < start)
                                {
                                    start = message.From.Value.Date;
                                }

                                if (message.To.Value > end)
                                {
                                    end = message.To.Value.Date;
                                }

                                continue;
                            }
                        }

                        start = startDate.Date;
                        end = endDate.Date;
                    }
                }
            }

            tblPERSON person = timecardDB.tblPERSON.Where(t => t.Id == personId).FirstOrDefault();

            int illDays = 0;
            // Required period is resolved in layers: the built-in default, then the global eAU
            // required setting when it holds an integer, then the person's own USER_AU_PERIOD
            // setting below.
            int requiredPeriod = defaultRequiredPeriodAU;

            uspGetSettings_Result setting = timecardDB.uspGetSettings(timecardDB.viewSettingsKeyname.FirstOrDefault().eAURequired).FirstOrDefault();

            if (setting != null)
            {
                if (setting.IntValue.HasValue)
                {
                    requiredPeriod = setting.IntValue.Value;
                }
            }

            // When no person matches, illDays stays 0 and ShowAUQuestion comes out false.
            if (person != null)
            {
                if (!allowedPersons.Contains(personId))
                {
                    throw new Exception(Brabenia.TimeCard.Illness.Illness.MissingRights);
                }

                // SingleOrDefault allows at most one USER_AU_PERIOD row per person; two rows would
                // throw.
                tblUSERSETTINGS userSettings = timecardDB.tblUSERSETTINGS.SingleOrDefault(x => x.refPerson == personId && x.Key == tblUSERSETTINGS.USER_AU_PERIOD);

                if (userSettings != null)
                {
                    if (userSettings.IntValue.HasValue)
                    {
                        requiredPeriod = userSettings.IntValue.Value;
                    }
                }

                // Inclusive day count: both ends are dates, so the difference is whole days, and
                // adding 1.5 before truncation yields the difference plus one. Example: 3rd to 5th
                // gives 2 + 1.5 = 3.5, truncated to 3.
                illDays = (int)((end - start).TotalDays + 1.5);
            }

            // ShowAUQuestion is true only when the days strictly exceed the limit, e.g. 4 days
            // with a period of 3, but not 3 with 3.
            AUStateView view = new AUStateView()
            {
                IllDays = illDays,
                AULimitDays = requiredPeriod,
                ShowAUQuestion = illDays > requiredPeriod,
            };
            return Content(JsonConvert.SerializeObject(view), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.AUManager, Operations = Operation.Read)]
        [HttpGet]
        public ActionResult Transfer()
        {
            // Pulls data from the eAU database into timecardDB. The success text is fixed, so only
            // an exception thrown during the transfer changes the outcome, and it then escapes as
            // an error response instead of JSON.
            Webclient cl = HttpContext.Session["Webclient"] as Webclient;
            ErrorResultView result = new ErrorResultView() { Code = 0, Text = "Die Daten wurden erfolgreich vom eAU System in das timeCard System übernommen.",};

            using (ContextEAU aucontext = new ContextEAU(cl.InitConnectioneEAU()))
            {
                EAUResponse.TransferEAUtoTimecardDB(timecardDB, aucontext);
            }

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.AUManager, Operations = Operation.Read)]
        [HttpGet]
        public ActionResult GetSickNotes(DataSourceLoadOptions loadOptions, int days, bool storno, int illnessId, bool onlySelf)
        {
            Webclient hc = HttpContext.Session["Webclient"] as Webclient;
            bool allowAllTeams = hc.IsFunctionAllowed(Function.AUManager, Operation.SelectAllTeams);
            bool allowAllDepartments = hc.IsFunctionAllowed(Function.AUManager, Operation.SelectAllDepartments);
            List<int> allowedPersons = DbHelper.GetAllowedPersons(timecardDB, allowAllTeams, allowAllDepartments, true);

            List<SickNoteView> sicknotes = new List<SickNoteView>();

            var illnessList = new List<tblILLNESS>();

            // days is capped at 10000 so that today.AddDays(-days) stays within DateTime's range;
            // a value such as int.MaxValue would otherwise throw.
            if (days > 10000)
            {
                days = 10000;
            }

            DateTime today = DateTime.Today;
            DateTime limitDate = today.AddDays(-days);

            // When a single illness is requested, the age limit is replaced by a fixed early
            // cutoff. The illness is then found however old it is, as long as it ends after that
            // cutoff.
            if (illnessId > 0)
            {
                limitDate = new DateTime(2020, 1, 1);
            }

            // Because && binds tighter than ||, the storno query reads "ended on or after the
            // limit, or no To at all". It therefore also lists illnesses whose dates were cleared
            // by a dateless submission. Without storno only the first part applies.
            if (storno)
            {
                illnessList = timecardDB.tblILLNESS.Where(t => t.To.HasValue && t.To.Value >= limitDate || !t.To.HasValue).ToList();
            }
            else
            {
                illnessList = timecardDB.tblILLNESS.Where(t => t.To.HasValue && t.To.Value >= limitDate).ToList();
            }

            int personSickNote = DbHelper.GetCurrentPersonId(timecardDB);

            // The remaining filters run in memory: only the requested illness, only the caller's
            // own illnesses when onlySelf is set, only illnesses with a person, and only persons
            // the caller may see.
            foreach (var illness in illnessList)
            {
                if (illnessId > 0)
                {
                    if (illness.Id != illnessId)
                    {
                        continue;
                    }
                }

                var person = illness.tblPERSON;

                if (onlySelf)
                {
                    if (person.Id != personSickNote)
                    {
                        continue;
                    }
                }

                if (person == null)
                {
                    continue;
                }

                if (!allowedPersons.Contains(person.Id))
                {
                    continue;
                }

                // state keeps its start value 1 when the illness lacks From or To; otherwise it is
                // chosen further down.
                int state = 1;
                // rangeDays maps each day reported by the messages to true while no received or
                // acknowledged certificate covers it yet.
                Dictionary<DateTime, bool> rangeDays = new Dictionary<DateTime, bool>();
                bool cancellation = false;

                // Messages in Id order build the reported days. A message missing a date acts as a
                // cancellation: it clears everything collected before it, and cancellation ends
                // true only if the last message is such a one. Example: messages 1st–3rd then
                // 2nd–5th give the days 1st to 5th.
                foreach (ltblILLNESS_MESSAGE message in illness.ltblILLNESS_MESSAGE.OrderBy(t => t.Id))
                {
                    if (!message.From.HasValue || !message.To.HasValue)
                    {
                        cancellation = true;
                        rangeDays.Clear();
                        continue;
                    }

                    cancellation = false;

                    for (DateTime date = message.From.Value.Date; date <= message.To.Value.Date; date = date.AddDays(1))
                    {
                        if (!rangeDays.ContainsKey(date))
                        {
                            rangeDays.Add(date, true);
                        }
                    }
                }

                bool auFirst = true;

                // Each Received or Acknowledgment state marks its covered days as false, and
                // auFirst stays true only when no such state exists. A state without From takes
                // its start from DateFromReplace, and a state without To covers nothing.
                foreach (ltblILLNESS_STATE aUState in illness.ltblILLNESS_STATE.Where(t => t.eState == (int)AuState.Received || t.eState == (int)AuState.Acknowledgment))
                {
                    auFirst = false;
                    DateTime? rejectionFrom = aUState.From;

                    if (!rejectionFrom.HasValue)
                    {
                        rejectionFrom = DateFromReplace(illness.Id, aUState.To);
                    }

                    if (rejectionFrom.HasValue)
                    {
                        if (aUState.To.HasValue)
                        {
                            // Keys are copied with ToList because dictionary values are changed
                            // inside the loop.
                            foreach (DateTime key in rangeDays.Keys.ToList())
                            {
                                if (key >= rejectionFrom.Value)
                                {
                                    if (key <= aUState.To.Value)
                                    {
                                        rangeDays[key] = false;
                                    }
                                }
                            }
                        }
                    }
                }

                // The seeds make sure any real day replaces them. If no uncovered day remains, min
                // stays MaxValue and max stays MinValue.
                DateTime? rangeAUMin = DateTime.MaxValue;
                DateTime? rangeAUMax = DateTime.MinValue;

                foreach (var item in rangeDays.Where(t => t.Value))
                {
                    DateTime date = item.Key;
                    if (date < rangeAUMin)
                    {
                        rangeAUMin = date;
                    }

                    if (date > rangeAUMax)
                    {
                        rangeAUMax = date;
                    }
                }

                // The uncovered range is clamped to the illness's own dates. Example: uncovered
                // days 1st–9th with illness To on the 8th end at the 8th.
                if (illness.To.HasValue)
                {
                    if (rangeAUMax.Value > illness.To.Value)
                    {
                        rangeAUMax = illness.To.Value;
                    }
                }

                if (illness.From.HasValue)
                {
                    if (rangeAUMin.Value < illness.From.Value)
                    {
                        rangeAUMin = illness.From.Value;
                    }
                }

                // Min above max happens when no uncovered day remained, or when clamping to the
                // illness dates pushed the two past each other; both are then reported as null.
                if (rangeAUMin > rangeAUMax)
                {
                    rangeAUMin = null;
                    rangeAUMax = null;
                }

                // The overall state comes from the ill absence bookings between From and the day
                // after To, checked in a fixed order. No booking marked NotAvailable gives
                // Received; otherwise no booking marked Requested gives Requested; otherwise
                // NotAvailable. When eAUAllowed is unset or no day was reported, the state is
                // Rejected.
                if (illness.From.HasValue && illness.To.HasValue)
                {
                    if (illness.eAUAllowed != null && rangeDays.Any())
                    {
                        DateTime from = illness.From.Value.Date;
                        // toNext is the day after To, so bookings at any time on the last day
                        // count under the strict less-than.
                        DateTime toNext = illness.To.Value.Date.AddDays(1);

                        if (!timecardDB.viewABSENCE_BOOKING_ILL.Any(t => t.refPerson == person.Id && t.BookingTime >= from && t.BookingTime < toNext && t.eAUState == (int)AuState.NotAvailable))
                        {
                            state = (int)AuState.Received;
                        }
                        else if (!timecardDB.viewABSENCE_BOOKING_ILL.Any(t => t.refPerson == person.Id && t.BookingTime >= from && t.BookingTime < toNext && t.eAUState == (int)AuState.Requested))
                        {
                            state = (int)AuState.Requested;
                        }
                        else
                        {
                            state = (int)AuState.NotAvailable;
                        }
                    }
                    else
                    {
                        state = (int)AuState.Rejected;
                    }
                }

                // FirstDayExtension is the From of the last message in the collection's own order,
                // not sorted by Id, and falls back to today.
                DateTime lastDateAU = DateTime.Today;
                var lastMessage = illness.ltblILLNESS_MESSAGE.LastOrDefault();

                if (lastMessage != null)
                {
                    if (lastMessage.From != null)
                    {
                        lastDateAU = lastMessage.From.Value;
                    }
                }

                // Department is taken as of the illness start, or as of today when the illness has
                // no start.
                DbHelper.GetDepartment(timecardDB, person.Id, illness.From.HasValue ? illness.From.Value : DateTime.Today, out string department);
                bool gkv = false;
                string personalno = DbHelper.GetPersonalNoString(timecardDB, person.Id);

                // GKV is true when the eAU database has a person with the same alphanumeric
                // personal number whose HealthInsuranceBN is exactly 8 characters long. Any
                // failure, including a lost connection, leaves it false. A new eAU context is
                // opened for each listed illness.
                if (!string.IsNullOrEmpty(personalno))
                {
                    try
                    {
                        using (ContextEAU aucontext = new ContextEAU(hc.InitConnectioneEAU()))
                        {
                            var aucontrolPerson = aucontext.tblPERSONs.FirstOrDefault(t => t.PersonalNoAlpha == personalno);
                            if (aucontrolPerson != null)
                            {
                                if (!String.IsNullOrEmpty(aucontrolPerson.HealthInsuranceBN))
                                {
                                    if (aucontrolPerson.HealthInsuranceBN.Length == 8)
                                    {
                                        gkv = true;
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }

                // FirstDayNewPeriod is two days after To, or after today, e.g. To on the 10th
                // gives the 12th. Period shows "-" when the last message cancelled the illness.
                // Color renders the absence RGB as six uppercase hex digits, e.g. 16711680 becomes
                // #FF0000.
                SickNoteView sicknote = new SickNoteView()
                {
                    Id = illness.Id,
                    PersonId = person.Id,
                    PersonName = person.Firstname + " " + person.Surname,
                    PersonNameSort = person.Surname + " " + person.Firstname,
                    PersonalNo = person.PersonalNo,
                    PersonalNoString = DbHelper.GetPersonalNoString(timecardDB, person.Id),
                    Department = department,
                    Sex = person.Sex ?? 1,
                    FirstDayExtension = lastDateAU,
                    FirstDayNewPeriod = (illness.To.HasValue ? illness.To.Value : DateTime.Today).AddDays(2),
                    Period = cancellation ? "-" : GetPeriod(illness.From, illness.To),
                    RangeAUMin = rangeAUMin,
                    RangeAUMax = rangeAUMax,
                    AUFirst = auFirst,
                    Color = "#" + illness.tblABSENCE.RGB.ToString("X06"),
                    AUState = state,
                    GKV = gkv
                };

                sicknotes.Add(sicknote);
            }

            // DataSourceLoader.Load applies the grid's paging, sorting and filtering to the list
            // built in memory.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(sicknotes, loadOptions)), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.AUManager, Operations = Operation.Read)]
        [HttpGet]
        public ActionResult GetSickNotesDetails(DataSourceLoadOptions loadOptions, int id)
        {
            Webclient hc = HttpContext.Session["Webclient"] as Webclient;
            bool allowAllTeams = hc.IsFunctionAllowed(Function.AUManager, Operation.SelectAllTeams);
            bool allowAllDepartments = hc.IsFunctionAllowed(Function.AUManager, Operation.SelectAllDepartments);
            List<int> allowedPersons = DbHelper.GetAllowedPersons(timecardDB, allowAllTeams, allowAllDepartments, true);

            // Builds one timeline for an illness: a Type 1 row per message, then a Type 2 row per
            // certificate state. Id numbers both kinds in one sequence starting at 0.
            List<SickNoteDetailsView> sicknotes = new List<SickNoteDetailsView>();

            var illness = timecardDB.tblILLNESS.Where(t => t.Id == id).FirstOrDefault();

            // Computed before the null check; IsSendAgainPossible itself returns false for a null
            // illness.
            bool isSendAgainPossible = IsSendAgainPossible(illness);

            // Sentinels: illnessFrom starts at MaxValue and illnessTo at MinValue, so they only
            // become real dates once a message carries them.
            DateTime illnessFrom = DateTime.MaxValue;
            DateTime illnessTo = DateTime.MinValue;
            bool cancellation = false;
            int index = 0;

            // For an unknown id nothing is added and an empty list is returned.
            if (illness != null)
            {
                if (!allowedPersons.Contains(illness.refPerson))
                {
                    throw new Exception(Brabenia.TimeCard.Illness.Illness.MissingRights);
                }

                List<DateTime> rangeDays = new List<DateTime>();
                bool isFirst = true;

                // For each message row, illnessFrom keeps the earliest From seen, while illnessTo
                // takes the To of the latest message that has one, not the largest. A message
                // missing a date is a cancellation and resets both sentinels and the collected
                // days. Any other message is a first report (1) if it is the first row, else a
                // modification (2).
                foreach (ltblILLNESS_MESSAGE message in illness.ltblILLNESS_MESSAGE.OrderBy(t => t.Id))
                {
                    DateTime? fromDate = null;
                    DateTime? toDate = null;

                    if (message.From.HasValue)
                    {
                        fromDate = message.From.Value.Date;
                    }

                    if (message.To.HasValue)
                    {
                        toDate = message.To.Value.Date;
                    }

                    // The placeholder text is always replaced by one of the two branches below.
                    SickNoteDetailsView note = new SickNoteDetailsView()
                    {
                        Id = index,
                        IdeAU = 0,
                        Type = 1,
                        From = fromDate,
                        To = toDate,
                        State = 0,
                        MessageState = 0,
                        Description = message.Description,
                        Timestamp = message.Created,
                        PersonName = string.Empty,
                        FollowUp = false,
                        DiagnoseDate = null,
                        WorkAccident = false,
                        DArzt = false,
                        Accident = false,
                       KHFrom = null,
                       KHTo = null,
                       StornoDate = null,
                       FirstEAURequestDate = null,
                       SendAgainPossible = isSendAgainPossible,
                            MessageStatetext = "xxx"
                    };

                    if (message.From.HasValue)
                    {
                        if (message.From.Value.Date < illnessFrom)
                        {
                            illnessFrom = (DateTime)message.From.Value.Date;
                        }
                    }

                    if (message.To.HasValue)
                    {
                        illnessTo = (DateTime)message.To.Value.Date;
                    }

                    // Because of this reset, only messages after the last cancellation decide the
                    // span copied into every row at the end.
                    if (!message.From.HasValue || !message.To.HasValue)
                    {
                        note.MessageState = 3;
                        note.MessageStatetext = Brabenia.TimeCard.Illness.Illness.Cancellation;
                        cancellation = true;
                        illnessFrom = DateTime.MaxValue;
                        illnessTo = DateTime.MinValue;
                        rangeDays.Clear();
                    }
                    else
                    {
                        // Build illness period for states
                        note.MessageState = isFirst ? 1 : 2;
                        note.MessageStatetext = isFirst ? Brabenia.TimeCard.Illness.Illness.FirstReport : Brabenia.TimeCard.Illness.Illness.Modification;
                        cancellation = false;

                        for (DateTime date = message.From.Value.Date; date <= message.To.Value.Date; date = date.AddDays(1))
                        {
                            if (!rangeDays.Contains(date))
                            {
                                rangeDays.Add(date);
                            }
                        }
                    }

                    // Sender names join title, first name, optional prefix and surname, then trim,
                    // so a missing title leaves no leading space.
                    if (message.refPerson.HasValue)
                    {
                        var personMessageSender = timecardDB.tblPERSON.Where(t => t.Id == message.refPerson.Value).FirstOrDefault();

                        if (personMessageSender != null)
                        {
                            if (String.IsNullOrEmpty(personMessageSender.NamePrefix))
                            {
                                note.PersonName = (personMessageSender.Title + " "
                                + personMessageSender.Firstname + " "
                                + personMessageSender.Surname).Trim();
                            }
                            else
                            {
                                note.PersonName = (personMessageSender.Title + " "
                                + personMessageSender.Firstname + " "
                            + personMessageSender.NamePrefix + " "
                             + personMessageSender.Surname).Trim();
                            }
                        }
                    }


                    note.Period = GetPeriod(note.From, note.To);


                    sicknotes.Add(note);
                    isFirst = false;
                    index++;
                }

                // conflictDates collects the From of hospital or rehab rows that have an end
                // (KHTo), so open rows with the same start can be flagged later.
                List<DateTime> conflictDates = new List<DateTime>();

                // States are listed oldest first; rows with equal Created values are ordered by
                // FollowUp.
                foreach (ltblILLNESS_STATE aUState in illness.ltblILLNESS_STATE.OrderBy(t => t.Created).ThenBy(t => t.FollowUp))
                {
                    // The display text is taken from the first matching condition. A Requested
                    // state with a non-empty Description is shown as a storno, and one with none
                    // or an empty one as requested. Received, hospital and rehab states switch
                    // text on their Storno flag. Anything unmatched keeps the placeholder.
                    SickNoteDetailsView note = new SickNoteDetailsView()
                    {
                        Id = index,
                        IdeAU = 0,
                        Type = 2,
                        From = null,
                        To = null,
                        State = aUState.eState,
                        Invalid = false,
                        MessageState = 0,
                        Description = aUState.Description,
                        Timestamp = aUState.Created,
                        PersonName = string.Empty,
                        FollowUp = aUState.FollowUp == null ? false : aUState.FollowUp.Value,
                        DiagnoseDate = aUState.DiagnoseDate,
                        WorkAccident = aUState.ArbeitsUnfall == null ? false : aUState.ArbeitsUnfall.Value,
                        DArzt = aUState.DArzt == null ? false : aUState.DArzt.Value,
                        Accident = aUState.Unfall == null ? false : aUState.Unfall.Value,
                        KHFrom = aUState.KHFrom,
                        KHTo = aUState.KHTo,
                        StornoDate = aUState.Storno ? aUState.StornoDate : null,
                        FirstEAURequestDate = null,
                        SendAgainPossible = isSendAgainPossible,
                        MessageStatetext = aUState.eState == (int)AuState.Rejected ? Brabenia.TimeCard.Illness.Illness.StateRejected
                        : (aUState.eState == (int)AuState.Requested && aUState.Description == null) ? Brabenia.TimeCard.Illness.Illness.StateRequested
                        : (aUState.eState == (int)AuState.Requested && aUState.Description.Length == 0) ? Brabenia.TimeCard.Illness.Illness.StateRequested
                        : (aUState.eState == (int)AuState.Requested && aUState.Description != null && aUState.Description.Length > 0) ? Brabenia.TimeCard.Illness.Illness.StateStorno
                        : (aUState.eState == (int)AuState.NotAvailable) ? Brabenia.TimeCard.Illness.Illness.StateNotAvailable
 : (aUState.eState == (int)AuState.Received && !aUState.Storno) ? Brabenia.TimeCard.Illness.Illness.StateReceived
 : (aUState.eState == (int)AuState.Received && aUState.Storno) ? Brabenia.TimeCard.Illness.Illness.StateReceivedStorno
 : (aUState.eState == (int)AuState.Acknowledgment) ? Brabenia.TimeCard.Illness.Illness.StateAdded
 : (aUState.eState == (int)AuState.Overdue) ? Brabenia.TimeCard.Illness.Illness.StateOverdue
                        : (aUState.eState == (int)AuState.Information) ? Brabenia.TimeCard.Illness.Illness.StateInformation
 : (aUState.eState == (int)AuState.Statement) ? Brabenia.TimeCard.Illness.Illness.StateAcknowledgment
                        : (aUState.eState == (int)AuState.HospitalPeriod && !aUState.Storno) ? Brabenia.TimeCard.Illness.Illness.StateHospitalProvisional
 : (aUState.eState == (int)AuState.HospitalPeriod && aUState.Storno) ? Brabenia.TimeCard.Illness.Illness.StateHospitalProvisionalStorno
 : (aUState.eState == (int)AuState.RehaPeriod && !aUState.Storno) ? Brabenia.TimeCard.Illness.Illness.StateRehaProvisional
 : (aUState.eState == (int)AuState.RehaPeriod && aUState.Storno) ? Brabenia.TimeCard.Illness.Illness.StateRehaProvisionalStorno
 : (aUState.eState == (int)AuState.PartiallyHospitaled) ? Brabenia.TimeCard.Illness.Illness.StatePartiallyHospital
 : (aUState.eState == (int)AuState.Checked) ? Brabenia.TimeCard.Illness.Illness.StateIsChecked
 : (aUState.eState == (int)AuState.NoLocalPartner) ? Brabenia.TimeCard.Illness.Illness.StateOtherCertificate
                        : (aUState.eState == (int)AuState.ForwardingProcedure) ? Brabenia.TimeCard.Illness.Illness.StateForwardingProcedure : "xxx"
                    };

                    // IdeAU carries the state Id only for a Received state with a diagnosis date,
                    // or for an Acknowledgment that has an attachment; all other rows keep 0.
                    if (aUState.eState == (int)AuState.Received && aUState.DiagnoseDate != null)
                    {
                        note.IdeAU = aUState.Id;
                    }
                    else
                    {
                        if ((aUState.eState == (int)AuState.Acknowledgment) && aUState.tblFILEATTACHMENT.Any())
                        {
                            note.IdeAU = aUState.Id;
                        }
                    }

                    if (aUState.refPerson.HasValue)
                    {
                        var personAUSender = timecardDB.tblPERSON.Where(t => t.Id == aUState.refPerson.Value).FirstOrDefault();

                        if (personAUSender != null)
                        {
                            if (String.IsNullOrEmpty(personAUSender.NamePrefix))
                            {
                                note.PersonName = (personAUSender.Title + " "
                                + personAUSender.Firstname + " "
                                + personAUSender.Surname).Trim();
                            }
                            else
                            {
                                note.PersonName = (personAUSender.Title + " "
                                + personAUSender.Firstname + " "
                            + personAUSender.NamePrefix + " "
                             + personAUSender.Surname).Trim();
                            }
                        }
                    }

                    if (aUState.From != null)
                    {
                        note.From = (DateTime)aUState.From.Value.Date;
                    }

                    if (aUState.To != null)
                    {
                        note.To = (DateTime)aUState.To.Value.Date;
                    }

                    // A Received state without From borrows its start from DateFromReplace.
                    // Hospital and rehab states with an end use From to KHTo. All others use their
                    // own From and To, and GetPeriod leaves the text empty when either is missing.
                    if (note.From == null && note.To != null && note.State == (int)AuState.Received)
                    {
                        note.Period = GetPeriod(DateFromReplace(illness.Id, aUState.To), note.To);
                    }
                    else if ((note.State == (int)AuState.HospitalPeriod || note.State == (int)AuState.RehaPeriod) && note.KHTo != null)
                    {
                        note.Period = GetPeriod(note.From, note.KHTo);
                        if (note.From.HasValue)
                        {
                            conflictDates.Add(note.From.Value);
                        }
                    }
                    else
                    {
                        note.Period = GetPeriod(note.From, note.To);
                    }

                    sicknotes.Add(note);
                    index++;
                }

                // Second pass over all rows: a hospital or rehab row without KHTo and without
                // StornoDate is marked Invalid when a row of that kind with an end date starts on
                // the same day.
                foreach (SickNoteDetailsView sicknote in sicknotes)
                {
                    if (sicknote.State == (int)AuState.HospitalPeriod || sicknote.State == (int)AuState.RehaPeriod)
                    {
                        if (sicknote.KHTo == null)
                        {
                            if (sicknote.StornoDate == null)
                            {
                                sicknote.Invalid = sicknote.From != null ? conflictDates.Contains((DateTime)sicknote.From) : false;
                            }
                        }
                    }
                }

                // Same inclusive count as in GetAUState; it is only shown when the illness is not
                // cancelled.
                int illDays = (int)((illnessTo - illnessFrom).TotalDays + 1.5);
                DateTime? firstEAURequestDate = null;

                // A first request date is suggested only while the illness has no certificate
                // states at all and eAUAllowed is true.
                if (!illness.ltblILLNESS_STATE.Any())
                {
                    if (illness.eAUAllowed != null)
                    {
                        if (illness.eAUAllowed.Value)
                        {
                            int requiredPeriod = defaultRequiredPeriodAU;

                            uspGetSettings_Result setting = timecardDB.uspGetSettings(timecardDB.viewSettingsKeyname.FirstOrDefault().eAURequired).FirstOrDefault();

                            if (setting != null)
                            {
                                if (setting.IntValue.HasValue)
                                {
                                    requiredPeriod = setting.IntValue.Value;
                                }
                            }

                            tblUSERSETTINGS userSettings = timecardDB.tblUSERSETTINGS.SingleOrDefault(x => x.refPerson == illness.refPerson && x.Key == tblUSERSETTINGS.USER_AU_PERIOD);

                            if (userSettings != null)
                            {
                                if (userSettings.IntValue.HasValue)
                                {
                                    requiredPeriod = userSettings.IntValue.Value;
                                }
                            }

                            // The bound filters out the MaxValue sentinel, i.e. no message had a
                            // From. With eAUAvailable the date is the day after the start;
                            // otherwise it is start + required period + 1, e.g. a start on the 1st
                            // with period 3 gives the 5th. Dates already in the past are dropped.
                            if (illnessFrom < new DateTime(2199, 12, 31))
                            {
                                if (illness.eAUAvailable)
                                {
                                    firstEAURequestDate = illnessFrom.AddDays(1);
                                }
                                else
                                {
                                    firstEAURequestDate = illnessFrom.AddDays(requiredPeriod + 1);
                                }

                                if (firstEAURequestDate < DateTime.Today)
                                {
                                    firstEAURequestDate = null;
                                }
                            }
                        }
                    }
                }

                // Illness-level values are copied onto every row, so all rows carry the same span,
                // day count, request date and absence name. A cancellation blanks the span and the
                // count.
                foreach (SickNoteDetailsView sicknote in sicknotes)
                {
                    if (cancellation)
                    {
                        sicknote.IllnessFrom = null;
                        sicknote.IllnessTo = null;
                        sicknote.CalendarDays = 0;
                    }
                    else
                    {
                        sicknote.IllnessFrom = illnessFrom;
                        sicknote.IllnessTo = illnessTo;
                        sicknote.CalendarDays = illDays;
                    }

                    sicknote.FirstEAURequestDate = firstEAURequestDate;
                    sicknote.Absence = illness.tblABSENCE.Name;
                    sicknote.eAUAllowed = illness.eAUAllowed;
                    sicknote.eAUAvailable = illness.eAUAvailable;
                }
            }

            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(sicknotes, loadOptions)), "application/json");
        }

        /// <summary>
        /// Formats a span as dd.MM.yyyy. A single date is shown when both ends are equal, including
        /// time, and an empty string when either end is missing.
        /// </summary>
        private string GetPeriod(DateTime? from, DateTime? to)
        {
            if (from.HasValue && to.HasValue)
            {
                if (from.Value == to.Value)
                {
                    return from.Value.ToString("dd.MM.yyyy");
                }

                return from.Value.ToString("dd.MM.yyyy") + " - " + to.Value.ToString("dd.MM.yyyy");
            }

            return string.Empty;
        }

        [TcUserAuthorizationFilter(Function = Function.AUManager, Operations = Operation.Read)]
        [HttpGet]
        public ActionResult GetPersons(DataSourceLoadOptions loadOptions, bool onlySelf)
        {
            List<PersonView> persons = new List<PersonView>();

            Webclient hc = HttpContext.Session["Webclient"] as Webclient;

            bool allowAllTeams = hc.IsFunctionAllowed(Function.AUManager, Operation.SelectAllTeams);
            bool allowAllDepartments = hc.IsFunctionAllowed(Function.AUManager, Operation.SelectAllDepartments);

            List<int> allowedPersons = DbHelper.GetAllowedPersons(timecardDB, allowAllTeams, allowAllDepartments, true);
            int refPerson = DbHelper.GetCurrentPersonId(timecardDB);

            // Candidates are persons that are neither deleted nor hidden, ordered by surname then
            // first name. The order holds unless the grid's loadOptions sort otherwise.
            foreach (tblPERSON tblperson in timecardDB.tblPERSON.Where(t => (!t.Deleted) && (!t.Hidden)).OrderBy(t => t.Surname).ThenBy(t => t.Firstname))
            {
                if (onlySelf)
                {
                    if (tblperson.Id != refPerson)
                    {
                        continue;
                    }
                }

                if (!allowedPersons.Contains(tblperson.Id))
                {
                    continue;
                }

                // Department is taken as of today.
                DbHelper.GetDepartment(timecardDB, tblperson.Id, DateTime.Today, out string department);

                PersonView person = new PersonView()
                {
                    Id = tblperson.Id,
                    PersonNo = tblperson.PersonalNo.GetValueOrDefault(),
                    PersonNoString = DbHelper.GetPersonalNoString(timecardDB, tblperson.Id),
                    Firstname = tblperson.Firstname,
                    Lastname = tblperson.Surname,
                    Name = tblperson.Firstname + " " + tblperson.Surname,
                    Department = department,
                    Sex = tblperson.Sex ?? 1,
                    State = 0,
                    Roles = 0,
                    GKV = false
                };

                // The GKV lookup follows the same 8-character rule as GetSickNotes and also
                // ignores any failure.
                string personalno = DbHelper.GetPersonalNoString(timecardDB, tblperson.Id);
                if (!string.IsNullOrEmpty(personalno))
                {
                    try
                    {
                        using (ContextEAU aucontext = new ContextEAU(hc.InitConnectioneEAU()))
                        {
                            var aucontrolPerson = aucontext.tblPERSONs.FirstOrDefault(t => t.PersonalNoAlpha == personalno);
                            if (aucontrolPerson != null)
                            {
                                if (!String.IsNullOrEmpty(aucontrolPerson.HealthInsuranceBN))
                                {
                                    if (aucontrolPerson.HealthInsuranceBN.Length == 8)
                                    {
                                        person.GKV = true;
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }

                // Only persons with an employee record are added. Those terminated before today or
                // without UseEAULicense are skipped, and a person with no employee record is never
                // added.
                tblEMPLOYEE employee = tblperson.tblEMPLOYEE.FirstOrDefault();

                if (employee != null)
                {
                    if (employee.DateOfTermination.HasValue)
                    {
                        if (employee.DateOfTermination.Value < DateTime.Today)
                        {
                            continue;
                        }
                    }

                    if (!employee.UseEAULicense)
                    {
                        continue;
                    }

                    persons.Add(person);
                }
            }
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(persons, loadOptions), Formatting.None), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.AUManager, Operations = Operation.Create)]
        [HttpPost]
        public ActionResult SubmitSickNote(AUSubmitView submitView)
        {
            Webclient hc = HttpContext.Session["Webclient"] as Webclient;

            bool allowAllTeams = hc.IsFunctionAllowed(Function.AUManager, Operation.SelectAllTeams);
            bool allowAllDepartments = hc.IsFunctionAllowed(Function.AUManager, Operation.SelectAllDepartments);

            List<int> allowedPersons = DbHelper.GetAllowedPersons(timecardDB, allowAllTeams, allowAllDepartments, true);
            // result starts as success. Every rejection below sets its own 4000-range code and
            // returns at once, before anything is saved.
            SubmitSickNoteResult result = new SubmitSickNoteResult() { Result = new ErrorResultView() { Code = 0, Text = Brabenia.TimeCard.Illness.Illness.SickNoteSubmitted, Id = 0 }, Remark = null };
            int personId = -1;

            // An IllnessId that matches nothing, such as 0, starts a new illness for
            // submitView.PersonId. Rights are checked against that person for a new illness and
            // against the stored person for an existing one.
            tblILLNESS illness = timecardDB.tblILLNESS.Where(t => t.Id == submitView.IllnessId).FirstOrDefault();

            if (illness == null)
            {
                if (!allowedPersons.Contains(submitView.PersonId))
                {
                    result.Result.Code = 4002;
                    result.Result.Text = Brabenia.TimeCard.Illness.Illness.MissingRightsAdd;
                    return Content(JsonConvert.SerializeObject(result), "application/json");
                }

                // A new illness gets the fixed absence 6, no dates yet and eAUAvailable false. Its
                // eAUAllowed is taken as submitted and may be null.
                illness = new tblILLNESS() { Id = 0, refPerson = submitView.PersonId, refAbsence = 6, eAUAllowed = submitView.eAUAllowed, From = null, To = null, Cancellation = false, eAUAvailable = false };
                personId = submitView.PersonId;
                timecardDB.tblILLNESS.Add(illness);
            }
            else
            {
                if (!allowedPersons.Contains(illness.refPerson))
                {
                    result.Result.Code = 4003;
                    result.Result.Text = Brabenia.TimeCard.Illness.Illness.MissingRightsAdd;
                    return Content(JsonConvert.SerializeObject(result), "application/json");
                }

                // For an existing illness, eAUAllowed changes only when the request carries a
                // value.
                if (submitView.eAUAllowed != null)
                {
                    illness.eAUAllowed = submitView.eAUAllowed.Value;
                }

                personId = illness.refPerson;
            }

            // eAUAvailable can be switched on here but never off, and only while eAUAllowed is
            // true.
            if (illness.eAUAllowed != null)
            {
                if (illness.eAUAllowed.Value && submitView.eAUAvailable)
                {
                    illness.eAUAvailable = true;
                }
            }

            // gkv here holds the employee's UseEAULicense flag. Without an employee record it
            // stays false, and the submission is refused with 4008.
            bool gkv = false;
            tblPERSON person = timecardDB.tblPERSON.Where(t => t.Id == personId).FirstOrDefault();
            if (person != null)
            {
                var employee = person.tblEMPLOYEE.FirstOrDefault();
                if (employee != null)
                {
                    gkv = employee.UseEAULicense;
                }
            }

            if (!gkv)
            {
                result.Result.Code = 4008;
                result.Result.Text = Brabenia.TimeCard.Illness.Illness.NoAuLicense;
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            DateTime? from = null;
            DateTime? to = null;
            // Dates between minDate and limitStart are refused with 4007. Dates on or before
            // minDate, such as an unset DateTime, pass that check. Unless both dates reach
            // limitStart, they lead to a message without dates, which the listing code treats as a
            // cancellation.
            DateTime limitStart = new DateTime(2021, 10, 1);
            DateTime minDate = new DateTime(1910, 1, 1);

            if ((submitView.From > minDate && submitView.From < limitStart) || (submitView.To > minDate && submitView.To < limitStart))
            {
                result.Result.Code = 4007;
                result.Result.Text = Brabenia.TimeCard.Illness.Illness.ErrorStartAU;
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // With both dates valid, from after to is refused with 4006. The illness start can
            // only move earlier, while its end is always replaced by the submitted To. Example:
            // illness 3rd–10th plus a submission 5th–8th gives 3rd–8th.
            if (submitView.From >= limitStart && submitView.To >= limitStart)
            {
                from = submitView.From.Date;
                to = submitView.To.Date;

                if (from.Value > to.Value)
                {
                    result.Result.Code = 4006;
                    result.Result.Text = Brabenia.TimeCard.Illness.Illness.SickNoteWrongDate;
                    return Content(JsonConvert.SerializeObject(result), "application/json");
                }

                if (illness.From != null)
                {
                    if (illness.From.Value > submitView.From.Date)
                    {
                        illness.From = submitView.From.Date;
                    }
                }
                else
                {
                    illness.From = submitView.From.Date;
                }

                illness.To = submitView.To.Date;
            }
            else
            {
                // Otherwise the illness dates are cleared.
                illness.From = null;
                illness.To = null;
            }

            // Overlap test against the person's other illnesses, with both ends inclusive.
            // Example: 1st–5th and 5th–9th overlap, while 1st–5th and 6th–9th do not. An overlap
            // is refused with 4005.
            if (from != null && to != null)
            {
                if (timecardDB.tblILLNESS.Where(t => t.refPerson == illness.refPerson && t.Id != illness.Id
                    && (t.From != null && t.From.Value <= to)
                    && (t.To != null && t.To.Value >= from))
                    .Any())
                {
                    result.Result.Code = 4005;
                    result.Result.Text = Brabenia.TimeCard.Illness.Illness.SickNoteAlreadyAvailable;
                    return Content(JsonConvert.SerializeObject(result), "application/json");
                }
            }

            // Looks back from the day before the new start, for at most 30 days, for the last full
            // working day. IsWorkingDay must return true with percent still 100, so part-day
            // holidays are passed over. If none is found, the day 31 days before the start is
            // used. Another illness covering that day is refused with 4009. Example: a Monday
            // start with the weekend off checks Friday.
            if (from != null)
            {
                var day = from.Value.Date;
                DateTime lastWorkingDay = day.AddDays(-1);

                int i = 0;
                while (i < 30)
                {
                    if (IsWorkingDay(person, lastWorkingDay, out int percent))
                    {
                        if (percent == 100)
                        {
                            break;
                        }
                    }

                    lastWorkingDay = lastWorkingDay.AddDays(-1);
                    i = i + 1;
                }

                if (timecardDB.tblILLNESS.Where(t => t.refPerson == illness.refPerson && t.Id != illness.Id
                 && (t.From != null && t.From.Value <= lastWorkingDay)
                 && (t.To != null && t.To.Value >= lastWorkingDay))
                 .Any())
                {
                    result.Result.Code = 4009;
                    result.Result.Text = Brabenia.TimeCard.Illness.Illness.SickNoteLastDay;
                    return Content(JsonConvert.SerializeObject(result), "application/json");
                }
            }

            // The message is recorded as sent by the current user; null dates here mark a
            // cancellation.
            ltblILLNESS_MESSAGE message = new ltblILLNESS_MESSAGE()
            {
                refPerson = DbHelper.GetCurrentPersonId(timecardDB),
                Created = DateTime.Now,
                From = from,
                To = to,
                Description = submitView.Description,
            };

            illness.ltblILLNESS_MESSAGE.Add(message);
            // Saving first gives the new illness and the message their database Ids, which the
            // following steps and the notification use.
            DbHelper.SaveChanges(timecardDB, result.Result, Brabenia.TimeCard.Illness.Illness.ErrorSubmitSickNote, true);
            result.Result.Id = illness.Id;

            // Sick days are refreshed, then the illness is sent to eAU. A transfer failure
            // overwrites the success code in result.Result with 4100 or 4101, while the timecard
            // data stay saved.
            EAUResponse.UpdateSickdays(timecardDB, illness);
            TransferIllnesToeAU(illness.Id, result.Result);

            // Bookings and absences found within the illness span are appended to the notification
            // text, one line per entry, with the date as dd.MM.yyyy.
            result.Remark = DetectAvailableBokings(illness.From, illness.To, illness.refPerson);
            string remarktext = string.Empty;
            if (result.Remark.Length > 0)
            {
                remarktext = Brabenia.TimeCard.Illness.Illness.Remark;
                foreach (var remark in result.Remark)
                {
                    remarktext += System.Environment.NewLine + remark.Date.ToString("dd.MM.yyyy") + ": " + remark.Info;
                }
            }

            // The notification is raised for the illness's person with the fixed value 13 and the
            // message Id.
            timecardDB.uspGenerateUserNotifications(illness.refPerson, 13, message.Id, remarktext);

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// For each day from from to to inclusive, returns one entry per conflicting record found:
        /// time bookings, project bookings, and each direct or app absence booking whose absence is
        /// not AlsoIllness. Entries are numbered from 1 in the order found. Missing from or to
        /// yields an empty array.
        /// </summary>
        private SubmitSickNoteView[] DetectAvailableBokings(DateTime? from, DateTime? to, int personId)
        {
            List<SubmitSickNoteView> result = new List<SubmitSickNoteView>();

            if (from.HasValue && to.HasValue)
            {
                int i = 1;

                for (DateTime day = from.Value.Date; day <= to.Value.Date; day = day.AddDays(1))
                {
                    // Each day's window comes from the person's booking time limits; a booking
                    // counts when limitStart <= time < limitEnd.
                    DbHelper.GetBookingTimeLimits(timecardDB, personId, day, out DateTime limitStart, out DateTime limitEnd);

                    if (timecardDB.tblBOOKING.Where(t => t.refPerson == personId
                        && t.BookingTime >= limitStart && t.BookingTime < limitEnd && (t.eType == (int)BookingType.Clock || t.eType == (int)BookingType.Break || t.eType == (int)BookingType.GoGo || t.eType == (int)BookingType.Training)).Any())
                    {
                        SubmitSickNoteView subIll = new SubmitSickNoteView()
                        {
                            Id = i,
                            Date = day.Date,
                            IsHoliday = false,
                            Info = Brabenia.TimeCard.Illness.Illness.TimeBookingsAvailable,
                        };

                        i = i + 1;
                        result.Add(subIll);
                    }

                    if (timecardDB.tblBOOKING.Where(t => t.refPerson == personId
                && t.BookingTime >= limitStart && t.BookingTime < limitEnd && (t.eType == (int)BookingType.ProjectStart || t.eType == (int)BookingType.ProjectSwitch)).Any())
                    {
                        SubmitSickNoteView subIll = new SubmitSickNoteView()
                        {
                            Id = i,
                            Date = day.Date,
                            IsHoliday = false,
                            Info = Brabenia.TimeCard.Illness.Illness.ProjectBookingsAvailable,
                        };

                        i = i + 1;
                        result.Add(subIll);
                    }

                    foreach (viewABSENCE_BOOKING_DIRECT absDirectBooking in timecardDB.viewABSENCE_BOOKING_DIRECT.Where(t => t.refPerson == personId
                && t.BookingTime >= limitStart && t.BookingTime < limitEnd))
                    {
                        tblABSENCE absence = timecardDB.tblABSENCE.Where(t => t.Id == absDirectBooking.refAbsence).FirstOrDefault();

                        if (absence != null)
                        {
                            if (!absence.AlsoIllness)
                            {
                                string absName = absence.Name;

                                // eDurationState is read with .Value, so it must be set on a
                                // direct absence booking; a missing Duration counts as 0.
                                absName = absName + GetDurationText((BookingDuration)absDirectBooking.eDurationState.Value, absDirectBooking.Duration.HasValue ? absDirectBooking.Duration.Value : 0);

                                // IsHoliday is set when the absence type equals 10.
                                SubmitSickNoteView subIll = new SubmitSickNoteView()
                                {
                                    Id = i,
                                    Date = day.Date,
                                    IsHoliday = absence.eType == 10,
                                    Info = absName,
                                };

                                i = i + 1;
                                result.Add(subIll);
                            }
                        }
                    }

                    foreach (viewABSENCE_BOOKING_APP absAppBooking in timecardDB.viewABSENCE_BOOKING_APP.Where(t => t.refPerson == personId
                && t.BookingTime >= limitStart && t.BookingTime < limitEnd))
                    {
                        tblABSENCE absence = timecardDB.tblABSENCE.Where(t => t.Id == absAppBooking.refAbsence).FirstOrDefault();

                        if (absence != null)
                        {
                            if (!absence.AlsoIllness)
                            {
                                string absName = absence.Name;

                                // App bookings get a suffix telling whether they are still
                                // requested (Temporary) or already approved.
                                if (absAppBooking.Temporary)
                                {
                                    absName = absName + " (" + Brabenia.TimeCard.Timerecording.Timerecording.Requested + ")";
                                }
                                else
                                {
                                    absName = absName + " (" + Brabenia.TimeCard.Timerecording.Timerecording.Approved + ")";
                                }

                                absName = absName + GetDurationText((BookingDuration)absAppBooking.eDurationState, absAppBooking.Duration);

                                SubmitSickNoteView subIll = new SubmitSickNoteView()
                                {
                                    Id = i,
                                    Date = day.Date,
                                    IsHoliday = absence.eType == 10,
                                    Info = absName,
                                };

                                i = i + 1;
                                result.Add(subIll);
                            }
                        }
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Builds the duration suffix. A half day gets a leading space and the half-day text.
        /// Percent gives the number plus " %" without a leading space, e.g. "50 %". Hour treats
        /// duration as seconds and shows the hh:mm part, e.g. 27000 gives " 07:30 h"; whole days
        /// are not shown, so 90000 gives " 01:00 h". Other states give an empty string.
        /// </summary>
        private static string GetDurationText(BookingDuration durationState, int duration)
        {
            string info = string.Empty;

            switch (durationState)
            {
                case BookingDuration.HalfADay:
                    info = " " + Brabenia.TimeCard.Timerecording.Timerecording.HalfDay;
                    break;

                case BookingDuration.Percent:
                    info = duration.ToString() + " %";
                    break;

                case BookingDuration.Hour:
                    TimeSpan t = TimeSpan.FromSeconds(duration);
                    info = " " + t.ToString(@"hh\:mm") + " h";
                    break;
            }

            return info;
        }

        private void TransferIllnesToeAU(int id, ErrorResultView result)
        {
            // Copies an illness into the eAU sick leave table, keyed by IdOriginal, and creates
            // the row on the first transfer. Nothing happens unless the illness exists and
            // eAUAllowed is true. Errors go into result instead of being thrown: 4101 for failures
            // while working in the eAU database, 4100 when the context cannot be created or
            // disposed.
            var cl = HttpContext.Session["Webclient"] as Webclient;

            // Get the EF entity for the Timecard database
            var illness = timecardDB.tblILLNESS.Where(t => t.Id == id).FirstOrDefault();

            if (illness == null)
            {
                return;
            }

            if (illness.eAUAllowed == null)
            {
                return;
            }
            else
            {
                if (!illness.eAUAllowed.Value)
                {
                    return;
                }
            }

            try
            {
                using (ContextEAU aucontext = new ContextEAU(cl.InitConnectioneEAU()))
                {
                    try
                    {
                        var entity = aucontext.tblSICKLEAVEs.Where(t => t.IdOriginal == id).FirstOrDefault();

                        if (entity == null)
                        {
                            entity = new eAU_Entity.EntityFramework.tblSICKLEAVE() { IdOriginal = id, Storno = false };
                            aucontext.tblSICKLEAVEs.Add(entity);
                        }
                        // Cancellation is only ever set on the eAU row, never cleared.
                        if (illness.Cancellation)
                        {
                            entity.Cancellation = true;
                        }

                        var personalnoAlpha = DbHelper.GetPersonalNoString(timecardDB, illness.tblPERSON.Id);
                        // Without a personal number known to the eAU database, the transfer stops.
                        // A Rejected state is added to the illness, saved and notified with 14.
                        // The eAU context is not saved on this path, so a sick leave row created
                        // just above is dropped.
                        if (string.IsNullOrEmpty(personalnoAlpha) || !aucontext.tblPERSONs.Any(t => t.PersonalNoAlpha == personalnoAlpha))
                        {
                            // Add notification in timecardDB
                            ltblILLNESS_STATE note = new ltblILLNESS_STATE()
                            {
                                refPerson = null,
                                Created = DateTime.Now,
                                From = null,
                                To = null,
                                FollowUp = null,
                                eState = (int)AuState.Rejected,
                                Description = Brabenia.TimeCard.Illness.Illness.ErrorMissingPersonalNo,
                            };

                            illness.ltblILLNESS_STATE.Add(note);
                            Brabenia.TimeCard.WebServer.Data.Models.DbHelper.SaveChanges(timecardDB, result, Brabenia.TimeCard.Illness.Illness.ErrorSubmitSickNote, true);

                            if (result.Code != 0)
                            {
                                return;
                            }

                            timecardDB.uspGenerateUserNotifications(illness.refPerson, 14, note.Id, string.Empty);

                            return;
                        }

                        entity.PersonalNoAlpha = personalnoAlpha;

                        int requiredPeriod = defaultRequiredPeriodAU;

                        uspGetSettings_Result setting = timecardDB.uspGetSettings(timecardDB.viewSettingsKeyname.FirstOrDefault().eAURequired).FirstOrDefault();

                        if (setting != null)
                        {
                            if (setting.IntValue.HasValue)
                            {
                                requiredPeriod = setting.IntValue.Value;
                            }
                        }

                        tblUSERSETTINGS userSettings = timecardDB.tblUSERSETTINGS.SingleOrDefault(x => x.refPerson == illness.refPerson && x.Key == tblUSERSETTINGS.USER_AU_PERIOD);

                        if (userSettings != null)
                        {
                            if (userSettings.IntValue.HasValue)
                            {
                                requiredPeriod = userSettings.IntValue.Value;
                            }
                        }

                        // With eAUAvailable the required period sent is 0. Otherwise it is
                        // resolved as in GetAUState: the default, then the global setting, then
                        // the person's own setting.
                        entity.AURequiredPeriod = illness.eAUAvailable ? 0 : requiredPeriod;

                        // Transfer ranges to eAU database
                        foreach (eAU_Entity.EntityFramework.ltblSICKLEAVE_RANGE range in entity.ltblSICKLEAVE_RANGE.ToList())
                        {
                            // Existing ranges are marked deleted and rebuilt from the messages on
                            // every transfer.
                            aucontext.Entry(range).State = System.Data.Entity.EntityState.Deleted;
                        }

                        // Messages are read newest first. A message without dates sets Storno and
                        // stops the loop, so older messages are not sent. A message whose From
                        // equals the previous one's is skipped, keeping the newest. Example:
                        // 1st–3rd, 1st–5th, 6th–8th in Id order sends 6th–8th and 1st–5th.
                        DateTime lastFrom = DateTime.MaxValue;

                        foreach (ltblILLNESS_MESSAGE message in illness.ltblILLNESS_MESSAGE.OrderByDescending(t => t.Id))
                        {
                            if (message.From == null || message.To == null)
                            {
                                entity.Storno = true;
                                break;
                            }

                            if (lastFrom != message.From.Value)
                            {
                                lastFrom = message.From.Value;

                                eAU_Entity.EntityFramework.ltblSICKLEAVE_RANGE range = new eAU_Entity.EntityFramework.ltblSICKLEAVE_RANGE()
                                {
                                    From = message.From.Value,
                                    To = message.To.Value
                                };

                                entity.ltblSICKLEAVE_RANGE.Add(range);
                            }
                        }

                        aucontext.SaveChanges();
                    }
                    catch (Exception ex)
                    {
                        result.Code = 4101;
                        result.Text = Brabenia.TimeCard.Illness.Illness.ErrorTransfereAU + ": " + ex.Message;
                    }
                }
            }
            catch (Exception ex)
            {
                result.Code = 4100;
                result.Text = Brabenia.TimeCard.Illness.Illness.ConnectioneAUDatabase + ": " + ex.Message;
            }
        }

        [TcUserAuthorizationFilter(Function = Function.AUManager, Operations = Operation.Update)]
        [HttpGet]
        public ActionResult SendAgain(int id)
        {
            // Sets SendAgain on the eAU sick leave row of this illness. Codes: 4004 when the
            // illness is unknown or not visible, 1 when no eAU row exists yet, 4102 and 4103 for
            // failures inside or around the eAU context.
            Webclient cl = HttpContext.Session["Webclient"] as Webclient;
            ErrorResultView result = new ErrorResultView() { Code = 0, Text = Brabenia.TimeCard.Illness.Illness.SendAgainOK, Id = id };

            bool allowAllTeams = cl.IsFunctionAllowed(Function.AUManager, Operation.SelectAllTeams);
            bool allowAllDepartments = cl.IsFunctionAllowed(Function.AUManager, Operation.SelectAllDepartments);
            List<int> allowedPersons = DbHelper.GetAllowedPersons(timecardDB, allowAllTeams, allowAllDepartments, true);
            tblILLNESS illness = timecardDB.tblILLNESS.Where(t => t.Id == id).FirstOrDefault();

            if (illness == null || !allowedPersons.Contains(illness.refPerson))
            {
                result.Code = 4004;
                result.Text = Brabenia.TimeCard.Illness.Illness.MissingRights;
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            try
            {
                using (ContextEAU aucontext = new ContextEAU(cl.InitConnectioneEAU()))
                {
                    try
                    {
                        var entity = aucontext.tblSICKLEAVEs.Where(t => t.IdOriginal == id).FirstOrDefault();
                        if (entity != null)
                        {
                            entity.SendAgain = true;
                            aucontext.SaveChanges();
                        }
                        else
                        {
                            result.Code = 1;
                            result.Text = Brabenia.TimeCard.Illness.Illness.SendAgainFailed;
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Code = 4102;
                        result.Text = Brabenia.TimeCard.Illness.Illness.ErrorTransfereAU + ": " + ex.Message;
                    }
                }
            }
            catch (Exception ex)
            {
                result.Code = 4103;
                result.Text = Brabenia.TimeCard.Illness.Illness.ConnectioneAUDatabase + ": " + ex.Message;
            }

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.AUManager, Operations = Operation.Update)]
        [HttpPost]
        public ActionResult AddAU(AUView au)
        {
            Webclient hc = HttpContext.Session["Webclient"] as Webclient;

            bool allowAllTeams = hc.IsFunctionAllowed(Function.AUManager, Operation.SelectAllTeams);
            bool allowAllDepartments = hc.IsFunctionAllowed(Function.AUManager, Operation.SelectAllDepartments);

            List<int> allowedPersons = DbHelper.GetAllowedPersons(timecardDB, allowAllTeams, allowAllDepartments, true);
            // transferNecessary is set only by a cancellation, the one case in which this action
            // sends the illness to eAU.
            bool transferNecessary = false;
            ErrorResultView result = new ErrorResultView() { Code = 0, Text = Brabenia.TimeCard.Illness.Illness.AUAdded, Id = 0 };

            tblILLNESS illness = timecardDB.tblILLNESS.Where(t => t.Id == au.IllnessId).FirstOrDefault();

            if (illness == null)
            {
                result.Code = 4001;
                result.Text = Brabenia.TimeCard.Illness.Illness.SickNoteNotFound;
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            if (!allowedPersons.Contains(illness.refPerson))
            {
                result.Code = 4004;
                result.Text = Brabenia.TimeCard.Illness.Illness.MissingRightsAdd;
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            if (au.CancelEAU)
            {
                illness.Cancellation = true;
                transferNecessary = true;
            }

            // The added certificate is stored as an Acknowledgment state by the current user, with
            // dates cut to whole days and the accident and hospital fields left empty.
            ltblILLNESS_STATE state = new ltblILLNESS_STATE()
            {
                refPerson = DbHelper.GetCurrentPersonId(timecardDB),
                Created = DateTime.Now,
                eState = (int)AuState.Acknowledgment,
                From = au.From.Date,
                To = au.To.Date,
                FollowUp = au.FollowUp,
                Description = au.Description,
                Unfall = null,
                ArbeitsUnfall = null,
                DArzt = null,
                Storno = false,
                KHFrom = null,
                KHTo = null,
                StornoDate = null,
            };

            illness.ltblILLNESS_STATE.Add(state);
            // Saved before state.Id is read; the notification at the end refers to that Id with
            // the fixed value 14.
            Brabenia.TimeCard.WebServer.Data.Models.DbHelper.SaveChanges(timecardDB, result, Brabenia.TimeCard.Illness.Illness.ErrorAUAdd, true);
            result.Id = state.Id;

            // Sick days are refreshed after every addition; in the cancellation case a transfer
            // error overwrites the success code.
            EAUResponse.UpdateSickdays(timecardDB, illness);

            if (transferNecessary)
            {
                TransferIllnesToeAU(illness.Id, result);
            }

            timecardDB.uspGenerateUserNotifications(illness.refPerson, 14, state.Id, string.Empty);

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.AUManager, Operations = Operation.Read)]
        public ActionResult PrintAU(int? id)
        {
            Webclient hc = HttpContext.Session["Webclient"] as Webclient;
            bool allowAllTeams = hc.IsFunctionAllowed(Function.AUManager, Operation.SelectAllTeams);
            bool allowAllDepartments = hc.IsFunctionAllowed(Function.AUManager, Operation.SelectAllDepartments);
            List<int> allowedPersons = DbHelper.GetAllowedPersons(timecardDB, allowAllTeams, allowAllDepartments, true);

            ViewBag.PageName = Brabenia.TimeCard.Illness.Illness.PrintAUPage;

            // Every failure path returns the AUReportMissing view with a matching InfoText instead
            // of a PDF.
            if (!id.HasValue)
            {
                ViewBag.InfoText = Brabenia.TimeCard.Illness.Illness.AUReportArgumentMissing;
                return View("AUReportMissing");
            }

            ltblILLNESS_STATE aUState = timecardDB.ltblILLNESS_STATE.Where(t => t.Id == id.Value).FirstOrDefault();

            if (aUState == null)
            {
                ViewBag.InfoText = Brabenia.TimeCard.Illness.Illness.AUNotFound;
                return View("AUReportMissing");
            }

            tblPERSON person = aUState.tblILLNESS.tblPERSON;

            if (!allowedPersons.Contains(person.Id))
            {
                ViewBag.InfoText = Brabenia.TimeCard.Illness.Illness.AUMissingRights;
                return View("AUReportMissing");
            }

            string fullName = string.Empty;

            if (String.IsNullOrEmpty(person.NamePrefix))
            {
                fullName = (person.Title + " "
                    + person.Firstname + " "
                    + person.Surname).Trim();
            }
            else
            {
                fullName = (person.Title + " "
                    + person.Firstname + " "
                + person.NamePrefix + " "
                 + person.Surname).Trim();
            }

            XtraReport report = new XtraReport();

            // The layout is the report stored under the name SystemAU, held as XML text and read
            // back through UTF-8 bytes.
            tblREPORT_XTRA_STORAGE storage = timecardDB.tblREPORT_XTRA_STORAGE.Where(t => t.Name == "SystemAU").FirstOrDefault();

            if (storage == null)
            {
                ViewBag.InfoText = Brabenia.TimeCard.Illness.Illness.AUReportNotFound;
                return View("AUReportMissing");
            }

            // Load the report layout stored in the database.
            Stream stream = new MemoryStream(Encoding.UTF8.GetBytes(storage.ReportTemplate));

            report.LoadLayoutFromXml(stream, true);
            // Check-box parameters hold "X" or empty. First is marked when FollowUp is false,
            // FollowUp when it is true, and neither when it is unset. ArbeitsUnfall and DArzt are
            // marked only when true.
            string first = string.Empty;

            if (aUState.FollowUp.HasValue)
            {
                if (!aUState.FollowUp.Value)
                {
                    first = "X";
                }
            }

            string followUp = string.Empty;

            if (aUState.FollowUp.HasValue)
            {
                if (aUState.FollowUp.Value)
                {
                    followUp = "X";
                }
            }

            string arbeitsUnfall = string.Empty;

            if (aUState.ArbeitsUnfall.HasValue)
            {
                if (aUState.ArbeitsUnfall.Value)
                {
                    arbeitsUnfall = "X";
                }
            }

            string darzt = string.Empty;

            if (aUState.DArzt.HasValue)
            {
                if (aUState.DArzt.Value)
                {
                    darzt = "X";
                }
            }

            // The department date is the certificate start, or its end when no start is set.
            DbHelper.GetDepartment(timecardDB, person.Id, aUState.From.HasValue ? aUState.From.Value.Date : aUState.To.Value.Date, out string department);

            report.Parameters["Name"].Value = fullName;
            report.Parameters["Insurance"].Value = String.IsNullOrEmpty(aUState.Description) ? string.Empty : aUState.Description;
            report.Parameters["Department"].Value = department;
            report.Parameters["PersonalNo"].Value = DbHelper.GetPersonalNoString(timecardDB, person.Id);

            // Dates print as six digits in ddMMyy form, with dashes when missing; Created shows
            // the diagnosis date.
            report.Parameters["From"].Value = aUState.From.HasValue ? aUState.From.Value.ToString("ddMMyy") : "------";
            report.Parameters["To"].Value = aUState.To.HasValue ? aUState.To.Value.ToString("ddMMyy") : "------";
            report.Parameters["Created"].Value = aUState.DiagnoseDate.HasValue ? aUState.DiagnoseDate.Value.Date.ToString("ddMMyy") : "------";
            report.Parameters["First"].Value = first;
            report.Parameters["FollowUp"].Value = followUp;
            report.Parameters["ArbeitsUnfall"].Value = arbeitsUnfall;
            report.Parameters["DArzt"].Value = darzt;

            // Build the file name
            string fileName = "Arbeitsunfähigkeitsbescheinigung " + fullName;

            // inline asks the browser to display the PDF rather than save it; the file name is
            // built from the person's full name.
            var contentDisposition = "inline";

            using (MemoryStream memoryStream = new MemoryStream())
            {
                // Create a new instance of PdfExportOptions
                PdfExportOptions pdfOptions = new PdfExportOptions();

                // Fill in the document metadata.
                pdfOptions.DocumentOptions.Application = "Contoso timeCard";
                pdfOptions.DocumentOptions.Author = DbHelper.GetCurrentPersonName(timecardDB);
                pdfOptions.DocumentOptions.Keywords = "Contoso, timeCard, Zeiterfassung";
                pdfOptions.DocumentOptions.Producer = "Contoso timeCard";
                pdfOptions.DocumentOptions.Subject = "Arbeitsunfähigkeitsbescheinigung";
                pdfOptions.DocumentOptions.Title = "Arbeitsunfähigkeitsbescheinigung für " + fullName;

                // Specify an output document's PDF/A settings.
                pdfOptions.PdfACompatibility = PdfACompatibility.PdfA3a;

                // Export the report to the memory stream.
                report.ExportToPdf(memoryStream, pdfOptions);
                byte[] documentEncrypted = memoryStream.ToArray();

                // The PDF is written straight into the response, which is then ended; the empty
                // ContentResult only satisfies the return type.
                Response.Clear();
                Response.ContentType = "application/pdf";
                Response.AddHeader("Content-Disposition", string.Format("{0}; filename={1}", contentDisposition, fileName + ".pdf"));
                Response.BinaryWrite(documentEncrypted);
                Response.End();

                return new ContentResult();
            }
        }

        /// <summary>
        /// Returns true only when the newest Requested state of the illness was created more than
        /// 24 hours ago. With no such state, or a null illness, it returns false.
        /// </summary>
        private bool IsSendAgainPossible(tblILLNESS illness)
        {
            bool possible = false;

            if (illness != null)
            {
                ltblILLNESS_STATE state = illness.ltblILLNESS_STATE.Where(t => t.eState == (int)AuState.Requested).OrderByDescending(t => t.Created).FirstOrDefault();

                if (state != null)
                {
                    if (state.Created < DateTime.Now.AddDays(-1))
                    {
                        possible = true;
                    }
                }
            }

            return possible;
        }

        /// <summary>
        /// Reports whether day is a working day for the person, and through percent how much of it
        /// is left after holidays. percent starts at 100 and loses the Percent of each holiday of
        /// type 1, 2, 4, 6 or 7 on that date in the holiday profile valid for the day. If anything
        /// remains, the working profile's weekday entry decides. A missing profile, schedule or
        /// weekday entry gives false.
        /// </summary>
        private bool IsWorkingDay(tblPERSON person, DateTime day, out int percent)
        {
            // Default value
            percent = 100;

            if (person != null)
            {
                // Get the recording profile
                tblTREC_PROFILE trecProfile = DbHelper.GetTRecProfile(timecardDB, person, day);

                if (trecProfile != null)
                {
                    // Get the following Schedule and build a new list of days with holidays
                    tblSCHEDULE scheduleHoliday = DbHelper.GetLastCreatedSchedule(timecardDB, trecProfile.Id, day, (int)ProfileType.HolidayProfile);

                    if (scheduleHoliday != null)
                    {
                        // Get the Holiday Profile from the Schedule that is valid at the selected day
                        tblHOLIDAY_PROFILE holidayProfile = scheduleHoliday.tblHOLIDAY_PROFILE.FirstOrDefault();

                        if (holidayProfile != null)
                        {
                            foreach (tblHOLIDAY holiday in holidayProfile.tblHOLIDAY.Where(t => t.CalendarDate == day &&
                                                                                              (t.eType == 4 ||
                                                                                               t.eType == 1 ||
                                                                                               t.eType == 7 ||
                                                                                               t.eType == 2 ||
                                                                                               t.eType == 6)))
                            {
                                // Example: one holiday with Percent 50 leaves 50, so the day can
                                // still count as working, but SubmitSickNote passes over it. Two
                                // such holidays leave 0 and skip the weekday check.
                                percent = percent - holiday.Percent;
                            }
                        }
                    }

                    if (percent > 0)
                    {
                        // Get the following Schedule and build a new list of days with working days
                        tblSCHEDULE scheduleWorking = DbHelper.GetLastCreatedSchedule(timecardDB, trecProfile.Id, day, (int)ProfileType.WorkingProfile);

                        if (scheduleWorking != null)
                        {
                            // Get the Working Profile from the Schedule that is valid at the selected day
                            tblWORKING_PROFILE workingProfile = scheduleWorking.tblWORKING_PROFILE.FirstOrDefault();

                            if (workingProfile != null)
                            {
                                // Weekday bits are Sunday 1, Monday 2 and so on, doubling up to
                                // Saturday 64. A working day row applies when its WeekDayMask has
                                // that bit set, e.g. mask 62 covers Monday to Friday.
                                int weekDayMask = 0;

                                switch (day.DayOfWeek)
                                {
                                    case System.DayOfWeek.Sunday:
                                        weekDayMask = 1;
                                        break;
                                    case System.DayOfWeek.Monday:
                                        weekDayMask = 2;
                                        break;
                                    case System.DayOfWeek.Tuesday:
                                        weekDayMask = 4;
                                        break;
                                    case System.DayOfWeek.Wednesday:
                                        weekDayMask = 8;
                                        break;
                                    case System.DayOfWeek.Thursday:
                                        weekDayMask = 16;
                                        break;
                                    case System.DayOfWeek.Friday:
                                        weekDayMask = 32;
                                        break;
                                    case System.DayOfWeek.Saturday:
                                        weekDayMask = 64;
                                        break;
                                }

                                // Only the first matching row is used, and it must not be a day
                                // off.
                                var workday = workingProfile.tblWORKING_DAY.Where(t => (t.WeekDayMask & weekDayMask) != 0).FirstOrDefault();

                                if (workday != null)
                                {
                                    if (!workday.IsDayOff)
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Finds a start date for a certificate state that has none. It takes the From of the
        /// newest Received, non-follow-up state of the illness that starts on or before To. Failing
        /// that, it takes the DiagnoseDate of the oldest Received follow-up state, which itself may
        /// be null. A null To gives null.
        /// </summary>
        private DateTime? DateFromReplace(int refIllness, DateTime? To)
        {
            if (To == null)
            {
                return null;
            }

            DateTime? dateFrom;

            dateFrom = null;

            dateFrom = timecardDB.ltblILLNESS_STATE.Where(t => t.refIllness == refIllness && t.eState == (int)AuState.Received && t.FollowUp != null && (bool)!t.FollowUp && t.From != null && t.From.Value <= To.Value)
                .OrderByDescending(t => t.Id)
                .Select(t => (DateTime?)t.From).DefaultIfEmpty(null).FirstOrDefault();

            if (!dateFrom.HasValue)
            {
                dateFrom = timecardDB.ltblILLNESS_STATE.Where(t => t.refIllness == refIllness && t.eState == (int)AuState.Received && (t.FollowUp.HasValue && t.FollowUp.Value))
                .OrderBy(t => t.Id)
                .Select(t => (DateTime?)t.DiagnoseDate).DefaultIfEmpty(null).FirstOrDefault();
            }

            return dateFrom;
        }

        [TcUserAuthorizationFilter(Function = Function.AUManager, Operations = Operation.Configure)]
        [HttpGet]
        public ActionResult GetConfig()
        {
            // These defaults stay for any setting that is missing or lacks a value of the expected
            // type: 7 overdue days, profiles 1, inconsistent true, port 4447, and the required
            // period from DefaultRequiredPeriodAU.
            IllnessConfigView view = new IllnessConfigView()
            {
                AURequiredPeriod = DefaultRequiredPeriodAU,
                AUOverduePeriod = 7,
                MessageProfile = 1,
                AUErrorProfile = 1,
                AUInconsistent = true,
                EAUPort = 4447,
            };

            // Each value is read through uspGetSettings under the key name from the settings key
            // view; AUInconsistent is the only boolean one.
            uspGetSettings_Result setting = timecardDB.uspGetSettings(timecardDB.viewSettingsKeyname.FirstOrDefault().eAURequired).FirstOrDefault();

            if (setting != null)
            {
                if (setting.IntValue.HasValue)
                {
                    view.AURequiredPeriod = setting.IntValue.Value;
                }
            }

            setting = timecardDB.uspGetSettings(timecardDB.viewSettingsKeyname.FirstOrDefault().eAUOverdue).FirstOrDefault();

            if (setting != null)
            {
                if (setting.IntValue.HasValue)
                {
                    view.AUOverduePeriod = setting.IntValue.Value;
                }
            }

            setting = timecardDB.uspGetSettings(timecardDB.viewSettingsKeyname.FirstOrDefault().eAUMessageProfile).FirstOrDefault();

            if (setting != null)
            {
                if (setting.IntValue.HasValue)
                {
                    view.MessageProfile = setting.IntValue.Value;
                }
            }

            setting = timecardDB.uspGetSettings(timecardDB.viewSettingsKeyname.FirstOrDefault().eAUErrorMessageProfile).FirstOrDefault();

            if (setting != null)
            {
                if (setting.IntValue.HasValue)
                {
                    view.AUErrorProfile = setting.IntValue.Value;
                }
            }

            setting = timecardDB.uspGetSettings(timecardDB.viewSettingsKeyname.FirstOrDefault().eAUInconsistent).FirstOrDefault();

            if (setting != null)
            {
                if (setting.BooleanValue.HasValue)
                {
                    view.AUInconsistent = setting.BooleanValue.Value;
                }
            }

            setting = timecardDB.uspGetSettings(timecardDB.viewSettingsKeyname.FirstOrDefault().eAUPort).FirstOrDefault();

            if (setting != null)
            {
                if (setting.IntValue.HasValue)
                {
                    view.EAUPort = setting.IntValue.Value;
                }
            }

            return Content(JsonConvert.SerializeObject(view, Newtonsoft.Json.Formatting.None), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.AUManager, Operations = Operation.Configure)]
        [HttpPost]
        public ActionResult SetConfig(IllnessConfigView config)
        {
            ErrorResultView result = new ErrorResultView() { Code = 0, Text = Brabenia.TimeCard.Illness.Illness.ConfigSickNotesChanged };

            // Writes through a separate context created by the session's Webclient. All six
            // settings go through InsertOrCreate, then DbHelper.SaveChanges stores them and fills
            // result.
            using (ContextTIMECARD agentCtx = (HttpContext.Session["Webclient"] as Webclient).CreateAgentCtx())
            {
                tblSETTINGS.InsertOrCreate(agentCtx.viewSettingsKeyname.FirstOrDefault().eAURequired, config.AURequiredPeriod, agentCtx);
                tblSETTINGS.InsertOrCreate(agentCtx.viewSettingsKeyname.FirstOrDefault().eAUOverdue, config.AUOverduePeriod, agentCtx);
                tblSETTINGS.InsertOrCreate(agentCtx.viewSettingsKeyname.FirstOrDefault().eAUMessageProfile, config.MessageProfile, agentCtx);
                tblSETTINGS.InsertOrCreate(agentCtx.viewSettingsKeyname.FirstOrDefault().eAUErrorMessageProfile, config.AUErrorProfile, agentCtx);
                tblSETTINGS.InsertOrCreate(agentCtx.viewSettingsKeyname.FirstOrDefault().eAUInconsistent, config.AUInconsistent, agentCtx);
                tblSETTINGS.InsertOrCreate(agentCtx.viewSettingsKeyname.FirstOrDefault().eAUPort, config.EAUPort, agentCtx);

                DbHelper.SaveChanges(agentCtx, result, Brabenia.TimeCard.Illness.Illness.ErrorConfigSickNotes, true);
            }

            return Content(JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.None), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.AUManager, Operations = Operation.Update)]
        [HttpPost]
        public async Task<ActionResult> AddAUImage(Container container)
        {
            string fileName;
            HttpPostedFileBase file;
            int mimeType;
            string documentSettings;
            string documentPath;
            long size;

            try
            {
                // An unknown state id is not an error: nothing is stored and 200 OK is returned. A
                // person outside the caller's rights gets 403, and any exception is logged and
                // answered with 500.
                ltblILLNESS_STATE aUState = timecardDB.ltblILLNESS_STATE.Where(t => t.Id == container.illnessStateId).FirstOrDefault();

                if (aUState != null)
                {
                    Webclient hc = HttpContext.Session["Webclient"] as Webclient;
                    bool allowAllTeams = hc.IsFunctionAllowed(Function.AUManager, Operation.SelectAllTeams);
                    bool allowAllDepartments = hc.IsFunctionAllowed(Function.AUManager, Operation.SelectAllDepartments);
                    List<int> allowedPersons = DbHelper.GetAllowedPersons(timecardDB, allowAllTeams, allowAllDepartments, true);

                    if (!allowedPersons.Contains(aUState.tblILLNESS.refPerson))
                    {
                        return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
                    }

                    file = container.file;
                    mimeType = (int)MimeType.Image;
                    size = file.ContentLength;

                    // The stored name is AU_Bescheinigung_ plus the state Id plus a normalised
                    // extension. JPEG becomes .jpg, and PDF switches the MIME type to Application.
                    // Any other extension leaves the name without one and typed as an image.
                    // Example: state 42 with scan.JPEG gives AU_Bescheinigung_42.jpg.
                    string filenamePart = "AU_Bescheinigung_" + aUState.Id.ToString();

                    if (container.file.FileName.ToUpper().EndsWith(".JPG"))
                    {
                        filenamePart += ".jpg";
                    }
                    else if (container.file.FileName.ToUpper().EndsWith(".JPEG"))
                    {
                        filenamePart += ".jpg";
                    }
                    else if (container.file.FileName.ToUpper().EndsWith(".PNG"))
                    {
                        filenamePart += ".png";
                    }
                    else if (container.file.FileName.ToUpper().EndsWith(".BMP"))
                    {
                        filenamePart += ".bmp";
                    }
                    else if (container.file.FileName.ToUpper().EndsWith(".GIF"))
                    {
                        filenamePart += ".gif";
                    }
                    else if (container.file.FileName.ToUpper().EndsWith(".PDF"))
                    {
                        mimeType = (int)MimeType.Application;
                        filenamePart += ".pdf";
                    }

                    fileName = filenamePart;
                    // The folder is created when missing, and FileMode.Create overwrites an
                    // earlier upload for the same state and extension.
                    documentSettings = GetAttachmentPath(aUState.tblILLNESS.refPerson);

                    if (!Directory.Exists(documentSettings))
                    {
                        Directory.CreateDirectory(documentSettings);
                    }

                    documentPath = Path.Combine(documentSettings, fileName);

                    // An empty upload writes no file, yet the attachment record below is still
                    // added.
                    if (container.file.ContentLength > 0)
                    {
                        using (var stream = new FileStream(documentPath, FileMode.Create))
                        {
                            await container.file.InputStream.CopyToAsync(stream);
                        }
                    }

                    // UploadingUser is the name of the person who created the state, which need
                    // not be the uploader.
                    string personName = string.Empty;
                    var personCreator = timecardDB.tblPERSON.Where(t => t.Id == aUState.refPerson).FirstOrDefault();

                    if (personCreator != null)
                    {
                        personName = personCreator.Firstname + " " + personCreator.Surname;
                    }

                    // FileSize is in thousands of bytes, truncated, e.g. 2500 bytes gives 2.
                    tblFILEATTACHMENT attachment = new tblFILEATTACHMENT()
                    {
                        Filename = fileName,
                        Description = string.Empty,
                        eDocumentType = (int)DocumentType.AUImage,
                        eMimeType = mimeType,
                        CreateDate = DateTime.Today,
                        FileSize = (int)(size / 1000),
                        UploadingUser = personName,
                    };

                    // Add person
                    var person = timecardDB.tblPERSON.Where(t => t.Id == aUState.tblILLNESS.refPerson).FirstOrDefault();

                    // The attachment is linked to the illness's person, whom DisplayAUImage uses
                    // to find the folder, and to the state, which it uses to find the attachment.
                    if (person != null)
                    {
                        attachment.tblPERSON.Add(person);
                    }


                    aUState.tblFILEATTACHMENT.Add(attachment);

                    // One save stores the attachment together with both links.
                    timecardDB.SaveChanges();
                }
            }
            catch (Exception exc)
            {
                log.Debug(Brabenia.TimeCard.Illness.Illness.ErrorUploadImage + ": " + exc?.ToString());

                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError);
            }

            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }

        /// <summary>
        /// Returns root/Person/{Id}_{Firstname}{Surname}, with the root taken from the file
        /// attachment path setting; e.g. Id 12 with first name A and surname B ends in
        /// Person/12_AB. The path is built on the first call and stored in AttachmentPath, so later
        /// calls on the same controller instance return it whatever personId they pass. It stays
        /// null while the setting is missing.
        /// </summary>
        private string GetAttachmentPath(int personId)
        {
            tblPERSON person = timecardDB.tblPERSON.Where(t => t.Id == personId).FirstOrDefault();

            if (AttachmentPath == null)
            {
                string keyFileAttachmentPath = timecardDB.viewSettingsKeyname.FirstOrDefault().KeyFileAttachmentPath;
                tblSETTINGS tblAttachmentPath = timecardDB.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyFileAttachmentPath));

                if (tblAttachmentPath != null)
                {
                    AttachmentPath = Path.Combine(tblAttachmentPath.StringValue, "Person", person.Id.ToString() + "_" + person.Firstname + person.Surname);
                }
            }

            return AttachmentPath;
        }

        /// <summary>
        /// Form model bound for AddAUImage: the illness state id and the posted file.
        /// </summary>
        public class Container
        {
            public int illnessStateId { get; set; }

            public HttpPostedFileBase file { get; set; }
        }
    }
}
