/*
 * Deletes one booking through a GET request and also answers two read-only queries used when
 * editing bookings. Delete runs a fixed chain of checks: the booking exists, its type, the
 * caller's rights, any open correction application, the persons the caller may see, the license
 * and the closing date. It then removes the booking, saves, and hands plain values to
 * PostChangesActionsForDelete through RunPostChangesAction. That action recalculates daily
 * balances and writes a notification, either inline or on a background task. GetPauseRule and
 * GetEvaluationRule read bookings inside the person's booking-time window for a date, and
 * TimeSpanToHour formats their times of day. Every endpoint returns its result as serialized JSON.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Timerecording;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Helper;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class BookingsController : TcDbController
    {
        #region Public Methods

        /// <summary>
        /// Each outcome, success or refusal, comes back as a serialized ErrorResultView. Callers
        /// must read Code, where 0 means the booking was deleted. The first check that fails
        /// returns at once, so the order of the checks decides which code the caller sees.
        /// </summary>
        [HttpGet]
        public ActionResult Delete(int Id, bool WithAsyncCalculation = false)
        {
            // Starts as success. Failing checks overwrite Code and Text, and the save step further
            // down writes into the same object.
            var ret = new ErrorResultView()
            {
                Code = 0,
                Text = Timerecording.Timerecording.BookingDeleted
            };
            
            // These defaults reach the post-change parameters for every booking type, but only the
            // Absence branch overwrites and later reads from and to. The other values feed the
            // notification text.
            var limitStartFrom = DateTime.Today;
            var limitStartTo = DateTime.Today;
            var bookingTime = DateTime.Now;
            var absenceName = string.Empty;
            var isProjectBegin = true;
            var projectName = string.Empty;
            var workOperationName = string.Empty;

            // The session's Webclient supplies every rights check in this method and later the
            // database contexts for the post-change work.
            var login = Session["Webclient"] as Webclient;

            int personId;

            // Looked up by primary key. A missing row returns Code 1, the same code the
            // person-visibility check uses.
            var booking = timecardDB.tblBOOKING.Find(Id);
            if (booking == null)
            {
                ret.Code = 1;
                ret.Text = Timerecording.Timerecording.ErrorBookingNoLongerExists;
                return Content(JsonConvert.SerializeObject(ret), application_json);
            }

            // Application bookings are refused with code 71 before any rights check runs.
            if (booking.eType == (int)BookingType.Application)
            {
                ret.Code = 71;
                ret.Text = Timerecording.Timerecording.ErrorDeleteAbsApp;
                return Content(JsonConvert.SerializeObject(ret), application_json);
            }

            //check if booking is for project and user is allowed to delete project booking
            if (booking.eType == (int)BookingType.ProjectBegin || booking.eType == (int)BookingType.ProjectEnd)
            {
                // Because this branch comes first, a person's own project booking needs the
                // ProjectBooking delete right rather than the DeleteOwnBooking right.
                if (!login.IsFunctionAllowed(Function.ProjectBooking, Operation.Delete))
                {
                    ret.Code = 20;
                    ret.Text = Timerecording.Timerecording.ProjectBookingMissingRightsDelete;
                    return Content(JsonConvert.SerializeObject(ret), application_json);
                }
                // The inactive-project check runs only when a project booking row exists. Without
                // one, the rights check alone decides.
                var prjBooking = booking.tblPROJECT_BOOKING.FirstOrDefault();
                if (prjBooking != null && !IsProjektActive(prjBooking.refProject, prjBooking.refWorkOperations))
                {
                    ret.Code = 22;
                    ret.Text = Timerecording.Timerecording.ProjectInactive;
                    return Content(JsonConvert.SerializeObject(ret), application_json);
                }
            }
            //check if booking is for absences and user is allowed to delete absence booking
            else if (booking.eType == (int)BookingType.Absence)
            {
                if (!login.IsFunctionAllowed(Function.AbsenceBooking, Operation.Delete))
                {
                    ret.Code = 33;
                    ret.Text = Timerecording.Timerecording.AbsenceBookingsMissingRightsDelete;
                    return Content(JsonConvert.SerializeObject(ret), application_json);
                }
            }
            //if user is deleting his own time he is changing a booking from the owner view
            else if (booking.refPerson == DbHelper.GetCurrentPersonId(timecardDB))
            {
                if (!login.IsFunctionAllowed(Function.DeleteOwnBooking, Operation.Delete))
                {
                    ret.Code = 23;
                    ret.Text = Timerecording.Timerecording.ErrorDeleteOwnBookingRights;
                    return Content(JsonConvert.SerializeObject(ret), application_json);
                }
            }
            else
            {
                if (!login.IsFunctionAllowed(Function.Booking, Operation.Delete))
                {
                    ret.Code = 21;
                    ret.Text = Timerecording.Timerecording.ErrorDeleteBookingRights;
                    return Content(JsonConvert.SerializeObject(ret), application_json);
                }
            }
            // A booking tied to a correction application that is not finished cannot be deleted.
            // The '#' in the message is replaced by that application's id, so id 57 yields a text
            // naming 57.
            var corrAppBooking = timecardDB.ltblCORRAPP_BOOKING.Where(t => t.refBooking == booking.Id && !t.tblCORRAPP.Finished).FirstOrDefault();
            if (corrAppBooking != null)
            {
                ret.Code = 82;
                ret.Text = Timerecording.Timerecording.ErrorBookingInCorrApp.Replace("#", corrAppBooking.refCorrApp.ToString());
                return Content(JsonConvert.SerializeObject(ret), application_json);
            }

            // Captured here so the post-change work gets the person id without touching the
            // removed entity.
            personId = booking.refPerson;
            // The ViewGroup and ViewAll rights widen the set of persons whose bookings this login
            // may delete.
            var viewGroupAllowed = login.IsFunctionAllowed(Function.Booking, Operation.ViewGroup);
            var viewAllAllowed = login.IsFunctionAllowed(Function.Booking, Operation.ViewAll);

            //person ids the login is allowed to use           
            var reqPersonIds = DbHelper.GetAllowedPersons(timecardDB, viewGroupAllowed, viewAllAllowed, false);

            // A booking outside the allowed set is refused with Code 1, the same code as a missing
            // booking.
            if (!reqPersonIds.Contains(booking.refPerson))
            {
                ret.Code = 1;
                ret.Text = Timerecording.Timerecording.BookingDeletePerson;
                return Content(JsonConvert.SerializeObject(ret), application_json);
            }

            // DefaultIfEmpty(false) makes a person missing from viewEMPLOYEE count as unlicensed
            // instead of making First throw on an empty result.
            var ids = timecardDB.viewEMPLOYEE.Where(t => t.pID == booking.refPerson)
                                             .Select(t => t.UseEmployeeLicense)
                                             .DefaultIfEmpty(false)
                                             .First();

            if (ids == false)
            {
                ret.Code = 2;
                ret.Text = Timerecording.Timerecording.BookingNoLicenseDelete;
                return Content(JsonConvert.SerializeObject(ret), application_json);
            }

            // The closing date is stored in tblSETTINGS under a key whose name comes from
            // viewSettingsKeyname. First throws if either query returns no row.
            var keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();

            var monthEnd = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.DateValue).First();

            // A settings row with a null DateValue is reported as code 12 rather than letting the
            // comparison below pass.
            if (!monthEnd.HasValue)
            {
                ret.Code = 12;
                ret.Text = Timerecording.Timerecording.MonthEndNotFound;
                return Content(JsonConvert.SerializeObject(ret), application_json);
            }

            // Bookings on or before the closing date are locked. With a closing date of the 31st,
            // a booking at 23:00 on the 31st compares its date part, the 31st, and gets code 13.
            if (booking.BookingTime.Date <= monthEnd)
            {
                ret.Code = 13;
                ret.Text = Timerecording.Timerecording.BookingClosedMonth;
                return Content(JsonConvert.SerializeObject(ret), application_json);
            }

            // Absences get a second closing check based on the limit date DbHelper returns for
            // this booking. The limit date is compared, not the booking day alone.
            if(booking.eType == (int)BookingType.Absence)
            {
                if (DbHelper.GetLimitDate(timecardDB,
                                          booking.BookingTime.Date,
                                          booking.refPerson,
                                          booking) <= monthEnd.Value)
                {
                    ret.Code = 14;
                    ret.Text = Timerecording.Timerecording.AbsenceBookingClosed;
                    return Content(JsonConvert.SerializeObject(ret), application_json);
                }
                // The calls with -1 and 1 give the from and to dates that the absence notification
                // shows as a range or as a single day.
                limitStartFrom = DbHelper.GetLimitDate(timecardDB,
                                                       booking.BookingTime.Date,
                                                       booking.refPerson,
                                                       booking,
                                                       -1,
                                                       true);

                limitStartTo = DbHelper.GetLimitDate(timecardDB,
                                                   booking.BookingTime.Date,
                                                   booking.refPerson,
                                                   booking,
                                                   1,
                                                   true);
            }

            // The absence, project and work operation names are read while the booking and its
            // related rows are still attached. They are passed on as plain strings, because the
            // post-change work opens its own contexts.
            var absenceBooking = booking.tblABSENCE_BOOKING.FirstOrDefault();
            if (absenceBooking != null)
            {
                absenceName = absenceBooking.tblABSENCE.Name;
            }

            var prjBookingMinus = booking.tblPROJECT_BOOKING.FirstOrDefault();
            if (prjBookingMinus != null)
            {
                // If no project booking row exists, isProjectBegin keeps its default of true, so a
                // project notification would then say project begin.
                isProjectBegin = prjBookingMinus.Begin;
                projectName = prjBookingMinus.tblPROJECT.Name;
                // With no work operation reference, the name stays empty and the notification
                // leaves out the work operation part.
                if(prjBookingMinus.refWorkOperations != null)
                    workOperationName = prjBookingMinus.tblWORK_OPERATIONS.Name;
            }

            bookingTime = booking.BookingTime;

            timecardDB.tblBOOKING.Remove(booking);

            // The fourth argument is the negation of WithAsyncCalculation. The check below relies
            // on ret.Code staying 0 only when saving succeeded.
            DbHelper.SaveChanges(timecardDB,
                                 ret,
                                 Timerecording.Timerecording.ErrorDeletingBooking,
                                 !WithAsyncCalculation);

            if (ret.Code == 0)
            {
                login.CreateCtx();
                // Bundles every value the follow-up needs. bookingeType is read from the in-memory
                // entity object after Remove and SaveChanges.
                var runParams = new PostChangesActionParameterForDelete()
                {
                    webclient = login,
                    personId = personId,
                    bookingTime = bookingTime,
                    from = limitStartFrom,
                    to = limitStartTo,
                    absenceName = absenceName,
                    projectName = projectName,
                    workOperationName = workOperationName,
                    bookingeType = booking.eType,
                    prjBegin = isProjectBegin
                };
                // In async mode the response is sent without waiting for recalculation or
                // notification. In sync mode both finish before the JSON is returned.
                RunPostChangesAction(WithAsyncCalculation, runParams, PostChangesActionsForDelete);
               
            }
            return Content(JsonConvert.SerializeObject(ret), application_json);
        }

        /// <summary>
        /// Runs a post-change action either on the thread pool or inline. On the async path
        /// exceptions are caught and logged as fatal, and the task is never awaited. On the sync
        /// path an exception propagates out of the calling action even though the deletion has
        /// already been saved.
        /// </summary>
        private void RunPostChangesAction(bool WithAsyncCalculation, PostChangesActionParameter parameter,
                                          Action<PostChangesActionParameter> postchangesaction)
        {
            if (WithAsyncCalculation)
            {

                Task.Run(() =>
                         {
                             try
                             {
                                 log.Debug("Running Postchange async for person: " + parameter.personId.ToString());
                                 postchangesaction.Invoke(parameter);
                             }
                             catch (Exception err)
                             {
                                 log.Fatal("Exception calculating after booking: " +
                                           JsonConvert.SerializeObject(err));
                             }

                             // Logged whether or not the action threw, because the catch above
                             // swallows the exception.
                             log.Debug("Postchange was running async for person: " + parameter.personId.ToString());
                         });
            }
            else
            {
                log.Debug("Running Postchange sync for person: " + parameter.personId.ToString());
                postchangesaction.Invoke(parameter);
                log.Debug("Postchange was running sync for person: " + parameter.personId.ToString());
            }
        }

        /// <summary>
        /// Recalculates balances around the deleted booking's day and then writes a notification.
        /// The two steps sit in separate try blocks, so a failed recalculation still lets the
        /// notification run, and errors only reach the log.
        /// </summary>
        private void PostChangesActionsForDelete(PostChangesActionParameter parameter)
        {
            log.Debug(string.Format("PostChangesActionsForDelete starting: {0}", parameter.personId));

            PostChangesActionParameterForDelete realParameter = null;
            if (parameter == null)
            {
                log.Fatal("Parameter null");
                return;
            }
            try
            {
                // The explicit cast throws for any other PostChangesActionParameter subtype. That
                // case is logged and ends the method without recalculating.
                realParameter = (PostChangesActionParameterForDelete)parameter;
            }
            catch (Exception err)
            {
                log.Fatal("Error casting parameter " + JsonConvert.SerializeObject(parameter) + " Reason: " + JsonConvert.SerializeObject(err));
                return;
            }

            try
            {
                // Each step opens and disposes its own context from the webclient, so neither
                // depends on the request's timecardDB.
                using (var bgCtx = realParameter.webclient.CreateCtx())
                {
                    var sw = Stopwatch.StartNew();
                    // Recalculates from the day before to the day after the booking's date. A
                    // booking at 08:00 on day D covers D-1 through D+1.
                    bgCtx.uspCalculateDailyBalance(realParameter.personId,
                                                  realParameter.bookingTime.Date.AddDays(-1),
                                                  realParameter.bookingTime.Date.AddDays(1),
                                                  false);
                    sw.Stop();
                    log.Debug("time calculating: " + sw.ElapsedMilliseconds.ToString());
                    // Runs only if the recalculation did not throw, because both calls share one
                    // try block.
                    bgCtx.NotifyClients(typeof(tblBOOKING), realParameter.personId);

                }
            }
            catch (Exception err)
            {
                log.Fatal("Error calculating person " + JsonConvert.SerializeObject(realParameter) + " Reason: " + JsonConvert.SerializeObject(err));
            }

            try
            {
                using (var bgCtx = realParameter.webclient.CreateCtx())
                {
                    // Trim removes the leading space when Title is empty: Title "", Firstname X,
                    // Surname Y gives " X Y", which becomes "X Y". Spaces inside the name from
                    // other empty parts remain.
                    var person = bgCtx.tblPERSON.Where(t => t.Id == realParameter.personId).FirstOrDefault();
                    string name = string.Empty;
                    if (string.IsNullOrEmpty(person.NamePrefix))
                    {
                        name = (person.Title + " " + person.Firstname + " " + person.Surname).Trim();
                    }
                    else
                    {
                        name = (person.Title + " " + person.Firstname + " " + person.NamePrefix + " " + person.Surname).Trim();
                    }
                    // Only the listed types produce a notification, each group with its own
                    // message and notification number. Types without a case, such as Break or
                    // BookingInfo, produce none.
                    switch ((BookingType)realParameter.bookingeType)
                    {
                        case BookingType.WorkBegin:
                        case BookingType.WorkEnd:
                        case BookingType.AbsenceBeginWithReason:
                        case BookingType.AbsenceEndWithReason:

                            // WorkBegin, WorkEnd and the two with-reason types share this message.
                            // The chain below appends a different suffix for each of the four.
                            var msg = "Die folgende Zeitbuchung für " + name + " wurde gelöscht:#BR##BR#";
                            msg = msg + realParameter.bookingTime.ToString("dd.MM.yyyy HH:mm.ss");
                            if (realParameter.bookingeType == (int)BookingType.WorkBegin)
                            {
                                msg = msg + " Kommen";
                            }
                            else if (realParameter.bookingeType == (int)BookingType.AbsenceBeginWithReason)
                            {
                                // absenceName comes from the booking's absence row and is empty if
                                // the booking had none.
                                msg = msg + " Kommen mit Grund (" + realParameter.absenceName + ")";
                            }
                            else if (realParameter.bookingeType == (int)BookingType.AbsenceEndWithReason)
                            {
                                msg = msg + " Gehen mit Grund (" + realParameter.absenceName + ")";
                            }
                            else if (realParameter.bookingeType == (int)BookingType.WorkEnd)
                            {
                                msg = msg + " Gehen";
                            }
                            msg = msg + "#BR##BR#";
                            // The editor shown is the current person as seen by the background
                            // context, not the person whose booking was deleted.
                            msg = msg + "Bearbeiter: " + DbHelper.GetCurrentPersonName(bgCtx);
                            bgCtx.uspAddNotification(18,
                                                      realParameter.personId,
                                                      realParameter.bookingTime.Date,
                                                      msg,
                                                      string.Empty);
                            break;

                        case BookingType.ProjectBegin:
                        case BookingType.ProjectEnd:
                            // The same message layout as time bookings, but the begin/end label
                            // comes from the project booking's Begin flag rather than from the
                            // booking type.
                            msg = "Die folgende Projektbuchung für " + name + " wurde gelöscht:#BR##BR#";
                            msg = msg + realParameter.bookingTime.ToString("dd.MM.yyyy HH:mm.ss");
                            if (realParameter.prjBegin)
                            {
                                msg = msg + " Projektbeginn";
                            }
                            else
                            {
                                msg = msg + " Projektende";
                            }
                            // The project and work operation parts are appended only when their
                            // names were captured.
                            if (!string.IsNullOrEmpty(realParameter.projectName))
                            {
                                msg = msg + " Projekt: " + realParameter.projectName;
                            }
                            if (!string.IsNullOrEmpty(realParameter.workOperationName))
                            {
                                msg = msg + ", Tätigkeit: " + realParameter.workOperationName;
                            }
                            msg = msg + "#BR##BR#";
                            msg = msg + "Bearbeiter: " + DbHelper.GetCurrentPersonName(bgCtx);
                            bgCtx.uspAddNotification(19,
                                                     realParameter.personId,
                                                     realParameter.bookingTime.Date,
                                                     msg,
                                                     string.Empty);
                            break;

                        case BookingType.Absence:
                            // Absences show a date range when the two limit dates differ and a
                            // single date otherwise.
                            msg = "Die folgende Abwesenheit für " + name + " wurde gelöscht:#BR##BR#";
                            if (realParameter.from != realParameter.to)
                            {
                                msg = msg + realParameter.from.Date.ToString("dd.MM.yyyy") + " - " + realParameter.to.Date.ToString("dd.MM.yyyy");
                            }
                            else
                            {
                                msg = msg + realParameter.from.Date.ToString("dd.MM.yyyy");
                            }
                            msg = msg + " " + realParameter.absenceName + "#BR##BR#";
                            msg = msg + "Bearbeiter: " + DbHelper.GetCurrentPersonName(bgCtx);
                            // Unlike the other cases, this notification is dated with the from
                            // limit date rather than the booking's date.
                            bgCtx.uspAddNotification(20,
                                                     realParameter.personId,
                                                     realParameter.from,
                                                     msg,
                                                     string.Empty);

                            break;
                    }
                }

            }
            catch (Exception err)
            {
                log.Fatal("Error notify " + JsonConvert.SerializeObject(realParameter) + " Reason: " + JsonConvert.SerializeObject(err));
            }

            log.Debug(string.Format("PostChangesActionsForDelete ending: {0}", parameter.personId));
        }

        /// <summary>
        /// Returns Code 0 in every case and puts the answer in Id: 2 if the person has at least one
        /// Break booking in the booking-time window for the date, otherwise 1.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.Booking, Operations = Operation.Read, Order = 0)]
        public ActionResult GetPauseRule(int Id, DateTime date)
        {      
            DateTime limitStart;
            DateTime limitEnd;
            var ret = new ErrorResultView()
            {
                Code = 0,
                Text = Timerecording.Timerecording.BreakRuleQuery
            };
            ret.Id = 1;

            // Id is the person id here. The window computed for that person and date is used
            // half-open below, from limitStart inclusive to limitEnd exclusive.
            DbHelper.GetBookingTimeLimits((TIMECARDEntities)timecardDB, Id, date, out limitStart, out limitEnd);

            // AsNoTracking keeps the queried rows out of the change tracker, and Any only needs to
            // know whether a row exists.
            var pause = timecardDB.tblBOOKING.Where(t => t.refPerson == Id &&
                                                     t.BookingTime >= limitStart &&
                                                     t.BookingTime < limitEnd &&
                                                     t.eType == (int)BookingType.Break ).AsNoTracking().Any();
            ret.Id = (pause) ? 2 : 1; 

            return Content(JsonConvert.SerializeObject(ret), application_json);
        }

        /// <summary>
        /// Builds the evaluation window for a person and day. It starts from 00:00 to 24:00 with
        /// UseDefaultEvaluation set, and returns those defaults unchanged when the person or a
        /// schedule is missing.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.Booking, Operations = Operation.Read, Order = 0)]
        public ActionResult GetEvaluationRule(int Id, DateTime date)
        {
            DateTime limitStart;
            DateTime limitEnd;
            var ret = new EvaluationView()
            {
                DefaultFrom = "00:00",
                DefaultTo = "24:00",
                From = "00:00",
                To = "24:00",
                UseDefaultEvaluation = true

            };

            DbHelper.GetBookingTimeLimits((TIMECARDEntities)timecardDB, Id, date, out limitStart, out limitEnd);

            var dayBegin = 0;
            var dayNightShift = TimeSpan.FromHours(0);
            var person = timecardDB.tblPERSON.Where(t => t.Id == Id).FirstOrDefault();
            if (person == null)
            {
                return Content(JsonConvert.SerializeObject(ret), application_json);
            }
            var TrecProfile = DbHelper.GetTRecProfile((TIMECARDEntities)timecardDB, person, date);

            // daymode working profile - 1 / daymask working day - 1
            var schedule = DbHelper.GetLastCreatedSchedule((TIMECARDEntities)timecardDB, TrecProfile.Id, date, 1);
            if (schedule == null)
            {
                return Content(JsonConvert.SerializeObject(ret), application_json);
            }

            var WorkingProfile = schedule.tblWORKING_PROFILE.FirstOrDefault();
            if (WorkingProfile != null)
            {
                // Each weekday maps to one bit, Sunday 1 through Saturday 64. For Wednesday the
                // mask is 8, and a working day with mask 62 (Monday to Friday) matches because 62
                // & 8 is not 0.
                var weekDayMask = 0;

                switch (date.DayOfWeek)
                {
                    case DayOfWeek.Sunday:
                        weekDayMask = 1;
                        break;
                    case DayOfWeek.Monday:
                        weekDayMask = 2;
                        break;
                    case DayOfWeek.Tuesday:
                        weekDayMask = 4;
                        break;
                    case DayOfWeek.Wednesday:
                        weekDayMask = 8;
                        break;
                    case DayOfWeek.Thursday:
                        weekDayMask = 16;
                        break;
                    case DayOfWeek.Friday:
                        weekDayMask = 32;
                        break;
                    case DayOfWeek.Saturday:
                        weekDayMask = 64;
                        break;
                }
                // dayBegin is taken from the profile even when no working day matches. In that
                // case dayNightShift stays zero, but a nonzero dayBegin still switches From and To
                // to the window limits below.
                dayBegin = WorkingProfile.BeginAddHours;
                var workday = WorkingProfile.tblWORKING_DAY.Where(t => (t.WeekDayMask & weekDayMask) != 0).FirstOrDefault();
                if (workday != null)
                {
                    // Range and evaluation times are shifted by the profile's hour offset. With an
                    // offset of -6, a From of 02:00 becomes -04:00, which TimeSpanToHour shows as
                    // 20:00.
                    dayNightShift = TimeSpan.FromHours(dayBegin);
                    var dayRangeTime = workday.tblRANGETIME.Where(t => t.eType == 1).FirstOrDefault();
                    if (dayRangeTime != null)
                    {
                        ret.DefaultFrom = TimeSpanToHour(dayRangeTime.From.Add(dayNightShift));
                        ret.DefaultTo = TimeSpanToHour(dayRangeTime.To.Add(dayNightShift));
                    }
                    else
                    {

                        // Without a matching range time, the defaults come from the booking-time
                        // window. DefaultTo keeps "24:00" when limitEnd falls exactly on midnight,
                        // because a midnight limit would otherwise print as 00:00.
                        ret.DefaultFrom = TimeSpanToHour(new TimeSpan(limitStart.Hour, limitStart.Minute, 0));
                        if (limitEnd.Hour != 0 || limitEnd.Minute != 0)
                        {
                            ret.DefaultTo = TimeSpanToHour(new TimeSpan(limitEnd.Hour, limitEnd.Minute, 0));
                        }

                    }
                }
            }

            // With a zero offset, From and To keep 00:00 and 24:00. Otherwise they show the
            // window's limits as times of day.
            if (dayBegin != 0)
            {
                ret.From = TimeSpanToHour(new TimeSpan(limitStart.Hour, limitStart.Minute, 0));
                ret.To = TimeSpanToHour(new TimeSpan(limitEnd.Hour, limitEnd.Minute, 0));
            }

            // A BookingInfo booking in the window marks the day as having its own evaluation. Its
            // eval row may override From and To, each only when that value is set.
            var evalBooking = timecardDB.tblBOOKING.Where(t => t.refPerson == Id &&
                                                     t.BookingTime >= limitStart &&
                                                     t.BookingTime < limitEnd &&
                                                     t.eType == (int)BookingType.BookingInfo).FirstOrDefault();

            if (evalBooking != null)
            {
                ret.UseDefaultEvaluation = false;

                // If the BookingInfo booking has no eval row, UseDefaultEvaluation is still false
                // while From and To keep their earlier values.
                var bookingEval = evalBooking.tblBOOKING_EVAL.FirstOrDefault();
                if (bookingEval != null)
                {
                    if (bookingEval.From.HasValue)
                    {
                        ret.From = TimeSpanToHour(bookingEval.From.Value.Add(dayNightShift));
                    }
                    if (bookingEval.To.HasValue)
                    {
                        ret.To = TimeSpanToHour(bookingEval.To.Value.Add(dayNightShift));
                    }
                }
            }
            else
            {
                ret.UseDefaultEvaluation = true;
            }

            return Content(JsonConvert.SerializeObject(ret), application_json);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Folds a time span into a single day once and prints hours and minutes. Negative spans
        /// gain a day and spans of a day or more lose one: -4h gives 20:00, 26h gives 02:00 and
        /// exactly 24h gives 00:00, never 24:00. The hh format shows only the hours component, so
        /// days left after the one fold are dropped.
        /// </summary>
        private string TimeSpanToHour(TimeSpan t)
        {
            if(t.TotalDays < 0)
            {
                var ts = new TimeSpan(1, 0, 0, 0);
                return t.Add(ts).ToString(@"hh\:mm");
            }
            else if(t.TotalDays >= 1)
            {
                var ts = new TimeSpan(-1, 0, 0, 0);
                return t.Add(ts).ToString(@"hh\:mm");
            }
            return t.ToString(@"hh\:mm");
        }

        #endregion
    }
}
