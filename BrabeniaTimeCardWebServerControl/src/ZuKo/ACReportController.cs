/*
 * Serves two access-control report pages and a JSON data endpoint for them. The endpoint builds
 * one grid row for each person the current user may see, combined with each of that person's
 * current group memberships, access profiles, accesses and permissions. The two page actions only
 * put the page title and the current user's name on the ViewBag before rendering their views. The
 * data action reads the rights of the session client to choose which persons to include. It
 * numbers the rows with a running id, sorts them by last and first name, and passes them to the
 * DevExtreme loader, which applies the grid's load options before serialization.
 * getPermissionDescription turns one permission's recurrence and time window into display text.
 */
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using DocumentFormat.OpenXml;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers.ZuKo
{
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class ACReportController : TcDbController
    {
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.FUNC_AC_Person, Operations = Operation.READ)]
        public ActionResult ACPersonAccess()
        {
            ViewBag.PageName = "Zutritte Person->Eingang";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

            return View();
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.FUNC_AC_Person, Operations = Operation.READ)]
        public ActionResult ACAccessPerson()
        {
            ViewBag.PageName = "Zutritte Eingang->Person";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

            return View();
        }



        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.FUNC_AC_Person, Operations = Operation.READ)]
        public ActionResult GetACPersonAccess(DataSourceLoadOptions loadOptions)
        {
            Brabenia.TimeCard.WebServer.Webclient user = HttpContext.Session["Webclient"] as Webclient;

            // The REQ right and the OWN right are passed to GetAllowedPersons, and the list of
            // person ids it returns drives the whole loop below.
            bool hasAccessAll = user.IsFunctionAllowed(Brabenia.TimeCard.WebServer.Security.Function.FUNC_AC_Person, Operation.REQ);
            bool hasAccessOwn = user.IsFunctionAllowed(Brabenia.TimeCard.WebServer.Security.Function.FUNC_AC_Person, Operation.OWN);

            List<int> authorizedPersons = DbHelper.GetAllowedPersons(timecardDB, hasAccessAll, hasAccessOwn, false);
            List<ACPersonAccessView> rcl = new List<ACPersonAccessView>();
            // Row ids start at 1 and keep counting across all persons, so every row gets a
            // distinct Id even when names repeat.
            int id = 1;
            foreach (int personID in authorizedPersons)
            {
                var p = timecardDB.tblPERSON.Where(t => t.Id == personID).FirstOrDefault();
                // Ids that have no matching tblPERSON row are skipped without producing output.
                if (p != null)
                {
                     // For example, NamePrefix "van", Surname "Berg", Title "Dr." and Firstname
                     // "Anna" give "van Berg, Dr. Anna"; without prefix and title the result is
                     // "Berg, Anna".
                     string personName = p.Surname + ", ";
                    if (!String.IsNullOrEmpty(p.NamePrefix))
                    {
                        personName = p.NamePrefix + " " + p.Surname + ", ";
                    }
                    if (String.IsNullOrEmpty(p.Title))
                    {
                        personName = personName + p.Firstname;
                    }
                    else
                    {
                        personName = personName + p.Title + " " + p.Firstname;
                    }
                    DateTime today = DateTime.Today;
                    // Only non-default, non-leader memberships that are valid today are used, with
                    // both bounds inclusive; a null ValidTo counts as open-ended.
                    foreach (ltblPERSON_GROUPS pgrp in p.ltblPERSON_GROUPS.Where(t => !t.IsDefault && !t.Leader && t.ValidFrom <= today &&
                        (!t.ValidTo.HasValue || t.ValidTo.Value >= today)))
                    {
                        string personGroup = string.Empty;

                        // Generated groups are shown with an empty group name; the same rule
                        // applies to access groups and permission groups below.
                        if (!pgrp.tblGROUP.Generated)
                            personGroup = pgrp.tblGROUP.Name;

                        foreach (ltblAC_PROFILE ap in pgrp.tblGROUP.ltblAC_PROFILE)
                        {
                            string acp = string.Empty;
                            var tap = ap.tblAC_PROFILENAME;
                            if (tap != null)
                                acp = tap.Name;
                            tblAC_ACCESSGROUP tag = ap.tblAC_ACCESSGROUP;
                            tblAC_PERMISSIONGROUP tpg = ap.tblAC_PERMISSIONGROUP;
                            string ag = string.Empty;

                            if (!tag.Generated)
                                ag = tag.Name;
                            string pg = string.Empty;

                            if (!tpg.Generated)
                                pg = tpg.Name;
                            // Rows are the cross product of accesses and permissions, so an access
                            // group with 3 accesses and a permission group with 2 permissions
                            // yields 6 rows for this profile.
                            foreach (tblAC_ACCESS taca in tag.tblAC_ACCESS)
                            {
                                foreach (tblAC_PERMISSION taop in tpg.tblAC_PERMISSION)
                                {
                                    string ph = "keine Einschränkung";
                                    // A permission linked to a holiday profile is described as not
                                    // valid on that profile's holidays.
                                    if (taop.refHolidayProfile.HasValue)
                                        ph = "nicht Feiertage " + taop.tblHOLIDAY_PROFILE.Name;

                                    ACPersonAccessView ce = new ACPersonAccessView() { Name = personName, LastName = p.Surname, FirstName = p.Firstname, Group = personGroup, Id = id, ACProfile = acp, AccessGroup = ag, Access = taca.Name, PermissionGroup = pg, Permission = taop.Name, PermissionTime = getPermissionDescription(taop), PermissionHolidays = ph };
                                    id++;
                                    rcl.Add(ce);
                                }
                            }
                        }
                    }
                }                
            }
            // This gives a default name order; the loader may still re-sort, filter or page
            // according to loadOptions.
            var outp = rcl.OrderBy((t) => t.LastName).ThenBy((t) => t.FirstName);

            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(outp, loadOptions)), "application/json");
        }

        string getPermissionDescription(tblAC_PERMISSION pm)
        {
            string its = string.Empty;

            // Formats the hour without a leading zero and the minutes with two digits, e.g. 7:05.
            string fromText = pm.From.ToString("h\\:mm");
            string toText = pm.To.ToString("h\\:mm");

            switch (pm.Iteration)
            {
                case 1:
                    its = "Täglich";
                    break;
                case 2:
                    string days = string.Empty;
                    // Each set day flag adds its abbreviation followed by a comma, in the order
                    // Monday to Sunday. For example, Monday and Friday build "Mo,Fr,", which trims
                    // to "Mo,Fr"; an empty mask leaves an empty prefix.
                    WeekDayMask wdm = (WeekDayMask)pm.WeekDayMask;

                    if (wdm.HasFlag(WeekDayMask.Monday))
                        days = days + "Mo,";

                    if (wdm.HasFlag(WeekDayMask.Tuesday))
                        days = days + "Di,";

                    if (wdm.HasFlag(WeekDayMask.Wednesday))
                        days = days + "Mi,";

                    if (wdm.HasFlag(WeekDayMask.Thursday))
                        days = days + "Do,";

                    if (wdm.HasFlag(WeekDayMask.Friday))
                        days = days + "Fr,";

                    if (wdm.HasFlag(WeekDayMask.Saturday))
                        days = days + "Sa,";

                    if (wdm.HasFlag(WeekDayMask.Sunday))
                        days = days + "So,";

                    its = days.Trim(',');

                    break;
                case 3:
                    its = "Monatlich";
                    break;
                case 4:
                    // The yearly text contains From and To in their default string form, and the
                    // h:mm window is still appended again at the end.
                    its = "Jährlich" + pm.From.ToString() + " - " + pm.To.ToString();
                    break;
                default:
                    // Iteration values other than 1 to 4 fall back to this text.
                    its = "nicht gefunden";
                    break;
            }

            // A typical result is "Täglich: 7:00 - 17:00".
            return its + ": " + fromText + " - " + toText;
        }
    }
}
