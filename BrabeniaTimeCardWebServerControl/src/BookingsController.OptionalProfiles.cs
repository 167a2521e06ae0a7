/*
 * Sets per-day time-recording options for persons and answers every request with a JSON-serialized
 * ErrorResultView, where Code 0 means success. One action adds or removes a no-time-recording
 * marker booking for a single day. The others assign optional working profiles by adding
 * tblSCHEDULE rows to a person's time-recording profile, either as one range per entry or as one
 * schedule per day. Each path builds the allowed person ids from the session Webclient's rights,
 * then checks license, month-end close and profile target type. It then writes through timecardDB,
 * saves via DbHelper.SaveChanges and recalculates daily balances when the affected days are not in
 * the future.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;
using System.Data.Entity;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Timerecording;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using Brabenia.TimeCard.WebServer.Data.Models;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class BookingsController : TcDbController
    {
        /// <summary>
        /// Checks run in a fixed order: allowed person, employee license (code 14), a configured
        /// close date (code 12), then the day being after that close date (code 13). The first
        /// failure returns its JSON at once, before anything is written. After the write and save,
        /// balances are recalculated when the day is today or earlier.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.Timerecording, Operations = Security.Operation.Read | Security.Operation.Write | Security.Operation.Modify)]
        public ActionResult SetProfileReco(int Id, DateTime date, bool noProfileReco)
        {
            DateTime limitStart;
            DateTime limitEnd;
            var result = new ErrorResultView() {Code = 0, Text = Brabenia.TimeCard.Timerecording.Timerecording.ProfileRecoChanged};
            // The Write and All flags from the session Webclient together decide which person ids
            // GetAllowedPersons returns, and Id must be among them.
            var webclient = HttpContext.Session["Webclient"] as Webclient;
            var functionWrite = webclient.IsFunctionAllowed(Function.Timerecording, Security.Operation.Write);
            var functionAll = webclient.IsFunctionAllowed(Function.Timerecording, Security.Operation.All);
            var persons = DbHelper.GetAllowedPersons(timecardDB, functionWrite, functionAll);
            if (!persons.Contains(Id))
            {
                result.Code = idAppOffline;
                result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ProfileRecoMissingRights;
                return Content(JsonConvert.SerializeObject(result), application_json);
            }
            // DefaultIfEmpty(false) makes a person id with no employee row count as unlicensed
            // instead of making First fail on an empty sequence.
            bool useEmployeeLicense = timecardDB.viewEMPLOYEE.Where(t=>t.pID == Id).Select(t=>t.UseEmployeeLicense).DefaultIfEmpty(false).First();
            if (!useEmployeeLicense)
            {
                result.Code = 14;
                result.Text = Brabenia.TimeCard.Timerecording.Timerecording.BreakRuleNoLicense;
                return Content(JsonConvert.SerializeObject(result), application_json);
            }
            var closeDate = date.Date;
            // The close-date key name comes from the settings view and is then looked up in
            // tblSETTINGS. A row whose DateValue is null is reported as code 12, while a missing
            // row makes First throw.
            var keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
            DateTime? lastCloseDate = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.DateValue).First();
            if (lastCloseDate == null)
            {
                result.Code = 12;
                result.Text = Brabenia.TimeCard.Timerecording.Timerecording.MonthEndNotFound;
                return Content(JsonConvert.SerializeObject(result), application_json);
            }
            // Days on or before the last close date are locked; if the close date is a month's
            // last day, that day itself is rejected and the next day is accepted.
            if (closeDate <= lastCloseDate)
            {
                result.Code = 13;
                result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorMonthEndProfileReco;
                return Content(JsonConvert.SerializeObject(result), application_json);
            }
            // The same [limitStart, limitEnd) window from DbHelper is used for both the existence
            // check and the delete, so adding and clearing work on the same set of markers.
            DbHelper.GetBookingTimeLimits(this.timecardDB, Id, date, out limitStart, out limitEnd);
            if (noProfileReco)
            {
                // Only existence is tested, so no tracking is needed; checking first keeps
                // repeated calls with noProfileReco true from adding a second marker.
                if(!timecardDB.tblBOOKING.Where(t=>t.refPerson == Id && t.BookingTime >= limitStart && t.BookingTime < limitEnd && t.eType == (int)Brabenia.TimeCard.Types.Booking.eType.NoTimeRecordingBooking).AsNoTracking().Any())
                {
                    // The marker is stamped at 17:59:59 of the given day (midnight plus 18 hours
                    // minus one second). Its extension row records the current person as the
                    // executing person.
                    this.timecardDB.tblBOOKING.Add(new tblBOOKING() { BookingTime = date.Date.AddHours(18).AddSeconds(-1), eType = (int)Brabenia.TimeCard.Types.Booking.eType.NoTimeRecordingBooking, refPerson = Id, eSubSystem = (int) Brabenia.TimeCard.Types.Application.eSubSystem.Timerecording, tblBOOKING_EXT = { new tblBOOKING_EXT() { refExecutingPerson = DbHelper.GetCurrentPersonId(timecardDB) } } });
                }
            }
            else
            {
                // ToList loads the markers before any state changes, and every marker in the
                // window is marked Deleted, so repeated calls with false leave nothing behind.
                foreach (var booking in timecardDB.tblBOOKING.Where(t => t.refPerson == Id && t.BookingTime >= limitStart && t.BookingTime < limitEnd && t.eType == (int)Brabenia.TimeCard.Types.Booking.eType.NoTimeRecordingBooking).ToList())
                {
                    this.timecardDB.Entry(booking).State = EntityState.Deleted;
                }
            }
            // The result object and the error text are handed to DbHelper.SaveChanges, which is
            // how the save outcome reaches the returned JSON.
            DbHelper.SaveChanges(timecardDB, result, Brabenia.TimeCard.Timerecording.Timerecording.ErrorSetProfileReco, true);
            if (date <= DateTime.Today)
            {
                // The number of future days comes from the KeyBalanceFuture setting, and 30 is
                // used when the row is missing or its IntValue is null. With no setting, a change
                // for yesterday recalculates from two days ago to today plus 30 days.
                int noDays = timecardDB.tblSETTINGS.Where(sett => sett.Key.Equals(timecardDB.viewSettingsKeyname.FirstOrDefault().KeyBalanceFuture)).Select(t => t.IntValue).DefaultIfEmpty(30).FirstOrDefault() ?? 30;
                this.timecardDB.uspCalculateDailyBalance(Id, date.AddDays(-1), DateTime.Today.AddDays(noDays), false);
            }
            return Content(JsonConvert.SerializeObject(result), application_json);
        }

        /// <summary>
        /// Takes the view as a JSON string and shares the same internal path as
        /// SetOptionalTRProfile, which receives it model-bound.
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Security .Function.Timerecording, Operations = Security.Operation.Read | Security.Operation.Write | Security.Operation.Modify)]
        public ActionResult SetOptionalTRProfileEx(string profileView)
        {
            var resultJson = JsonConvert.DeserializeObject<OptionalTRProfileView>(profileView);
            return SetOptionalTRProfileInternal(resultJson);
        }

        [HttpPost]
        [TcUserAuthorizationFilter(Function = Security.Function.Timerecording, Operations = Security.Operation.Read | Security.Operation.Write | Security.Operation.Modify)]
        public ActionResult SetOptionalWorkingProfileEx(string profileView)
        {
            // The string must hold a JSON array, and each element is one person and date range.
            var resultJson = JsonConvert.DeserializeObject<List<OptionalWorkingProfileView>>(profileView);
            return SetOptionalWorkingProfile(resultJson);
        }
        /// <summary>
        /// Each entry becomes one schedule covering From..To on the person's time-recording
        /// profile. A failing entry sets result and is skipped with continue, so the other entries
        /// are still saved by the single SaveChanges at the end, and result only shows the last
        /// failure.
        /// </summary>
        private ActionResult SetOptionalWorkingProfile(List<OptionalWorkingProfileView> wps)
        {
            var result = new ErrorResultView() { Code = 0, Text = Brabenia.TimeCard.Timerecording.Timerecording.SetOptionalTRProfile };
            var webclient = HttpContext.Session["Webclient"] as Webclient;
            var functionWrite = webclient.IsFunctionAllowed(Function.Timerecording, Security.Operation.Write);
            var functionAll = webclient.IsFunctionAllowed(Function.Timerecording, Security.Operation.All);
            var persons = DbHelper.GetAllowedPersons(timecardDB, functionWrite, functionAll);

            foreach (var curOWP in wps)
            {
                if (!persons.Contains(curOWP.Id))
                {
                    result.Code = idAppOffline;
                    result.Text = Brabenia.TimeCard.Timerecording.Timerecording.TrProfileNoRights;
                    continue;
                }
                // Only the first row returned for the range is used; when no row comes back,
                // FirstOrDefault yields null and the entry fails with code 17.
                int? trecID = timecardDB.getPersonTRec(curOWP.From, curOWP.To, curOWP.Id).Select(t => t.refTRecProfile).FirstOrDefault();
                if (!trecID.HasValue)
                {
                    result.Code = 17;
                    result.Text = Brabenia.TimeCard.Timerecording.Timerecording.NoPrivateTRProfile;
                    continue;
                }
                int trecID2 = trecID.Value;
                var lastCreatedSchedule = DbHelper.GetLastCreatedSchedule(timecardDB, trecID2, curOWP.From, 1);
                // The target type defaults to Timesheet and is overridden by the first working
                // profile of the last created schedule at From. A new profile must match it or the
                // entry fails with code 16 before anything is added for it.
                int targetType = (int)((int)Brabenia.TimeCard.Types.Worktime.eProfileType.Timesheet);
                if (lastCreatedSchedule != null)
                {
                    var activeProfile = lastCreatedSchedule.tblWORKING_PROFILE.FirstOrDefault();
                    if (activeProfile != null)
                    {
                        targetType = activeProfile.eTargetType;
                    }
                }
                var newSchedule = new tblSCHEDULE { refTRecProfile = trecID2, Created = DateTime.Now, ValidFrom = curOWP.From, ValidTo = curOWP.To, eScheduleTask = 1 };
                var newActiveProfile = timecardDB.tblWORKING_PROFILE.Where(t => t.Id == curOWP.refWorkingProfile).FirstOrDefault();
                if (newActiveProfile != null && newActiveProfile.eTargetType != targetType)
                {
                    result.Code = 16;
                    result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorWrongTRType;
                    continue;
                }
                newSchedule.tblWORKING_PROFILE.Add(newActiveProfile);
                timecardDB.tblSCHEDULE.Add(newSchedule);
            }
            DbHelper.SaveChanges(timecardDB, result, Brabenia.TimeCard.Timerecording.Timerecording.ErrorSetOptionalTRProfile, true);
            return Content(JsonConvert.SerializeObject(result), application_json);
        }
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Security.Function.Timerecording, Operations = Security.Operation.Read | Security.Operation.Write | Security.Operation.Modify)]
        public ActionResult SetOptionalTRProfile(OptionalTRProfileView profileView)
        {
            return SetOptionalTRProfileInternal(profileView);
        }
        /// <summary>
        /// There are two input forms: PersonIds applies From..To to each listed person, and
        /// SelectedPersons applies single days. The first person that fails stops the whole
        /// request, but OneOptionalTrProfile saves day by day, so earlier persons and days stay
        /// stored.
        /// </summary>
        private ActionResult SetOptionalTRProfileInternal(OptionalTRProfileView profileView)
        {
            var result = new ErrorResultView() { Code = 0, Text = Brabenia.TimeCard.Timerecording.Timerecording.SetOptionalTRProfile };
            var webclient = HttpContext.Session["Webclient"] as Webclient;
            var functionWrite = webclient.IsFunctionAllowed(Function.Timerecording, Security.Operation.Write);
            var functionAll = webclient.IsFunctionAllowed(Function.Timerecording, Security.Operation.All);
            var persons = DbHelper.GetAllowedPersons(timecardDB, functionWrite, functionAll);
            if (profileView.PersonIds != null && profileView.PersonIds.Count() > 0)
            {
                // The own-booking right is checked for the whole list before the loop that writes,
                // so a forbidden own entry aborts the request with no changes made.
                foreach (var personId in profileView.PersonIds)
                {
                    if (personId == DbHelper.GetCurrentPersonId(this.timecardDB) && !webclient.IsFunctionAllowed(Security.Function.OwnBooking, Security.Operation.Modify))
                    {
                        result.Code = (int)eCommunicationProcedureCode.OwnBookingRightsCommonDataMissing;
                        result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorOwnBookingRights;
                        return Content(JsonConvert.SerializeObject(result), application_json);
                    }
                }
                foreach (var personId in profileView.PersonIds)
                {
                    if (!OneOptionalTrProfile(persons, personId, null, profileView, result))
                    {
                        return Content(JsonConvert.SerializeObject(result), application_json);
                    }
                }
            }
            if (profileView.SelectedPersons != null && profileView.SelectedPersons.Count()>0)
            {
                IEnumerable<PersonSelectionView> selPersons = null;
                if (profileView.FilteredRows != null && profileView.FilteredRows.Count() > 0)
                {
                    // An Id of -1 stands for every allowed person. Other ids are kept only if they
                    // are allowed and, when FilteredRows is given, also among the filtered rows.
                    selPersons = profileView.SelectedPersons.Where(sp => sp.Id == -1 || (profileView.FilteredRows.Contains(sp.Id) && persons.Contains(sp.Id)));
                }
                else
                {
                    selPersons = profileView.SelectedPersons.Where(sp => (sp.Id == -1 || persons.Contains(sp.Id)));
                }
                foreach (var sp in selPersons)
                {
                    List<int> ppList = new List<int>();
                    ppList.Add(sp.Id);
                    // A negative id expands to the allowed persons, cut down to FilteredRows when
                    // that list is non-empty; the entry's Date is passed on for each of them.
                    if (sp.Id < 0)
                    {
                        if (profileView.FilteredRows != null && profileView.FilteredRows.Count() > 0)
                        {
                            ppList = persons.Intersect(profileView.FilteredRows).ToList();
                        }
                        else
                        {
                            ppList = persons;
                        }
                    }

                    // Tracked entities are detached after every tenth person; with 25 persons this
                    // happens after the 10th and the 20th.
                    int counter = 0;
                    foreach (var personId in ppList)
                    {
                        if (!OneOptionalTrProfile(persons, personId, sp.Date, profileView, result))
                        {
                            return Content(JsonConvert.SerializeObject(result), application_json);
                        }
                        counter++;
                        if (counter % 10 == 0)  // detach every few steps from context to avoid massive context handling and delays in context
                        {
                            this.DetachAllEntities();
                        }
                    }
                }
            }
            return Content(JsonConvert.SerializeObject(result), application_json);
        }
        /// <summary>
        /// Returning false means result holds an error and the caller must stop. Returning true
        /// means go on, and this also covers persons or days that are skipped without any change.
        /// </summary>
        private bool OneOptionalTrProfile(List<int> persons, int personId, DateTime? date, OptionalTRProfileView profileView, ErrorResultView result)
        {
            // security
            if (!persons.Contains(personId))
            {
                result.Code = idAppOffline;
                result.Text = Brabenia.TimeCard.Timerecording.Timerecording.TrProfileNoRights;
                return false;
            }
            bool useEmployeeLicense = timecardDB.viewEMPLOYEE.AsNoTracking().Where(t=> t.pID == personId).Select(t=>t.UseEmployeeLicense).DefaultIfEmpty(false).First();
            if (!useEmployeeLicense)
            {
                // Unlicensed persons are skipped silently with true here, while SetProfileReco
                // reports them as code 14.
                return true;
            }
            DateTime validFrom = profileView.From.Date;
            DateTime validTo = profileView.To.Date;

            // With a date, the range shrinks to that one day if it lies within From..To, and
            // otherwise nothing happens. With From on the 1st and To on the 10th, a date on the
            // 5th handles only the 5th, and a date on the 12th handles nothing.
            if (date != null)
            {
                if (date.Value.Date < validFrom || date.Value.Date > validTo)
                {
                    return true;
                }
                else
                {
                    validFrom = date.Value.Date;
                    validTo = date.Value.Date;
                }
            }

            DateTime current = validFrom;
            var keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
            DateTime? lastCloseDate = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.DateValue).First() ;
            if(lastCloseDate == null)
            {
                result.Code = 12;
                result.Text = Brabenia.TimeCard.Timerecording.Timerecording.MonthEndNotFound;
                return false;
            }
            // Only validFrom is compared with the close date, because the loop only moves forward
            // from there, so every handled day lies after it.
            if (validFrom <= lastCloseDate)
            {
                result.Code = 13;
                result.Text = Brabenia.TimeCard.Timerecording.Timerecording.BeforeMonthEnd; 
                return false;
            }
            // Each day is checked and written on its own. The day's profile must exist (code 17),
            // a group profile must also carry a person (code 15), and the working profile's target
            // type must match that day's schedule (code 16).
            while (current <= validTo)
            {
                // The working profile and the person are queried again on every day of the loop.
                var workingProfile = timecardDB.tblWORKING_PROFILE.Where(t => t.Id == profileView.Id).FirstOrDefault();
                tblPERSON p = timecardDB.tblPERSON.Where(t => t.Id == personId).FirstOrDefault();
                tblTREC_PROFILE timeRecordingDefault = null;
                if (p != null && workingProfile != null)
                {
                    timeRecordingDefault = DbHelper.GetTRecProfile(timecardDB, p, current.Date);
                    if (timeRecordingDefault == null)
                    {
                        result.Code = 17;
                        result.Text = Brabenia.TimeCard.Timerecording.Timerecording.NoPrivateTRProfile + " " + p.Firstname + ", " + p.Surname;
                        return false;
                    }
                    if (timeRecordingDefault != null)
                    {
                        if (timeRecordingDefault.refGroup != null)
                        {
                            if (timeRecordingDefault.refPerson == null)
                            {
                                result.Code = 15;
                                result.Text = Brabenia.TimeCard.Timerecording.Timerecording.NoPrivateTRProfile + " " + p.Firstname + ", " + p.Surname;
                                return false;
                            }
                        }
                    }
                    int targetType = (int)((int)Brabenia.TimeCard.Types.Worktime.eProfileType.Timesheet);
                    // The target type is derived per day from the last schedule created for the
                    // person's profile on that day, with Timesheet as the default.
                    var lastCreatedSchedule = DbHelper.GetLastCreatedSchedule(timecardDB, timeRecordingDefault.Id, current.Date, 1);
                    if (lastCreatedSchedule != null)
                    { 
                       var activeProfile = lastCreatedSchedule.tblWORKING_PROFILE.FirstOrDefault();
                        if(activeProfile != null)
                        {
                            targetType = activeProfile.eTargetType;
                        }
                    }
                    if (workingProfile.eTargetType != targetType)
                    {
                        result.Code = 16;
                        result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorWrongTRType; 
                        return false;
                    }
                    // The existing daily profile is removed once the checks pass so each day ends
                    // up with only the schedule added below.
                    this.timecardDB.uspRemoveDailyWorkingProfile(personId, current, current);
                    var schedule = new tblSCHEDULE { refTRecProfile = timeRecordingDefault.Id, Created = DateTime.Now, ValidFrom = (DateTime) current, ValidTo = (DateTime)current, eScheduleTask = 1 };
                    schedule.tblWORKING_PROFILE.Add(workingProfile);
                    timecardDB.tblSCHEDULE.Add(schedule);
                    // Saving inside the loop means days before a failing day stay stored when
                    // false is returned.
                    DbHelper.SaveChanges(timecardDB, result, Brabenia.TimeCard.Timerecording.Timerecording.ErrorSetOptionalTRProfile, true);
                 }
                else
                {
                    // When the person or the working profile is not found, the day's daily working
                    // profile is still removed but no schedule is added, so that day ends up
                    // without one.
                    this.timecardDB.uspRemoveDailyWorkingProfile(personId, current, current);
                }
                    current = current.AddDays(1);
            }
            // The recalculation runs from the day before validFrom up to today, and only when the
            // range starts today or earlier; unlike SetProfileReco, it does not reach into future
            // days.
            if (validFrom <= DateTime.Today)
            {
                this.timecardDB.uspCalculateDailyBalance(personId, validFrom.AddDays(-1), DateTime.Today, false);
            }
            return true;
        }
    }
}
