/*
 * Receives absence bookings as JSON, checks them and applies them person by person, answering
 * every request with an ErrorResultView serialized to JSON whose Code stays 0 unless a check
 * fails. CheckHolidayBan and the three booking entry points first run the same gate: they load the
 * persons the session user may handle, read the month-close date, and reject closed months,
 * reversed ranges and, for bookings, over-long ranges. They then expand PersonIds and
 * SelectedPersons into single person ids and hand each one to a per-person helper
 * (CheckOneHolidayBan or AddOneAbsence) that shares the result object and returns false to stop
 * the loop with that result sent back. All of them work on the one timecardDB context, whose
 * change tracker DetachAllEntities empties during long booking runs.
 */
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Timerecording;
using Brabenia.TimeCard.WebServer.Data;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using Newtonsoft.Json;
using Common.Logging;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Dynamic;
using System.IO.Compression;
using System.Linq;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    using Brabenia.TimeCard.WebServer.Filter;
    using System.Web.UI;
    using TcLogger = NLog.Logger;
    using Timerecording = Brabenia.TimeCard.Timerecording.Timerecording;

    public partial class BookingsController : TcDbController
    {
        /// <summary>
        /// Runs the same gate as the booking methods but books nothing: it reports code 1 when any
        /// targeted person already has a holiday-ban entry inside the requested range.
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.Absences, Operations = Operation.Add)]
        public ActionResult CheckHolidayBan(string bookingAbsence)
        {
            BookingAbsenceView bookingAbs = JsonConvert.DeserializeObject<BookingAbsenceView>(bookingAbsence);
            // Expects the session to hold a Webclient under this key; the permission lookups on
            // the next lines dereference it.
            var webclient = (Webclient)HttpContext.Session["Webclient"];
            bool monadminViewThisMonth = webclient.IsFunctionAllowed(Function.Absences, Operation.MonadminView);
            bool monadminChangeThisMonth = webclient.IsFunctionAllowed(Function.Absences, Operation.MonadminChange);
            // Ids of the persons this user may handle, widened by the month-admin view and change
            // rights; every person id is later checked against this list.
            var persons = DbHelper.GetAllowedPersons(timecardDB, monadminViewThisMonth, monadminChangeThisMonth, false);

            // The reply starts as success and is only overwritten by a failing check, so falling
            // through every branch reports code 0.
            var result = new ErrorResultView{Code = 0, Text = Timerecording.AbsenceBookingAdded};

            // First() throws when the view has no row, and the settings lookup below throws when
            // no row has that key; only a row with a null DateValue gets the orderly idAppOffline
            // reply.
            var keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
            var closeDate = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.DateValue).First();
            if (!closeDate.HasValue)
            {
                result.Code = idAppOffline;
                result.Text = Timerecording.MonthEndNotFound;

                return (Content(JsonConvert.SerializeObject(result), application_json));
            }

            // Here any non-empty PersonIds list starting on or before the close date is refused,
            // whereas the booking methods refuse only when more than one id is given.
            if (bookingAbs.From <= closeDate)
            {
                if (bookingAbs.PersonIds != null && bookingAbs.PersonIds.Count() > 0)
                {
                    result.Code = 12;
                    result.Text = Timerecording.AbsenceBookingClosed;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }
            }
            // Compares full date-times, so From and To on the same day pass as long as To is not
            // earlier in the time of day.
            if (bookingAbs.To < bookingAbs.From)
            {
                result.Code = 14;
                result.Text = Timerecording.AbsenceBookingOrder;

                return (Content(JsonConvert.SerializeObject(result), application_json));
            }

            // When no absence has this Id, all per-person checks are skipped and the success reply
            // is returned.
            var absence = timecardDB.tblABSENCE.Find(bookingAbs.Id);
            if (absence != null)
            {
                // zuerst einmal die direkten Ids prüfen.
                // diese Liste ist in der Regel bei Aufrufen aus der Mitarbeiterliste für offene Urlaube
                if (bookingAbs.PersonIds != null && bookingAbs.PersonIds.Count() > 0)
                {
                    // Stops at the first person whose check fails; persons after that are not
                    // examined.
                    foreach (var personId in bookingAbs.PersonIds)
                    {
                        if (!CheckOneHolidayBan(persons, personId, null, bookingAbs, absence, result))
                            return Content(JsonConvert.SerializeObject(result), application_json);
                    }
                }
                // prüfen ob weitere Ids in der Liste sind, ggf. werden alle Ids eines Filter, Sortierung oder Gruppierung aufgeplappert.
                if(bookingAbs.SelectedPersons != null && bookingAbs.SelectedPersons.Count() > 0)
                {
                    // SelectedPersons rows each carry a person id and a day; the id -1 is a
                    // placeholder for a whole group of persons.
                    IEnumerable<PersonSelectionView> rows = null;
                    if(bookingAbs.FilteredRows != null && bookingAbs.FilteredRows.Count() > 0)
                    {
                        // && binds tighter than ||, so a -1 row always passes, and any other row
                        // must be both in FilteredRows and in the permitted list.
                        rows = bookingAbs.SelectedPersons.Where(sp => (sp.Id == -1 || bookingAbs.FilteredRows.Contains(sp.Id) && persons.Contains(sp.Id)));
                    }
                    else
                    {
                        // Without a usable FilteredRows list only the permission check applies,
                        // again letting -1 rows through.
                        rows = bookingAbs.SelectedPersons.Where(sp => (sp.Id == -1 || persons.Contains(sp.Id)));
                    }
                    foreach (var row in rows)
                    {
                        List<int> tofilter = new List<int>();
                        tofilter.Add(row.Id);
                        // A negative Id (only -1 gets past the filter) stands for every permitted
                        // person, narrowed to FilteredRows when that list is given and not empty,
                        // instead of a single person.
                        if (row.Id < 0)
                        {
                            if (bookingAbs.FilteredRows != null && bookingAbs.FilteredRows.Count() > 0)
                            {
                                tofilter = persons.Intersect(bookingAbs.FilteredRows).ToList();
                            }
                            else
                            {
                                tofilter = persons;
                            }
                        }
                        // Each person gets the row's date, so CheckOneHolidayBan looks at that
                        // single day instead of the whole range.
                        foreach (var personId in tofilter)
                        {
                            if (!CheckOneHolidayBan(persons, personId, row.Date, bookingAbs, absence, result))
                                return Content(JsonConvert.SerializeObject(result), application_json);
                        }
                    }
                }
            }

            return (Content(JsonConvert.SerializeObject(result), application_json));
        }

        /// <summary>
        /// Returns true when the person passes or needs no check, and false after writing the
        /// failure into result. It throws instead when personId is not in the permitted list, so an
        /// id sent directly in PersonIds that the user may not handle aborts the request with an
        /// exception rather than an error code.
        /// </summary>
        private bool CheckOneHolidayBan(List<int> persons, int personId, DateTime? date, BookingAbsenceView bookingAbsence, tblABSENCE absence, ErrorResultView result)
        {
            // Only the date part counts from here on, so times in From and To don't narrow the
            // range.
            var from = bookingAbsence.From.Date;
            var to = bookingAbsence.To.Date;
            if (date != null)
            {
                // A row date outside From..To counts as passed; one inside shrinks the range to
                // that single day.
                if (date.Value.Date < from || date.Value.Date > to)
                    return true;
                from = date.Value.Date;
                to = date.Value.Date;
            }

            if (!persons.Contains(personId))
            {
                throw new Exception(Timerecording.AbsenceBookingsMissingRights);
            }

            // DefaultIfEmpty(false) makes a person without a viewEMPLOYEE row behave like one
            // without the license, so they skip all further checks.
            var useEmployeeLicense = timecardDB.viewEMPLOYEE.AsNoTracking().Where(t => t.pID == personId).Select(t => t.UseEmployeeLicense).DefaultIfEmpty(false).First();
            if (!useEmployeeLicense)
                return true; // no license for this employee, no need to check further

            var employee = timecardDB.tblEMPLOYEE.AsNoTracking().Where(t => t.refPerson == personId).FirstOrDefault();
            if (employee == null)
            {
                result.Code = 10;
                result.Text = Timerecording.AbsenceBookingPerson;

                return (false);
            }

            // A recording start after the first requested day is refused with code 13, even when
            // only later days would be affected.
            if (employee.RecordingBegin > from)
            {
                result.Code = 13;
                result.Text = Timerecording.AbsenceBookingRecordingBegin;
                return false;
            }


            // The upper bound is the start of the next day and exclusive: for a range ending on
            // day D, toNext is D+1 at 00:00, so bookings at any time on D, up to 23:59, are found.
            var toNext = to.AddDays(1);
            if (timecardDB.tblBOOKING.AsNoTracking().Where(t => t.BookingTime >= from && t.BookingTime < toNext && t.refPerson == personId && t.eType == (int)DayEntryType.HolidayBanned).Any())
            {
                result.Code = 1;
                result.Text = Timerecording.HolidayBanAvailable;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Neue Abwesenheit anlegen.
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.Absences, Operations = Operation.Add)]
        public ActionResult setNewAbsencesEx(string bookingAbsence)
        {
            // Books through setAbsenceInternal, which always passes false for the calculation flag
            // of AddOneAbsence.
            BookingAbsenceView bookingAbs = JsonConvert.DeserializeObject<BookingAbsenceView>(bookingAbsence);
            return setAbsenceInternal(bookingAbs);
        }
        /// <summary>
        /// Applies the same gate as AbsenceInternal but processes only one list: SelectedPersons
        /// when it has rows, otherwise PersonIds. Rows are used exactly as sent, with no permission
        /// filter, no FilteredRows narrowing and no expansion of -1.
        /// </summary>
        private ActionResult setAbsenceInternal(BookingAbsenceView bookingAbsence)
        {
            var webclient = (Webclient)HttpContext.Session["Webclient"];
            bool monadminViewThisMonth = webclient.IsFunctionAllowed(Function.Absences, Operation.MonadminView);
            bool monadminChangeThisMonth = webclient.IsFunctionAllowed(Function.Absences, Operation.MonadminChange);
            var persons = DbHelper.GetAllowedPersons(timecardDB, monadminViewThisMonth, monadminChangeThisMonth, false);

            var result = new ErrorResultView{Code = 0, Text = Timerecording.AbsenceBookingAdded};

            var keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
            var closeDate = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.DateValue).First();
            if (!closeDate.HasValue)
            {
                result.Code = idAppOffline;
                result.Text = Timerecording.MonthEndNotFound;

                return (Content(JsonConvert.SerializeObject(result), application_json));
            }

            if (bookingAbsence.From <= closeDate)
            {
                // Only more than one person is refused in a closed month; a single id still gets
                // through to AddOneAbsence.
                if (bookingAbsence.PersonIds != null && bookingAbsence.PersonIds.Count() > 1)
                {
                    result.Code = 12;
                    result.Text = Timerecording.AbsenceBookingClosed;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }
            }
            if (bookingAbsence.To < bookingAbsence.From)
            {
                result.Code = 14;
                result.Text = Timerecording.AbsenceBookingOrder;

                return (Content(JsonConvert.SerializeObject(result), application_json));
            }

            // The span limit applies only when From is after minDate and To before maxDate; ranges
            // reaching outside these bounds skip it.
            var minDate = new DateTime(2020, 1, 1);
            var maxDate = new DateTime(2099, 1, 1);
            if (bookingAbsence.From > minDate && bookingAbsence.To < maxDate)
            {
                // TotalDays includes the time of day, so a range of exactly 365 days passes, while
                // 365 days plus one hour gives 365.04 and is refused with code 15.
                if ((bookingAbsence.To - bookingAbsence.From).TotalDays > 365)
                {
                    result.Code = 15;
                    result.Text = Timerecording.AbsenceBookingTooLong;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }
            }

            // An unknown absence Id returns the success reply without booking anything, unlike
            // AbsenceInternal, which reports code 16.
            var absence = timecardDB.tblABSENCE.Find(bookingAbsence.Id);
            if (absence != null)
            {
                if (bookingAbsence.SelectedPersons != null && bookingAbsence.SelectedPersons.Count() > 0)
                {
                    foreach (var row in bookingAbsence.SelectedPersons)
                    {
                        var p = row.Id;
                        var date = row.Date;
                        // The first false from AddOneAbsence ends the request, so rows before it
                        // stay booked and rows after it are not tried.
                        if (!AddOneAbsence(persons, p, date, bookingAbsence, absence, result, false))
                            return Content(JsonConvert.SerializeObject(result), application_json);
                    }
                }
                else if (bookingAbsence.PersonIds != null && bookingAbsence.PersonIds.Count() >= 1)
                {
                    foreach (var personId in bookingAbsence.PersonIds)
                    {
                        if (!AddOneAbsence(persons, personId, null, bookingAbsence, absence, result, false))
                            return Content(JsonConvert.SerializeObject(result), application_json);
                    }
                }
            }

            return (Content(JsonConvert.SerializeObject(result), application_json));
        }

        /// <summary>
        /// Same as AbsenceEx except that AddOneAbsence receives false for its calculation flag.
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.Absences, Operations = Operation.Add)]
        public ActionResult AbsenceExWithoutCalculation(string bookingAbsence)
        {
            BookingAbsenceView bookingAbs = JsonConvert.DeserializeObject<BookingAbsenceView>(bookingAbsence);
            return AbsenceInternal(bookingAbs, false);
        }

        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.Absences, Operations = Operation.Add)]
        public ActionResult AbsenceEx(string bookingAbsence)
        {
            // Takes the request as a JSON string and deserializes it here, rather than having MVC
            // bind the view model as Absence does.
            BookingAbsenceView bookingAbs = JsonConvert.DeserializeObject<BookingAbsenceView>(bookingAbsence);
            return AbsenceInternal(bookingAbs, true);
        }

        [HttpPost]
        [Obsolete("Dieser API Aufruf hat Probleme bei einer großen Anzahl von Personen bzw. Tag. Bitte neueren API Aufruf AbsenceEx verwenden.")]
        [TcUserAuthorizationFilter(Function = Function.Absences, Operations = Operation.Add)]
        public ActionResult Absence(BookingAbsenceView bookingAbsence)
        {
            // The model binder fills the view from the posted values; the work is otherwise
            // identical to AbsenceEx.
            return AbsenceInternal(bookingAbsence, true);
        }

        /// <summary>
        /// WithCalculation is passed unchanged to every AddOneAbsence call. Unlike
        /// setAbsenceInternal, both lists are processed, PersonIds first and then SelectedPersons,
        /// so a person named in both is handled twice.
        /// </summary>
        private ActionResult AbsenceInternal(BookingAbsenceView bookingAbsence, bool WithCalculation = true)
        {
            var webclient = (Webclient)HttpContext.Session["Webclient"];
            bool monadminViewThisMonth = webclient.IsFunctionAllowed(Function.Absences, Operation.MonadminView);
            bool monadminChangeThisMonth = webclient.IsFunctionAllowed(Function.Absences, Operation.MonadminChange);
            var persons = DbHelper.GetAllowedPersons(timecardDB, monadminViewThisMonth, monadminChangeThisMonth, false);

            var result = new ErrorResultView{Code = 0, Text = Timerecording.AbsenceBookingAdded};

            var keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
            var closeDate = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.DateValue).First();
            if (!closeDate.HasValue)
            {
                result.Code = idAppOffline;
                result.Text = Timerecording.MonthEndNotFound;

                return (Content(JsonConvert.SerializeObject(result), application_json));
            }

            if (bookingAbsence.From <= closeDate)
            {
                // As in setAbsenceInternal, a single person may still be booked on or before the
                // close date.
                if (bookingAbsence.PersonIds != null && bookingAbsence.PersonIds.Count() > 1)
                {
                    result.Code = 12;
                    result.Text = Timerecording.AbsenceBookingClosed;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }
            }
            if (bookingAbsence.To < bookingAbsence.From)
            {
                result.Code = 14;
                result.Text = Timerecording.AbsenceBookingOrder;

                return (Content(JsonConvert.SerializeObject(result), application_json));
            }

            var minDate = new DateTime(2020, 1, 1);
            var maxDate = new DateTime(2099, 1, 1);
            if (bookingAbsence.From > minDate && bookingAbsence.To < maxDate)
            {
                if((bookingAbsence.To - bookingAbsence.From).TotalDays > 365)
                {
                    result.Code = 15;
                    result.Text = Timerecording.AbsenceBookingTooLong;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }
            }

            var absence = timecardDB.tblABSENCE.Find(bookingAbsence.Id);
            if (absence != null)
            {
                // zuerst einmal die direkten Ids prüfen.
                // diese Liste ist in der Regel bei Aufrufen aus der Mitarbeiterliste für offene Urlaube
                if (bookingAbsence.PersonIds != null && bookingAbsence.PersonIds.Count() > 0)
                {
                    // These ids go to AddOneAbsence without a row date, so the full From..To range
                    // is used for each person.
                    foreach (var personId in bookingAbsence.PersonIds)
                    {
                        if (!AddOneAbsence(persons, personId, null, bookingAbsence, absence, result, WithCalculation))
                            return Content(JsonConvert.SerializeObject(result), application_json);
                    }
                }
                // prüfen ob weitere Ids in der Liste sind, ggf. werden alle Ids eines Filter, Sortierung oder Gruppierung aufgeplappert.
                if (bookingAbsence.SelectedPersons != null && bookingAbsence.SelectedPersons.Count() > 0)
                {
                    IEnumerable<PersonSelectionView> rows = null;
                    // As in CheckHolidayBan, an empty FilteredRows list is treated like a missing
                    // one, so it doesn't filter every person out.
                    if (bookingAbsence.FilteredRows != null && bookingAbsence.FilteredRows.Count() > 0)
                    {
                        // Same selection rule as in CheckHolidayBan: -1 rows always pass, other
                        // ids must be both filtered and permitted.
                        rows = bookingAbsence.SelectedPersons.Where(sp => (sp.Id == -1 || bookingAbsence.FilteredRows.Contains(sp.Id) && persons.Contains(sp.Id)));
                    }
                    else
                    {
                        rows = bookingAbsence.SelectedPersons.Where(sp => (sp.Id == -1 || persons.Contains(sp.Id)));
                    }
                    foreach (var row in rows)
                    {
                        List<int> tofilter = new List<int>();
                        tofilter.Add(row.Id);
                        // A -1 row expands to every permitted person, or to the permitted persons
                        // that are also in FilteredRows.
                        if (row.Id < 0)
                        {
                            if (bookingAbsence.FilteredRows != null && bookingAbsence.FilteredRows.Count() > 0)
                            {
                                tofilter = persons.Intersect(bookingAbsence.FilteredRows).ToList();
                            }
                            else
                            {
                                tofilter = persons;
                            }
                        }
                        // The counter restarts for each row, so detaching happens after every
                        // tenth person within one row; with 25 persons in a -1 row, it happens
                        // after the 10th and 20th.
                        int count = 0;
                        foreach (var personId in tofilter)
                        {
                            if (!AddOneAbsence(persons, personId, row.Date, bookingAbsence, absence, result, WithCalculation))
                                return Content(JsonConvert.SerializeObject(result), application_json);
                            count++;
                            if (count % 10 == 0)
                            {
                                // Keeps the change tracker from growing across hundreds of
                                // bookings; anything not yet saved by this point is dropped along
                                // with the tracked entities.
                                DetachAllEntities();
                            }
                        }
                    }
                }
            }
            else
            {
                // Here a missing absence is an error, unlike in CheckHolidayBan and
                // setAbsenceInternal.
                result.Code = 16;
                result.Text = Timerecording.ErrorReadingAbsences;
                return Content(JsonConvert.SerializeObject(result), application_json);
            }

            return (Content(JsonConvert.SerializeObject(result), application_json));
        }

        /// <summary>
        /// Stops tracking every entity the context currently tracks, in any state, so later queries
        /// in the same request start from an empty tracker.
        /// </summary>
        private void DetachAllEntities()
        {
            // The entries are copied into a list first, so the loop doesn't enumerate the tracker
            // while it changes their states.
            var changedEntriesCopy = timecardDB.ChangeTracker.Entries()
                .Where(e => e.State != EntityState.Detached)
                .ToList();

            foreach (var entry in changedEntriesCopy)
            {
                // Setting Detached discards any pending insert, update or delete for that entity
                // without touching the database.
                entry.State = EntityState.Detached;
            }
        }
    }
}
