/*
 * Builds the monthly timerecording overview page for one person. It first checks the caller's
 * rights, then aligns the shown period to the person's schedule start day, picks or offers a
 * calculation, and passes everything to the view through ViewBag. Rights come from the Webclient
 * kept in session and from DbHelper person lists. The period start feeds both the calculation
 * lookup and the dates shown. The model handed to the view is the list of calculation templates,
 * which stays empty unless no calculation id was given.
 */
using Newtonsoft.Json.Linq;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Timerecording;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Validation;
using System.Globalization;
using System.Linq;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class TimerecordingController : TcDbController
    {
        /// <summary>
        /// Order sets the sequence in which MVC runs the two authorization filters; both require
        /// the VIEW operation, one on timerecording and one on viewing all persons.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.VIEW_TIMERECORDING, Operations = Operation.VIEW, Order = 0)]
        [TcUserAuthorizationFilter(Function = Function.VIEW_ALL_PERSONS, Operations = Operation.VIEW, Order = 1)]
        public ActionResult MonthOverview(int? id, string date, int? calculationId, string departments)
        {
            List<CalculationTemplateView> calculationTemplates = new List<CalculationTemplateView>();

            ViewBag.IsApp = IsApp;
            ViewBag.ShowSeconds = ShowSeconds();

            // Without a positive id, only IsApp and ShowSeconds are set and the view gets an empty
            // template list.
            if (id.HasValue && id.Value > 0)
            {
                // The session entry is read with as, so a missing or differently typed entry
                // yields null here.
                Webclient webclient = HttpContext.Session["Webclient"] as Webclient;

                bool isViewOperationAllowed = webclient.IsFunctionAllowed(Function.VIEW_TIMERECORDING, Operation.PRINT);
                bool isExportOperationAllowed = webclient.IsFunctionAllowed(Function.VIEW_TIMERECORDING, Operation.EXPORT);
                // PRINT and EXPORT rights on timerecording decide which person ids the caller may
                // open; a requested id outside that list aborts the request with the localized
                // missing-rights message.
                List<int> allowedPersons = DbHelper.GetAllowedPersons(timecardDB, isViewOperationAllowed, isExportOperationAllowed, false);

                if (!allowedPersons.Contains(id.Value))
                {
                    throw new Exception(Brabenia.TimeCard.Timerecording.Timerecording.MonthOverviewMissingRights);
                }

                ViewBag.PrintAllAllowed = allowedPersons.Count() > 1;

                // These defaults hold when no schedule or employee record is found: the period
                // starts on day 1, and calculations are not clamped to a later recording start.
                int scheduleStartDay = 1;
                DateTime recordingBeginDate = new DateTime(2000, 1, 1);

                DateTime monthOverviewStart = DateTime.Today;
                if (date != null)
                {
                    // DateTime.Parse uses the current culture, so the date string must match it or
                    // the call throws.
                    monthOverviewStart = DateTime.Parse(date);
                }

                //find scheduleStart
                if (id.HasValue)
                {
                    var person = timecardDB.tblPERSON.Where(t => t.Id == id.Value).FirstOrDefault();
                    if (person != null)
                    {
                        if (String.IsNullOrEmpty(person.NamePrefix))
                        {
                            // Trim removes the leading space left when Title is empty; the prefix
                            // is placed between first name and surname only when present.
                            ViewBag.OverviewName = $"{person.Title} {person.Firstname} {person.Surname}".Trim();
                        }
                        else
                        {
                            ViewBag.OverviewName = $"{person.Title} {person.Firstname} {person.NamePrefix} {person.Surname}".Trim();
                        }

                        var employee = person.tblEMPLOYEE.FirstOrDefault();
                        if (employee != null)
                        {
                            recordingBeginDate = employee.RecordingBegin;
                        }
                    }

                    ViewBag.Id = id.Value.ToString();

                    var trp = DbHelper.GetTRecProfile(timecardDB, person, monthOverviewStart);

                    if (trp != null)
                    {
                        var schedule = DbHelper.GetLastCreatedSchedule(timecardDB, trp.Id, monthOverviewStart, 7);
                        if (schedule != null)
                        {
                            // FirstOrDefault on the int values gives 0 when the schedule holds
                            // none, which skips the alignment below; without any schedule the day
                            // stays 1.
                            scheduleStartDay = schedule.ltblSCHEDULE_INT.Select(t => t.Value).FirstOrDefault();
                        }
                        if (scheduleStartDay > 0)
                        {
                            // Moves the start back to the most recent occurrence of the schedule
                            // start day. With start day 15, day 20 becomes the 15th of the same
                            // month, while day 10 first goes forward to the 15th and then one
                            // month back.
                            if (monthOverviewStart.Day >= scheduleStartDay)
                            {
                                monthOverviewStart = monthOverviewStart.AddDays(scheduleStartDay - monthOverviewStart.Day);
                            }
                            else
                            {
                                monthOverviewStart = monthOverviewStart.AddDays(scheduleStartDay - monthOverviewStart.Day).AddMonths(-1);
                            }
                        }
                    }
                }
                else
                {
                    ViewBag.Id = -1;
                }

                //find right calculation
                if (calculationId.HasValue)
                {
                    ViewBag.CalculationId = calculationId.Value.ToString();
                    ViewBag.CalculationName = timecardDB.tblCALCULATION.Find(calculationId).Name;
                }
                else
                {
                    // Calculations are searched from the later of period start and recording
                    // begin, so a period beginning before recording started still looks up the
                    // person's calculation from their first recorded day.
                    DateTime firstDayOfCalculation = monthOverviewStart;

                    if (firstDayOfCalculation < recordingBeginDate)
                    {
                        firstDayOfCalculation = recordingBeginDate;
                    }

                    calculationTemplates = GetCalculationOfPerson(id.Value, firstDayOfCalculation, out int selectedCalculationId, out string name);

                    // More than one template means the user must choose, so the id is -1 and the
                    // name is empty; otherwise the id and name returned through the out parameters
                    // are used.
                    if (calculationTemplates.Count > 1)
                    {
                        ViewBag.SelectCalculation = true;
                        ViewBag.CalculationId = "-1";
                        ViewBag.CalculationName = string.Empty;
                    }
                    else
                    {
                        ViewBag.SelectCalculation = false;
                        ViewBag.CalculationId = selectedCalculationId.ToString();
                        ViewBag.CalculationName = name;
                    }
                }

                bool isViewDepartmentAllowed = webclient.IsFunctionAllowed(Function.VIEW_ALL_PERSONS, Operation.PRINT);
                bool isExportDepartmentAllowed = webclient.IsFunctionAllowed(Function.VIEW_ALL_PERSONS, Operation.EXPORT);
                // Same helper as for persons, but fed with the PRINT and EXPORT rights on viewing
                // all persons.
                List<int> allowedDepartments = DbHelper.GetAllowedPersons(timecardDB, isViewDepartmentAllowed, isExportDepartmentAllowed, false);

                ViewBag.Departments = departments;
                // The invariant yyyy-MM-dd form keeps the date format independent of the culture,
                // while DateLong follows the current culture for display.
                ViewBag.Date = monthOverviewStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                ViewBag.DateLong = monthOverviewStart.ToLongDateString();
                // Passed on as is, so it can be 0 when the schedule holds no value.
                ViewBag.FirstDayOfMonth = scheduleStartDay;

                ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
                ViewBag.PageName = Brabenia.TimeCard.Timerecording.Timerecording.MonthlyOverview;
                // Other persons are offered only when the caller may reach more than one person
                // under both the timerecording and the all-persons rights.
                ViewBag.ShowOtherPersons = allowedPersons.Count() > 1 && allowedDepartments.Count() > 1;
            }

            return View(calculationTemplates);
        }
    }
}
