/*
 * Applies an edited booking from a BookingDetailsView to its stored tblBOOKING row and replies
 * with a JSON-serialized ErrorResultView whose Code stays 0 on success. It first records the
 * booking's old type label, absence, project and work-operation names. It then runs a chain of
 * guards: the booking exists, has no open tblCORRAPP link, function rights, comment length, write
 * permission over the owner, employee license, month closing and future time. Most guards return
 * an error code early, while the write-permission checks throw. After that it rewrites the type
 * and the attached absence, project or extension rows; for absence bookings it reshapes the period
 * by deleting days and adding one booking per eligible day. Finally the time is moved clear of
 * nearby bookings, changes are saved, and on success the old and new values go to
 * RunPostChangesAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Brabenia.TimeCard.Timerecording;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Security;
using Brabenia.TimeCard.WebServer.Helper;
using Brabenia.TimeCard.WebServer.Data;
using Brabenia.TimeCard.WebServer.Data.Models;
using Newtonsoft.Json;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class BookingsController : TcDbController
    {
        /// <summary>
        /// WithAsyncCalculation is passed negated to the final DbHelper.SaveChanges call and is
        /// also handed to RunPostChangesAction. Every path returns JSON content except the two
        /// write-permission failures, which throw an Exception carrying ErrorChangeBookingRights.
        /// </summary>
        private ActionResult UpdateInternal(BookingDetailsView bookingDetails, bool WithAsyncCalculation = false)
        {
            // result starts as success (Code 0, BookingChanged text). Each guard below overwrites
            // Code and Text before returning, and the same object goes to DbHelper.SaveChanges,
            // whose outcome is read through result.Code == 0 at the end.
            ErrorResultView result = new ErrorResultView { Code = 0, Text = Timerecording.Timerecording.BookingChanged };
            //date and type before change
            DateTime oldBookingTime = DateTime.Now;
            // The old* values describe the booking before editing. They are filled only by the
            // switch on the stored type and are passed unchanged to the post-change action.
            string oldType = string.Empty;
            string oldAbsence = string.Empty;
            string oldProjectName = string.Empty;
            string oldWorkOperationName = string.Empty;

            // oldFrom and oldTo are only recomputed when the stored booking is of type Absence;
            // for every other type they are passed on as today's date.
            DateTime oldFrom = DateTime.Today;
            DateTime oldTo = DateTime.Today;

            // New-state values for the post-change action. absenceName is set for reason and
            // absence bookings, projectName and workOperationName when a project begin changes its
            // project or a project end is edited, and from/to only when an absence period changes.
            string absenceName = string.Empty;
            bool prjBegin = true;
            string projectName = string.Empty;
            string workOperationName = string.Empty;
            DateTime from = DateTime.Today;
            DateTime to = DateTime.Today;

            // The session's Webclient answers every IsFunctionAllowed check below; the as-cast
            // gives null if the entry is missing or of another type.
            Webclient webclient = HttpContext.Session["Webclient"] as Webclient;
            // Find looks the booking up by its key, using an already tracked entity if there is
            // one before querying the database.
            tblBOOKING booking = timecardDB.tblBOOKING.Find(bookingDetails.Id);
            if (booking == null)
            {
                // The booking can have been removed since the client loaded it; the reply then
                // uses the idAppOffline code.
                result.Code = idAppOffline;
                result.Text = Timerecording.Timerecording.ErrorBookingNoLongerExists;
                //Fehler, falls Datenbank-Eintrag nicht mehr existiert
                return Content(JsonConvert.SerializeObject(result), application_json);
            }
            // Replaces the DateTime.Now placeholder with the stored time, so the log gets the real
            // previous time.
            oldBookingTime = booking.BookingTime;

            // Maps the stored type to fixed German labels for the log (Kommen, Gehen and their
            // "mit Grund" variants). Project types and Absence leave oldType empty and only
            // collect names. Only the first child row of each collection is read.
            switch ((BookingType)booking.eType)
            {
                case BookingType.Present:
                    oldType = "Kommen";
                    break;

                case BookingType.Absent:
                    oldType = "Gehen";
                    break;

                case BookingType.PresentReason:
                    oldType = "Kommen mit Grund";
                    var absenceBooking = booking.tblABSENCE_BOOKING.FirstOrDefault();
                    if (absenceBooking != null)
                    {
                        oldAbsence = absenceBooking.tblABSENCE.Name;
                    }
                    break;

                case BookingType.AbsentReason:
                    oldType = "Gehen mit Grund";
                    var absentBooking = booking.tblABSENCE_BOOKING.FirstOrDefault();
                    if (absentBooking != null)
                    {
                        oldAbsence = absentBooking.tblABSENCE.Name;
                    }
                    break;

                case BookingType.PrjBeginn:
                case BookingType.PrjEnd:
                    var projectBooking = booking.tblPROJECT_BOOKING.FirstOrDefault();
                    if (projectBooking != null)
                    {
                        oldProjectName = projectBooking.tblPROJECT.Name;
                        // refWorkOperations is nullable; a project booking without a work
                        // operation leaves oldWorkOperationName empty.
                        if (projectBooking.refWorkOperations != null)
                        {
                            oldWorkOperationName = projectBooking.tblWORK_OPERATIONS.Name;
                        }
                    }
                    break;

                case BookingType.Absence:
                    var absenceBooking1 = booking.tblABSENCE_BOOKING.FirstOrDefault();
                    if (absenceBooking1 != null)
                    {
                        oldAbsence = absenceBooking1.tblABSENCE.Name;
                    }
                    break;
            }

            // A booking linked to a tblCORRAPP entry that is not Finished cannot be changed here.
            // The # in the message is replaced by that entry's refCorrApp, e.g. 17 puts "17" into
            // the text.
            var currentCorrapp = timecardDB.ltblCORRAPP_BOOKING.Where(t => t.refBooking == booking.Id && !t.tblCORRAPP.Finished).FirstOrDefault();
            if (currentCorrapp != null)
            {
                result.Code = 81;
                result.Text = Timerecording.Timerecording.ErrorBookingInCorrApp.Replace("#", currentCorrapp.refCorrApp.ToString());
                return Content(JsonConvert.SerializeObject(result), application_json);
            }

            // Rights are checked against the requested type, not the stored one. Project types
            // need ProjectBookTransfer Create and AbsentReason needs AbsenceBookTransfer Create.
            // Every other type needs ActualBooking Create for the logged-in person's own booking,
            // or OtherBooking Create for another person's booking.
            if (bookingDetails.Type == (int)BookingType.PrjBeginn ||
                bookingDetails.Type == (int)BookingType.PrjEnd)
            {
                if (!webclient.IsFunctionAllowed(Function.ProjectBookTransfer, Operation.Create))
                {
                    result.Code = 20;
                    result.Text = Timerecording.Timerecording.ErrorProjectBooking;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }

                // A booking without a project row gets one with refProject and refWorkOperations
                // -1. It is added to the collection, so the PrjBeginn case of the switch below
                // finds it and overwrites it when the requested project differs from -1.
                tblPROJECT_BOOKING prjBooking = booking.tblPROJECT_BOOKING.FirstOrDefault();
                if (prjBooking == null)
                {
                    prjBooking = new tblPROJECT_BOOKING() { refProject = -1, refWorkOperations = -1, Begin = true };
                    booking.tblPROJECT_BOOKING.Add(prjBooking);
                }
                // Begin follows the requested type: true for PrjBeginn, false for PrjEnd.
                prjBooking.Begin = bookingDetails.Type == (int)BookingType.PrjBeginn;

                prjBegin = prjBooking.Begin;
                //Projektende laden
                if (!prjBooking.Begin)
                {
                    // For a project end, the client's project and work operation are replaced by
                    // the values stored in the row, so an end keeps its stored project and the new
                    // names equal the old ones.
                    bookingDetails.Project = prjBooking.refProject;
                    bookingDetails.WorkOperation = prjBooking.refWorkOperations;

                    projectName = oldProjectName;
                    workOperationName = oldWorkOperationName;
                }
                //prüfen ob Projekt vorhanden
                else if (!timecardDB.tblPROJECT.Where(t => t.Id == bookingDetails.Project).Any())
                {
                    // Reached only for a project begin whose requested project id has no
                    // tblPROJECT row.
                    result.Code = 25;
                    result.Text = Timerecording.Timerecording.ErrorInvalidProject;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }

                //prüfen ob Projekt aktiv
                if (!IsProjektActive(bookingDetails.Project, (bookingDetails.WorkOperation <= 0) ? (int?)null : bookingDetails.WorkOperation))
                {
                    // The activity check runs for both begin and end. A work operation of 0 or
                    // less is passed as null.
                    result.Code = 22;
                    result.Text = Timerecording.Timerecording.ErrorProjectInactive;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }

                //prüfen, ob Mitarbeiter Buchungszugriff auf das Projekt hat
                bool? isProjectBookingAllowed = timecardDB.uspIsProjectBookingAllowed(booking.refPerson,
                            bookingDetails.Project, 6, 0, booking.BookingTime.Date).FirstOrDefault();
                // uspIsProjectBookingAllowed gets the owner, the project, the fixed arguments 6
                // and 0, and the booking's date. Only an explicit false blocks; a null result lets
                // the change continue.
                if (isProjectBookingAllowed.HasValue && !isProjectBookingAllowed.Value)
                {
                    result.Code = 24;
                    result.Text = Timerecording.Timerecording.ErrorPersonProject;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }

            }
            else if (bookingDetails.Type == (int)BookingType.AbsentReason)
            {
                if (!webclient.IsFunctionAllowed(Function.AbsenceBookTransfer, Operation.Create))
                {
                    result.Code = 35;
                    result.Text = Timerecording.Timerecording.ErrorAbsenceBooking;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }
            }
            else
            {
                // Compares the booking's owner with the logged-in person to pick between
                // own-booking rights (error 26) and foreign-booking rights (error 21).
                if (booking.refPerson == DbHelper.GetCurrentPersonId(timecardDB))
                {
                    if (!webclient.IsFunctionAllowed(Function.ActualBooking, Operation.Create))
                    {
                        result.Code = 26;
                        result.Text = Timerecording.Timerecording.ErrorOwnBookingRights;
                        return Content(JsonConvert.SerializeObject(result), application_json);
                    }
                }
                else if (!webclient.IsFunctionAllowed(Function.OtherBooking, Operation.Create))
                {
                    result.Code = 21;
                    result.Text = Timerecording.Timerecording.ErrorBookingRights;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }
            }

            // Comments longer than 200 characters are refused; a null comment passes and is
            // handled later per branch.
            if (bookingDetails.Comment != null && bookingDetails.Comment.Length > 200)
            {
                //Fehler, falls der Kommentar zu lang ist
                result.Code = 10;
                result.Text = Timerecording.Timerecording.ErrorBookingComment;
                return Content(JsonConvert.SerializeObject(result), application_json);
            }

            // A second permission layer: the booking's owner must be in the list
            // DbHelper.GetAllowedPersons builds from the Write and WriteForeign rights. Project
            // types use ProjectBookTransfer rights and all other types use OtherBooking rights.
            if (bookingDetails.Type == (int)BookingType.PrjBeginn ||
                bookingDetails.Type == (int)BookingType.PrjEnd)
            {
                bool writeOwn = webclient.IsFunctionAllowed(Function.ProjectBookTransfer, Operation.Write);
                bool writeForeign = webclient.IsFunctionAllowed(Function.ProjectBookTransfer, Operation.WriteForeign);

                List<int> persons = DbHelper.GetAllowedPersons(timecardDB, writeOwn, writeForeign);

                if (!persons.Contains(booking.refPerson))
                {
                    throw new Exception(Timerecording.Timerecording.ErrorChangeBookingRights);
                }
            }
            else
            {
                bool writeOwn = webclient.IsFunctionAllowed(Function.OtherBooking, Operation.Write);
                bool writeForeign = webclient.IsFunctionAllowed(Function.OtherBooking, Operation.WriteForeign);

                List<int> persons = DbHelper.GetAllowedPersons(timecardDB, writeOwn, writeForeign);

                if (!persons.Contains(booking.refPerson))
                {
                    throw new Exception(Timerecording.Timerecording.ErrorChangeBookingRights);
                }
            }

            //prüfen ob Mitarbeiter eine gültige Lizenz besitzt
            if (!timecardDB.viewEMPLOYEE.Where(t => t.pID == booking.refPerson).Select(t => t.UseEmployeeLicense).DefaultIfEmpty(false).First())
            {
                // DefaultIfEmpty(false) makes a person missing from viewEMPLOYEE count as
                // unlicensed instead of making First throw.
                result.Code = 23;
                result.Text = Timerecording.Timerecording.ErrorBookingWithoutLicense;
                return Content(JsonConvert.SerializeObject(result), application_json);
            }

            // The month-closing key name is itself read from viewSettingsKeyname. First throws if
            // either query finds no row, while a row with a null DateValue gives error 12.
            var keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
            //Abruf des letzten Monatsabschlusses (der ungerundet alle Bewegungen einbezieht)
            var monthEnd = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.DateValue).First();

            // monthEnd is nullable; every later comparison relies on this check having passed.
            if (!monthEnd.HasValue)
            {
                //wenn kein Monatsende ermittelt werden konnte (Fehler)
                result.Code = 12;
                result.Text = Timerecording.Timerecording.MonthEndNotFound;
                return Content(JsonConvert.SerializeObject(result), application_json);
            }

            //Prüfen, ob die Buchung vor dem letzten Monatsabschluss liegt
            if (booking.BookingTime.Date <= monthEnd)
            {
                //wenn der Buchung sich in einem Abgeschlossenen Monat befindet
                result.Code = 13;
                // The stored date is compared, and the request cannot move the date because only
                // the time of day is taken from it. A booking dated on the closing day itself is
                // therefore locked as well.
                result.Text = Timerecording.Timerecording.BookingClosedMonth;
                return Content(JsonConvert.SerializeObject(result), application_json);
            }

            // Keeps the stored date and takes only the time of day from the request after
            // conversion to server local time, e.g. stored day D at 08:00 and requested 09:15 give
            // D 09:15.
            DateTime StartTime = booking.BookingTime.Date.Add(bookingDetails.BookingTime.LocalDateTime.TimeOfDay);
            // Times more than five minutes ahead of now are refused only for Present, Absent, type
            // value 8 and PresentReason; project and absence types may lie further ahead.
            if(StartTime > DateTime.Now.AddMinutes(5))
            {
                if(bookingDetails.Type == (int)BookingType.Present 
                    || bookingDetails.Type == (int)BookingType.Absent
                    || bookingDetails.Type == 8 
                    || bookingDetails.Type == (int)BookingType.PresentReason)
                {
                    //Fehler, falls Buchung 5 Minuten in der Zukunft liegt
                    result.Code = 28;
                    result.Text = Timerecording.Timerecording.ErrorBookingFutureChange;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }
            }

            // Applies the requested type. PrjEnd and AbsentReason are not cases here: for PrjEnd
            // only the Begin flag set earlier changes, and type value 8 is the case that stores
            // AbsentReason. Any unlisted type leaves eType and the children as they are.
            switch (bookingDetails.Type)
            {
                case (int)BookingType.Present:
                    //Typ auf Kommando/Kommen ändern
                    booking.eType = (int)BookingType.Present;
                    //Abwesenheitsbuchungen löschen, falls vorhanden
                    tblABSENCE_BOOKING absence = booking.tblABSENCE_BOOKING.FirstOrDefault();
                    if (absence != null)
                    {
                        // Marking the absence row Deleted removes it on save, so a reason booking
                        // turned into a plain one loses its reason.
                        timecardDB.Entry(absence).State = System.Data.Entity.EntityState.Deleted;
                    }
                    break;
                case (int)BookingType.Absent:
                    //Typ auf Gehen/Kommando ändern
                    booking.eType = (int)BookingType.Absent;
                    //Abwesenheitsbuchungen löschen, falls vorhanden
                    tblABSENCE_BOOKING absence2 = booking.tblABSENCE_BOOKING.FirstOrDefault();
                    if (absence2 != null)
                    {
                        timecardDB.Entry(absence2).State = System.Data.Entity.EntityState.Deleted;
                    }
                    break;
                case (int)BookingType.PrjBeginn:
                    //Typ auf Projektbeginn ändern
                    booking.eType = (int)BookingType.PrjBeginn;
                    //Projektbuchung ändern
                    tblPROJECT_BOOKING projectbooking = booking.tblPROJECT_BOOKING.FirstOrDefault();
                    if (projectbooking != null)
                    {

                        // Work operations of 0 or less are stored as null. Comparing the
                        // normalized value avoids false changes, e.g. stored null and requested 0
                        // count as unchanged, so no name lookup or end update happens.
                        int? workoperation = (bookingDetails.WorkOperation <= 0) ? (int?)null : bookingDetails.WorkOperation;

                        if (projectbooking.refProject != bookingDetails.Project || projectbooking.refWorkOperations != workoperation)
                        {
                            projectbooking.refProject = bookingDetails.Project;
                            projectbooking.refWorkOperations = (bookingDetails.WorkOperation <= 0) ? (int?)null : bookingDetails.WorkOperation;

                            //neuen projektnamen und projekt-vorgang laden
                            projectName = timecardDB.tblPROJECT.Where(t => t.Id == bookingDetails.Project).
                                Select(t => t.Name).DefaultIfEmpty(string.Empty).FirstOrDefault();

                            // DefaultIfEmpty(string.Empty) yields an empty name when no row
                            // matches, e.g. a requested work operation of 0.
                            workOperationName = timecardDB.tblWORK_OPERATIONS.Where(t => t.Id == bookingDetails.WorkOperation).
                                Select(t => t.Name).DefaultIfEmpty(string.Empty).FirstOrDefault();

                            #region Projektende des Tages laden, Projekt ggf. ändern

                            int refPerson = booking.refPerson;
                            DateTime startTime = booking.BookingTime;
                            // The search window runs from just after this booking up to midnight
                            // starting the next day, e.g. a booking at 08:00 searches later that
                            // same day only.
                            DateTime endTime = startTime.Date.AddDays(1);

                            // Takes the earliest later booking that day whose eType is PrjBeginn.
                            // Only when its project row has Begin false does it receive the new
                            // project and work operation.
                            tblBOOKING prjEnd = timecardDB.tblBOOKING
                                .Where(t => t.refPerson == refPerson && t.BookingTime > startTime && t.BookingTime < endTime && t.eType == (int)BookingType.PrjBeginn)
                                .OrderBy(t => t.BookingTime).FirstOrDefault();

                            if (prjEnd != null)
                            {
                                tblPROJECT_BOOKING prjEndPrjBooking = prjEnd.tblPROJECT_BOOKING.FirstOrDefault();
                                if (prjEndPrjBooking != null && !prjEndPrjBooking.Begin)
                                {
                                    prjEndPrjBooking.refProject = bookingDetails.Project;
                                    prjEndPrjBooking.refWorkOperations = (bookingDetails.WorkOperation <= 0) ? (int?)null : bookingDetails.WorkOperation;
                                }
                            }
                            #endregion
                        }
                    }
                    break;
                // Type value 8 selects a reason from tblABSENCE, read without tracking; only its
                // Id, Name and IsWorkingTime are used, and the booking is stored as AbsentReason.
                case 8:
                {
                    var viewAbsence = timecardDB.tblABSENCE.AsNoTracking().Where(t => t.Id == bookingDetails.Reason).FirstOrDefault();
                    // An unknown Reason id makes this case do nothing: type and children stay
                    // unchanged and no error is returned.
                    if (viewAbsence != null)
                    {
                        //Grundbelegung anlegen
                        absenceName = viewAbsence.Name;

                        // A null answer from IsAbsenceAllowedForBookingReason counts as not
                        // allowed (error 52).
                        bool? isAllowed = IsAbsenceAllowedForBookingReason(booking.tblPERSON.Id, viewAbsence.Id);
                        if (!isAllowed.HasValue || !isAllowed.Value)
                        {
                            result.Code = 52;
                            result.Text = Timerecording.Timerecording.ErrorAbsenceBookingPerson;
                            return Content(JsonConvert.SerializeObject(result), application_json);
                        }

                        booking.eType = (int)BookingType.AbsentReason;

                        tblABSENCE_BOOKING absbooking = booking.tblABSENCE_BOOKING.FirstOrDefault();

                        if (absbooking == null)
                        {
                            // A new reason row starts with Duration 0 and state Changed. An
                            // existing row keeps its Duration and state, and only the absence
                            // reference and IsWorkingTime are replaced.
                            absbooking = new tblABSENCE_BOOKING { Duration = 0, eDurationState = (int)DurationState.Changed };
                            booking.tblABSENCE_BOOKING.Add(absbooking);
                        }
                        absbooking.IsWorkingTime = viewAbsence.IsWorkingTime;
                        absbooking.refAbsence = viewAbsence.Id;
                    }
                    break;
                }

                // Same steps as type value 8 but stores PresentReason and reports a refused reason
                // as error 53.
                case (int)BookingType.PresentReason:
                {
                    var viewPrjEnd = timecardDB.tblABSENCE.AsNoTracking().Where(t => t.Id == bookingDetails.Reason).FirstOrDefault();
                    if (viewPrjEnd != null)
                    {
                        //Grundbelegung anlegen
                        absenceName = viewPrjEnd.Name;

                        bool? isAllowed = IsAbsenceAllowedForBookingReason(booking.tblPERSON.Id, viewPrjEnd.Id);
                        if (!isAllowed.HasValue || !isAllowed.Value)
                        {
                            result.Code = 53;
                            result.Text = Timerecording.Timerecording.ErrorAbsenceBookingPerson;
                            return Content(JsonConvert.SerializeObject(result), application_json);
                        }

                        booking.eType = (int)BookingType.PresentReason;

                        tblABSENCE_BOOKING absbooking = booking.tblABSENCE_BOOKING.FirstOrDefault();

                        if (absbooking == null)
                        {
                            absbooking = new tblABSENCE_BOOKING { Duration = 0, eDurationState = (int)DurationState.Changed };
                            booking.tblABSENCE_BOOKING.Add(absbooking);
                        }
                        absbooking.IsWorkingTime = viewPrjEnd.IsWorkingTime;
                        absbooking.refAbsence = viewPrjEnd.Id;
                    }
                    break;
                }
            }

            // firstDate defaults to the stored day and moves to the old period start only when an
            // absence period changes. It is passed to the post-change action.
            DateTime firstDate = booking.BookingTime.Date;

            // Tests the stored type, since the switch above assigns no Absence type; existing
            // absence bookings are handled here as periods spanning several days.
            if(booking.eType == (int)BookingType.Absence)
            {
                //Abwesenheitszeiträume laden
                oldFrom = DbHelper.GetLimitDate(timecardDB, booking.BookingTime.Date, booking.refPerson, booking, -1);
                // GetLimitDate with -1 and 1 yields the first and last day of the period this
                // booking belongs to, which become oldFrom and oldTo.
                oldTo = DbHelper.GetLimitDate(timecardDB, booking.BookingTime.Date, booking.refPerson, booking, 1);
                absenceName = oldAbsence;

                //Fehler, wenn der alte Abwesenheitszeitraum im geschlossenen Monat lag
                if (oldTo <= monthEnd.Value && bookingDetails.EndDate <= monthEnd.Value)
                {
                    // Error 14 when both the old end and the requested end lie on or before the
                    // closing date, e.g. closing day C, old end C-2, requested end C-1 is refused,
                    // while a requested end after C passes.
                    result.Code = 14;
                    result.Text = Timerecording.Timerecording.AbsenceBookingStartClosed;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }

                //Fehler, wenn der alte Abwesenheitszeitraum im geschlossenen Monat begann
                if (oldFrom < bookingDetails.StartDate && oldFrom < monthEnd.Value)
                {
                    // Error 15 when the requested start is later than the old start and the old
                    // start lies before the closing date.
                    result.Code = 15;
                    result.Text = Timerecording.Timerecording.AbsenceBookingStartClosed;
                    return Content(JsonConvert.SerializeObject(result), application_json);
                }

                #region Anpassen des Abwesenheitszeitraum, Löschen und Hinzufügen von Buchungen falls nötig

                //wenn sich der Zeitraum geändert hat
                if (oldFrom != bookingDetails.StartDate || oldTo != bookingDetails.EndDate)
                {
                    // Only reached when start or end differs. Equal bounds take the else branch,
                    // which updates comment and start time instead.
                    if (bookingDetails.EndDate < bookingDetails.StartDate)
                    {
                        //Fehler, falls das Startdatum des Abwesenhetszeitraums nach dem Enddatum anfängt
                        result.Code = 16;
                        result.Text = Timerecording.Timerecording.AbsenceBookingOrder;
                        return Content(JsonConvert.SerializeObject(result), application_json);

                    }

                    // from and to start as the requested bounds; to may be moved below to the
                    // deletion start and is passed on in that form.
                    from = bookingDetails.StartDate;
                    to = bookingDetails.EndDate;

                    //Buchung am Startdatum/bearbeiteten Datum
                    firstDate = oldFrom;

                    // The edited booking's absence row serves as the template for every new day;
                    // without it the period is left unchanged.
                    tblABSENCE_BOOKING absence = booking.tblABSENCE_BOOKING.FirstOrDefault();

                    if (absence != null)
                    {
                        //ggf. Überhängende Tag löschen
                        if (oldTo > to)
                        {
                            // When the end shrinks, days from the deletion start up to oldTo are
                            // removed, and that start is never on or before the closing date. For
                            // example, with closing day C, a new end of C-3 starts deletion at
                            // C+1, and a new end N after C starts it at N+1.
                            DateTime delTo = to;
                            //Wenn das Buchungsenddatum in den gesperrten Bereich reicht
                            if (delTo < monthEnd)
                            {
                                delTo = monthEnd.Value;
                            }
                            delTo = delTo.AddDays(1);
                            to = delTo;

                            DbHelper.DeleteAbsences(timecardDB, delTo, booking.refPerson, booking, oldTo);
                        }

                        //ggf. Überhängende Tag löschen
                        if (oldFrom < from)
                        {
                            // When the start moves later, the days between oldFrom and the new
                            // start are passed to DeleteAbsences for removal.
                            DbHelper.DeleteAbsences(timecardDB, oldFrom, booking.refPerson, booking, from);
                        }

                        int refPerson = booking.refPerson;
                        var holiday = timecardDB.uspHasHolidayAccountInHours(refPerson).FirstOrDefault();

                        // Walks every day of the requested period inclusively. A day gets a new
                        // booking only if it lies after the closing date, the absence may be
                        // booked manually, IsHoliday does not return 100, and IsWorkingDay is
                        // true.
                        DateTime day = bookingDetails.StartDate.Date;
                        while (day <= bookingDetails.EndDate.Date)
                        {

                            bool broken = false;
                            #region check if day is in monthclosing and therefore changes are not allowed

                            if (day <= monthEnd.Value)
                            {
                                //dann sperren
                                broken = true;
                            }
                            #endregion

                            bool? isManualAllowed = IsAbsenceAllowedForManualBooking(refPerson, absence.refAbsence);
                            if (!isManualAllowed.HasValue || !isManualAllowed.Value)
                            {
                                broken = true;
                            }

                            if (IsHoliday(refPerson, day) == 100)
                            {
                                broken = true;
                            }

                            if (!IsWorkingDay(refPerson, day))
                            {
                                broken = true;
                            }

                            if (!broken)
                            {
                                #region vorhandene Sollfeiertage an diesem Tag prüfen

                                //wenn an diesem Tag bereits eine automatisch erzeugte Buchung dieser Abwesenheit vorhanden ist
                                bool foundSoll = false;

                                DateTime tomorrow = day.AddDays(1);

                                // Looks for an Absence booking of this person on the day with the
                                // same absence and state CreatedAutomatically; if one exists, no
                                // booking is added for that day.
                                var holidayBooking = timecardDB.tblBOOKING.Where(t => t.refPerson == refPerson
                                    && t.eType == (int)BookingType.Absence
                                    && t.BookingTime >= day && t.BookingTime < tomorrow);

                                foreach (tblBOOKING booking1 in holidayBooking)
                                {
                                    tblABSENCE_BOOKING absenceItem = booking1.tblABSENCE_BOOKING.FirstOrDefault();

                                    if (absenceItem != null && absenceItem.refAbsence == absence.refAbsence && absenceItem.eDurationState == (int)DurationState.CreatedAutomatically)
                                    {
                                        foundSoll = true;
                                    }
                                }

                                #endregion

                                if (!foundSoll)
                                {
                                    // New day bookings sit at 17:59:59 (18 hours minus one second)
                                    // and are marked with the WebServer subsystem.
                                    tblBOOKING newBooking = new tblBOOKING
                                    {
                                        eType = (int)BookingType.Absence,
                                        BookingTime = day.AddHours(18).AddSeconds(-1),
                                        eSubSystem = (int)SubSystems.WebServer,
                                        refPerson = refPerson
                                    };

                                    // Each new day copies the template's absence, duration state,
                                    // working-time flag, duration and start time.
                                    tblABSENCE_BOOKING absenceBooking = new tblABSENCE_BOOKING
                                    {
                                        refAbsence = absence.refAbsence,
                                        eDurationState = absence.eDurationState,
                                        IsWorkingTime = absence.IsWorkingTime,
                                        Duration = absence.Duration,
                                        StartTime = absence.StartTime
                                    };

                                    // The logged-in person is recorded as executor; the request
                                    // comment becomes the description only when it is non-empty.
                                    tblBOOKING_EXT extension = new tblBOOKING_EXT { refExecutingPerson = DbHelper.GetCurrentPersonId(timecardDB) };
                                    if (!string.IsNullOrEmpty(bookingDetails.Comment))
                                    {
                                        extension.Description = bookingDetails.Comment;
                                    }

                                    newBooking.tblBOOKING_EXT.Add(extension);
                                    newBooking.tblABSENCE_BOOKING.Add(absenceBooking);

                                    timecardDB.tblBOOKING.Add(newBooking);

                                    // Each added day is saved right away inside the loop, with
                                    // ErrorAddingAbsenceBooking passed as the error text.
                                    DbHelper.SaveChanges(timecardDB, result, Timerecording.Timerecording.ErrorAddingAbsenceBooking);
                                }
                            }

                            day = day.AddDays(1);
                        }
                    }
                }
                else //Nur eine Änderung des Grundes oder Kommentars
                {
                    //Die Startzeit kann auch minütlich geändert werden
                    TimeSpan? startTime = null;
                    // StartTime is used only as four characters hhmm, e.g. "0830" gives 08:30:00.
                    // A non-numeric part such as in "08:3" makes Parse throw, the exception is
                    // ignored, and startTime stays null.
                    if (!string.IsNullOrEmpty(bookingDetails.StartTime) && bookingDetails.StartTime.Length == 4)
                    {
                        try
                        {
                            int hh = Int32.Parse(bookingDetails.StartTime.Substring(0, 2));
                            int mm = Int32.Parse(bookingDetails.StartTime.Substring(2, 2));
                            startTime = new TimeSpan(hh, mm, 0);
                        }
                        catch { }
                    }
                    // Return values are discarded here; the calls in both directions from this
                    // booking's day pass the comment and parsed start time as arguments.
                    DbHelper.GetLimitDate(timecardDB, booking.BookingTime.Date, booking.refPerson, booking, 1, false, true, bookingDetails.Comment, startTime);
                    DbHelper.GetLimitDate(timecardDB, booking.BookingTime.Date, booking.refPerson, booking, -1, false, true, bookingDetails.Comment, startTime);
                }
                #endregion
            }
            else
            {
                // Other types get a tblBOOKING_EXT row only when a comment is given. An existing
                // row has its Description overwritten even by null or empty, so a comment can be
                // cleared.
                if (booking.tblBOOKING_EXT.Count() == 0)
                {
                    if (!string.IsNullOrEmpty(bookingDetails.Comment))
                    {
                        tblBOOKING_EXT extension = new tblBOOKING_EXT();
                        booking.tblBOOKING_EXT.Add(extension);
                    }
                }

                tblBOOKING_EXT ext = booking.tblBOOKING_EXT.FirstOrDefault();
                if(ext != null)
                {
                    ext.Description = bookingDetails.Comment;
                }
            }

            //Zeit wurde nur auf volle Minuten gesetzt, um überlappungen zu vermeiden wird hier die Zeit sekundengenau gesetzt
            booking.BookingTime = booking.BookingTime.Date.Add(bookingDetails.BookingTime.LocalDateTime.TimeOfDay);

            #region Buchungen mit der gleichen Zeit, Zeit anpassen
            // If any saved booking of the person lies strictly within 30 seconds either side, the
            // time becomes 2 seconds after the latest of them, e.g. 09:15:00 with a saved booking
            // at 09:15:20 becomes 09:15:22. AsNoTracking reads saved rows, which include this
            // booking under its previous time.
            DateTime dt1 = booking.BookingTime.AddSeconds(-30);
            DateTime dt2 = booking.BookingTime.AddSeconds(30);

            if (timecardDB.tblBOOKING.AsNoTracking()
                .Where(t => t.refPerson == booking.refPerson && t.BookingTime > dt1 && t.BookingTime < dt2).Count() > 0)
            {
                DateTime maxBookingTime = timecardDB.tblBOOKING.AsNoTracking()
                    .Where(t => t.refPerson == booking.refPerson && t.BookingTime > dt1 && t.BookingTime < dt2)
                    .OrderByDescending(t => t.BookingTime).Select(t => t.BookingTime).FirstOrDefault();

                booking.BookingTime = maxBookingTime.AddSeconds(2);
            }
            #endregion

            // Writes the changes still tracked from the branches above; absence days added in the
            // loop were already saved there.
            DbHelper.SaveChanges(timecardDB, result, Timerecording.Timerecording.ErrorChangingBooking, !WithAsyncCalculation);

            // Only a save that leaves Code at 0 triggers the post-change action; the JSON reply is
            // returned either way.
            if (result.Code == 0)
            {
                // New-state fields describe the booking as just saved, and the old* fields
                // describe the state captured before the checks.
                PostChangesActionParameterForUpdate actionParameter = new PostChangesActionParameterForUpdate()
                {
                    //copy wichtige Objekte zu weiteren Pfüfungen
                    webclient = webclient,

                    //erzeuge Logeintrag 
                    personId = booking.refPerson,
                    bookingTime = booking.BookingTime,
                    absenceName = absenceName,
                    projectName = projectName,
                    workOperationName = workOperationName,
                    bookingeType = booking.eType,
                    firstDate = firstDate,

                    prjBegin = prjBegin,
                    from = from,
                    to = to,
                    oldFrom = oldFrom,
                    oldTo = oldTo,

                    Comment = bookingDetails.Comment,

                    oldBookingTime = oldBookingTime,
                    oldType = oldType,
                    oldAbsence = oldAbsence,
                    oldProjectName = oldProjectName,
                    oldWorkOperationName = oldWorkOperationName,
                };

                // RunPostChangesAction gets the flag, the bundled values and
                // PostChangesActionForUpdate as the action to run.
                RunPostChangesAction(WithAsyncCalculation, actionParameter, PostChangesActionForUpdate);
            }
            return Content(JsonConvert.SerializeObject(result), application_json);
        }
    }
}
