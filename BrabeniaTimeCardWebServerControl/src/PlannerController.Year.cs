/*
 * Serves the yearly absence overview page for one person, plus JSON endpoints that step to the
 * next or previous person the current user may see. Year checks the requested person against the
 * allowed set, builds a display name and passes it, the id and the year to the view through
 * ViewBag. GetNextPerson and GetPreviousPerson each rebuild the visible list, sorted by last name
 * then first name, and find the neighbour of the given id, wrapping around at either end.
 * GetMonthAbsData forwards to GetMonthData with default load options.
 */
using Common.Logging;
using DevExtreme.AspNet.Mvc;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Web;
using System.Web.Http.ModelBinding;
using System.Web.Mvc;
using System.Web.Security;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class PlannerController : TcDbController
    {
        [TcUserAuthorizationFilter(Function = Function.Planner_Urlaubsplaner, Operations = Operation.Read, Order = 0)]
        public ActionResult Year(int? id, int? year, int? oldVersion)
        {
            ViewBag.PageName = "Abwesenheitsübersicht (Jahr)";

            // A missing id or year raises an exception carrying a German message instead of
            // rendering the page.
            if (!id.HasValue)
                throw new Exception("Es ist keine Person ausgewählt.");

            if (!year.HasValue)
                throw new Exception("Es ist kein Jahr ausgewählt.");

            // OldVersion2 defaults to 0 so the view gets a value even when the query parameter is
            // absent.
            ViewBag.OldVersion2 = 0;
            if (oldVersion.HasValue)
                ViewBag.OldVersion2 = oldVersion;

            var activeUser = HttpContext.Session["Webclient"] as Webclient;
            // The Approve and FullAccess rights are passed separately to GetAllowedPersons, so the
            // set of visible persons depends on both.
            var requestAll = activeUser.IsFunctionAllowed(Function.Planner_Urlaubsplaner, Operation.Approve);
            var requestAll2 = activeUser.IsFunctionAllowed(Function.Planner_Urlaubsplaner, Operation.FullAccess);
            var allowedPersons = Brabenia.TimeCard.WebServer.Data.Models.DbHelper.GetAllowedPersons(timecardDB, requestAll, requestAll2, false);

            // ShowAlt is true exactly when the user lacks ModifyAll on the planner.
            ViewBag.ShowAlt = !activeUser.IsFunctionAllowed(Function.Planner_Urlaubsplaner, Operation.ModifyAll);

            // Access is checked only after the allowed set is built, and an id outside it throws.
            if (!allowedPersons.Contains(id.Value))
                throw new Exception("Sie haben keine Rechte die Jahresübersicht von dieser Person anzuzeigen.");

            // The read uses no tracking; if no person matches, the name stays empty.
            var person = timecardDB.tblPERSON.AsNoTracking().Where(t => t.Id == id).FirstOrDefault();

            string name = string.Empty;
            if (person != null)
            {
                // The prefix goes between first name and surname only when present; Trim drops the
                // leading space left by an empty Title, e.g. "" + " Anna Berg" becomes "Anna
                // Berg".
                if (string.IsNullOrEmpty(person.NamePrefix))
                {
                    name = ((person.Title + " " + person.Firstname + " " + person.Surname).Trim());
                }
                else
                {
                    name = ((person.Title + " " + person.Firstname + " " + person.NamePrefix + " " + person.Surname).Trim());
                }
            }
            ViewBag.EmployeeName = name;
            ViewBag.EmployeeId = id.Value.ToString();
            ViewBag.Year = year.Value.ToString();
            ViewBag.Name = Brabenia.TimeCard.WebServer.Data.Models.DbHelper.GetCurrentPersonName(timecardDB);
            ViewBag.SinglePerson = false;

            return View();
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.Planner_Urlaubsplaner, Operations = Operation.Read)]
        public ActionResult GetNextPerson(int currentPersonId)
        {
            var currentUserId = Brabenia.TimeCard.WebServer.Data.Models.DbHelper.GetCurrentPersonId(timecardDB);
            var activeUser = HttpContext.Session["Webclient"] as Webclient;
            // ToList runs the query before the projection; Select stays lazy, so the loop and
            // First below each enumerate the materialized list again.
            var allowedPersons = timecardDB.fctGetPersonView(null, true, Brabenia.TimeCard.WebServer.Data.Models.DbHelper.GetCurrentPersonId(timecardDB), (int)Brabenia.TimeCard.WebServer.Security.Function.Planner_Urlaubsplaner, activeUser.Elevated)
                .OrderBy(p => p.Lastname)
                .ThenBy(p => p.Firstname)
                .ToList()
                .Select(p => new SimpleListView()
                {
                    Id = p.id.Value,
                    Name = p.Lastname + " " + p.Firstname
                });

            SimpleListView nextPerson = null;
            SimpleListView currentPerson = null;

            // Once the current id has matched, the following item is taken as next, e.g. in [A(1),
            // B(2), C(3)] with current id 2 the result is C.
            foreach (var allowedPerson in allowedPersons)
            {
                if (nextPerson == null)
                {
                    if (currentPerson != null)
                    {
                        nextPerson = allowedPerson;
                        break;
                    }

                    if (currentPersonId == allowedPerson.Id)
                    {
                        currentPerson = allowedPerson;
                    }
                }
            }

            // If the current person is last or not in the list, the walk wraps to the first entry;
            // an empty list makes First throw.
            if (nextPerson == null)
            {
                nextPerson = allowedPersons.First();
            }

            var jsonValue = JsonConvert.SerializeObject(nextPerson);
            return Content(jsonValue, "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.Planner_Urlaubsplaner, Operations = Operation.Read)]
        public ActionResult GetPreviousPerson(int currentPersonId)
        {
            var currentUserId = Brabenia.TimeCard.WebServer.Data.Models.DbHelper.GetCurrentPersonId(timecardDB);
            var activeUser = HttpContext.Session["Webclient"] as Webclient;
            var allowedPersons = timecardDB.fctGetPersonView(null, true, Brabenia.TimeCard.WebServer.Data.Models.DbHelper.GetCurrentPersonId(timecardDB), (int)Brabenia.TimeCard.WebServer.Security.Function.Planner_Urlaubsplaner, activeUser.Elevated)
                .OrderBy(p => p.Lastname)
                .ThenBy(p => p.Firstname)
                .ToList()
                .Select(p => new SimpleListView()
                {
                    Id = p.id.Value,
                    Name = p.Lastname + " " + p.Firstname
                });

            SimpleListView previousPerson = null;
            SimpleListView currentPerson = null;

            // previousPerson keeps the item seen just before the match, so current id 2 in [A(1),
            // B(2), C(3)] yields A.
            foreach (var allowedPerson in allowedPersons)
            {
                if (currentPerson == null)
                {
                    if (currentPersonId == allowedPerson.Id)
                    {
                        currentPerson = allowedPerson;
                        break;
                    }

                    previousPerson = allowedPerson;
                }
            }

            // This is reached only when the current person is first in the list, and the walk then
            // wraps to the last entry; an id not in the list already leaves the last item set, and
            // an empty list makes Last throw.
            if (previousPerson == null)
            {
                previousPerson = allowedPersons.Last();
            }

            var jsonValue = JsonConvert.SerializeObject(previousPerson);
            return Content(jsonValue, "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.Planner_Urlaubsplaner, Operations = Operation.Read, Order = 0)]
        [HttpGet]
        public ActionResult GetMonthAbsData(string date)
        {
            // Fresh load options are used and every other parameter is passed as null, so only the
            // date affects the query.
            return GetMonthData(new DataSourceLoadOptions(), date, null, null, null, null, null);
        }
    }
}
