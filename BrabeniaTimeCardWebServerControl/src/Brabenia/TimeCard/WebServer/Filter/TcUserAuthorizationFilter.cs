/*
 * Checks, before an action runs, whether the Webclient stored in session under "Webclient" may
 * perform the configured operations on the configured function. Both public fields are set in the
 * attribute declaration and must not be left at UNKNOWN or NONE. On denial it builds German labels
 * for the function and the operations and logs them. It then sets a result that stops the action:
 * a 403 for Ajax requests, otherwise a redirect to Home/MissingRights carrying both labels.
 */
using System;
using System.Web.Mvc;
using Brabenia.TimeCard.WebServer.Security;
using Common.Logging;
using Brabenia.TimeCard.WebServer.Controllers;
using Brabenia.TimeCard.Core;

namespace Brabenia.TimeCard.WebServer.Filter
{
    /// <summary>
    /// AllowMultiple lets one action carry several of these attributes; each instance is a separate
    /// filter, and the first one that sets a result stops the request.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class TcUserAuthorizationFilter : ActionFilterAttribute, IAuthorizationFilter
    {
        /// <summary>
        /// Logger named after the class; denials are logged at Info level.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(nameof(TcUserAuthorizationFilter));

        /// <summary>
        /// Public fields so they can be given as named attribute arguments, e.g. Function =
        /// Function.PERSON, Operations = Operation.READ.
        /// </summary>
        public Brabenia.TimeCard.WebServer.Security.Function Function;
        public Brabenia.TimeCard.WebServer.Security.Operation Operations;

        /// <summary>
        /// Runs as an authorization filter, so it executes before the action filters of the same
        /// action; leaving filterContext.Result null lets the request continue.
        /// </summary>
        public void OnAuthorization(AuthorizationContext filterContext)
        {
            // A missing Function or Operations is a declaration error, so it throws rather than
            // denying access.
            if (Function == Function.UNKNOWN)
                throw new ArgumentNullException("Function");

            if (Operations == Operation.NONE)
                throw new ArgumentNullException("Operations");

            // Function
            var wc = filterContext.HttpContext.Session["Webclient"] as Webclient;
            // Operations can hold combined flags, and the whole combination goes to
            // IsFunctionAllowed in one call.
            if (!wc.IsFunctionAllowed(Function, Operations))
            {
                // The enum name is the fallback label for any function the switch below does not
                // map.
                var f = Function.ToString();
                // The labels are German display names used on the MissingRights page and in the
                // log; each case only replaces f, and there is no default case.
                switch (Function)
                {
                    case Function.ABSENCE_REQUEST:
                        f = "Abwesenheitsanträge";
                        break;
                    case Function.ABSENCE_RESERVATION:
                        f = "Abwesenheitsbuchungen";
                        break;
                    case Function.ABSENCE_MAINTENANCE:
                        f = "An-/Abwesenheiten verwalten";
                        break;
                    case Function.ABSENCE_MAINTENANCE_PLAN:
                        f = "An-/Abwesenheiten planen";
                        break;
                    case Function.TASK_MANAGMANT:
                        f = "Aufgabenverwaltung";
                        break;
                    case Function.ARCHIVE:
                        f = "Archivierung";
                        break;
                    case Function.ACCOUNTS_OVERVIEW:
                        f = "Systemkalkutionskonten";
                        break;
                    case Function.ACCOUNT_BALANCEOVERVIEW:
                        f = "Saldenübersicht";
                        break;
                    case Function.ACCOUNT_BALANCETRANSFER:
                        f = "Saldenüberträge";
                        break;
                    case Function.ACCOUNT_CALCULATIONTEMPLATE:
                        f = "Kalkulationsvorlage";
                        break;
                    case Function.AUTHENTICATIONDEVICE:
                        f = "Ausweisverwaltung";
                        break;
                    case Function.DB_BACKUP:
                        f = "Datenbanksicherung";
                        break;
                    case Function.DEPARTMENT:
                        f = "Abteilungen";
                        break;
                    case Function.DEPUTY:
                        f = "Stellvertreter festlegen";
                        break;
                    case Function.TERMINAL:
                        f = "Terminalverwaltung";
                        break;
                    case Function.USER_PROFILE:
                        f = "Mitarbeiterprofil";
                        break;
                    case Function.FREE_FIELDS:
                        f = "Freie Felder";
                        break;
                    case Function.EVENTS_CALENDAR:
                        f = "Ereigniskalender";
                        break;
                    case Function.GROUP:
                        f = "Gruppen";
                        break;
                    case Function.HOLIDAY_MAINTENANCE:
                        f = "Feiertage verwalten";
                        break;
                    case Function.TERMINALIMPORT:
                        f = "Import Terminalbuchungen";
                        break;
                    case Function.LICENCE:
                        f = "Lizenzierung";
                        break;
                    case Function.EMAILTEMPLATE:
                        f = "E-Mail Vorlagen";
                        break;
                    case Function.MESSAGE:
                        f = "Protokolle / Reports / Meldungen";
                        break;
                    case Function.PDF_REPORT:
                        f = "PDF Erstellen / Drucken";
                        break;
                    case Function.PERSON:
                        f = "Personen verwalten";
                        break;
                    case Function.PRESENCE:
                        f = "Präsenzanzeige";
                        break;
                    case Function.UPDATE_MANAGMENT:
                        f = "Programmupdate/-info";
                        break;
                    case Function.PROJECT_BOOKINGS:
                        f = "Projektbuchungen";
                        break;
                    case Function.PROJECT_ACTIVITY:
                        f = "Projekte / Tätigkeiten";
                        break;
                    case Function.REGISTRATION:
                        f = "Registrierung";
                        break;
                    case Function.REPORT:
                        f = "Auswertungen / Reports";
                        break;
                    case Function.ROLE:
                        f = "Berechtigungen verwalten";
                        break;
                    case Function.DB_PRIVACY:
                        f = "Datenschutzadministrator";
                        break;
                    case Function.SHIFT_PLAN:
                        f = "Schichtarbeit planen";
                        break;
                    case Function.SUPPORT_TOOL:
                        f = "Support - Toolverwaltung";
                        break;
                    case Function.TIMEEXTRAS:
                        f = "Zeitzuschläge";
                        break;
                    case Function.TIME_CONFIG:
                        f = "timeCard einrichten";
                        break;
                    case Function.TIMECORRECTION:
                        f = "Zeitbuchungen";
                        break;
                    case Function.WORK_TIME_PROFILE:
                        f = "Arbeitszeitprofile";
                        break;
                    case Function.SETTINGS:
                        f = "(Benutzer) Einstellungen";
                        break;
                    case Function.DETECTION_RULES:
                        f = "Profilerkennungsregeln verwalten";
                        break;
                }
                // Operation
                var o = string.Empty;
                // Builds a comma-separated list in the fixed order read, create, update, delete;
                // e.g. READ | UPDATE gives "Lesen, Ändern". If none of the four flags is set, the
                // text stays empty.
                if (Operations.HasFlag(Operation.READ))
                {
                    o = "Lesen";
                }
                if (Operations.HasFlag(Operation.CREATE))
                {
                    // The separator is added only after an earlier label exists, so the list never
                    // starts with a comma.
                    if (!string.IsNullOrEmpty(o))
                    {
                        o += ", ";
                    }
                    o += "Einfügen";
                }
                if (Operations.HasFlag(Operation.UPDATE))
                {
                    if (!string.IsNullOrEmpty(o))
                    {
                        o += ", ";
                    }
                    o += "Ändern";
                }
                if (Operations.HasFlag(Operation.DELETE))
                {
                    if (!string.IsNullOrEmpty(o))
                    {
                        o += ", ";
                    }
                    o += "Löschen";
                }
                // IsAjaxRequest checks for X-Requested-With set to XMLHttpRequest. Ajax callers
                // get a 403 with a German status description, while page requests are redirected.
                if (filterContext.RequestContext.HttpContext.Request.IsAjaxRequest())
                {
                    // The HTTP method only chooses the status text and the log wording; both
                    // branches answer 403.
                    if (filterContext.RequestContext.HttpContext.Request.HttpMethod.ToUpperInvariant() == "GET")
                    {
                        log.Info(m => m(filterContext.RequestContext.HttpContext.Request.RawUrl + ": JSON https get not allowed. Function " + f + " Operation " + o));
                        // Assigning Result short-circuits the action; the German text is sent as
                        // the status description.
                        filterContext.Result = new HttpStatusCodeResult(403, "Sie haben keine Rechte zum Abrufen dieser Daten.");
                    }
                    else
                    {
                        log.Info(m => m(filterContext.RequestContext.HttpContext.Request.RawUrl + ": JSON https post not allowed. Function " + f + " Operation " + o));
                        // Any non-GET Ajax method, such as POST, PUT or DELETE, lands here.
                        filterContext.Result = new HttpStatusCodeResult(403, "Sie haben keine Rechte zum Durchführen dieser Operation.");
                    }
                }
                else
                {
                    // The lambda defers building the message until Info logging is enabled.
                    log.Info(m => m(filterContext.RequestContext.HttpContext.Request.RawUrl + ": https Missing Rights. Function " + f + " Operation " + o));
                    // RedirectToRouteResult sends a temporary 302 redirect. Function and operation
                    // travel as extra route values, ending up as route parameters or query string
                    // depending on the routes.
                    filterContext.Result = new RedirectToRouteResult(
                        new System.Web.Routing.RouteValueDictionary {
                        { "controller", "Home" },
                        { "action", "MissingRights" },
                        { "function", f },
                        { "operation", o } });
                }
            }            
        }
    }
}
