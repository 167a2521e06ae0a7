/*
 * Builds the absence overview page for the signed-in user by filling ViewBag with defaults and
 * then overriding them for the requested layout. Without oldVersion 3, it reads the Webclient from
 * the session and works out which persons the user may see. It renders the Year view for that one
 * person when exactly one is allowed, and the Month view otherwise. With oldVersion 3, it passes
 * the allowed person ids as JSON and an absence filter list to the Month view. Defaults are set
 * first, so every path returns with all ViewBag keys assigned.
 */
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Mvc;
using Function = Brabenia.TimeCard.WebServer.Security.Function;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public partial class PlannerController : TcDbController
    {
        /// <summary>
        /// Erzeugt die Monatsübersicht aller Abwesenheiten bzw. die Jahresübersicht, wenn nur eine Person angezeigt werden darf.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.Abwesenheiten, Operations = Operation.Anzeigen)]
        public ActionResult Month(int? oldVersion)
        {
            // A missing oldVersion leaves 0, which takes the non-3 branch below.
            ViewBag.OldVersion = 0;
            if (oldVersion != null)
            {
                ViewBag.OldVersion = oldVersion;
            }
            ViewBag.Days = 30;
            ViewBag.ShowIndividual = true;
            ViewBag.PageName = "Abwesenheitsübersicht (Monat)";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            ViewBag.StorageKeyList = null;
            ViewBag.refperson = "-1";
            ViewBag.IsApp = false;
            ViewBag.ShowAlt = false;
            ViewBag.EmployeeName = null;
            ViewBag.EmployeeId = "-1";
            ViewBag.Year = DateTime.Today.Year.ToString();
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            ViewBag.SinglePerson = true;
            ViewBag.AbsencesForFilter = "";
            ViewBag.PersonsForFilter = "";
            var wc = Session["Webclient"] as Webclient;
            ViewBag.initialColumns = 7;
            // ShowIndividual was just set to true, so initialColumns always ends up as 8 here.
            if (ViewBag.ShowIndividual)
            {
                ViewBag.initialColumns = 8;
            }
            if (ViewBag.OldVersion != 3)
            {
                var showAlt = wc.IsFunctionAllowed(Function.Abwesenheiten, Operation.Personaladministration);
                var showIndiv = wc.IsFunctionAllowed(Function.Abwesenheiten, Operation.Personalverwaltung);
                // The two permission flags set the scope of persons, and the count of this list
                // decides below between the Year and Month views.
                List<int> allowedPersons = DbHelper.GetAllowedPersons(timecardDB, showAlt, showIndiv, false).ToList();
                ViewBag.StorageKeyList = "month_list_v1_" + wc.Elevated;
                var currentUserId = DbHelper.GetCurrentPersonId(timecardDB);
                List<int> allowedPersonsJson = new List<int>();
                // Collects refPerson from each row returned for the current person and the
                // session's elevation flag, then serializes the ids as a JSON array, such as
                // [4,7].
                foreach (var item in timecardDB.fctGetAllowedPerson(currentUserId, 212, false, wc.Elevated).ToList().Select(p => p.refPerson.Value).ToList())
                {
                    allowedPersonsJson.Add(item);
                }
                var jsonString = JsonConvert.SerializeObject(allowedPersonsJson);
                ViewBag.refperson = jsonString;
                ViewBag.IsApp = IsApp;
                // True when the user lacks the ZeitsaldoAendern right, which is the opposite sense
                // of the oldVersion 3 branch.
                ViewBag.ShowAlt = !wc.IsFunctionAllowed(Function.Abwesenheiten, Operation.ZeitsaldoAendern);
                // With exactly one visible person, the page switches to that person's year
                // overview.
                if (allowedPersons.Count == 1)
                {
                    var id = allowedPersons[0];
                    ViewBag.PageName = "Abwesenheitsübersicht (Jahr)";

                    var result = timecardDB.tblPERSON.AsNoTracking().Where(t => t.Id.Equals(id)).FirstOrDefault();
                    string fullname = string.Empty;
                    // An unknown id leaves the name empty. Trim drops the leading space left by an
                    // empty Title, but inner double spaces from other empty parts remain.
                    if (result != null)
                    {
                        if (string.IsNullOrEmpty(result.NamePrefix))
                        {
                            fullname = (result.Title + " " + result.Firstname + " " + result.Surname).Trim();
                        }
                        else
                        {
                            fullname = (result.Title + " " + result.Firstname + " " + result.NamePrefix + " " + result.Surname).Trim();
                        }
                    }
                    ViewBag.EmployeeName = fullname;
                    ViewBag.EmployeeId = id.ToString();
                    ViewBag.Year = DateTime.Today.Year.ToString();
                    ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
                    ViewBag.SinglePerson = true;
                    return View("Year");
                }
                return View();
            }
            var personId = DbHelper.GetCurrentPersonId(timecardDB);
            var allowedPersonIds = timecardDB.fctGetAllowedPerson(personId, 212, false, wc.Elevated).ToList().Select(p => p.refPerson.Value).ToList();
            ViewBag.refperson = JsonConvert.SerializeObject(allowedPersonIds);
            ViewBag.AbsencesForFilter = GetAbsencesForFilterInternal();
            // Here ShowAlt is a number, 2 with the ZeitsaldoAendern right and 1 without, unlike
            // the boolean set in the other branch.
            ViewBag.ShowAlt = wc.IsFunctionAllowed(Function.Abwesenheiten, Operation.ZeitsaldoAendern) ? 2 : 1;
            return View();
        }
    }
}
