/*
 * Sets a person's break rule for one day and reports whether that day holds a profile
 * recommendation booking; both answer as serialized ErrorResultView JSON. SetEvaluationBreakRule
 * runs a chain of permission, license and month-end checks, each returning early with its own
 * code. It then replaces the day's AutomaticPause and ProfilePause marker bookings inside the
 * window from DbHelper.GetBookingTimeLimits. For a ProfilePause marker it parses optional
 * evaluation times and shifts them by the working profile's BeginAddHours, which GetBeginnAddHours
 * supplies. After saving it recalculates daily balances, and GetProfileReco reads the same window
 * to report in result.Id whether a ProfileReco booking exists.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Web.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Timerecording;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    using Timerecording = Brabenia.TimeCard.Timerecording.Timerecording;

    /// <summary>
    /// Controller for the "bookings"
    /// </summary>
    public partial class BookingsController : TcDbController
    {
        /// <summary>
        /// Returns the BeginAddHours of the first working profile on the last created default-type
        /// schedule of the person's recording profile for the date, or 0 when the person, schedule
        /// or working profile is missing.
        /// </summary>
        private int GetBeginnAddHours(int personId, DateTime date)
        {
            int startValue = 0;


            // An unknown person id gives 0, so the evaluation times later are not shifted at all.
            tblPERSON person = timecardDB.tblPERSON.Where(t => t.Id == personId).FirstOrDefault();
            if (person == null)
            {
                return 0;
            }
            tblTREC_PROFILE trecProfile = DbHelper.GetTRecProfile(timecardDB, person, date);

            tblSCHEDULE schedule = DbHelper.GetLastCreatedSchedule(timecardDB, trecProfile.Id, date, (int)WorkingProfileType.Default);
            if (schedule == null)
            {
                return 0;
            }
            // Only the first working profile of the schedule is read; any others on it are
            // ignored.
            var workingProfile = schedule.tblWORKING_PROFILE.FirstOrDefault();
            if (workingProfile != null)
            {
                startValue = workingProfile.BeginAddHours;
            }
            return startValue;
        }

        /// <summary>
        /// Set evaluation break rule.
        /// </summary>
        /// <param name="Id">The id.</param>
        /// <param name="date">The date.</param>
        /// <param name="noAutoPause">if set to <c>true</c> [no automatic pause].</param>
        /// <param name="noEvaluation">if set to <c>true</c> [no evalution].</param>
        /// <returns></returns>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.PersonBreaks_CML_PauseRule, Operations = Operation.ReadWrite)]
        public ActionResult SetEvaluationBreakRule(int Id, DateTime date, bool noAutoPause, bool noEvaluation, string evalFrom, string evalTo)
        {
            DateTime limitStart;
            DateTime limitEnd;

            // The result starts as success and is overwritten by whichever check fails first; each
            // failure returns at once, so later checks never run.
            ErrorResultView result = new ErrorResultView { Code = (int)ErrorCode.InOrder, Text = Timerecording.BreakRuleChanged };
            Webclient webclient = HttpContext.Session["Webclient"] as Webclient;

            // These two rights decide which person ids DbHelper.GetAllowedPersons returns; an id
            // outside that set is rejected before anything is read or changed.
            bool Update_Allocated = webclient.IsFunctionAllowed(Function.PersonBreaks_CML_PauseRule, Operation.Update_allocated);
            bool Update_All = webclient.IsFunctionAllowed(Function.PersonBreaks_CML_PauseRule, Operation.Update_all);

            if (!DbHelper.GetAllowedPersons(timecardDB, Update_Allocated, Update_All, false).Contains(Id))
            {
                result.Code = idAppOffline;
                result.Text = Timerecording.ErrorSettingPauseRule;
                return Content(JsonConvert.SerializeObject(result), application_json);
            }

            // A person with no row in viewEMPLOYEE falls to false through DefaultIfEmpty and gets
            // the no-license error.
            bool useEmployeeLicense = timecardDB.viewEMPLOYEE
                .Where(t => t.pID == Id)
                .Select(t => t.UseEmployeeLicense)
                .DefaultIfEmpty(false)
                .First();

            if (!useEmployeeLicense)
            {
                result.Code = (int)ErrorCode.NoEmployeeLicenseWorkflow;
                result.Text = Timerecording.NoEmployeeLicense;
                return Content(JsonConvert.SerializeObject(result), application_json);
            }

            // Changing one's own break rule additionally needs access to the own-bookings
            // function.
            if (Id == DbHelper.GetCurrentPersonId(timecardDB) && !webclient.IsFunctionAllowed(Function.PersonBookings_CML_OwnBookings, Operation.Access))
            {
                result.Code = (int)ErrorCode.NotAllowedForChangeOwnBookings;
                result.Text = Timerecording.ErrorOwnBookingRights;
                return Content(JsonConvert.SerializeObject(result), application_json);
            }

            // Only the calendar day is compared with the close date, so a date of 31 May 10:00
            // against a close date of 31 May is rejected as already closed.
            DateTime curDate = date.Date;
            var keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();

            DateTime? lastClosedDate = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.DateValue).First();
            if (!lastClosedDate.HasValue)
            {
                result.Code = (int)ErrorCode.LastClosedDateNotFound;
                result.Text = Timerecording.MonthEndNotFound;
                return Content(JsonConvert.SerializeObject(result), application_json);
            }
            if (curDate <= lastClosedDate)
            {
                result.Code = (int)ErrorCode.NonEditableBookingDate;
                result.Text = Timerecording.ErrorPauseRuleClosed;
                return Content(JsonConvert.SerializeObject(result), application_json);
            }
            // limitStart and limitEnd bound the person's booking day; every delete below uses the
            // half-open range [limitStart, limitEnd).
            DbHelper.GetBookingTimeLimits(timecardDB, Id, date, out limitStart, out limitEnd);

            // Existing AutomaticPause markers are always removed, so the flag below alone decides
            // whether the day ends with one marker or none.
            foreach (var booking in timecardDB.tblBOOKING.Where(t => t.refPerson == Id && t.BookingTime >= limitStart && t.BookingTime < limitEnd && t.eType == (int)BookingType.AutomaticPause).ToList())
            {
                timecardDB.Entry(booking).State = EntityState.Deleted;
            }
            if (noAutoPause)
            {
                // The marker is placed at 17:59:59 on the date, and the extension row records who
                // set it and when.
                tblBOOKING New_Booking = new tblBOOKING
                {
                    BookingTime = date.Date.AddHours(18).AddSeconds(-1),
                    eType = (int)BookingType.AutomaticPause,
                    refPerson = Id,
                    eSubSystem = (int)SubSystem.TimeCard,
                    tblBOOKING_EXT =
                    {
                        new tblBOOKING_EXT
                        {
                            refExecutingPerson = DbHelper.GetCurrentPersonId(timecardDB),
                            Description = DbHelper.GetCurrentPersonName(timecardDB) + " " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")
                        }
                    }
                };

                timecardDB.tblBOOKING.Add(New_Booking);
            }

            // ProfilePause markers are replaced the same way, independently of the AutomaticPause
            // handling above.
            foreach (var booking in timecardDB.tblBOOKING.Where(t => t.refPerson == Id && t.BookingTime >= limitStart && t.BookingTime < limitEnd && t.eType == (int)BookingType.ProfilePause).ToList())
            {
                timecardDB.Entry(booking).State = EntityState.Deleted;
            }
            if (noEvaluation)
            {
                tblBOOKING New_Booking = new tblBOOKING
                {
                    BookingTime = date.Date.AddHours(18).AddSeconds(-1),
                    eType = (int)BookingType.ProfilePause,
                    refPerson = Id,
                    eSubSystem = (int)SubSystem.TimeCard,
                    tblBOOKING_EXT =
                    {
                        new tblBOOKING_EXT
                        {
                            refExecutingPerson = DbHelper.GetCurrentPersonId(timecardDB),
                            Description = DbHelper.GetCurrentPersonName(timecardDB) + " " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")
                        }
                    }
                };
                // Evaluation times stay null unless given and parsed; a null From or To is stored
                // as an open bound.
                TimeSpan? evalTimeFrom = null;
                TimeSpan? evalTimeTo = null;
                // Times are moved onto the person's day, which starts BeginAddHours after
                // midnight; with 2 hours, an input of 0800 becomes 06:00 and 0130 becomes -00:30,
                // which wraps to 23:30.
                var beginApp = new TimeSpan(GetBeginnAddHours(Id, date.Date), 0, 0);
                var oneDay = new TimeSpan(1, 0, 0, 0);
                var noTimeSpan = new TimeSpan();
                if (!string.IsNullOrEmpty(evalFrom))
                {
                    try
                    {
                        // Accepted forms are four digits (0830) or five characters with any
                        // separator at the third position (08:30); any other length leaves the
                        // value null.
                        if (evalFrom.Length == 4)
                        {
                            var hh = int.Parse(evalFrom.Substring(0, 2));
                            var mi = int.Parse(evalFrom.Substring(2, 2));
                            evalTimeFrom = new TimeSpan(hh, mi, 0);

                        }
                        else if (evalFrom.Length == 5)
                        {

                            var hh = int.Parse(evalFrom.Substring(0, 2));
                            var mi = int.Parse(evalFrom.Substring(3, 2));
                            evalTimeFrom = new TimeSpan(hh, mi, 0);
                        }
                        // The two wraps bring the shifted value back into one day, though exactly
                        // 24:00 is kept as it is.
                        if (evalTimeFrom != null)
                        {
                            evalTimeFrom = evalTimeFrom - beginApp;
                            if (evalTimeFrom > oneDay)
                            {
                                evalTimeFrom = evalTimeFrom - oneDay;
                            }
                            if (evalTimeFrom < noTimeSpan)
                            {
                                evalTimeFrom = evalTimeFrom + oneDay;
                            }
                        }
                        // A From that lands on the start of the day (0200 with 2 hours added)
                        // means no lower bound and is cleared.
                        if (evalTimeFrom <= new TimeSpan(0, 0, 0))
                        {
                            evalTimeFrom = null;
                        }
                    }
                    catch
                    {

                    }
                }
                // To is parsed and shifted exactly like From, but only a value of 24:00 or more is
                // cleared, since that is the end of the day.
                if (!string.IsNullOrEmpty(evalTo))
                {
                    try
                    {
                        if (evalTo.Length == 4)
                        {
                            var hh = int.Parse(evalTo.Substring(0, 2));
                            var mi = int.Parse(evalTo.Substring(2, 2));
                            evalTimeTo = new TimeSpan(hh, mi, 0);

                        }
                        else if (evalTo.Length == 5)
                        {

                            var hh = int.Parse(evalTo.Substring(0, 2));
                            var mi = int.Parse(evalTo.Substring(3, 2));
                            evalTimeTo = new TimeSpan(hh, mi, 0);
                        }
                        if (evalTimeTo != null)
                        {
                            evalTimeTo = evalTimeTo - beginApp;
                            if (evalTimeTo > oneDay)
                            {
                                evalTimeTo = evalTimeTo - oneDay;
                            }
                            if (evalTimeTo < noTimeSpan)
                            {
                                evalTimeTo = evalTimeTo + oneDay;
                            }
                        }
                        if (evalTimeTo >= new TimeSpan(24, 0, 0))
                        {
                            evalTimeTo = null;
                        }
                    }
                    catch
                    {

                    }
                }
                // An empty or reversed interval, such as From 10:00 and To 09:00, is rejected
                // here, before SaveChanges, so this method does not save the deletions marked
                // above.
                if (evalTimeFrom != null && evalTimeTo != null && evalTimeFrom.Value >= evalTimeTo.Value)
                {
                    result.Code = (int)ErrorCode.NoEmployeeLicenseWorkflow;
                    result.Text = Timerecording.ErrorEvalTimes;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }
                // The evaluation bounds travel as a child row of the ProfilePause booking, so they
                // are saved together with it.
                var description = new tblBOOKING_EVAL
                {
                    From = evalTimeFrom,
                    To = evalTimeTo,
                };
                New_Booking.tblBOOKING_EVAL.Add(description);


                timecardDB.tblBOOKING.Add(New_Booking);

            }
            // All deletions and inserts above are saved in this single call, which also receives
            // the result and an error text.
            DbHelper.SaveChanges(timecardDB, result, Timerecording.ErrorSettingsPauseRule, true);
            // Balances are recalculated from the day before the date up to a configurable number
            // of days beyond today.
            if (date <= DateTime.Today)
            {
                // The horizon comes from the KeyBalanceFuture setting; a missing row or a null
                // value both give 30 days.
                var days = timecardDB.tblSETTINGS
                  .Where(sett => sett.Key.Equals(timecardDB.viewSettingsKeyname.FirstOrDefault().KeyBalanceFuture))
                  .Select(t => t.IntValue).DefaultIfEmpty(30).FirstOrDefault() ?? 30;
                timecardDB.uspCalculateDailyBalance(Id, date.AddDays(-1), DateTime.Today.AddDays(days), false);
            }
            return Content(JsonConvert.SerializeObject(result), application_json);
        }

        /// <summary>
        /// Reports in result.Id whether the person's booking day for the date contains a
        /// ProfileReco booking: 1 for none, 2 for at least one.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.PersonBreaks_CML_PauseRule, Operations = Operation.Read)]
        public ActionResult GetProfileReco(int Id, DateTime date)
        {
            DateTime limitStart;
            DateTime limitEnd;

            ErrorResultView result = new ErrorResultView { Code = (int)ErrorCode.InOrder, Text = Timerecording.ProfileRecoQuery };
            result.Id = 1;
            DbHelper.GetBookingTimeLimits(timecardDB, Id, date, out limitStart, out limitEnd);
            // The query only reads, so AsNoTracking keeps the matched bookings out of the
            // context's change tracking.
            if (timecardDB.tblBOOKING.Where(t => t.refPerson == Id && t.BookingTime >= limitStart && t.BookingTime < limitEnd && t.eType == (int)BookingType.ProfileReco).AsNoTracking().Any())
            {
                result.Id = 2;
            }

            return Content(JsonConvert.SerializeObject(result), application_json);
        }
    }
}
