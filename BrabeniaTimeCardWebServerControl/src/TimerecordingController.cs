/*
 * Index builds the booking overview page for the signed-in user. It turns the permissions of the
 * session's Webclient into ViewBag flags, reads a few settings and colours, and builds the list of
 * persons the user may pick from: active ones, recently terminated ones, and the requested person.
 * It then finds the current booking-day window and, from the latest booking in it, picks the
 * default booking type for the next entry. It parses the requested date and renders the view with
 * the person list as its model.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web.Mvc;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer;
using Brabenia.TimeCard.WebServer.Data;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System.Globalization;

#endregion

namespace Brabenia.TimeCard.WebServer.Controllers
{
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public partial class TimerecordingController : TcDbController
    {
        /// <summary>
        /// The filter requires read access to own time recording before the action runs, with Order
        /// 0 in the filter order.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.TimerecordingOwn, Operations = Operation.Read, Order = 0)]
        public ActionResult Index(int? id, string date)
        {
            DateTime limitStart;
            DateTime limitEnd;

            this.ViewBag.PageName = Brabenia.TimeCard.Timerecording.Timerecording.BookingOverview;
            // Every IsFunctionAllowed flag below is answered by this session object, so the view
            // only shows actions the user holds.
            var webClient = Session["Webclient"] as Webclient;
            this.ViewBag.IsInsertAllowed = webClient.IsFunctionAllowed(Function.TimerecordingOwn, Operation.Create);
            this.ViewBag.IsUpdateAllowed = webClient.IsFunctionAllowed(Function.TimerecordingOwn, Operation.Update);
            this.ViewBag.IsDeleteAllowed = webClient.IsFunctionAllowed(Function.TimerecordingOwn, Operation.Delete);
            this.ViewBag.IsOwnUpdateAllowed = webClient.IsFunctionAllowed(Function.AbsenceOwn, Operation.Update);
            this.ViewBag.IsOwnDeleteAllowed = webClient.IsFunctionAllowed(Function.AbsenceOwn, Operation.Delete);
            this.ViewBag.IsPersonAllowed = webClient.IsFunctionAllowed(Function.Person, Operation.Read);
            var allowManageOthersByElevated = webClient.IsFunctionAllowed(Function.TimerecordingOwn, Operation.Elevated);
            var allowManageOthersByRole = webClient.IsFunctionAllowed(Function.TimerecordingOwn, Operation.Roles);
            // True only when elevated management is granted but role-based management is not. For
            // example, elevated true and roles false gives true; both true gives false.
            this.ViewBag.IsOnlySelfEntries = allowManageOthersByElevated && !allowManageOthersByRole;
            this.ViewBag.IsInsertAbsenceBookingAllowed = webClient.IsFunctionAllowed(Function.Absence, Operation.Create);
            this.ViewBag.IsSelectCalculationAccountOverviewAllowed = webClient.IsFunctionAllowed(Function.AccountOverview, Operation.Read);
            this.ViewBag.IsCarryOverSelectAllowed = webClient.IsFunctionAllowed(Function.CarryOverOwn, Operation.Read);
            this.ViewBag.IsCarryOverInsertAllowed = webClient.IsFunctionAllowed(Function.CarryOverOwn, Operation.Create);
            this.ViewBag.IsCarryOverUpdateAllowed = webClient.IsFunctionAllowed(Function.CarryOverOwn, Operation.Update);
            this.ViewBag.IsCarryOverDeleteAllowed = webClient.IsFunctionAllowed(Function.CarryOverOwn, Operation.Delete);
            this.ViewBag.IsProjectBookingAllowed = webClient.IsFunctionAllowed(Function.ProjectBooking, Operation.Create);
            this.ViewBag.IsProjectUpdateAllowed = webClient.IsFunctionAllowed(Function.ProjectBooking, Operation.Update);
            this.ViewBag.IsProjectDeleteAllowed = webClient.IsFunctionAllowed(Function.ProjectBooking, Operation.Delete);
            this.ViewBag.IsAbsenceUpdateAllowed = webClient.IsFunctionAllowed(Function.Absence, Operation.Update);
            this.ViewBag.IsAbsenceDeleteAllowed = webClient.IsFunctionAllowed(Function.Absence, Operation.Delete);
            this.ViewBag.IsAbsenceApplicationAllowed = webClient.IsFunctionAllowed(Function.AbsenceApplication, Operation.Read)
                                                       || webClient.IsFunctionAllowed(Function.CorrectionApplication, Operation.Read)
                                                       || webClient.IsFunctionAllowed(Function.AbsenceOthers, Operation.Read);
            var curPersId = DbHelper.GetCurrentPersonId(this.timecardDB);
            // DefaultIfEmpty(false) makes a missing employee row count as no license. The illness
            // flag therefore needs both the UseEAULicense value and read permission on illness
            // confirmation.
            this.ViewBag.IsIllnessAllowed = this.timecardDB.viewEMPLOYEE.Where(t => t.pID == curPersId).Select(t => t.UseEAULicense).DefaultIfEmpty(false).FirstOrDefault()
                                            && webClient.IsFunctionAllowed(Function.IllnessConfirmation, Operation.Read);

            // A missing setting or a null BooleanValue both end as false through the
            // null-coalescing operator.
            this.ViewBag.ShowBookingMap = this.timecardDB.tblSETTINGS.Where(t => t.Key == "timecard.web.showbookingmap").Select(t => t.BooleanValue).FirstOrDefault() ?? false;
            // The RGB value is written as six upper-case hex digits without a leading '#', so
            // 0xFF0000 becomes "FF0000".
            this.ViewBag.PHColor = this.timecardDB.tblABSENCE.Where(t => t.eType == (short)AbsenceType.PublicHoliday).Select(t => t.RGB).FirstOrDefault().ToString("X06");
            this.ViewBag.UserId = DbHelper.GetCurrentPersonId(this.timecardDB);
            // pId stays -1 when no id is given, and the later selection block only runs for a
            // positive id.
            int pId = -1;
            if (id is not null)
                pId = (int)id;
            this.ViewBag.Id = pId;
            // Appending the Elevated value keeps stored list state separate for elevated and
            // non-elevated sessions.
            this.ViewBag.StorageKeyPersonList = "timerecording_list_v0_" + webClient.Elevated.ToString();
            var hasCorrApp = this.timecardDB.tblSETTINGS.Where(t => t.Key == "timecard.web.hascorrapp").Select(t => t.BooleanValue).FirstOrDefault() ?? false;
            this.ViewBag.IsCorrApplicationAllowed = webClient.IsFunctionAllowed(Function.CorrectionApplication, Operation.Read) && hasCorrApp;

            this.ViewBag.HasWorkOperations = this.timecardDB.tblWORK_OPERATIONS.AsNoTracking().Where(t => t.Active).Any();
            this.ViewBag.IsApp = IsApp;
            this.ViewBag.Timestamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

            // The cutoff is one month before today. Persons terminated on or after it stay in the
            // picker, and the view also receives it as TerminatedDate.
            var dateTermination30 = DateTime.Today.AddMonths(-1);
            this.ViewBag.IsBookingAllowed = this.timecardDB.tblEMPLOYEE.Where(t => t.refPerson == curPersId).Any();
            this.ViewBag.IsPersonNoAlphaActive = this.IsPersonNoAlphaActive();
            // -96 is the default for DeletedUserId. It is replaced by pId only when the selected
            // person is a terminated employee.
            this.ViewBag.DeletedUserId = -96;
            this.ViewBag.TerminatedDate = dateTermination30;
            var unrestricted = webClient.Elevated;
            var persons = new List<PersonView>();
            // The person view is requested for the current person, and the Elevated flag is passed
            // as its last argument.
            var ctx = this.timecardDB.fctGetPersonView(-1, false, DbHelper.GetCurrentPersonId(this.timecardDB), 212, unrestricted);
            // The inner join keeps only persons with a tblEMPLOYEE row. Because && binds tighter
            // than ||, a state-1 person is kept when terminated on or after the cutoff, or when
            // its id equals the requested id, even with an older termination date. State-0 persons
            // are always kept.
            persons =
                ctx.
                Join(
                     this.timecardDB.tblEMPLOYEE,
                     p => p.id,
                     e => e.refPerson,
                     (p, e) => new { p, e }).
                Where(h => h.p.state == 0 ||
                          (h.p.state == 1 && h.e.DateOfTermination >= dateTermination30) ||
                          h.p.state == 1 && h.p.id == id)
                .Select(
                    h => new PersonView
                    {
                        Id = (int)h.p.id,
                        PersonNo = h.p.personNo,
                        PersonNoString = h.p.PersonNoString,
                        Firstname = h.p.Firstname,
                        Lastname = h.p.Lastname,
                        Name = h.p.Name,
                        State = (int)h.p.state,
                        Roles = h.p.Roles,
                        Department = h.p.Department,
                        IsEmployee = (bool)h.p.IsEmployee,
                        TerminatedDate = (DateTime?)h.e.DateOfTermination,
                    })
                .ToList();

            // When a positive id matches a state-1 person in the list, the list shrinks to that
            // single person. A missing or active match leaves the list unchanged.
            if (pId > 0)
            {
                var person = persons.Where(pv => pv.Id == pId).FirstOrDefault();
                if (person != null && person.State == 1)
                {
                    //Terminated
                    if (person.IsEmployee)
                    {
                        // Only employees pass their id and termination date to the view. The list
                        // is narrowed to this person even when IsEmployee is false.
                        this.ViewBag.DeletedUserId = pId;
                        this.ViewBag.TerminatedDate = person.TerminatedDate;
                    }

                    persons = new List<PersonView>();
                    persons.Add(person);
                }
            }


            // The booking day can differ from the calendar day. If now is past today's window end,
            // tomorrow's window is used; if now is before its start, yesterday's window is used.
            DbHelper.GetBookingTimeLimits(this.timecardDB, curPersId, DateTime.Today, out limitStart, out limitEnd);
            if (DateTime.Now > limitEnd)
                DbHelper.GetBookingTimeLimits(this.timecardDB, curPersId, DateTime.Today.AddDays(1), out limitStart, out limitEnd);
            else if (DateTime.Now < limitStart)
                DbHelper.GetBookingTimeLimits(this.timecardDB, curPersId, DateTime.Today.AddDays(-1), out limitStart, out limitEnd);

            // This takes the latest come, leave, project start, project stop or benefits-in-kind
            // booking of the current person inside the window, read without change tracking.
            tblBOOKING lastBooking = this.timecardDB.tblBOOKING.Where(t => t.refPerson == curPersId && t.BookingTime >= limitStart && t.BookingTime < limitEnd && (t.eType == (int)BookingType.ComeTime || t.eType == (int)BookingType.LeaveTime || t.eType == (int)BookingType.ProjectStart || t.eType == (int)BookingType.ProjectStop || t.eType == (int)BookingType.BenefitsInKind)).OrderByDescending(t => t.BookingTime).AsNoTracking().FirstOrDefault();
            int defBookingType = 1;
            if (lastBooking != null)
            {
                // After a come, project stop or benefits-in-kind booking, the next default is
                // LeaveTime. After a leave, a project start or no booking, the default stays at
                // the literal 1.
                if (lastBooking.eType == (int)BookingType.ComeTime || lastBooking.eType == (int)BookingType.ProjectStop || lastBooking.eType == (int)BookingType.BenefitsInKind)
                    defBookingType = (int)BookingType.LeaveTime;
            }

            this.ViewBag.DefaultBookingType = defBookingType;
            // DefaultIfEmpty(0) turns a missing public-holiday absence into "#000000". A red value
            // becomes "#FF0000".
            this.ViewBag.PublicHolidayColor = "#" + this.timecardDB.tblABSENCE.Where(t => t.eType == (short)AbsenceType.PublicHoliday).Select(t => t.RGB).DefaultIfEmpty(0).FirstOrDefault().ToString("X06");

            // get date
            System.DateTime date_ = DateTime.Today;
            if (date != null)
            {
                // DateTime.Parse uses the current culture and throws FormatException on text it
                // cannot read.
                date_ = System.DateTime.Parse(date);
            }
            // The invariant yyyy-MM-dd form gives the view a culture-independent date. DateLong
            // uses the current culture.
            this.ViewBag.Date = date_.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            this.ViewBag.DateLong = date_.ToLongDateString();

            this.ViewBag.Name = DbHelper.GetCurrentPersonName(this.timecardDB);
            this.ViewBag.ShowSeconds = ShowSeconds();
            // With seconds shown the format is "hh:mm:ss", otherwise "hh:mm". ShowSeconds is
            // called once for each ViewBag value.
            this.ViewBag.TimeFormat = ShowSeconds() ? "hh:mm:ss" : "hh:mm";

            if (webClient.IsFunctionAllowed(Function.YearlyOverview, Operation.Read))
            {
                const Function otherFunc = Function.YearlyOverview;
                var canManageOthersByElevated = webClient.IsFunctionAllowed(otherFunc, Operation.Elevated);
                var canManageOthersByRole = webClient.IsFunctionAllowed(otherFunc, Operation.Roles);

                // The allowed persons are gathered with the yearly-overview elevated and role
                // rights, excluding inactive persons.
                var allowedSet = DbHelper.GetAllowedPersons(this.timecardDB, useElevated: canManageOthersByElevated, useRoles: canManageOthersByRole, includeInactive: false);
                // The yearly overview link is enabled only if the current person is in that
                // allowed set. Without read permission it is always false.
                bool hasAllPrincipalOnly = allowedSet.Contains(curPersId);

                this.ViewBag.IsAbsYearlyOverviewAllowed = hasAllPrincipalOnly;
            }
            else
                this.ViewBag.IsAbsYearlyOverviewAllowed = false;

            // Depending on the requested id, the model is either the filtered person list or the
            // single selected terminated person.
            return View(persons);
        }
    }
}
