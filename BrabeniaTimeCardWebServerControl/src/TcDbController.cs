/*
 * Serves as a shared base for MVC controllers that need the per-session time-card database context
 * and common request setup. Before each action, OnActionExecuting sets the thread culture from the
 * session Webclient's locale or the browser's first language. It then parses the user agent into
 * ClientInfo, logs authenticated requests, and fills ViewBag with version and licence text. The
 * database context is built lazily from the Webclient stored in Session and kept in _ctx until
 * Dispose or DisposeCtx releases it. OnException logs the innermost exception and answers with
 * either a JSON error with status 500 for AJAX calls or a redirect to the Home Error action.
 */
using Brabenia.TimeCard.DbMgr;
using Common.Logging;
using Brabenia.TimeCard.General;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web.Mvc;
using UAParser;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using utils = TcCore.utils;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// Derived controllers get timecardDB, ClientInfo, IsApp and log from here; ClientInfo and
    /// IsApp only carry values after OnActionExecuting has run for the current request.
    /// </summary>
    public abstract class TcDbController : Controller
    {
        public TcDbController()
        {
            // The logger name comes from the runtime type, so each derived controller logs under
            // its own class name rather than this base class.
            log = LogManager.GetLogger(GetType().Name);
        }

        private ClientInfo clientInfo;
        public ClientInfo ClientInfo { get { return clientInfo; } }

        /// <summary>
        /// True when the parsed user agent text contains "timeCard 10" or "Other". False when no
        /// agent was parsed, such as before OnActionExecuting or after a parse failure.
        /// </summary>
        public bool IsApp
        {
            get
            {
                if (clientInfo != null && clientInfo.UA != null)
                {
                    if (log != null)
                        log.Info(m => m("Check IsApp: " + clientInfo.UA));
                    return clientInfo.UA.ToString().Contains("timeCard 10") || clientInfo.UA.ToString().Contains("Other");
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Caches the context per controller instance; it is null until first use and null again
        /// after DisposeCtx.
        /// </summary>
        private ContextTIMECARD _ctx;
        protected ContextTIMECARD timecardDB
        {
            get
            {
                // The context is created on first access only, and later calls on the same
                // controller reuse it.
                if (_ctx == null)
                {
                    // The is-check fails both when the session has no Webclient and when it holds
                    // another type, so the cast below always sees a Webclient.
                    if (!(Session["Webclient"] is Webclient))
                        throw new InvalidOperationException("Webclient is null");
                    _ctx = (Session["Webclient"] as Webclient).CreateCtx();
                    // A null from CreateCtx is turned into a user-facing error here instead of
                    // failing later on a null context.
                    if (_ctx == null)
                    {
                        throw new InvalidOperationException("Fehler beim Ansprechen der Datenbank. Mögliche Gründe: Session ist nicht mehr gültig, timeCard Server wurde neu gestartet. Bitte alle Browser Fenster schließen und timeCard erneut öffnen.");
                    }
                }
                return _ctx;
            }
        }

        protected readonly ILog log;
        protected override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // If the browser sends no languages or there is no session, culture stays "en" only
            // for the log line and the thread culture is left unchanged.
            string culture = "en";
            try
            {
                string[] defaultlanguage = filterContext.HttpContext.Request.UserLanguages;
                if (defaultlanguage != null && defaultlanguage.Length > 0 && Session != null)
                {
                    Webclient webclient = Session["Webclient"] as Webclient;
                    // A locale stored on the session Webclient wins over the browser: browser
                    // "de-DE" with _locale "en-US" gives en-US.
                    if (webclient == null || string.IsNullOrEmpty(webclient._locale))
                        culture = defaultlanguage[0];
                    else
                        culture = webclient._locale;

                    //Set the culture info for the thread
                    var ciCurr = new CultureInfo(culture);
                    // Culture and UI culture are both set so formatting and resource lookups
                    // agree. An invalid name makes CultureInfo throw, and the empty catch then
                    // leaves thread culture and ViewBag.Locale unset.
                    Thread.CurrentThread.CurrentCulture = ciCurr;
                    Thread.CurrentThread.CurrentUICulture = ciCurr;

                    ViewBag.Locale = culture;
                }

            }
            catch
            {
            }

            try
            {
                var useragent = filterContext.RequestContext.HttpContext.Request.UserAgent;
                // If parsing throws, clientInfo keeps its previous value (null for a fresh
                // controller), so IsApp then returns false.
                var parser = Parser.GetDefault(null);
                clientInfo = parser.Parse(useragent);
            }
            catch (Exception ex)
            {
                log.Debug("Error parsing clientinfo: " + Newtonsoft.Json.JsonConvert.SerializeObject(ex));
            }
            #region Log Request to check which culture is used
            if (log != null)
            {
                // only log if authenticated
                if (filterContext.RequestContext.HttpContext.Request.IsAuthenticated)
                {
                    try
                    {
                        // Reading Webclient.App may throw; the catch writes the same no-user line,
                        // so logging does not fail the request.
                        if (Webclient.App._timeCardUsername != null)
                            log.Info(m => m(filterContext.RequestContext.HttpContext.Request.RawUrl + " User: " + Webclient.App._timeCardUsername + " Culture: " + culture));
                        else
                            log.Info(m => m(filterContext.RequestContext.HttpContext.Request.RawUrl + " User: no user Culture: " + culture));
                    }
                    catch
                    {
                        log.Info(m => m(filterContext.RequestContext.HttpContext.Request.RawUrl + " User: no user Culture: " + culture));
                    }
                }

            }
            #endregion

            try
            {
                //User must be authenticated
                if (filterContext.RequestContext.HttpContext.Request.IsAuthenticated && Session != null)
                {
                    Webclient webclient = Session["Webclient"] as Webclient;
                    string webversion = "";

                    //Set Version
                    if (webclient.VersionFromReg != string.Empty)
                    {
                        string[] ver = webclient.VersionFromReg.Split('.');
                        if (ver.Length == 4)
                        {
                            var lastElement = ver[3];
                            webversion = utils.Versioning.FullVersionWithHotfix(lastElement);
                            ViewBag.VersionInfoAbout = webversion;
                        }
                        else
                        {
                            webversion = utils.Versioning.FullName3 + ".00";
                            ViewBag.VersionInfoAbout = webversion;
                        }
                    }
                    else
                    {
                        webversion = utils.Versioning.FullName3 + ".00";
                        ViewBag.VersionInfoAbout = webversion;
                    }

                    // VersionInfo stays empty unless a licence branch below matches, while
                    // VersionInfoAbout keeps at least the bare version.
                    ViewBag.VersionInfo = string.Empty;

                    // Licence text is added only when the state is neither not-licensed nor
                    // expired. The checks run in order, so a state carrying several flags shows
                    // only the first match, starting with server.
                    if (!webclient.licstate.HasFlag(EntityFramework.TIMECARDEntities.LicenseState.NOT_LICENCED) && !webclient.licstate.HasFlag(EntityFramework.TIMECARDEntities.LicenseState.LICENCE_EXPIRED))
                    {
                        if (webclient.licstate.HasFlag(EntityFramework.TIMECARDEntities.LicenseState.LICENCED_SERVER))
                        {
                            ViewBag.VersionInfo = webversion + ' ' + General.General.LicenceSBETR;
                            ViewBag.VersionInfoAbout = webversion + ' ' + General.General.LicenceSBETR;
                        }
                        else if (webclient.licstate.HasFlag(EntityFramework.TIMECARDEntities.LicenseState.VALID_FOR_TESTPURPOSE))
                        {
                            ViewBag.VersionInfo = webversion + ' ' + General.General.LicenseNFR;
                            ViewBag.VersionInfoAbout = webversion + ' ' + General.General.LicenseNFR;
                        }
                        else if (webclient.licstate.HasFlag(EntityFramework.TIMECARDEntities.LicenseState.LICENCED_TRIAL_VERSION))
                        {
                            var usedlicenceType = new EntityFramework.eLicenceType();
                            // The trial end date comes from the licence view row named
                            // FreeTestLicence. If there is none, FirstOrDefault yields the default
                            // date, which is still formatted as dd.MM.yyyy.
                            var trialexpirationdate = timecardDB.viewAllLicences.Where(t => t.NameType=="FreeTestLicence").Select(t => t.LicenseExpirationDate).FirstOrDefault();
                            ViewBag.VersionInfo = webversion + ' ' + General.General.LicenseTrial + ' ' + trialexpirationdate.ToString("dd.MM.yyyy");
                            ViewBag.VersionInfoAbout = webversion + ' ' + General.General.LicenseTrial + ' ' + trialexpirationdate.ToString("dd.MM.yyyy");
                        }
                        else if (Debugger.IsAttached)
                        {
                            ViewBag.VersionInfo = webversion + ' ' + General.General.LicenseDeveloper;
                            ViewBag.VersionInfoAbout = webversion + ' ' + General.General.LicenseDeveloper;
                            return;
                        }
                    }
                }
            }
            catch { }
            ViewBag.Version = utils.Versioning.PROGRAM_NAME;

            base.OnActionExecuting(filterContext);
        }

        protected override void OnException(ExceptionContext filterContext)
        {
            // The loop walks to the innermost exception so the logged and returned message is the
            // root cause; the logged stack trace is still that of the outer exception.
            Exception E = filterContext.Exception;
            while (E.InnerException != null)
                E = E.InnerException;

            if (log != null)
            {
                log.Error(m => m(E.Message));
                log.Error(m => m(filterContext.Exception.StackTrace));
            }
            // AJAX callers get status 500 and JSON holding false, a fixed text, the outer
            // exception's type name and the innermost message. AllowGet keeps the JsonResult from
            // being refused on GET requests.
            if (filterContext.HttpContext.Request.IsAjaxRequest() && filterContext.Exception != null)
            {
                filterContext.HttpContext.Response.StatusCode = 500;
                filterContext.Result = new JsonResult
                {
                    Data = new ScriptValues<bool, string, string, string>(false, "An error occured while processing request", filterContext.Exception.GetType().Name, E.Message),
                    JsonRequestBehavior = JsonRequestBehavior.AllowGet
                };
            }
            else
                filterContext.Result = RedirectToAction("Error", "Home", new System.Web.Routing.RouteValueDictionary { { "Error", E.Message } });

            // Marking the exception handled stops the default error page. Clear drops any output
            // already buffered so only the new result is written.
            filterContext.ExceptionHandled = true;//telling asp.net that exception is handled
            filterContext.HttpContext.Response.Clear();
        }

        protected override void Dispose(bool disposing)
        {
            // The database context is released together with the controller.
            DisposeCtx();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Public so callers can release the context early. Resetting _ctx to null lets the next
        /// timecardDB access build a fresh context, and a second call does nothing.
        /// </summary>
        public void DisposeCtx()
        {
            if (_ctx != null)
                _ctx.Dispose();
            _ctx = null;
        }
    }
}
