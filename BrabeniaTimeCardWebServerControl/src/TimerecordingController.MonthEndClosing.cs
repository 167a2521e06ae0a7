/*
 * Runs month-end closing: a close date is kept in the settings table under a key name read from
 * viewSettingsKeyname, shown by MonthEndClosing, and moved by CloseMonth or ReopenMonth through
 * uspSetCloseDate. When a comment is sent, both actions link it to the newest event log row for
 * the close-date settings row and store it under a separate comment key. GetPersonsToPrint builds
 * a flat list of allowed, not yet terminated employees with department paths for a DevExtreme data
 * source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.General;
using Brabenia.TimeCard.Timerecording;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class TimerecordingController : TcDbController
    {
        /// <summary>
        /// Returns true only when the setting row exists and holds a non-null BooleanValue of true;
        /// a missing row or a null value gives false.
        /// </summary>
        private bool IsPersonNoAlphaActive()
        {
            var keyEmployeeIdAlpha = timecardDB.viewSettingsKeyname.FirstOrDefault().KeyEmployeeIdAlpha;
            var setting = timecardDB.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyEmployeeIdAlpha));
            var result = false;
            if (setting != null)
            {
                if (setting.BooleanValue != null)
                {
                    result = setting.BooleanValue.Value;
                }
            }
            return result;
        }

        /// <summary>
        /// Depth-first search: true as soon as a person's ParentId matches the department,
        /// otherwise recurses into each child department and returns false when no branch holds a
        /// person.
        /// </summary>
        private bool DepartementHasPersons(List<PersonView> persons, List<PersonView> departemnts, PersonView department)
        {
            if (persons.Where(t => t.ParentId == department.Id).Any())
            {
                return true;
            }
            foreach (var d in departemnts.Where(t => t.ParentId == department.Id))
            {
                if (DepartementHasPersons(persons, departemnts, d))
                {
                    return true;
                }
            }
            return false;
        }

        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.TERMINATION, Operations = Operation.CONFIRM, Order = 0)]
        public ActionResult ReopenMonth(int months, string comment)
        {
            // Starts as success; it is returned unchanged even when no close date is stored and
            // nothing is changed.
            var error = new ErrorResultView() { Code = (int)ErrorCodes.Ok, Text = Timerecording.Timerecording.LastMonthReopened };
            var keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
            var closeDate = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).First().DateValue;
            if (closeDate != null)
            {
                // Yields the last second of a month: first of the stored month M, plus 1 + months
                // months, minus one second. With months = 0 the result is the end of M; with
                // months = -1 it is the end of M-1.
                var closeDateValue = new DateTime(closeDate.Value.Year, closeDate.Value.Month, 1).AddMonths(1 + months).AddSeconds(-1);
                timecardDB.uspSetCloseDate(closeDateValue, false);
                if (comment != string.Empty)
                {
                    // Id of the close-date settings row, or 0 if it is missing.
                    int closeDatePk = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.Id).DefaultIfEmpty(0).FirstOrDefault();
                    // The comment is tied to the highest-Id event log row recorded for that
                    // settings row.
                    var eventLog = timecardDB.tblEVENTLOG.Where(t => t.TableName == "tblSETTINGS" && t.TablePk == closeDatePk).OrderByDescending(t => t.Id).FirstOrDefault();
                    // The stored comment value has the form "eventLogId;comment" and is saved
                    // under KeyCloseDateComment.
                    tblSETTINGS.InsertOrCreate(timecardDB.viewSettingsKeyname.FirstOrDefault().KeyCloseDateComment, eventLog.Id + ";" + comment, timecardDB);
                    timecardDB.SaveChangesWithoutNotify();
                }
            }
            return Content(JsonConvert.SerializeObject(error), "application/json");
        }

        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.TERMINATION, Operations = Operation.CONFIRM, Order = 0)]
        public ActionResult CloseMonth(int months, string comment)
        {
            var error = new ErrorResultView() { Code = (int)ErrorCodes.Ok, Text = Timerecording.Timerecording.MonthWasClosed };
            var keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
            var closeDate = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).First().DateValue;
            if (closeDate != null)
            {
                var closeDateValue = new DateTime(closeDate.Value.Year, closeDate.Value.Month, 1).AddMonths(1 + months).AddSeconds(-1);
                // DateTime.Today is midnight, so any month that ends today or later is refused
                // with MonthEndClosingCurrent and the close date stays untouched.
                if (DateTime.Today < closeDateValue)
                {
                    error.Code = (int)ErrorCodes.MonthEndClosingCurrent;
                    error.Text = Timerecording.Timerecording.MonthClosedCurrent;
                    return Content(JsonConvert.SerializeObject(error), "application/json");
                }
                // Same close-date update and comment logging as in ReopenMonth, reached only after
                // the check above.
                timecardDB.uspSetCloseDate(closeDateValue, false);
                if (comment != string.Empty)
                {
                    int closeDatePk = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.Id).DefaultIfEmpty(0).FirstOrDefault();
                    var eventLog = timecardDB.tblEVENTLOG.Where(t => t.TableName == "tblSETTINGS" && t.TablePk == closeDatePk).OrderByDescending(t => t.Id).FirstOrDefault();
                    tblSETTINGS.InsertOrCreate(timecardDB.viewSettingsKeyname.FirstOrDefault().KeyCloseDateComment, eventLog.Id + ";" + comment, timecardDB);
                    timecardDB.SaveChangesWithoutNotify();
                }
            }
            return Content(JsonConvert.SerializeObject(error), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.TERMINATION, Operations = Operation.CONFIRM, Order = 0)]
        public ActionResult MonthEndClosing()
        {
            var keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
            DateTime? closeDate = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.DateValue).First();
            var canCloseNextMonth = false;
            DateTime? monthValue = null;
            DateTime? nextMonthValue = null;
            var monthValueTitle = string.Empty;
            if (closeDate != null)
            {
                // monthValue keeps only the date part of the stored close date; nextMonthValue is
                // that date one month later.
                monthValue = new DateTime(closeDate.Value.Year, closeDate.Value.Month, closeDate.Value.Day);
                nextMonthValue = new DateTime(closeDate.Value.Year, closeDate.Value.Month, closeDate.Value.Day).AddMonths(1);
                // Compares the full stored value plus one month with today's midnight, so the next
                // month can be closed only once it has fully passed.
                canCloseNextMonth = closeDate.Value.AddMonths(1) < DateTime.Today;
                // Uses the current culture's month name.
                monthValueTitle = closeDate.Value.ToString("MMMM yyyy");
            }
            ViewBag.PageName = General.General.MonthEndClosing;
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            ViewBag.MonthValue = monthValue;
            ViewBag.MonthValueTitle = monthValueTitle;
            ViewBag.NextMonthValue = nextMonthValue;
            ViewBag.CanCloseNextMonth = canCloseNextMonth;
            // Only the person with Id 1 counts as admin on this page.
            ViewBag.IsTcAdmin = DbHelper.GetCurrentPersonId(timecardDB) == 1;
            return View();
        }

        [TcUserAuthorizationFilter(Function = Function.USER_PERSONAL_NUMBER, Operations = Operation.CREATE, Order = 0)]
        public ActionResult GetPersonsToPrint(DataSourceLoadOptions loadOptions)
        {
            // Permissions come from the Webclient object kept in the session.
            var webclinet = Session["Webclient"] as Webclient;
            // EDIT on USER_PERSONAL_NUMBER allows backend users and DELETE allows employees in the
            // allowed-person list.
            var canViewBackendUsers = webclinet.IsFunctionAllowed(Function.USER_PERSONAL_NUMBER, Operation.EDIT);
            var canViewEmployees = webclinet.IsFunctionAllowed(Function.USER_PERSONAL_NUMBER, Operation.DELETE);
            var allowedPersons = DbHelper.GetAllowedPersons(timecardDB, canViewBackendUsers, canViewEmployees, false);
            List<PersonView> result = new List<PersonView>();
            foreach (var personId in allowedPersons)
            {
                // Loads each allowed person with a separate untracked query; unknown ids are
                // skipped.
                var person = timecardDB.tblPERSON.AsNoTracking().Where(t => t.Id == personId).FirstOrDefault();
                if (person != null)
                {
                    // Persons with no employee record are left out.
                    var employee = person.tblEMPLOYEE.FirstOrDefault();
                    if (employee != null)
                    {
                        if (employee.DateOfTermination != null)
                        {
                            // Only terminations strictly before today are excluded; someone
                            // terminated today still appears.
                            if(employee.DateOfTermination < DateTime.Today)
                            {
                                continue;
                            }
                        }
                        string path;
                        // Only the out path is used; the method's return value is ignored.
                        DbHelper.GetDepartment(timecardDB, person.Id, DateTime.Today, out path);
                        // A missing personal number becomes -1, and ParentId 0 keeps every entry
                        // at the top level.
                        var item = new PersonView()
                        {
                            Id = person.Id,
                            PersonNo = person.PersonalNo.GetValueOrDefault(-1L),
                            PersonNoString = DbHelper.GetPersonalNoString(timecardDB, person.Id),
                            Firstname = person.Firstname,
                            Lastname = person.Surname,
                            Department = path, ParentId = 0
                        };
                        result.Add(item);
                    }
                }
            }
            // DataSourceLoader applies the client's paging, sorting and filtering to the finished
            // list in memory.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(result, loadOptions)), "application/json");
        }
    }
}
