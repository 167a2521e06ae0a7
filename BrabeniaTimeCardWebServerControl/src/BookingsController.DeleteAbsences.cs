/*
 * Deletes absence bookings for one or more persons and queues a notification for each person whose
 * bookings were removed, and starts project bookings for the current person.
 * DeleteAbsencesInternal first checks the request against the month-end closing date and the date
 * order, then sends each person from either the person list or the calendar selection through
 * DeleteOneAbsence. Both methods share one ErrorResultView: DeleteOneAbsence writes its error code
 * and text into it, and the caller stops and answers with it as soon as a call returns false.
 * Three small helpers read allowed absences and a user time-format setting.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Web.Mvc;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Timerecording;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Models;
using Newtonsoft.Json;
using Brabenia.TimeCard.WebServer.Security;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class BookingsController : TcDbController
    {
        /// <summary>
        /// Answers with JSON in every case; Code 0 with the AbsencesDeleted text means success.
        /// Deletions already saved for earlier persons stay in place when a later person fails.
        /// </summary>
        public ActionResult DeleteAbsencesInternal(BookingAbsenceView bookingAbsence)
        {
            // The allowed-person list comes from the session client's two read rights on absences,
            // and every person handled below must be in it.
            var webclient = Session["Webclient"] as Webclient;
            bool hasAccessUsers = webclient.IsFunctionAllowed(Function.tblABSENCE, Operation.UsersReadAll);
            bool hasAccessAdmins = webclient.IsFunctionAllowed(Function.tblABSENCE, Operation.AdminsReadAll);

            var persons = DbHelper.GetAllowedPersons(timecardDB, hasAccessUsers, hasAccessAdmins, false);

            var result = new ErrorResultView
            {
                Code = 0,
                Text = Timerecording.Timerecording.AbsencesDeleted
            };

            // First throws when no settings key row or no matching settings row exists. A row
            // whose DateValue is null is answered with idAppOffline and MonthEndNotFound.
            string keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
            DateTime? lastKeyCloseDate = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.DateValue).First();
            if (!lastKeyCloseDate.HasValue)
            {
                result.Code = idAppOffline;
                result.Text = Timerecording.Timerecording.MonthEndNotFound;
                return Content(JsonConvert.SerializeObject(result), application_json);
            }

            // The month-end check applies to both the person-list path and the calendar path.
            if (bookingAbsence.From <= lastKeyCloseDate.Value)
            {
                result.Code = 12;
                result.Text = Timerecording.Timerecording.AbsenceBookingClosed;
                return Content(JsonConvert.SerializeObject(result), application_json);
            }
            // Error 14 when To lies before From; equal dates pass as a single day.
            if (bookingAbsence.To < bookingAbsence.From)
            {
                result.Code = 14;
                result.Text = Timerecording.Timerecording.AbsenceBookingDateOrder;
                return Content(JsonConvert.SerializeObject(result), application_json);
            }

            // Find returns null for an unknown absence Id, and then nothing is deleted and the
            // unchanged success result is returned.
            if (timecardDB.tblABSENCE.Find(bookingAbsence.Id) is { })
            {
                // from persons
                if (bookingAbsence.PersonIds is { } && bookingAbsence.PersonIds.Count() > 0)
                {
                    // With the person list no date is passed, so each person's bookings are
                    // deleted over the whole From to To range.
                    foreach (var PersonId in bookingAbsence.PersonIds)
                    {
                        if (!DeleteOneAbsence(persons, PersonId, null, bookingAbsence, result))
                        {
                            return Content(JsonConvert.SerializeObject(result), application_json); ;
                        }
                    }
                }

                // from calendar
                if (bookingAbsence.SelectedPersons is { } && bookingAbsence.SelectedPersons.Count() > 0)
                {
                    IEnumerable<PersonSelectionView> selectPersonList = null;
                    if (bookingAbsence.FilteredRows is { } && bookingAbsence.FilteredRows.Count() > 0)
                    {
                        // Entries with Id -1 always pass this filter; any other Id must be an
                        // allowed person and, when FilteredRows is given, also be listed there.
                        selectPersonList = bookingAbsence.SelectedPersons.Where(sp => sp.Id == -1 || (bookingAbsence.FilteredRows.Contains(sp.Id) && persons.Contains(sp.Id)));
                    }
                    else
                    {
                        selectPersonList = bookingAbsence.SelectedPersons.Where(sp => sp.Id == -1 || persons.Contains(sp.Id));
                    }
                    foreach (var pp in selectPersonList)
                    {
                        var currentPersons = new List<int>();
                        currentPersons.Add(pp.Id);
                        // A negative Id is replaced by all allowed persons, narrowed to
                        // FilteredRows when those are given and not empty.
                        if (pp.Id < 0)
                        {
                            if (bookingAbsence.FilteredRows is { } && bookingAbsence.FilteredRows.Count() > 0)
                            {
                                currentPersons = persons.Intersect(bookingAbsence.FilteredRows).ToList();
                            }
                            else
                            {
                                // Without a filter every allowed person is handled for this
                                // calendar date.
                                currentPersons = persons;
                            }
                        }
                        // After every tenth person handled for one selection entry,
                        // DetachAllEntities is called; with 25 persons that happens after the 10th
                        // and the 20th.
                        var c = 0;
                        foreach (var cp in currentPersons)
                        {
                            // Each call is limited to pp.Date, so only that one day is deleted
                            // when it lies inside From to To.
                            if (!DeleteOneAbsence(persons, cp, pp.Date, bookingAbsence, result))
                            {
                                return Content(JsonConvert.SerializeObject(result), application_json); ;
                            }
                            c++;
                            if (c % 10 == 0)
                            {
                                DetachAllEntities();
                            }
                        }
                    }
                }
            }
            return Content(JsonConvert.SerializeObject(result), application_json);
        }

        /// <summary>
        /// Returns false only after writing an error code and text into result; true covers both a
        /// completed deletion and a person or date that is skipped. Each call saves its own
        /// changes, so persons handled earlier are not undone by a later failure.
        /// </summary>
        private bool DeleteOneAbsence(List<int> persons, int personId, DateTime? date, BookingAbsenceView bookingAbsence, ErrorResultView result)
        {
            var begin = bookingAbsence.From.Date;
            var end = bookingAbsence.To.Date;

            // A calendar date outside From to To is skipped with true; inside the range it narrows
            // begin and end to that one day.
            if (date.HasValue)
            {
                if (date.Value.Date < begin || date.Value.Date > end)
                {
                    return true;
                }
                begin = date.Value.Date;
                end = date.Value.Date;
            }

            // The person is also checked here, so a person id outside the allowed list ends in an
            // exception rather than an error result.
            if (!persons.Contains(personId))
            {
                throw new Exception(Timerecording.Timerecording.AbsenceBookingsMissingRightsDelete);
            }

            // Persons without a viewEMPLOYEE row, or with UseEmployeeLicense false, are skipped
            // and count as success.
            var availableTimemodel = timecardDB.viewEMPLOYEE.Where(t => t.pID == personId).Select(t => t.UseEmployeeLicense).DefaultIfEmpty(false).First();
            if (!availableTimemodel)
            {
                return true;
            }

            var selectedPersonDetails = timecardDB.tblEMPLOYEE.Where(t => t.refPerson == personId).FirstOrDefault();
            if (selectedPersonDetails is null)
            {
                result.Code = 10;
                result.Text = Timerecording.Timerecording.AbsenceBookingPerson;
                return false;
            }

            // Error 13 when the person's recording begins after the first day to delete.
            if (selectedPersonDetails.RecordingBegin > begin)
            {
                result.Code = 13;
                result.Text = Timerecording.Timerecording.AbsenceBookingRecordingBegin;
                return false;
            }

            var personHolidayAccount = timecardDB.uspHasHolidayAccountInHours(personId).FirstOrDefault();

            var deleted = string.Empty;
            var found = false;

            var day = begin;
            // The loop visits each day from begin to end inclusive and runs at least once; begin
            // on the 3rd and end on the 5th gives three days. It stops early once result.Code is
            // non-zero.
            do
            {

                var tomorrow = day.AddDays(1);

                // Only bookings of type 5 whose time lies in [day, day+1) are loaded for the day.
                var delBookingList = timecardDB.tblBOOKING.Where(t => t.refPerson == personId && t.BookingTime >= day && t.BookingTime < tomorrow && t.eType == 5).ToList();

                foreach (var delBooking in delBookingList)
                {

                    // A booking is removed only when one of its absence links points to the
                    // requested absence Id.
                    if (delBooking.tblABSENCE_BOOKING.Select(t => t.refAbsence).Contains(bookingAbsence.Id))
                    {
                        if (string.IsNullOrEmpty(deleted))
                        {
                            // The absence name for the notification comes from the first absence
                            // link of the first matching booking.
                            var delAbsenceBooking = delBooking.tblABSENCE_BOOKING.FirstOrDefault();
                            if (delAbsenceBooking is { })
                            {
                                deleted = delAbsenceBooking.tblABSENCE.Name;
                            }
                        }
                        found = true;
                        timecardDB.tblBOOKING.Remove(delBooking);

                    }
                }
                day = day.AddDays(1);
            } while (day <= end && result.Code == 0);

            // Without a matching booking there is no save, notification or balance recalculation.
            if (!found)
            {
                return true;
            }

            // The helper reports a failed save through result, so the notification below is queued
            // only when Code is still 0.
            DbHelper.SaveChanges(timecardDB, result, Timerecording.Timerecording.ErrorDeletingAbsenceBookings, true);

            if (result.Code == 0)
            {
                var person = timecardDB.tblPERSON.Where(t => t.Id == personId).FirstOrDefault();
                string name = string.Empty;
                // Trim removes the leading space left by an empty Title; a NamePrefix goes between
                // first name and surname.
                if (string.IsNullOrEmpty(person.NamePrefix))
                {
                    name = (person.Title + " " + person.Firstname + " " + person.Surname).Trim();
                }
                else
                {
                    name = (person.Title + " " + person.Firstname + " " + person.NamePrefix + " " + person.Surname).Trim();
                }

                var text = string.Format("Die folgende Abwesenheit für {0} wurde gelöscht:#BR##BR#", name);
                // A range prints as two dd.MM.yyyy dates joined by " - ", a single day as one
                // date; the #BR# markers are kept in the text as they stand.
                if (begin != end)
                {
                    text += begin.Date.ToString("dd.MM.yyyy") + " - " + end.Date.ToString("dd.MM.yyyy");
                }
                else
                {
                    text += begin.Date.ToString("dd.MM.yyyy");
                }
                text += " " + deleted + "#BR##BR#";
                text += "Bearbeiter: " + DbHelper.GetCurrentPersonName(timecardDB);

                // Einsortieren in die Notification Queue
                timecardDB.uspAddNotification(20, personId, begin, text, string.Empty);
            }

            // The look-ahead in days comes from the setting named by KeyBalanceFuture and is 30
            // when that row is missing or its IntValue is null.
            int intValue = timecardDB.tblSETTINGS.Where(sett => sett.Key.Equals(timecardDB.viewSettingsKeyname.FirstOrDefault().KeyBalanceFuture)).Select(t => t.IntValue).DefaultIfEmpty(30).FirstOrDefault() ?? 30;
            // Balances are recalculated from the day before begin to today plus the look-ahead;
            // begin on the 10th with 30 days gives the 9th up to today + 30 days.
            timecardDB.uspCalculateDailyBalance(personId, begin.Date.AddDays(-1), DateTime.Today.AddDays(intValue), false);

            return true;
        }

        /// <summary>
        /// Start Booking for the project.
        /// </summary>
        /// <param name="projectID">The projectID.</param>
        /// <param name="working">The working.</param>
        /// <param name="date">The date.</param>
        /// <returns></returns>
        [HttpGet]
        [Authorize]
        public ActionResult StartProjectBooking(int projectID, int? working, string date = null)
        {
            // The response is "success" when both rows are stored; on an exception nothing is
            // stored and the error is answered.
            var personId = DbHelper.GetCurrentPersonId(timecardDB);
            // The using declaration disposes the transaction when the method returns, so an
            // uncommitted transaction is rolled back.
            using var transaction = timecardDB.Database.BeginTransaction();
            try
            {
                tblBOOKING booking = new tblBOOKING
                {
                    refPerson = personId,
                    eType = 3,
                    eSubSystem = 3,
                    BookingTime = DateTime.Now
                };

                timecardDB.tblBOOKING.Add(booking);
                // Saving here gives the booking its Id, which the project booking references
                // below.
                timecardDB.SaveChanges();
                // Single throws when no project or more than one project has this number, which
                // ends in the catch below with error 99.
                var project = timecardDB.tblPROJECT.Single(x => x.Number == projectID);

                tblWORK_OPERATIONS work = null;
                if (working != null)
                {
                    try
                    {
                        // Single throws for zero or several matches; the empty catch then leaves
                        // work null, and the project booking is stored without a work operation.
                        work = timecardDB.tblWORK_OPERATIONS.Single(x => x.Number == working.Value);
                    }
                    catch { }
                }
                tblPROJECT_BOOKING projectBooking = new tblPROJECT_BOOKING
                {
                    refProject = project.Id,
                    refWorkOperations = work?.Id,
                    refBooking = booking.Id,
                    Begin = true
                };
                timecardDB.tblPROJECT_BOOKING.Add(projectBooking);
                timecardDB.SaveChanges();
                transaction.Commit();
            }
            catch (Exception e)
            {
                log.Error("Book Project failed", e);
                // The answer carries Code 99 and the exception message.
                return Content(JsonConvert.SerializeObject(new ErrorResultView { Code = 99, Text = e.Message }), application_json);
            }
            return Content(JsonConvert.SerializeObject("success"), application_json);
        }

        private bool IsAbsenceAllowedForBookingReason(int personId, int absenceId)
        {
            // Both helpers query the same allowed-absence list, passing 6 when IsApp is set and 3
            // otherwise; this one checks the flag for booking with a reason.
            return timecardDB.fctGetAllowedAbsences(personId, IsApp ? 6 : 3, DateTime.Now)
                .Any(t => t.AllowedAbsBooking == true && t.Id == absenceId);
        }

        private bool IsAbsenceAllowedForManualBooking(int personId, int absenceId)
        {
            // Same query as above, but the absence must carry the flag for manual booking.
            return timecardDB.fctGetAllowedAbsences(personId, IsApp ? 6 : 3, DateTime.Now)
                .Any(t => t.AllowedAbsManual == true && t.Id == absenceId);
        }

        private bool ShowSeconds()
        {
            var personId = DbHelper.GetCurrentPersonId(timecardDB);
            // Seconds are shown only when the user's time-format setting exists and its IntValue
            // is 1; a missing row or null value gives false.
            var timeFormat = timecardDB.tblUSERSETTINGS.Where(t => t.refPerson == personId && t.Key == "timecard.user.timeformat").FirstOrDefault();
            if (timeFormat is not null && timeFormat.IntValue is not null)
            { 
                return timeFormat.IntValue.Value == 1;
            }                        

            return false;
        }
    }
}
