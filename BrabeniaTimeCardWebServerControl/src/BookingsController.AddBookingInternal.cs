/*
 * Checks a manually entered clock booking for a person and, if it passes, stores it with its
 * extension row and any absence or project child rows, then reports the outcome as a serialized
 * ErrorResultView. The input passes through location parsing, rights checks against the Webclient
 * kept in the session, time adjustment, closed-month and employment checks, and duplicate
 * handling. A switch on the booking type then builds the rows for that type. A rejection returns
 * early with its own numeric Code and a localized Text, and the final SaveChanges is not reached
 * on that path. After a successful save, a post-change context is handed to RunPostChangesAction
 * and the new booking Id is returned.
 */
using Common.Logging;
using Microsoft.Owin.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Timerecording;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Helper;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Policy;
using System.Web;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class BookingsController : TcDbController
    {
        #region HTTP POST

        /// <summary>
        /// a internal implemantaion of AddBooking for 
        /// server side calls (not through http)
        /// </summary>
        public ActionResult AddBookingInternal(BookingManualView manualBooking, bool WithCalculation, bool WithAsyncAction = false)
        {
            // isAbsence is true only for the ProjectBegin and ProjectEnd types. It selects whether
            // the Add, AddOtherPerson and Release rights below are checked against AbsenceBookings
            // or TimeBookings.
            bool isAbsence = manualBooking.Type == (int)ManualBookingType.ProjectBegin || manualBooking.Type == (int)ManualBookingType.ProjectEnd;
            // The result starts as success (Code 0, BookingAdded). Each failed check overwrites
            // Code and Text before returning, so the same object serves as both the success and
            // the error response.
            ErrorResultView result = new ErrorResultView { Code = 0, Text = Brabenia.TimeCard.Timerecording.Timerecording.BookingAdded };
            // These names are filled only by the absence and project branches of the type switch
            // and are handed to the post-change context. They stay empty for plain begin and end
            // bookings.
            string absence = string.Empty;
            string project = string.Empty;
            string workOperation = string.Empty;

            try
            {
                // check GPS location irrelevant of settings
                double? latitude = null;
                // Coordinates arrive as strings. A comma decimal separator is replaced by a point
                // and the value is parsed with the invariant culture, so "47,25" and "47.25" both
                // give 47.25. A parse failure is swallowed and leaves the value null, as does a
                // latitude outside -90..90.
                if (!String.IsNullOrEmpty(manualBooking.Latitude))
                {
                    try
                    {
                        latitude = double.Parse(manualBooking.Latitude.Replace(",", "."), CultureInfo.InvariantCulture);
                        if (latitude < -90 || latitude > 90)
                            latitude = null;
                    }
                    catch { }
                }
                double? longitude = null;
                // Longitude follows the same rules with the range -180..180. For example, "181"
                // parses but is reset to null.
                if (!String.IsNullOrEmpty(manualBooking.Longitude))
                {
                    try
                    {
                        longitude = double.Parse(manualBooking.Longitude.Replace(",", "."), CultureInfo.InvariantCulture);
                        if (longitude < -180 || longitude > 180)
                            longitude = null;
                    }
                    catch { }
                }
                double? accuracy = null;
                // Accuracy only has to be non-negative. A negative or unparseable value becomes
                // null, so a valid location is then stored without an accuracy.
                if (!String.IsNullOrEmpty(manualBooking.Accuracy))
                {
                    try
                    {
                        accuracy = double.Parse(manualBooking.Accuracy.Replace(",", "."), CultureInfo.InvariantCulture);
                        if (accuracy < 0)
                            accuracy = null;
                    }
                    catch { }
                }

                // A fix of exactly 0/0 is treated as no location at all. All three values are
                // cleared, so the booking is saved without coordinates and can fail the GPS
                // requirement below.
                if (longitude.HasValue && longitude.Value == 0 && latitude.HasValue && latitude.Value == 0)
                {
                    longitude = null;
                    latitude = null;
                    accuracy = null;
                }

                // check if user has to send gps location with app booking
                tblUSERSETTINGS userSettingsBookingsGPS = timecardDB.tblUSERSETTINGS.SingleOrDefault(x => x.refPerson == manualBooking.PersonId && x.Key == tblUSERSETTINGS.USER_HAS_TO_SEND_GPS_DATA_WITH_APP_BOOKING);
                // The GPS requirement comes from a per-person setting. A missing row or a null
                // flag means no requirement, and SingleOrDefault throws if the person has several
                // rows for the key, which ends in the outer catch. The requirement applies only
                // when the current user books for themselves with a positive type and without
                // IsFromAddBooking. In that case a missing latitude or longitude rejects with Code
                // 2.
                if (userSettingsBookingsGPS != null && userSettingsBookingsGPS.BooleanValue != null && userSettingsBookingsGPS.BooleanValue.Value)
                {
                    // only for own bookings
                    if (manualBooking.PersonId == DbHelper.GetCurrentPersonId(timecardDB) && manualBooking.Type > 0 && !manualBooking.IsFromAddBooking)
                    {
                        // check if a location exists (not invalid)
                        if (latitude == null || longitude == null)
                        {
                            result.Text = Brabenia.TimeCard.Timerecording.Timerecording.BookingWithoutGPS;
                            result.Code = 2;

                            return Content(JsonConvert.SerializeObject(result), application_json);
                        }
                    }
                }

                // The Webclient stored in the session carries the caller's function rights. If the
                // session holds none, the member access below throws and the outer catch answers
                // with Code 99.
                Webclient webclient = HttpContext.Session["Webclient"] as Webclient;

                // allowed to Insert own Bookings?
                if (!webclient.IsFunctionAllowed(isAbsence ? Function.AbsenceBookings : Function.TimeBookings, Operation.Add))
                {
                    // Without Add rights for the chosen function, the request is rejected with
                    // Code 29 before any person or time checks.
                    result.Code = 29;
                    result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorInsertBooking;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }

                // Both rights are passed to GetAllowedPersons. The target PersonId must be in the
                // returned list, otherwise the request fails with Code 21.
                bool allowedToAddOtherPerson = webclient.IsFunctionAllowed(isAbsence ? Function.AbsenceBookings : Function.TimeBookings, Operation.AddOtherPerson);
                bool allowedToRelease = webclient.IsFunctionAllowed(isAbsence ? Function.AbsenceBookings : Function.TimeBookings, Operation.Release);

                if (!DbHelper.GetAllowedPersons(timecardDB, allowedToAddOtherPerson, allowedToRelease, false).Contains(manualBooking.PersonId))
                {
                    result.Code = 21;
                    result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorAddBookingRights;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }

                // rounding DateTime for 1 second
                int year = manualBooking.BookingDate.Year;
                // Date parts come from BookingDate and time parts from BookingTime, so the two
                // fields are merged into one timestamp.
                int month = manualBooking.BookingDate.Month;
                int day = manualBooking.BookingDate.Day;
                int hour = manualBooking.BookingTime.Hour;
                int minute = manualBooking.BookingTime.Minute;
                int second = manualBooking.BookingTime.Second;

                // By default the seconds are dropped: a web booking at 14:23:47 becomes 14:23:00.
                // Only offline and app bookings keep their seconds.
                DateTime dt = new DateTime(year, month, day, hour, minute, 0);

                // Offline bookings keep the sent time to the second, with no comparison to the
                // server clock.
                if (manualBooking.IsOfflineBooking != null && manualBooking.IsOfflineBooking.Value)
                    dt = new DateTime(year, month, day, hour, minute, second);
                else if (IsApp)
                {
                    // With the server at 10:00:00, an app time of 09:59:45 is kept. A time of
                    // 09:59:20 lies outside the 30-second band and is replaced by the server time,
                    // unless IsFromAddBooking is set.
                    dt = new DateTime(year, month, day, hour, minute, second);
                    // liegt die Mobile App Buchung mehr als 30 Sekunden neben der aktuellen Zeit, dann wird die aktuelle Zeit verwendet
                    if (dt <= DateTime.Now.AddSeconds(-30.0) || dt >= DateTime.Now.AddSeconds(30.0))
                    {
                        if (!manualBooking.IsFromAddBooking)
                            dt = DateTime.Now;
                    }
                }
                else if (manualBooking.UseServerTime)
                    dt = DateTime.Now;

                // The rules for earlier times apply only to bookings that are not offline and that
                // come from the web or carry IsFromAddBooking. App bookings without that flag skip
                // them.
                if (manualBooking.IsOfflineBooking == null || !manualBooking.IsOfflineBooking.Value)
                {
                    if (manualBooking.IsFromAddBooking || !IsApp)
                    {
                        // Rückwirkende Erfassung von AA, AG, Absenzen
                        if (manualBooking.Type <= (int)ManualBookingType.Absence || manualBooking.Type == (int)ManualBookingType.AbsenceCheckin)
                        {
                            // Types numerically at or below Absence, plus AbsenceCheckin, keep an
                            // earlier time only with Modify rights. These are OwnBookingsAAandAG
                            // for the user's own bookings and TimeBookings for someone else's.
                            // Without those rights the time is silently replaced by now.
                            if (manualBooking.PersonId == DbHelper.GetCurrentPersonId(timecardDB))
                            {
                                if (!webclient.IsFunctionAllowed(Function.OwnBookingsAAandAG, Operation.Modify))
                                    dt = DateTime.Now;
                            }
                            else
                            {
                                if (!webclient.IsFunctionAllowed(Function.TimeBookings, Operation.Modify))
                                    dt = DateTime.Now;
                            }
                        }
                        // Rückwirkende Erfassung von ProjektBuchungen
                        else
                        {
                            // For the remaining types, only project begin and end are moved to the
                            // current time, and only when the caller lacks Modify rights on
                            // AbsenceBookings.
                            if (!webclient.IsFunctionAllowed(Function.AbsenceBookings, Operation.Modify))
                            {
                                if (manualBooking.Type == (int)ManualBookingType.ProjectBegin || manualBooking.Type == (int)ManualBookingType.ProjectEnd)
                                    dt = DateTime.Now;
                            }
                        }
                    }
                }

                // The closing date is found in two steps: the view supplies the settings key name,
                // then tblSETTINGS supplies the date for that key. First throws when either query
                // is empty, which ends in Code 99. A row with a null DateValue yields Code 12
                // below.
                string keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
                // determine month end
                DateTime? monthEnd = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.DateValue).First();

                // catch future bookings
                if (dt.Date > DateTime.Today)
                {
                    // Any booking dated after today is rejected with Code 10. This compares dates
                    // only, so a later time today still passes here and is bounded later by the
                    // five-minute check.
                    result.Code = 10;
                    result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorBookingFuture;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }

                // determine employee
                tblEMPLOYEE person = timecardDB.tblEMPLOYEE.Where(t => t.refPerson == manualBooking.PersonId).FirstOrDefault();

                // Only the first employee row for the person is used. Without one, the request
                // fails before the licence and date checks.
                if (person == null)
                {
                    result.Code = idAppOffline;
                    result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorBookingWithoutPerson;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }
                // The request fails with Code 31 when the employee is not flagged as using an
                // employee licence.
                if (!person.UseEmployeeLicense)
                {
                    result.Code = 31;
                    result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorBookingAddWithoutLicense;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }

                // check closed month
                if (monthEnd == null)
                {
                    result.Code = 12;
                    result.Text = Brabenia.TimeCard.Timerecording.Timerecording.MonthEndNotFound;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }
                // Bookings dated on or before the closing date are refused with Code 13. With a
                // closing date of 31 March, a booking on 31 March fails and one on 1 April passes.
                if (dt.Date <= monthEnd)
                {
                    result.Code = 13;
                    result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorAlreadyClosed;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }

                // RecordingBegin is compared with the full timestamp, so a booking exactly at the
                // recording start is also rejected with Code 14.
                if (person.RecordingBegin >= dt)
                {
                    result.Code = 14;
                    result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorBeforeRecordingBegin;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }
                // The termination date is compared by date only, so bookings on the termination
                // day itself remain allowed.
                if (person.DateOfTermination != null && person.DateOfTermination < dt.Date)
                {
                    result.Code = 17;
                    result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorEmployeeLeft;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }

                // check for project
                if (manualBooking.Type == (int)ManualBookingType.ProjectBegin && manualBooking.ProjectId <= 0)
                {
                    // A project begin needs a positive ProjectId. Whether that project exists is
                    // checked later in the type switch.
                    result.Code = 15;
                    result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorNoProject;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }
                // check comment
                if (manualBooking.Comment != null && manualBooking.Comment.Length > 200)
                {
                    // Comments longer than 200 characters are refused with Code 16 rather than
                    // truncated.
                    result.Code = 16;
                    result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorBookingComment;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }


                // An offline booking counts as already stored when a booking of the same person
                // and type lies within three seconds either side, exclusive. For dt 10:00:00 that
                // window is 09:59:57 to 10:00:03. The response keeps Code 0 and carries the
                // existing booking's Id, so no new row is created.
                if (manualBooking.IsOfflineBooking != null && manualBooking.IsOfflineBooking.Value)
                {
                    DateTime bt1 = dt.AddSeconds(-3);
                    DateTime bt2 = dt.AddSeconds(3);
                    if (timecardDB.tblBOOKING.AsNoTracking().Where(t => t.refPerson == manualBooking.PersonId && t.eType == manualBooking.Type && t.BookingTime > bt1 && t.BookingTime < bt2).Count() > 0)
                    {
                        // When several bookings fall into the window, the newest one supplies the
                        // returned Id.
                        var duplicateBooking = timecardDB.tblBOOKING.Where(t => t.refPerson == manualBooking.PersonId && t.eType == manualBooking.Type && t.BookingTime > bt1 && t.BookingTime < bt2).OrderByDescending(t => t.BookingTime).FirstOrDefault();
                        log.Info("AddBooking: duplicate offline booking ignored, BookingID = " + duplicateBooking.Id);
                        result.Id = duplicateBooking.Id;

                        return Content(JsonConvert.SerializeObject(result), application_json);
                    }
                }


                // keine doppelten Buchungen innerhalb von 30 Sekunden zulassen
                DateTime dt1 = dt.AddSeconds(-30);
                // A booking of the person of any type within 30 seconds does not reject the new
                // one. Instead it moves the new one two seconds past the newest such booking: with
                // dt 10:00:00 and an existing booking at 10:00:10, dt becomes 10:00:12.
                DateTime dt2 = dt.AddSeconds(30);
                if (timecardDB.tblBOOKING.AsNoTracking().Where(t => t.refPerson == manualBooking.PersonId && t.BookingTime > dt1 && t.BookingTime < dt2).Count() > 0)
                {
                    var foundBookingTime = timecardDB.tblBOOKING.AsNoTracking().Where(t => t.refPerson == manualBooking.PersonId && t.BookingTime > dt1 && t.BookingTime < dt2).OrderByDescending(t => t.BookingTime).Select(t => t.BookingTime).FirstOrDefault();
                    log.Info("AddBooking: found another booking at " + foundBookingTime.ToString("s") + " within +/- 30 seconds of this booking at " + dt.ToString("s"));
                    dt = foundBookingTime.AddSeconds(2);
                }

                // don't booking more than 5 minutes in future
                if (dt > DateTime.Now.AddMinutes(5))
                {
                    // This check runs after the shift, so a shifted time is also bounded. Beyond
                    // now plus five minutes, the request fails with Code 27.
                    result.Code = 27;
                    result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorBookingFutureTime;

                    return Content(JsonConvert.SerializeObject(result), application_json);
                }

                // The subsystem records the channel: app offline, app direct, or web. The type and
                // child rows are set by the switch below.
                tblBOOKING booking = new tblBOOKING()
                {
                    BookingTime = dt,
                    refPerson = manualBooking.PersonId,
                    eSubSystem = IsApp ? (manualBooking.IsOfflineBooking == true ? idAppOffline : (int)SubsystemType.AppDirect) : (int)SubsystemType.Web
                };

                // The switch maps the manual booking type onto the stored booking type and
                // attaches the child rows. An unknown type returns Code 22.
                switch (manualBooking.Type)
                {
                    case (int)ManualBookingType.Begin:
                        //Arbeitsbeginn
                        booking.eType = (int)BOOKINGTYPE.Begin;
                        break;
                    case (int)ManualBookingType.End:
                        //Arbeitsende
                        booking.eType = (int)BOOKINGTYPE.End;
                        break;
                    case (int)ManualBookingType.Absence:
                        //Absenz
                        var absenceSingle = timecardDB.tblABSENCE.AsNoTracking().Where(t => t.Id == manualBooking.AbsenceId).FirstOrDefault();
                        if (absenceSingle != null)
                        {
                            if (IsAbsenceAllowedForBookingReason(manualBooking.PersonId, absenceSingle.Id) != true)
                            {
                                result.Code = 50;
                                result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorAbsenceBookingPerson;
                                return Content(JsonConvert.SerializeObject(result), application_json);
                            }

                            booking.eType = (int)BOOKINGTYPE.Absence;
                            var absenceBooking = new tblABSENCE_BOOKING()
                            {
                                refAbsence = manualBooking.AbsenceId,
                                IsWorkingTime = absenceSingle.IsWorkingTime,
                                Duration = 0,
                                eDurationState = 1
                            };
                            // The absence name is read again for the post-change context.
                            // DefaultIfEmpty yields an empty string when no row matches.
                            absence = timecardDB.tblABSENCE.Where(t => t.Id == manualBooking.AbsenceId).Select(t => t.Name).DefaultIfEmpty(string.Empty).FirstOrDefault();
                            booking.tblABSENCE_BOOKING.Add(absenceBooking);
                        }
                        break;
                    case (int)ManualBookingType.AbsenceCheckin:
                        //AbsenceCheckin
                        var absence2 = timecardDB.tblABSENCE.AsNoTracking().Where(t => t.Id == manualBooking.AbsenceId).FirstOrDefault();
                        if (absence2 != null)
                        {
                            if (IsAbsenceAllowedForBookingReason(manualBooking.PersonId, absence2.Id) != true)
                            {
                                result.Code = 51;
                                result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorAbsenceBookingPerson;
                                return Content(JsonConvert.SerializeObject(result), application_json);
                            }

                            booking.eType = (int)BOOKINGTYPE.AbsenceCheckin;
                            var absenceBooking = new tblABSENCE_BOOKING()
                            {
                                refAbsence = manualBooking.AbsenceId,
                                IsWorkingTime = absence2.IsWorkingTime,
                                Duration = 0,
                                eDurationState = 1
                            };
                            absence = timecardDB.tblABSENCE.Where(t => t.Id == manualBooking.AbsenceId).Select(t => t.Name).DefaultIfEmpty(string.Empty).FirstOrDefault();
                            booking.tblABSENCE_BOOKING.Add(absenceBooking);
                        }
                        break;
                    case (int)ManualBookingType.ProjectBegin:
                        //Projekt Beginn
                        booking.eType = (int)BOOKINGTYPE.ProjectBegin;

                        // Buchungszeit aus den Vorbuchungen ermitteln
                        bool bUseServerTime = true;
                        // The booking window for the day comes from GetBookingTimeLimits. For
                        // today, if now is already past the window end, the next day's window is
                        // used, and if now is before the window start, the previous day's window
                        // is used.
                        DateTime dtDate = dt.Date;
                        DateTime limitStart;
                        DateTime limitEnd;
                        DbHelper.GetBookingTimeLimits(timecardDB, manualBooking.PersonId, dtDate, out limitStart, out limitEnd);
                        if (dtDate == DateTime.Today)
                        {
                            // Bei Heutigen Buchungen ggf. das Buchungszeit Fenster anpassen
                            if (DateTime.Now > limitEnd)
                                DbHelper.GetBookingTimeLimits(timecardDB, manualBooking.PersonId, dtDate.AddDays(1), out limitStart, out limitEnd);
                            else if (DateTime.Now < limitStart)
                                DbHelper.GetBookingTimeLimits(timecardDB, manualBooking.PersonId, dtDate.AddDays(-1), out limitStart, out limitEnd);
                        }

                        // The newest begin, end, absence, absence check-in or private access
                        // booking inside the window decides whether work is already open. Any of
                        // these except End clears bUseServerTime, so no extra begin is added. An
                        // End or no booking at all leaves it true.
                        tblBOOKING preBooking = timecardDB.tblBOOKING.Where(t => t.refPerson == manualBooking.PersonId &&
                             t.BookingTime >= limitStart && t.BookingTime < limitEnd &&
                            (t.eType == (int)BOOKINGTYPE.Begin || t.eType == (int)BOOKINGTYPE.End || t.eType == (int)BOOKINGTYPE.Absence || t.eType == (int)BOOKINGTYPE.AbsenceCheckin ||
                             t.eType == (int)BOOKINGTYPE.AccessPrivate)).OrderByDescending(x => x.BookingTime).FirstOrDefault();
                        if (preBooking != null)
                        {
                            if (preBooking.eType == (int)BOOKINGTYPE.Begin || preBooking.eType == (int)BOOKINGTYPE.AbsenceCheckin ||
                                preBooking.eType == (int)BOOKINGTYPE.Absence || preBooking.eType == (int)BOOKINGTYPE.AccessPrivate)
                            {
                                bUseServerTime = false;
                            }
                        }
                        // Server seitig den Arbeitsbeginn ergänzen, wenn gewünscht oder keine Vorbuchung gefunden wurde
                        if (bUseServerTime && manualBooking.UseServerTime)
                        {
                            // When no open work was found and the client asked for server time, a
                            // separate Begin booking at dt is added to the context with its own
                            // extension row. The project begin is moved two seconds later, so for
                            // dt 08:00:00 this gives Begin at 08:00:00 and ProjectBegin at
                            // 08:00:02. Both are written by the final SaveChanges.
                            var tempBooking = new tblBOOKING()
                            {
                                BookingTime = dt,
                                eType = (int)BOOKINGTYPE.Begin,
                                refPerson = manualBooking.PersonId,
                                eSubSystem = IsApp ? (manualBooking.IsOfflineBooking == true ? idAppOffline : (int)SubsystemType.AppDirect) : (int)SubsystemType.Web
                            };
                            tblBOOKING_EXT subBooking = new tblBOOKING_EXT()
                            {
                                refExecutingPerson = DbHelper.GetCurrentPersonId(timecardDB),
                                TerminalName = IsApp ? string.Empty : ClientInfo.OS.ToString()
                            };
                            // Location fields are copied only when both coordinates survived
                            // parsing. LocationY holds the latitude and LocationX the longitude.
                            if (latitude != null && longitude != null)
                            {
                                subBooking.LocationY = latitude;
                                subBooking.LocationX = longitude;
                                subBooking.Accuracy = accuracy;
                            }
                            tempBooking.tblBOOKING_EXT.Add(subBooking);
                            timecardDB.tblBOOKING.Add(tempBooking);

                            booking.BookingTime = dt.AddSeconds(2);
                        }

                        // A project that does not exist fails with Code 23. Otherwise its name
                        // goes into the post-change context.
                        tblPROJECT prj = timecardDB.tblPROJECT.AsNoTracking().Where(t => t.Id == manualBooking.ProjectId).FirstOrDefault();
                        if (prj == null)
                        {
                            result.Code = 23;
                            result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ProjectNotFound;
                            return Content(JsonConvert.SerializeObject(result), application_json);
                        }

                        project = prj.Name;

                        // The stored procedure decides whether this person may book the project on
                        // that date. Only an explicit false rejects, with Code 24, so a null
                        // result lets the booking through.
                        bool? isPersonAndProjectAllowedForBooking = timecardDB.uspIsProjectBookingAllowed(
                            manualBooking.PersonId,
                            prj.Id,
                            6, // booking type of the project begin for the stored procedure
                            0, // tblABSENCE_BOOKING.Id: NULL für Projekt-Buchungen,
                               // AbsenceID: nur für Absenz-Buchungen, PersonId+AbsenceID: für Urlaubsanspruch		
                            dt.Date).FirstOrDefault();

                        if (isPersonAndProjectAllowedForBooking == false)
                        {
                            result.Code = 24;
                            result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorPersonProject;
                            return Content(JsonConvert.SerializeObject(result), application_json);
                        }

                        // check WorkOperation only if exist, is not mandatory
                        tblWORK_OPERATIONS workOperationSingle = prj.tblWORK_OPERATIONS.FirstOrDefault(t => t.Id == manualBooking.WorkOperationId);

                        // The work operation is optional and is looked up only among this
                        // project's own operations. An id belonging to another project is treated
                        // as absent, and the project begin then carries no operation.
                        tblPROJECT_BOOKING projectBooking = new tblPROJECT_BOOKING()
                        {
                            refProject = manualBooking.ProjectId,
                            refWorkOperations = null,
                            Begin = true
                        };

                        // With a matching operation, IsProjektActive must accept the project and
                        // operation pair, otherwise the request fails with Code 32. Without one,
                        // only the project is checked, and an inactive project gives Code 30.
                        if (workOperationSingle != null)
                        {
                            if (IsProjektActive(timecardDB.tblPROJECT.Where(x => x.Id == manualBooking.ProjectId).FirstOrDefault().Id, workOperationSingle.Id))
                            {
                                projectBooking.refWorkOperations = workOperationSingle.Id;
                                workOperation = workOperationSingle.Name;
                            }
                            else
                            {
                                result.Code = 32;
                                result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorBookingInactiveWorkOperation;
                                return Content(JsonConvert.SerializeObject(result), application_json);
                            }
                        }
                        else
                        {
                            // prüfen ob das Projekt gültig ist
                            int prjId = timecardDB.tblPROJECT.Where(x => x.Id == manualBooking.ProjectId).FirstOrDefault().Id;
                            int? woId = null;
                            if (!IsProjektActive(prjId, woId))
                            {
                                result.Code = 30;
                                result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorBookingInactiveProject;
                                return Content(JsonConvert.SerializeObject(result), application_json);
                            }
                        }

                        booking.tblPROJECT_BOOKING.Add(projectBooking);
                        break;
                    case (int)ManualBookingType.ProjectEnd:
                        //Projekt Ende
                        string keyAutoend = timecardDB.viewSettingsKeyname.Select(t => t.KeyPrjAutoend).First();
                        bool? blnAutoend = timecardDB.tblSETTINGS.Where(t => t.Key == keyAutoend).Select(t => t.BooleanValue).FirstOrDefault();
                        bool autoend = blnAutoend.GetValueOrDefault(true);

                        // The newest ProjectBegin of the person before dt is the begin being
                        // closed. Without one, the request fails with Code 25.
                        tblBOOKING lastBooking = timecardDB.tblBOOKING.Where(t => t.refPerson == manualBooking.PersonId && t.eType == (int)BOOKINGTYPE.ProjectBegin && t.BookingTime < dt).OrderByDescending(t => t.BookingTime).FirstOrDefault();

                        if (lastBooking == null)
                        {
                            result.Code = 25;
                            result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorMissingProjectBegin;
                            return Content(JsonConvert.SerializeObject(result), application_json);
                        }
                        DateTime dtDateEnd = dt.Date;
                        DateTime limitStartEnd;
                        DateTime limitEndEnd;
                        // The window is chosen around dt itself. A dt after the day's window end
                        // uses the next day's window, and one before its start uses the previous
                        // day's window.
                        DbHelper.GetBookingTimeLimits(timecardDB, manualBooking.PersonId, dtDateEnd, out limitStartEnd, out limitEndEnd);
                        if (dt > limitEndEnd)
                            DbHelper.GetBookingTimeLimits(timecardDB, manualBooking.PersonId, dtDateEnd.AddDays(1), out limitStartEnd, out limitEndEnd);
                        else if (dt < limitStartEnd)
                            DbHelper.GetBookingTimeLimits(timecardDB, manualBooking.PersonId, dtDateEnd.AddDays(-1), out limitStartEnd, out limitEndEnd);

                        // With auto-end on, a begin from before the chosen window cannot be closed
                        // by this booking and fails with Code 18. With auto-end off, such a begin
                        // is still closed.
                        if (lastBooking.BookingTime < limitStartEnd && autoend)
                        {
                            result.Code = 18;
                            result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorMissingProjectBeginDay;
                            return Content(JsonConvert.SerializeObject(result), application_json);
                        }

                        // The begin must carry a project child row. If that row is missing, the
                        // request fails with Code 19, and if its Begin flag is false, it fails
                        // with Code 20.
                        tblPROJECT_BOOKING projectBookingBegin = lastBooking.tblPROJECT_BOOKING.FirstOrDefault();

                        if (projectBookingBegin == null)
                        {
                            result.Code = 19;
                            result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorMissingProjectBegin;
                            return Content(JsonConvert.SerializeObject(result), application_json);
                        }
                        if (!projectBookingBegin.Begin)
                        {
                            result.Code = 20;
                            result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorAlreadyProjectEnd;
                            return Content(JsonConvert.SerializeObject(result), application_json);
                        }

                        // The project and work-operation names are read through navigation
                        // properties of the begin's child row for the post-change context.
                        project = projectBookingBegin.tblPROJECT.Name;
                        if (projectBookingBegin.refWorkOperations.HasValue)
                        {
                            workOperation = projectBookingBegin.tblWORK_OPERATIONS.Name;
                        }

                        booking.eType = (int)BOOKINGTYPE.ProjectEnd;
                        // The end row copies the project and work operation from the begin row, so
                        // the end refers to exactly what that begin opened.
                        tblPROJECT_BOOKING projectBookingEnd = new tblPROJECT_BOOKING()
                        {
                            refProject = projectBookingBegin.refProject,
                            refWorkOperations = projectBookingBegin.refWorkOperations,
                            Begin = false
                        };
                        booking.tblPROJECT_BOOKING.Add(projectBookingEnd);
                        break;
                    default:
                        result.Code = 22;
                        result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorUnknownBookingType;
                        return Content(JsonConvert.SerializeObject(result), application_json);
                }

                // store device type in tblBOOKING_EXT
                string deviceType = String.Empty;
                // The device type defaults to the client OS. For app requests every header is
                // logged, with Authorization and Cookie values masked as "***" and multiple values
                // joined with ", ". A header named exactly "devicetype" turns the terminal name
                // into "timeCard GO " followed by its value. Any exception here is logged at debug
                // level, and the booking continues with whatever deviceType was already set.
                try
                {
                    deviceType = ClientInfo.OS.ToString();
                    if (IsApp)
                    {
                        log.Info(m => m("AddBooking: IsApp: true"));
                        string appName = String.Empty;
                        string appVersion = String.Empty;
                        string appOS = String.Empty;

                        foreach (var h in Request.Headers)
                        {
                            string[] headerValues = Request.Headers.GetValues(h.ToString());
                            string hdrValue = String.Empty;
                            foreach (string con in headerValues)
                            {
                                if (hdrValue.Length > 0)
                                    hdrValue += ", ";
                                hdrValue += con;
                            }
                            string loggedValue = h.ToString().Equals("Authorization", StringComparison.OrdinalIgnoreCase) || h.ToString().Equals("Cookie", StringComparison.OrdinalIgnoreCase) ? "***" : hdrValue;
                            log.Info(m => m("Header: " + h.ToString() + ": " + loggedValue));
                            if (h.ToString() == "devicetype")
                            {
                                appOS = hdrValue;
                            }
                        }


                        log.Info(m => m("AppName    " + appName));
                        log.Info(m => m("AppVersion " + appVersion));
                        log.Info(m => m("AppOS      " + appOS));
                        if (!String.IsNullOrEmpty(appOS))
                            deviceType = String.Format("timeCard GO {0}", appOS);
                    }
                }
                catch (Exception e)
                {
                    log.Debug(e);
                }


                // The extension row records who entered the booking, which is the current user and
                // can differ from PersonId. It also records the terminal name, the optional
                // comment and, when both coordinates are valid, the location.
                tblBOOKING_EXT bookingEXT = new tblBOOKING_EXT()
                {
                    refExecutingPerson = DbHelper.GetCurrentPersonId(timecardDB),
                    TerminalName = deviceType
                };

                if (!String.IsNullOrEmpty(manualBooking.Comment))
                {
                    bookingEXT.Description = manualBooking.Comment;
                }

                if (latitude != null && longitude != null)
                {
                    bookingEXT.LocationY = latitude;
                    bookingEXT.LocationX = longitude;
                    bookingEXT.Accuracy = accuracy;
                }

                booking.tblBOOKING_EXT.Add(bookingEXT);

                timecardDB.tblBOOKING.Add(booking);
                // The booking and its children, plus any extra Begin added above, go through one
                // SaveChanges call that receives result and the error text. The post-change step
                // below runs only while result.Code is still 0.
                DbHelper.SaveChanges(timecardDB, result, Brabenia.TimeCard.Timerecording.Timerecording.ErrorAddingBooking, !WithAsyncAction);

                if (result.Code == 0)
                {
                    // send regular Bookings for own person to Mitarbeitergruppenverantwortlicher
                    bool notify = manualBooking.PersonId == DbHelper.GetCurrentPersonId(timecardDB) && booking.BookingTime >= DateTime.Now.AddMinutes(-5) && booking.BookingTime <= DateTime.Now.AddMinutes(5) ? false : true;
                    // Notify is false only for the user's own booking whose stored time lies
                    // within five minutes of now. Own bookings placed further back, and any
                    // booking for another person, set it to true. For example, an own booking
                    // stored at 09:50 while now is 10:00 gives Notify true.
                    var addBookingContext = new PostChangesActionParameterForAddBooking
                    {
                        webclient = webclient,
                        personId = manualBooking.PersonId,
                        bookingTime = booking.BookingTime,
                        absenceName = absence,
                        bookingeType = manualBooking.Type,
                        projectName = project,
                        workOperationName = workOperation,
                        Comment = manualBooking.Comment,
                        WithCalculation = WithCalculation,
                        Notify = notify
                    };

                    // The context carries the names collected in the type switch together with the
                    // flags. WithAsyncAction is passed to RunPostChangesAction along with
                    // PostChangesForAddBooking.
                    RunPostChangesAction(WithAsyncAction, addBookingContext, PostChangesForAddBooking);
                }

                // Id is read after SaveChanges, so on success it holds the key given to the stored
                // row.
                result.Id = booking.Id;

                return Content(JsonConvert.SerializeObject(result), application_json);
            }
            catch (Exception ex)
            {
                // The whole serialized exception is logged, and a generic message is returned in
                // Text, always with Code 99.
                string errorString = "Error adding booking: " + JsonConvert.SerializeObject(ex);
                log.Fatal(errorString);

                result.Code = 99;
                result.Text = Brabenia.TimeCard.Timerecording.Timerecording.ErrorAddingBooking;

                return Content(JsonConvert.SerializeObject(result), application_json);
            }
        }
        #endregion
    }
}
