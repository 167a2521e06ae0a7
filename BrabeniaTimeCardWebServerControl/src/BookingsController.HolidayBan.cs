/*
 * Creates and removes holiday-ban bookings, checks absence requests against free time, and, after
 * a booking edit, recalculates daily balances and stores a change notification. HolidayBan and
 * HolidayBanEx both feed HolidayBanInternal. It checks the close date and the date order, then
 * calls AddOneHolidayBan once per person, or once per person and day. Every call works on the
 * shared controller context timecardDB and saves through DbHelper.SaveChanges.
 * PostChangesActionForUpdate does not use timecardDB; it opens its own contexts from the webclient
 * carried in its parameter. CheckFreeTime turns the requested weekdays, percent and manual time
 * into arguments for checkAbsenceIsValid and returns the rows it finds as JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data.Entity;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Diagnostics;
using System.Text.Json;
using Newtonsoft.Json;
using Common.Logging;
using Newtonsoft.Json.Linq;
using Entity = Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Helper;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using Brabenia.TimeCard.Timerecording;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class BookingsController : TcDbController
    {
        /// <summary>
        /// Runs after a booking update. It first recalculates daily balances, then writes a German
        /// notification whose wording depends on the booking type. Both stages are in separate try
        /// blocks, so a failed recalculation is only logged and the notification is still
        /// attempted. Failures are logged as Fatal and never rethrown.
        /// </summary>
        private void PostChangesActionForUpdate(PostChangesActionParameter parameters)
        {
            log.Debug($"PostChangesActionForUpdate starting: {parameters?.personId}");

            // The parameter comes in as the base type; a null or a wrong subtype ends the method
            // with a log entry and does nothing else.
            if (parameters == null)
            {
                log.Fatal("Parameter null");
                return;
            }
            PostChangesActionParameterForUpdate realParameters = null;
            try
            {
                // A direct cast, so an object of another subtype throws here and is caught below,
                // rather than silently becoming null.
                realParameters = (PostChangesActionParameterForUpdate)parameters;
            }
            catch (Exception ex)
            {
                log.Fatal("Error casting parameter " + JsonConvert.SerializeObject(parameters) + " Reason: " + JsonConvert.SerializeObject(ex));
                return;
            }

            try
            {
                // Each stage creates its own context from the webclient stored in the parameter,
                // and it does not touch the controller's timecardDB.
                using (Brabenia.TimeCard.DbMgr.ContextTIMECARD timecardDB = realParameters.webclient.CreateCtx())
                {
                    Stopwatch stopwatch = Stopwatch.StartNew();

                    // Looks up the balance-future key name in the settings view and then the
                    // matching integer setting; a missing row or a null value falls back to 30
                    // days.
                    int valueBalanceFuture = timecardDB.tblSETTINGS.Where(sett => sett.Key.Equals(timecardDB.viewSettingsKeyname.FirstOrDefault().KeyBalanceFuture)).Select(t => t.IntValue).FirstOrDefault() ?? 30;

                    // The recalculation window starts one day before the first changed date and
                    // ends at today plus the future setting, e.g. today plus 30 days with the
                    // default.
                    timecardDB.uspCalculateDailyBalance(realParameters.personId, realParameters.firstDate.AddDays(-1), DateTime.Today.AddDays(valueBalanceFuture), false);

                    stopwatch.Stop();
                    log.Debug("time calculating: " + stopwatch.ElapsedMilliseconds.ToString());

                    // Clients are notified about booking changes for this person only after the
                    // recalculation has returned.
                    timecardDB.NotifyClients(typeof(Brabenia.TimeCard.EntityFramework.tblBOOKING), realParameters.personId);
                }
            }
            catch (Exception cex)
            {
                log.Fatal("Error calculating person " + JsonConvert.SerializeObject(realParameters) + " Reason: " + JsonConvert.SerializeObject(cex));
            }

            try
            {
                using (Brabenia.TimeCard.DbMgr.ContextTIMECARD timecardDB = realParameters.webclient.CreateCtx())
                {
                    // The display name is Title, Firstname, the optional NamePrefix and Surname
                    // joined by single spaces. Trim removes the outer spaces left by an empty
                    // title or surname.
                    Entity.tblPERSON entityPerson = timecardDB.tblPERSON.Where(t => t.Id == realParameters.personId).FirstOrDefault();
                    string personName = string.Empty;
                    if (string.IsNullOrEmpty(entityPerson.NamePrefix))
                    {
                        personName = (entityPerson.Title + " " + entityPerson.Firstname + " " + entityPerson.Surname).Trim();
                    }
                    else
                    {
                        personName = (entityPerson.Title + " " + entityPerson.Firstname + " " + entityPerson.NamePrefix + " " + entityPerson.Surname).Trim();
                    }
                    // The new booking type picks the notification text. Types not listed here get
                    // no notification.
                    switch ((Entity.BookingType)realParameters.bookingeType)
                    {
                        case Entity.BookingType.GoingBooking:
                        case Entity.BookingType.ComingBooking:
                        case Entity.BookingType.ComingAbsenceBooking:
                        case Entity.BookingType.GoingAbsenceBooking:
                            {
                                // Message parts are joined with #BR# markers; the old value shows
                                // the old type name and, if set, the old absence name in brackets.
                                string message = "Die folgende Zeitbuchung für " + personName + " wurde geändert:#BR##BR#";
                                message += "Alter Wert: " + realParameters.oldBookingTime.ToString("dd.MM.yyyy HH:mm.ss") + " " + realParameters.oldType;
                                if (!string.IsNullOrEmpty(realParameters.oldAbsence))
                                    message += " (" + realParameters.oldAbsence + ")";
                                message += "#BR#";
                                message += "Neuer Wert: " + realParameters.bookingTime.ToString("dd.MM.yyyy HH:mm.ss");
                                // The new value is labelled by the new booking type; the absence
                                // variants also append absenceName in brackets.
                                if (realParameters.bookingeType == (int)Entity.BookingType.ComingBooking)
                                    message += " Kommen";
                                else if (realParameters.bookingeType == (int)Entity.BookingType.GoingBooking)
                                    message += " Gehen";
                                else if (realParameters.bookingeType == (int)Entity.BookingType.ComingAbsenceBooking)
                                    message += " Kommen mit Grund (" + realParameters.absenceName + ")";
                                else if (realParameters.bookingeType == (int)Entity.BookingType.GoingAbsenceBooking)
                                    message += " Gehen mit Grund (" + realParameters.absenceName + ")";
                                message += "#BR##BR#";
                                if (!string.IsNullOrEmpty(realParameters.Comment))
                                {
                                    message += "Kommentar: " + realParameters.Comment + "#BR##BR#";
                                }
                                message += "Bearbeiter: " + DbHelper.GetCurrentPersonName(timecardDB);
                                // Time-booking changes are filed under BookingChanged, dated by
                                // the new booking's calendar day.
                                timecardDB.uspAddNotification((int)NotificationType.BookingChanged, realParameters.personId, realParameters.bookingTime.Date, message, string.Empty);
                            }
                            break;
                        case Entity.BookingType.ProjectBeginBooking:
                        case Entity.BookingType.ProjectEndBooking:
                            {
                                // Both project types use the prjBegin flag for the begin/end label
                                // of the old and the new value, so the old label is not taken from
                                // the old booking.
                                string message = "Die folgende Projektbuchung für " + personName + " wurde geändert:#BR##BR#";
                                message += "Alter Wert: " + realParameters.oldBookingTime.ToString("dd.MM.yyyy HH:mm.ss");
                                if (realParameters.prjBegin)
                                    message += " Projektbeginn";
                                else
                                    message += " Projektende";
                                if (!string.IsNullOrEmpty(realParameters.oldProjectName))
                                    message += " Projekt: " + realParameters.oldProjectName;
                                if (!string.IsNullOrEmpty(realParameters.oldWorkOperationName))
                                    message += ", Tätigkeit: " + realParameters.oldWorkOperationName;
                                message += "#BR#";
                                message += "Neuer Wert: " + realParameters.bookingTime.ToString("dd.MM.yyyy HH:mm.ss");
                                if (realParameters.prjBegin)
                                    message += " Projektbeginn";
                                else
                                    message += " Projektende";
                                if (!string.IsNullOrEmpty(realParameters.projectName))
                                    message += " Projekt: " + realParameters.projectName;
                                if (!string.IsNullOrEmpty(realParameters.workOperationName))
                                    message += ", Tätigkeit: " + realParameters.workOperationName;
                                message += "#BR##BR#";
                                if (!string.IsNullOrEmpty(realParameters.Comment))
                                {
                                    message += "Kommentar: " + realParameters.Comment + "#BR##BR#";
                                }
                                message += "Bearbeiter: " + DbHelper.GetCurrentPersonName(timecardDB);
                                timecardDB.uspAddNotification((int)NotificationType.ProjectBookingChanged, realParameters.personId, realParameters.bookingTime.Date, message, string.Empty);
                            }
                            break;
                        case Entity.BookingType.AbsenceBooking:
                            {
                                string message = "Die folgende Abwesenheitsbuchung für " + personName + " wurde geändert:#BR##BR#";
                                // A one-day absence (oldFrom equal to oldTo) prints a single date;
                                // otherwise it prints a "from - to" range. The new values below
                                // follow the same rule.
                                if (realParameters.oldFrom != realParameters.oldTo)
                                    message += "Alter Zeitraum: " + realParameters.oldFrom.ToString("dd.MM.yyyy") + " - " + realParameters.oldTo.ToString("dd.MM.yyyy");
                                else
                                    message += "Altes Datum: " + realParameters.oldFrom.ToString("dd.MM.yyyy");
                                message += "#BR#";
                                if (realParameters.from != realParameters.to)
                                    message += "Neuer Zeitraum: " + realParameters.from.ToString("dd.MM.yyyy") + " - " + realParameters.to.ToString("dd.MM.yyyy");
                                else
                                    message += "Neues Datum: " + realParameters.from.ToString("dd.MM.yyyy");
                                message += "#BR##BR#";
                                if (!string.IsNullOrEmpty(realParameters.absenceName))
                                {
                                    message += "Abwesenheit: " + realParameters.absenceName + "#BR##BR#";
                                }
                                if (!string.IsNullOrEmpty(realParameters.Comment))
                                {
                                    message += "Kommentar: " + realParameters.Comment + "#BR##BR#";
                                }
                                message += "Bearbeiter: " + DbHelper.GetCurrentPersonName(timecardDB);
                                // Absence changes are dated by the first day of the new range.
                                timecardDB.uspAddNotification((int)NotificationType.AbsenceChanged, realParameters.personId, realParameters.from.Date, message, string.Empty);
                            }
                            break;
                    }
                }
            }
            catch (Exception cex)
            {
                log.Fatal("Error notify " + JsonConvert.SerializeObject(realParameters) + " Reason: " + JsonConvert.SerializeObject(cex));
            }

            log.Debug($"PostChangesActionForUpdate ending: {parameters?.personId}");
        }

        /// <summary>
        /// Delegates to UpdateInternal with false as the second argument.
        /// </summary>
        [HttpPost]
        public ActionResult Update(BookingDetailsView bookingDetails)
        {
            return UpdateInternal(bookingDetails, false);
        }

        /// <summary>
        /// Same as HolidayBan, but the view arrives as a JSON string and is deserialized with
        /// Newtonsoft first.
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.HolidayBans, Operations = (Operation.Write))]
        public ActionResult HolidayBanEx(string bookingHolidayBan)
        {
            var holidayBanView = JsonConvert.DeserializeObject<BookingHolidayBanView>(bookingHolidayBan);
            return HolidayBanInternal(holidayBanView);
        }

        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.HolidayBans, Operations = (Operation.Write))]
        public ActionResult HolidayBan(BookingHolidayBanView bookingHolidayBan)
        {
            return HolidayBanInternal(bookingHolidayBan);
        }

        /// <summary>
        /// Builds one ErrorResultView that starts as success (Code 0) and is shared by every
        /// AddOneHolidayBan call. The first call that returns false makes the method return that
        /// result at once. Bookings already saved for earlier persons stay saved.
        /// </summary>
        private ActionResult HolidayBanInternal(BookingHolidayBanView bookingHolidayBan)
        {
            var webclient = this.HttpContext.Session["Webclient"] as Webclient;
            var holidayBanCreate = webclient.IsFunctionAllowed(Function.HolidayBans, Operation.Create);
            var holidayBanEditReview = webclient.IsFunctionAllowed(Function.HolidayBans, Operation.EditReview);

            // persons is the list of person ids this user may edit, based on the Create and
            // EditReview rights for holiday bans. Every person processed below must be in it.
            var persons = DbHelper.GetAllowedPersons(timecardDB, holidayBanCreate, holidayBanEditReview, false);

            ErrorResultView resultView = new ErrorResultView() { Code = 0, Text = Timerecording.Timerecording.AbsenceBookingAdded };

            // The close date is read through the key name held in the settings view. A settings
            // row with a null DateValue stops the request with the idAppOffline code.
            var keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
            var settingCloseDate = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.DateValue).First();

            if (!settingCloseDate.HasValue)
            {
                resultView.Code = idAppOffline; // set Application offline
                resultView.Text = Timerecording.Timerecording.MonthEndNotFound;
                return Content(JsonConvert.SerializeObject(resultView), application_json);
            }

            // Code 12 only applies when explicit PersonIds are given and From is on or before the
            // close date. The SelectedPersons path is not checked against the close date here.
            if (bookingHolidayBan.From <= settingCloseDate.GetValueOrDefault() && bookingHolidayBan.PersonIds != null && bookingHolidayBan.PersonIds.Count() > 0)
            {
                resultView.Code = 12;
                resultView.Text = Timerecording.Timerecording.HolidayBanClosed;
                return Content(JsonConvert.SerializeObject(resultView), application_json);
            }

            // A reversed range is rejected with code 14, before any booking is touched.
            if(bookingHolidayBan.To < bookingHolidayBan.From)
            {
                resultView.Code = 14;
                resultView.Text = Timerecording.Timerecording.HolidayBanOrder;
                return Content(JsonConvert.SerializeObject(resultView), application_json);
            }

            // Explicit person ids get the whole From–To range, because date is passed as null.
            if (bookingHolidayBan.PersonIds != null)
            {
                foreach (var personId in bookingHolidayBan.PersonIds)
                {
                    if (!AddOneHolidayBan(persons, personId, null, bookingHolidayBan, resultView))
                    {
                        return Content(JsonConvert.SerializeObject(resultView), application_json);
                    }
                }
            }

            if (bookingHolidayBan.SelectedPersons != null)
            {
                IEnumerable<PersonSelectionView> sps = null;
                if (bookingHolidayBan.FilteredRows != null && bookingHolidayBan.FilteredRows.Count() > 0)
                {
                    // An entry with Id -1 always passes this filter. Any other entry must be an
                    // allowed person and, when FilteredRows is non-empty, must also appear in
                    // FilteredRows.
                    sps = bookingHolidayBan.SelectedPersons.Where(sp => sp.Id == -1 || (bookingHolidayBan.FilteredRows.Contains(sp.Id) && persons.Contains(sp.Id)));
                }
                else
                {
                    sps = bookingHolidayBan.SelectedPersons.Where(sp => sp.Id == -1 || persons.Contains(sp.Id));
                }

                foreach (var sp in sps)
                {
                    List<int> pids = new List<int>();
                    pids.Add(sp.Id);
                    // A negative id expands to all allowed persons, narrowed to FilteredRows when
                    // that list is non-empty. Each person then gets the entry's single date.
                    if (sp.Id < 0)
                    {
                        if (bookingHolidayBan.FilteredRows != null && bookingHolidayBan.FilteredRows.Count() > 0)
                        {
                            pids = persons.Intersect(bookingHolidayBan.FilteredRows).ToList();
                        }
                        else
                        {
                            pids = persons;
                        }
                    }

                    int count = 0;

                    foreach (var pid in pids)
                    {
                        if (!AddOneHolidayBan(persons, pid, sp.Date, bookingHolidayBan, resultView))
                        {
                            return Content(JsonConvert.SerializeObject(resultView), application_json);
                        }

                        count++;
                        // DetachAllEntities is called after every tenth person in an entry, e.g.
                        // after persons 10, 20 and 30. The counter restarts for each selected
                        // entry.
                        if (count % 10 == 0)
                        {
                            DetachAllEntities();
                        }
                    }
                } 
            }
        
            return Content(JsonConvert.SerializeObject(resultView), application_json);
        }

        /// <summary>
        /// Applies or removes a holiday ban for one person. It returns true to go on to the next
        /// person, including silent skips. It returns false after setting a code and text in
        /// result, which stops the caller. A person not in the allowed list throws instead.
        /// </summary>
        private bool AddOneHolidayBan(List<int> persons, int personId, DateTime? date, BookingHolidayBanView bookingHolidayBan, ErrorResultView result)
        {
            DateTime from = bookingHolidayBan.From.Date;
            DateTime to = bookingHolidayBan.To.Date;

            // With a date given, the ban covers only that day. A date outside From–To is skipped
            // with true, e.g. a From–To of days 1–5 and a date on day 7 adds nothing.
            if (date.HasValue)
            {

                if (date.Value.Date < from || date.Value.Date > to)
                {
                    return true;
                }

                from = date.Value.Date;
                to = date.Value.Date;
            }

            if (!persons.Contains(personId))
            {
                throw new Exception(Timerecording.Timerecording.HolidayBansMissingRights);// Keine Berechtigung Zeit zu Sperren
            }

            // Persons without an employee-license flag, or with no row in viewEMPLOYEE at all
            // (DefaultIfEmpty(false)), are skipped without error.
            if (!timecardDB.viewEMPLOYEE.Where(t => t.pID == personId).Select(t => t.UseEmployeeLicense).DefaultIfEmpty(false).First())
            {
                return true;
            } 

            var entityEmployee = timecardDB.tblEMPLOYEE.Where(t => t.refPerson == personId).FirstOrDefault();

            if (entityEmployee == null)
            {
                result.Code = 10;
                result.Text = Timerecording.Timerecording.HolidayBanPerson;
                return false;
            }

            // A range starting before the employee's recording begin gives code 13 and stops the
            // whole request.
            if (entityEmployee.RecordingBegin > from)
            {
                result.Code = 13;
                result.Text = Timerecording.Timerecording.HolidayBanRecordingBegin;
                return false;
            }

            // The end bound is exclusive and set to the next midnight, so bookings at any time on
            // the last day are matched.
            DateTime toNext = to.AddDays(1);

            var LstUsedBookings = timecardDB.tblBOOKING.Where(t => t.BookingTime >= from && t.BookingTime < toNext && t.refPerson == personId && t.eType == 32).ToList();

            // Existing bookings with eType 32 in the range are always marked deleted first. With
            // Add false this only removes bans; with Add true the new bookings replace the old
            // ones in the same save.
            foreach (var booking in LstUsedBookings)
            {
                timecardDB.Entry<Entity.tblBOOKING>(booking).State = EntityState.Deleted;
            }

            if (bookingHolidayBan.Add)
            {
                DateTime currentTime = from;

                // One booking per calendar day from from to to, both inclusive, e.g. a three-day
                // range adds three rows. The do-while always adds the first day, then continues
                // only while result.Code is still 0.
                do
                {
                    // Each ban booking is stamped at 17:59:59 on its day, 18 hours minus one
                    // second after midnight.
                    Entity.tblBOOKING e = new Entity.tblBOOKING()
                    {
                        refPerson = personId,
                        BookingTime = currentTime.AddHours(18).AddSeconds(-1),
                        eSubSystem = (int)SubSystemType.TimeCard,
                        eType = (int)Entity.BookingType.HolidayBanBooking
                    };

                    timecardDB.tblBOOKING.Add(e);

                    currentTime = currentTime.AddDays(1);
                }
                while (currentTime <= to && result.Code == 0);
            }

            // The deletes and inserts are saved together. The result object and an error text are
            // passed in, and the method returns true afterwards whatever the save reported.
            DbHelper.SaveChanges(timecardDB, result, Timerecording.Timerecording.ErrorUpdatingHolidayBans, true);

            return true;
        }

        /// <summary>
        /// Returns a JSON list of rows from checkAbsenceIsValid, or an empty list when the
        /// absence's WeightingType is not 1. resultView is prepared but never returned.
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.HolidayBans, Operations = (Operation.Write))]
        public ActionResult CheckFreeTime(string bookingAbsenceView)
        {
            BookingAbsenceView bookingAbs = JsonConvert.DeserializeObject<BookingAbsenceView>(bookingAbsenceView);

            ErrorResultView resultView = new ErrorResultView();
            resultView.Code = 0;
            resultView.Text = Timerecording.Timerecording.AbsenceBookingAdded; // initial Message

            List<SimpleListView> slView = new List<SimpleListView>();

            var webclient = this.HttpContext.Session["Webclient"] as Webclient;

            var valueFreeDays = timecardDB.tblABSENCE.Any(t => t.Id == bookingAbs.Id && t.WeightingType == 1);// only  if WeightingType==Hours(1) evaluate

            if (valueFreeDays)
            {

                // Builds a comma-separated list of weekday abbreviations in the order Monday to
                // Sunday, e.g. Tuesday and Thursday give "Tue, Thu". The Length check adds a
                // separator only once a name is present.
                string absenceDays = "";

                if (bookingAbs.UseMonday)
                    absenceDays += "Mon";
                if (bookingAbs.UseTuesday)
                {
                    if (absenceDays.Length > 2) absenceDays += ", ";
                    absenceDays += "Tue";
                }
                if (bookingAbs.UseWednesday)
                {
                    if (absenceDays.Length > 2) absenceDays += ", ";
                    absenceDays += "Wed";
                }
                if (bookingAbs.UseThursday)
                {
                    if (absenceDays.Length > 2) absenceDays += ", ";
                    absenceDays += "Thu";
                }
                if (bookingAbs.UseFriday)
                {
                    if (absenceDays.Length > 2) absenceDays += ", ";
                    absenceDays += "Fri";
                }
                if (bookingAbs.UseSaturday)
                {
                    if (absenceDays.Length > 2) absenceDays += ", ";
                    absenceDays += "Sat";
                }
                if (bookingAbs.UseSunday)
                {
                    if (absenceDays.Length > 2) absenceDays += ", ";
                    absenceDays += "Sun";
                }

                // Only the first person id of the request is checked.
                int id = bookingAbs.PersonIds.First();

                int bookingTimeHour = 0, bookingTimeMinute = 0;
                // DateFrom is computed while both time parts are still 0, so it stays at From.
                // DateTo extends To to 23:59 of its day.
                DateTime DateFrom = bookingAbs.From.AddHours(bookingTimeHour).AddMinutes(bookingTimeMinute);
                DateTime DateTo = bookingAbs.To.AddHours(23).AddMinutes(59);

                bool UseFreeDays = bookingAbs.UseFreeDays;
                // The percent is multiplied by 100 before it is passed on, e.g. 50 becomes 5000.
                int percValue = bookingAbs.AbsencePercent * 100;

                if (bookingAbs.AbsenceManual != null && bookingAbs.AbsenceManual != "")
                {
                    // AbsenceManual is read as "hours:minutes", e.g. "07:30" gives 7 and 30, so
                    // manValue becomes 7 × 60 + 30 = 450 minutes.
                    bookingTimeHour = Convert.ToInt32(bookingAbs.AbsenceManual.Split(':')[0]);
                    bookingTimeMinute = Convert.ToInt32(bookingAbs.AbsenceManual.Split(':')[1]);
                }
                int manValue = bookingTimeHour * 60 + bookingTimeMinute;

                // Each result row becomes a SimpleListView, with confAbsApp as Id and confAbsence
                // as Name.
                slView = timecardDB.checkAbsenceIsValid(id, DateFrom, DateTo, UseFreeDays, absenceDays, percValue, manValue).Select(t => new Models.SimpleListView() { Id = (int)t.confAbsApp, Name = t.confAbsence }).ToList();
            }

            return Content(JsonConvert.SerializeObject(slView), application_json);
        }
    }
}
