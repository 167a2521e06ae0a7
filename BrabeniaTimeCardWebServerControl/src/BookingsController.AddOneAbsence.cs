/*
 * Books absences of one type for one person over a date range, and takes POST requests to delete
 * such absences. AddOneAbsence checks rights, license, recording begin and absence type, then
 * walks the days. For each day it uses IsHoliday and IsWorkingDay to decide whether to skip it;
 * otherwise it builds a booking with an extension row and an absence row, rejects duplicates of
 * existing bookings and saves. Afterwards it posts a management notification and can recalculate
 * daily balances. All methods share the timecardDB context. The two POST actions only parse or
 * receive a BookingAbsenceView and pass it to DeleteAbsencesInternal.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Timerecording;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class BookingsController : TcDbController
    {
        /// <summary>
        /// Books one absence for one person, one booking per qualifying day in the range. Returns
        /// true both when bookings are made and when the request is silently skipped (date outside
        /// the range, no license in the employee view, self booking not permitted). Returns false
        /// with result.Code and result.Text set for validation errors, an unparsable manual
        /// duration or a duplicate. Throws when personId is not in persons. WithCalculation
        /// controls the daily-balance recalculation at the end.
        /// </summary>
        private bool AddOneAbsence(List<int> persons, int personId, DateTime? date, BookingAbsenceView bookingAbsence, tblABSENCE absence, ErrorResultView result, bool WithCalculation)
        {
            // The logged-in person; compared with personId for the self-booking rule and stored as
            // the executing person on each booking.
            int currentPersonId = DbHelper.GetCurrentPersonId(timecardDB);
            // Only the date parts are used, so any times in From and To are ignored for the day
            // loop.
            DateTime minDate = bookingAbsence.From.Date;
            DateTime maxDate = bookingAbsence.To.Date;

            // if a specific date is set, check it. If this date is not the correct one, there is nothing more to do
            if (date != null)
            {
                // A given date outside From..To means this call has nothing to book, so it returns
                // true with no error set. For example, a range of Monday to Wednesday with date on
                // Friday is skipped.
                if ((date.Value.Date < minDate) || (date.Value.Date > maxDate))
                {
                    return true;
                }

                // Inside the range, the loop is narrowed to that single day, and the notification
                // later shows only that date.
                minDate = date.Value.Date;
                maxDate = date.Value.Date;
            }

            // persons holds the ids the caller may book for; a missing id throws rather than
            // filling result.
            if (!persons.Contains(personId))
            {
                throw new Exception(Timerecording.Timerecording.AbsenceBookingsMissingRights);
            }

            // DefaultIfEmpty(false) makes a person with no row in viewEMPLOYEE count as
            // unlicensed, which ends the call with true and no booking.
            bool useEmployeeLicense = (from t in timecardDB.viewEMPLOYEE.AsNoTracking() where (t.pID == personId) select t.UseEmployeeLicense).DefaultIfEmpty(false).First();
            if (!useEmployeeLicense)
            {
                // für den Mitarbeiter muss eine Lizenz zugewiesen worden sein (nur dann kann Zeit gebucht werden)
                return true;
            }

            // Read without tracking; only used for the checks below.
            tblEMPLOYEE employee = (from t in timecardDB.tblEMPLOYEE.AsNoTracking() where t.refPerson == personId select t).FirstOrDefault();
            if (employee == null)
            {
                result.Code = (int)ErrorResultView.ErrorCode.CAA_NoEmployee_ECB3E978;
                result.Text = Timerecording.Timerecording.AbsenceBookingPerson;
                return false;
            }

            // A range that starts before the employee's recording begin is rejected as a whole,
            // even if later days would be valid.
            if (employee.RecordingBegin > minDate)
            {
                result.Code = (int)ErrorResultView.ErrorCode.CAA_EmployeeRecordingBegin_CFCE9E15;
                result.Text = Timerecording.Timerecording.AbsenceBookingRecordingBegin;
                return false;
            }

            // Checks whether this absence type may be booked manually for this person; the check
            // is done once, not per day.
            if (!IsAbsenceAllowedForManualBooking(personId, absence.Id))
            {
                result.Code = (int)ErrorResultView.ErrorCode.CAA_AbsenceNotAllowedForEmployeeOrForManualBooking_31B1A553;
                result.Text = Timerecording.Timerecording.AbsenceBookingNotAllowedForPersonOrManualBooking;
                return false;
            }

            // This check reads the employee table, while the earlier check read viewEMPLOYEE; here
            // a missing license is reported as an error.
            if (!employee.UseEmployeeLicense)
            {
                result.Code = (int)ErrorResultView.ErrorCode.CAA_NoLicenseAvailable_CE7334BE;
                result.Text = Timerecording.Timerecording.ErrorBookingAddWithoutLicense;
                return false;
            }

            // When callers book for themselves and the absence type does not allow self booking,
            // the call returns true without booking and without an error.
            var attemptRight = absence.AllowedSelf;
            if (currentPersonId == personId && !attemptRight)
            {
                return true;
            }

            // Prüfen ob für den Mitarbeiter ein Urlaubskonto geführt wird
            bool? hasHolidayAccountInHours = timecardDB.uspHasHolidayAccountInHours(personId).FirstOrDefault();

            // Walks day by day from minDate to maxDate. The do-while visits the first day without
            // checking, and the condition ends the loop as soon as result.Code becomes nonzero.
            var day = minDate;
            do
            {
                var noNew = false;

                // A weekday not selected in the request marks the day as skipped, but the day
                // still reaches the save step at the end of the loop body.
                switch (day.DayOfWeek)
                {
                    case DayOfWeek.Monday:
                        if (!bookingAbsence.UseMonday)
                        {
                            noNew = true;
                        }

                        break;
                    case DayOfWeek.Tuesday:
                        if (!bookingAbsence.UseTuesday)
                        {
                            noNew = true;
                        }

                        break;
                    case DayOfWeek.Wednesday:
                        if (!bookingAbsence.UseWednesday)
                        {
                            noNew = true;
                        }

                        break;
                    case DayOfWeek.Thursday:
                        if (!bookingAbsence.UseThursday)
                        {
                            noNew = true;
                        }

                        break;
                    case DayOfWeek.Friday:
                        if (!bookingAbsence.UseFriday)
                        {
                            noNew = true;
                        }

                        break;
                    case DayOfWeek.Saturday:
                        if (!bookingAbsence.UseSaturday)
                        {
                            noNew = true;
                        }

                        break;
                    case DayOfWeek.Sunday:
                        if (!bookingAbsence.UseSunday)
                        {
                            noNew = true;
                        }

                        break;
                }

                // Returns 0 when no holiday applies. The code below treats 100 as a full holiday
                // and 50 as a half holiday.
                int holidayPercent = IsHoliday(personId, day);
                // Unless free days are explicitly included, full holidays and days the working
                // profile marks as off are skipped.
                if (!bookingAbsence.UseFreeDays)
                {
                    if (holidayPercent == 100)
                    {
                        noNew = true;
                    }

                    if (!IsWorkingDay(personId, day))
                    {
                        noNew = true;
                    }
                }

                if (noNew == false)
                {
                    // BookingTime is set to 17:59:59 of the day, so it falls inside the [day,
                    // tomorrow) window used by the duplicate queries below.
                    var newBooking = new tblBOOKING
                    {
                        eType = (int)bookingTypes.Absence,
                        BookingTime = day.AddHours(18).AddSeconds(-1),
                        eSubSystem = (IsApp) ? (int)subSystemsTR.App : (int)subSystemsTR.Web,
                        refPerson = personId
                    };

                    // Records who entered the booking (the current user), which may differ from
                    // refPerson.
                    var newBookingExt = new tblBOOKING_EXT { refExecutingPerson = currentPersonId };
                    if (!string.IsNullOrEmpty(bookingAbsence.Comment))
                    {
                        newBookingExt.Description = bookingAbsence.Comment;
                    }

                    newBooking.tblBOOKING_EXT.Add(newBookingExt);

                    // The absence row carries the absence type and its working-time flag; its
                    // duration fields are filled by the branches below.
                    var newAbsenceBooking = new tblABSENCE_BOOKING
                    {
                        refAbsence = absence.Id,
                        IsWorkingTime = absence.IsWorkingTime,
                        StartTime = null
                    };
                    TimeSpan? startTime = null;
                    TimeSpan span;
                    // An empty or unparsable StartTime leaves startTime null, which also turns off
                    // the start-time duplicate checks further down.
                    if (!TimeSpan.TryParse(bookingAbsence.StartTime, out span))
                    {
                        startTime = null;
                    }
                    else
                    {
                        startTime = span;
                    }

                    // Percent or manual durations are used unless the absence is an illness for a
                    // person without an hour-based holiday account; in that case only half or full
                    // days are booked.
                    if (absence.eType != (int)Global.AbsenceType.Illness || (hasHolidayAccountInHours.HasValue && hasHolidayAccountInHours.Value))
                    {
                        if (bookingAbsence.UsePercent)
                        {
                            int absencePercent = bookingAbsence.AbsencePercent;
                            if (!bookingAbsence.UseFreeDays)
                            {
                                // Unless free days are included, the percentage is capped by what
                                // the holiday leaves. For example, AbsencePercent 100 on a 50%
                                // holiday gives min(100, 50) = 50, which is stored as HalfDay.
                                absencePercent = Math.Min(bookingAbsence.AbsencePercent, 100 - holidayPercent);
                            }

                            // Day and HalfDay store no Duration; any other value is stored as a
                            // number, e.g. 25 gives Percent with Duration 25. A full day also
                            // clears the start time.
                            if (absencePercent >= 100)
                            {
                                newAbsenceBooking.eDurationState = (int)BookingAbsenceView.DurationStates.Day;
                                startTime = null;
                            }
                            else if (absencePercent == 50)
                            {
                                newAbsenceBooking.eDurationState = (int)BookingAbsenceView.DurationStates.HalfDay;
                            }
                            else
                            {
                                newAbsenceBooking.eDurationState = (int)BookingAbsenceView.DurationStates.Percent;
                                newAbsenceBooking.Duration = absencePercent;
                            }
                        }
                        else
                        {
                            newAbsenceBooking.eDurationState = (int)BookingAbsenceView.DurationStates.Manual;
                            TimeSpan span2;

                            // A manual duration that does not parse aborts the whole call with
                            // DurationInvalid. Days handled earlier in the loop have already gone
                            // through SaveChanges.
                            if (!TimeSpan.TryParse(bookingAbsence.AbsenceManual, out span2))
                            {
                                result.Code = (int)ErrorResultView.ErrorCode.CAA_DurationInvalid_7CE34BAF;
                                result.Text = Timerecording.Timerecording.DurationInvalid;
                                return false;
                            }

                            // Duration is stored in whole seconds, rounded half up. For example,
                            // "01:30" gives 5400 + 0.5, which becomes 5400; 90.6 seconds gives 91.
                            newAbsenceBooking.Duration = (int)(span2.TotalSeconds + 0.5);
                        }
                    }
                    else if (holidayPercent == 50 && !bookingAbsence.HalfDay && !bookingAbsence.UseFreeDays)
                    {
                        // For an illness without an hour account on a half holiday, the day is
                        // booked as HalfDay even if the request did not ask for it, unless free
                        // days are included.
                        newAbsenceBooking.eDurationState = (int)BookingAbsenceView.DurationStates.HalfDay;
                    }
                    else if (bookingAbsence.HalfDay)
                    {
                        newAbsenceBooking.eDurationState = (int)BookingAbsenceView.DurationStates.HalfDay;
                    }
                    else
                    {
                        // Otherwise a full day, with no start time.
                        startTime = null;
                        newAbsenceBooking.eDurationState = (int)BookingAbsenceView.DurationStates.Day;
                    }

                    newAbsenceBooking.StartTime = startTime;
                    // The absence row is also tied to its booking by adding it to
                    // newBooking.tblABSENCE_BOOKING on the next line.
                    newAbsenceBooking.refBooking = newBooking.Id;

                    newBooking.tblABSENCE_BOOKING.Add(newAbsenceBooking);

                    // Überprüfen ob die Buchung überschnitten wird
                    var tomorrow = day.AddDays(1);

                    // Abwesenheiten
                    foreach (var item in timecardDB.tblBOOKING.AsNoTracking().Where(t => t.refPerson == personId && t.eType == (int)bookingTypes.Absence
                        && t.BookingTime >= day && t.BookingTime < tomorrow))
                    {
                        // Only the first absence row of each existing booking on this day is
                        // compared.
                        tblABSENCE_BOOKING otherAbsenceBooking = item.tblABSENCE_BOOKING.FirstOrDefault();
                        if (otherAbsenceBooking != null)
                        {
                            // An existing full-day booking of the same absence type on this day
                            // blocks the new booking, whatever its duration.
                            if (otherAbsenceBooking.refAbsence == absence.Id && otherAbsenceBooking.eDurationState == (int)BookingAbsenceView.DurationStates.Day)
                            {
                                result.Code = (int)ErrorResultView.ErrorCode.BookingAlreadyExists_201;
                                result.Text = "Für den gewählten Zeitraum liegt bereits eine Abwesenheitsbuchung vor. Die Buchung wurde nicht eingetragen.";
                                return false;
                            }

                            // For illness, an existing partial booking of the same absence blocks
                            // a new full-day booking; for example, an existing HalfDay followed by
                            // a Day request fails.
                            if (otherAbsenceBooking.refAbsence == absence.Id && (Global.AbsenceType)absence.eType == Global.AbsenceType.Illness)
                            {
                                if (otherAbsenceBooking.eDurationState != (int)BookingAbsenceView.DurationStates.Day)
                                {
                                    if (newAbsenceBooking.eDurationState == (int)BookingAbsenceView.DurationStates.Day)
                                    {
                                        result.Code = (int)ErrorResultView.ErrorCode.BookingAlreadyExists_201;
                                        result.Text = "Für den gewählten Zeitraum liegt bereits eine Abwesenheitsbuchung vor. Die Buchung wurde nicht eingetragen.";
                                        return false;
                                    }
                                }
                            }

                            // These checks need a start time. A Manual or Percent booking with the
                            // same start and Duration, or a HalfDay with the same start, counts as
                            // the same booking. Two half days with different start times are
                            // allowed.
                            if (startTime != null)
                            {
                                if (otherAbsenceBooking.refAbsence == absence.Id && otherAbsenceBooking.eDurationState == (int)BookingAbsenceView.DurationStates.Manual)
                                {
                                    if (otherAbsenceBooking.StartTime == startTime && otherAbsenceBooking.Duration == newAbsenceBooking.Duration)
                                    {
                                        result.Code = (int)ErrorResultView.ErrorCode.BookingAlreadyExists_201;
                                        result.Text = "Für den gewählten Zeitraum liegt bereits eine Abwesenheitsbuchung vor. Die Buchung wurde nicht eingetragen.";
                                        return false;
                                    }
                                }

                                if (otherAbsenceBooking.refAbsence == absence.Id && otherAbsenceBooking.eDurationState == (int)BookingAbsenceView.DurationStates.Percent)
                                {
                                    if (otherAbsenceBooking.StartTime == startTime && otherAbsenceBooking.Duration == newAbsenceBooking.Duration)
                                    {
                                        result.Code = (int)ErrorResultView.ErrorCode.BookingAlreadyExists_201;
                                        result.Text = "Für den gewählten Zeitraum liegt bereits eine Abwesenheitsbuchung vor. Die Buchung wurde nicht eingetragen.";
                                        return false;
                                    }
                                }

                                if (otherAbsenceBooking.refAbsence == absence.Id && otherAbsenceBooking.eDurationState == (int)BookingAbsenceView.DurationStates.HalfDay)
                                {
                                    if (otherAbsenceBooking.StartTime == startTime)
                                    {
                                        result.Code = (int)ErrorResultView.ErrorCode.BookingAlreadyExists_201;
                                        result.Text = "Für den gewählten Zeitraum liegt bereits eine Abwesenheitsbuchung vor. Die Buchung wurde nicht eingetragen.";
                                        return false;
                                    }
                                }
                            }
                        }
                    }

                    // anwesenheiten
                    foreach (var item in timecardDB.tblBOOKING.AsNoTracking().Where(t => t.refPerson == personId && t.eType == (int)bookingTypes.Presence
                        && t.BookingTime >= day && t.BookingTime < tomorrow))
                    {
                        // Runs the same checks as above against presence bookings that carry an
                        // absence row on this day.
                        tblABSENCE_BOOKING otherAbsenceBooking = item.tblABSENCE_BOOKING.FirstOrDefault();
                        if (otherAbsenceBooking != null)
                        {
                            if (otherAbsenceBooking.refAbsence == absence.Id && otherAbsenceBooking.eDurationState == (int)BookingAbsenceView.DurationStates.Day)
                            {
                                result.Code = (int)ErrorResultView.ErrorCode.BookingAlreadyExists_201;
                                result.Text = "Für den gewählten Zeitraum liegt bereits eine Abwesenheitsbuchung vor. Die Buchung wurde nicht eingetragen.";
                                return false;
                            }

                            if (otherAbsenceBooking.refAbsence == absence.Id && (Global.AbsenceType)absence.eType == Global.AbsenceType.Illness)
                            {
                                if (otherAbsenceBooking.eDurationState != (int)BookingAbsenceView.DurationStates.Day)
                                {
                                    if (newAbsenceBooking.eDurationState == (int)BookingAbsenceView.DurationStates.Day)
                                    {
                                        result.Code = (int)ErrorResultView.ErrorCode.BookingAlreadyExists_201;
                                        result.Text = "Für den gewählten Zeitraum liegt bereits eine Abwesenheitsbuchung vor. Die Buchung wurde nicht eingetragen.";
                                        return false;
                                    }
                                }
                            }

                            if (startTime != null)
                            {
                                if (otherAbsenceBooking.refAbsence == absence.Id && otherAbsenceBooking.eDurationState == (int)BookingAbsenceView.DurationStates.Manual)
                                {
                                    if (otherAbsenceBooking.StartTime == startTime && otherAbsenceBooking.Duration == newAbsenceBooking.Duration)
                                    {
                                        result.Code = (int)ErrorResultView.ErrorCode.BookingAlreadyExists_201;
                                        result.Text = "Für den gewählten Zeitraum liegt bereits eine Abwesenheitsbuchung vor. Die Buchung wurde nicht eingetragen.";
                                        return false;
                                    }
                                }

                                if (otherAbsenceBooking.refAbsence == absence.Id && otherAbsenceBooking.eDurationState == (int)BookingAbsenceView.DurationStates.Percent)
                                {
                                    if (otherAbsenceBooking.StartTime == startTime && otherAbsenceBooking.Duration == newAbsenceBooking.Duration)
                                    {
                                        result.Code = (int)ErrorResultView.ErrorCode.BookingAlreadyExists_201;
                                        result.Text = "Für den gewählten Zeitraum liegt bereits eine Abwesenheitsbuchung vor. Die Buchung wurde nicht eingetragen.";
                                        return false;
                                    }
                                }

                                if (otherAbsenceBooking.refAbsence == absence.Id && otherAbsenceBooking.eDurationState == (int)BookingAbsenceView.DurationStates.HalfDay)
                                {
                                    if (otherAbsenceBooking.StartTime == startTime)
                                    {
                                        result.Code = (int)ErrorResultView.ErrorCode.BookingAlreadyExists_201;
                                        result.Text = "Für den gewählten Zeitraum liegt bereits eine Abwesenheitsbuchung vor. Die Buchung wurde nicht eingetragen.";
                                        return false;
                                    }
                                }
                            }
                        }
                    }

                    // Added only after every check passed; the SaveChanges call below writes it.
                    timecardDB.tblBOOKING.Add(newBooking);
                }
                // Runs for every visited day, including skipped ones. The loop condition reads
                // result.Code, which is handed to SaveChanges here, so a nonzero code stops
                // further days.
                DbHelper.SaveChanges(timecardDB, result, Timerecording.Timerecording.ErrorAddingAbsenceBooking, true);
                day = day.AddDays(1);
            }
            while (day <= maxDate && result.Code == 0);

            // Information senden
            var person = (from t in timecardDB.tblPERSON where t.Id == personId select t).FirstOrDefault();
            // Built from title, first name, optional prefix and surname; Trim removes the leading
            // space when Title is empty.
            string name = string.Empty;
            if (string.IsNullOrEmpty(person.NamePrefix))
            {
                name = (person.Title + " " + person.Firstname + " " + person.Surname).Trim();
            }
            else
            {
                name = (person.Title + " " + person.Firstname + " " + person.NamePrefix + " " + person.Surname).Trim();
            }

            // #BR# markers separate the sections of the message. The dates shown are the requested
            // (or narrowed) range, not only the days actually booked.
            var message = "Die folgende Abwesenheit für " + name + " wurde hinzugefügt:#BR##BR#";
            if (minDate != maxDate)
            {
                message = message + minDate.Date.ToString("dd.MM.yyyy") + " - " + maxDate.Date.ToString("dd.MM.yyyy");
            }
            else
            {
                message = message + minDate.Date.ToString("dd.MM.yyyy");
            }

            message = message + " " + absence.Name + "#BR##BR#";
            if (!string.IsNullOrEmpty(bookingAbsence.Comment))
            {
                message = message + "Kommentar: " + bookingAbsence.Comment + "#BR##BR#";
            }

            message = message + "Bearbeiter: " + DbHelper.GetCurrentPersonName(timecardDB);
            // The notification goes to the management subsystem for this person, dated minDate.
            timecardDB.uspAddNotification((int)subSystemsNotification.TR_Management, personId, minDate, message, string.Empty);

            // Tagesbilanzen aktualisieren
            int daysFuture = (from sett in timecardDB.tblSETTINGS where sett.Key.Equals(timecardDB.viewSettingsKeyname.FirstOrDefault().KeyBalanceFuture) select sett.IntValue).FirstOrDefault() ?? 30;
            // The window runs from today to today plus the KeyBalanceFuture setting, which falls
            // back to 30 days when no setting row or value is found.
            DateTime minCalculateDate = DateTime.Now.Date;
            DateTime maxCalculateDate = minCalculateDate.AddDays(daysFuture);

            // Ranges that start after the window are not recalculated; with 30 days, an absence
            // starting 40 days from today skips this block. The recalculation starts the day
            // before minDate and ends at maxCalculateDate, not maxDate.
            if (WithCalculation && minDate <= maxCalculateDate)
            {
                var time = System.Diagnostics.Stopwatch.StartNew();

                // Tagesbilanzen aktualisieren
                timecardDB.uspCalculateDailyBalance(personId, minDate.AddDays(-1), maxCalculateDate, false);

                time.Stop();
                log.Debug("time calculating: " + time.ElapsedMilliseconds.ToString());

                // Clients are told of tblBOOKING changes for this person only when the
                // recalculation ran.
                timecardDB.NotifyClients(typeof(tblBOOKING), personId);
            }

            return true;
        }

        /// <summary>
        /// Gives the person's holiday percent on date by following person, then dated profile, then
        /// last created holiday schedule, then its first holiday profile. A missing link or no
        /// matching holiday gives 0. Only public, quasi-public, birthday, weekly and
        /// special-convention types count; with several matches the first in the list wins.
        /// </summary>
        private int IsHoliday(int personId, DateTime date)
        {
            tblPERSON person = (from t in timecardDB.tblPERSON.AsNoTracking() where t.Id == personId select t).FirstOrDefault();
            if (person != null)
            {
                // get dated working profile
                tblTREC_PROFILE trecProfile = DbHelper.GetTRecProfile(timecardDB, person, date);
                if (trecProfile != null)
                {
                    tblSCHEDULE schedule = DbHelper.GetLastCreatedSchedule(timecardDB, trecProfile.Id, date, (int)Global.ScheduleType.Holiday);
                    if (schedule != null)
                    {
                        tblHOLIDAY_PROFILE holidayProfile = schedule.tblHOLIDAY_PROFILE.FirstOrDefault();
                        if (holidayProfile != null)
                        {
                            // CalendarDate must equal date exactly, so callers pass a date at
                            // midnight, as the loop in AddOneAbsence does.
                            List<byte> result = holidayProfile.tblHOLIDAY.Where(t => t.CalendarDate == date && (t.eType == (int)Global.HolidayType.Public || t.eType == (int)Global.HolidayType.QuasiPublic || t.eType == (int)Global.HolidayType.BirthDay || t.eType == (int)Global.HolidayType.Weekly || t.eType == (int)Global.HolidayType.eHoliday_SpecialConvention)).Select(t => t.Percent).ToList();

                            if (result.Count() == 0)
                            {
                                return 0;
                            }
                            else
                            {
                                // Percent is a byte and is widened to int.
                                return result[0];
                            }
                        }
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Decides whether the person works on date by the weekday bits of the working profile
        /// valid then. A missing person, profile, schedule or working profile counts as a working
        /// day (true). A working profile with no matching entry that is not a day off gives false.
        /// </summary>
        public bool IsWorkingDay(int personId, DateTime date)
        {
            byte weekDay = 0;
            switch (date.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    weekDay = (byte)WorkingDay.WorkingDayMask.Monday;
                    break;
                case DayOfWeek.Tuesday:
                    weekDay = (byte)WorkingDay.WorkingDayMask.Tuesday;
                    break;
                case DayOfWeek.Wednesday:
                    weekDay = (byte)WorkingDay.WorkingDayMask.Wednesday;
                    break;
                case DayOfWeek.Thursday:
                    weekDay = (byte)WorkingDay.WorkingDayMask.Thursday;
                    break;
                case DayOfWeek.Friday:
                    weekDay = (byte)WorkingDay.WorkingDayMask.Friday;
                    break;
                case DayOfWeek.Saturday:
                    weekDay = (byte)WorkingDay.WorkingDayMask.Saturday;
                    break;
                case DayOfWeek.Sunday:
                    weekDay = (byte)WorkingDay.WorkingDayMask.Sunday;
                    break;
            }

            tblPERSON person = (from t in timecardDB.tblPERSON.AsNoTracking() where t.Id == personId select t).FirstOrDefault();
            if (person != null)
            {
                // get dated working profile
                tblTREC_PROFILE trecProfile = DbHelper.GetTRecProfile(timecardDB, person, date);
                if (trecProfile != null)
                {
                    tblSCHEDULE schedule = DbHelper.GetLastCreatedSchedule(timecardDB, trecProfile.Id, date, (int)Global.ScheduleType.WorkingProfile);
                    if (schedule != null)
                    {
                        tblWORKING_PROFILE workingProfile = schedule.tblWORKING_PROFILE.FirstOrDefault();
                        if (workingProfile != null)
                        {
                            // A day counts as working if any entry's WeekDayMask includes this
                            // weekday's bit and the entry is not marked IsDayOff.
                            foreach (var item in workingProfile.tblWORKING_DAY)
                            {
                                // Arbeitstag abfragen
                                if ((item.WeekDayMask & weekDay) != 0 && !item.IsDayOff)
                                {
                                    return true;
                                }
                            }

                            // A working profile was found, but no entry covers this weekday as a
                            // working day.
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// POST endpoint for clients that send the view as a JSON string; it is parsed with
        /// Json.NET and then handled the same way as DeleteAbsences. Both actions are marked for
        /// Delete on function 210 by the filter attribute.
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.Function_210_MultipleAbsencesManuallServer, Operations = Operation.Delete)]
        public ActionResult DeleteAbsencesEx(string bookingAbsence)
        {
            var result = JsonConvert.DeserializeObject<BookingAbsenceView>(bookingAbsence);
            return DeleteAbsencesInternal(result);
        }

        /// <summary>
        /// Same operation, with the view filled by MVC model binding instead of a JSON string.
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.Function_210_MultipleAbsencesManuallServer, Operations = Operation.Delete)]
        public ActionResult DeleteAbsences(BookingAbsenceView bookingAbsence)
        {
            return DeleteAbsencesInternal(bookingAbsence);
        }
    }
}
