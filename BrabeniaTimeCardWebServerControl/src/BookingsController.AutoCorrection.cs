/*
 * Serves three JSON endpoints that inspect a person's bookings within the booking window that
 * DbHelper.GetBookingTimeLimits computes for a day, plus a thin update entry point. Each endpoint
 * reads the Webclient from the session and rejects any person Id outside
 * DbHelper.GetAllowedPersons before it touches bookings. GetDefaultBookingType suggests the next
 * attendance type from the last attendance booking in the window. GetActiveProject reports whether
 * a started project booking is still open. AutoCorrection rewrites the day's type 1 and 2 bookings
 * into a strict alternating sequence, saves them and then recalculates the daily balance.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Timerecording;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class BookingsController : TcDbController
    {
        /// <summary>
        /// Default Buchungsart ( Kommen/Gehen ) abfragen
        /// </summary>
        /// <param name="Id">Id des Mitarbeiters</param>
        /// <param name="date">Datum als String</param>
        /// <returns>Defaultbuchungsart als JSON-String</returns>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.PRS_Booking, Operations = Operation.Read, Order = 0)]
        public ActionResult GetDefaultBookingType(int Id, DateTime date)
        {
            DateTime limitStart;
            DateTime limitEnd;
            // Default-Buchungsart
            DefaultBookingTypeView view = new DefaultBookingTypeView() { Type = 1, ServerTime = DateTime.Now };
            Webclient currentUser = HttpContext.Session["Webclient"] as Webclient;
            bool forEmployee = currentUser.IsFunctionAllowed(Function.PRS_Booking, Operation.InsertForEmployees);
            bool forAll = currentUser.IsFunctionAllowed(Function.PRS_Booking, Operation.InsertForAll);
            // The allowed list depends on the user's insert-for-employees and insert-for-all
            // rights; an Id outside it throws instead of returning a JSON error.
            List<int> ids = DbHelper.GetAllowedPersons(timecardDB, forEmployee, forAll, false);
            if(!ids.Contains(Id))
            {
                throw new Exception(Timerecording.Timerecording.ErrorMissingRightsBookings);
            }

            // Strips the time part so the comparison with DateTime.Today below can match.
            date = date.Date;
            DbHelper.GetBookingTimeLimits((TIMECARDEntities)timecardDB, Id, date, out limitStart, out limitEnd);
            // Wenn heute, im Arbeitstag-Nachtschicht-Umfeld bleiben..
            if (date == DateTime.Today)
            {
                // If now is already past today's window, tomorrow's window is used. If now is
                // before it, yesterday's window is used, so a shift that started the previous day
                // is still found.
                if (DateTime.Now > limitEnd)
                {
                    DbHelper.GetBookingTimeLimits((TIMECARDEntities)timecardDB, Id, date.AddDays(+1), out limitStart, out limitEnd);
                }
                else if (DateTime.Now < limitStart)
                {
                    DbHelper.GetBookingTimeLimits((TIMECARDEntities)timecardDB, Id, date.AddDays(-1), out limitStart, out limitEnd);
                }
            }

            // Letzte Buchung vom Tag
            var booking = ((TIMECARDEntities)timecardDB).tblBOOKING.AsNoTracking().Where(t => t.refPerson == Id && t.BookingTime >= limitStart && t.BookingTime < limitEnd && (t.eType == 1 || t.eType == 2 || t.eType == 7 || t.eType == 9 || t.eType == 16)).OrderByDescending(t => t.BookingTime).FirstOrDefault();
            if (booking != null)
            {
                // Only types 1, 9 and 16 switch the suggestion to 2. A last booking of type 2 or
                // 7, or no booking at all, leaves the default of 1.
                if (booking.eType == 1 || booking.eType == 9 || booking.eType == 16)
                {
                    // Kommt (bzw. Kommt Voll)
                    view.Type = 2;
                }
            }
            return Content(JsonConvert.SerializeObject(view), application_json);
        }

        /// <summary>
        /// Aktuell gestarteter Auftrag abfragen ( Start-Buchung )
        /// </summary>
        /// <param name="Id">Id des Mitarbeiters</param>
        /// <returns>Letzte Projektbuchung als JSON-String</returns>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.PRS_Booking, Operations = Operation.Read, Order = 0)]
        public ActionResult GetActiveProject(int Id)
        {
            DateTime limitStart;
            DateTime limitEnd;
            ErrorResultView view = new ErrorResultView() { Code = 0, Text = String.Empty };
            Webclient currentUser = HttpContext.Session["Webclient"] as Webclient;
            bool forEmployee = currentUser.IsFunctionAllowed(Function.PRS_Booking, Operation.InsertForEmployees);
            bool forAll = currentUser.IsFunctionAllowed(Function.PRS_Booking, Operation.InsertForAll);
            List<int> ids = DbHelper.GetAllowedPersons(timecardDB, forEmployee, forAll, false);
            if(!ids.Contains(Id))
            {
                throw new Exception(Timerecording.Timerecording.ErrorMissingRightsProjectBookings);
            }
            // Prüfung, ob Projektbuchungen für den Benutzer möglich sind.
            if(!currentUser.IsFunctionAllowed(Function.PRS_ProjectTimeStamp, Operation.Read))
            {
                view.Id = 0;
                view.Text = string.Empty;
                return Content(JsonConvert.SerializeObject(view), application_json);
            }
            // Uses only today's window, without the shift adjustment that GetDefaultBookingType
            // applies.
            DbHelper.GetBookingTimeLimits((TIMECARDEntities)timecardDB, Id, DateTime.Today, out limitStart, out limitEnd);
            var hasAttendanceBooking = ((TIMECARDEntities)timecardDB).tblBOOKING.Where(t => t.refPerson == Id && t.BookingTime >= limitStart && t.BookingTime < limitEnd && (t.eType == 1 || t.eType == 2 || t.eType == 7 || t.eType == 9)).Any();
            // Code 1 tells the caller there is no attendance booking in today's window at all, as
            // distinct from Code 0 with Id 0.
            if(hasAttendanceBooking == false)
            {
                view.Code = 1;
                view.Id = 0;
                view.Text = String.Empty;
                return Content(JsonConvert.SerializeObject(view), application_json);
            }
            //Projekt am Gehen automatisch beenden? (Globale Einstellung, Standard = Ja) und Benutzer mit Projektbuchungen
            var keyAutoend = ((TIMECARDEntities)timecardDB).viewSettingsKeyname.Select(t => t.KeyPrjAutoend).First();
            // A missing setting row or a null BooleanValue both count as true.
            bool prjAutoEnd = ((TIMECARDEntities)timecardDB).tblSETTINGS.Where(t => t.Key == keyAutoend).Select(t => t.BooleanValue).FirstOrDefault() ?? true;
            // letzte Kommt-Buchung
            var dtABC = DateTime.Now.AddMinutes(10);
            // Takes the newest type 3 booking before that cutoff, regardless of date; the date is
            // checked next.
            var comingBooking = ((TIMECARDEntities)timecardDB).tblBOOKING.Where(t => t.refPerson == Id && t.eType == 3 && t.BookingTime < dtABC).OrderByDescending(t => t.BookingTime).FirstOrDefault();
            if( comingBooking == null )
            {
                view.Id = 0;
                view.Text = String.Empty;
                return Content(JsonConvert.SerializeObject(view), application_json);
            }
            // When projects end automatically, a latest booking from an earlier day means the
            // project was already closed, so nothing is active.
            if( comingBooking.BookingTime.Date != DateTime.Today.Date && prjAutoEnd )
            {
                view.Id = 0;
                view.Text = String.Empty;
                return Content(JsonConvert.SerializeObject(view), application_json);
            }
            // Only the first project booking linked to that booking is examined.
            tblPROJECT_BOOKING projectBooking = comingBooking.tblPROJECT_BOOKING.FirstOrDefault();
            if(projectBooking == null)
            {
                view.Id = 0;
                view.Text = string.Empty;
                return Content(JsonConvert.SerializeObject(view), application_json);
            }
            // Startbuchung
            if(!projectBooking.Begin)
            {
                view.Id = 0;
                view.Text = string.Empty;
                return Content(JsonConvert.SerializeObject(view), application_json);
            }
            // Id 1 signals an active project, and Text carries its name.
            view.Id = 1;
            view.Text = projectBooking.tblPROJECT.Name;
            return Content(JsonConvert.SerializeObject(view), application_json);
        }

        /// <summary>
        /// An-und Abwesenheiten korrigieren
        /// </summary>
        /// <param name="Id">Id des Mitarbeiters</param>
        /// <param name="date">Tag der An-und Abwesenheit</param>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.PRS_Booking, Operations = Operation.Update, Order = 0)]
        public ActionResult AutoCorrection(int Id, DateTime date)
        {
            DateTime limitStart;
            DateTime limitEnd;
            // The success text is preset; the error branches below overwrite Code and Text.
            ErrorResultView view = new ErrorResultView() { Code = 0, Text = Timerecording.Timerecording.AutoCorrectionResult };
            Webclient currentUser = HttpContext.Session["Webclient"] as Webclient;
            bool forEmployee = currentUser.IsFunctionAllowed(Function.PRS_Booking, Operation.InsertForEmployees);
            bool forAll = currentUser.IsFunctionAllowed(Function.PRS_Booking, Operation.InsertForAll);
            List<int> ids = DbHelper.GetAllowedPersons(timecardDB, forEmployee, forAll, false);
            if(!ids.Contains(Id))
            {
                throw new Exception(Timerecording.Timerecording.ErrorChangeBookingRights);
            }
            // Lizenzprüfung
            if(((TIMECARDEntities)timecardDB).viewEMPLOYEE.Where(t => t.pID == Id).Select(t => t.UseEmployeeLicense).DefaultIfEmpty(false).First() == false)
            {
                view.Code = 21;
                view.Text = Timerecording.Timerecording.NoEmployeeLicense;
                return Content(JsonConvert.SerializeObject(view), application_json);
            }
            // Rückgabewert "Succes"
            view.Id = 1;
            DbHelper.GetBookingTimeLimits((TIMECARDEntities)timecardDB, Id, date, out limitStart, out limitEnd);
            BookingType newBookingType = BookingType.Come;
            bool hasChanged = false;
            // Bookings are walked in time order so the expected type alternates in the order in
            // which the bookings happened.
            foreach(tblBOOKING booking in ((TIMECARDEntities)timecardDB).tblBOOKING.Where(t => t.refPerson == Id && t.BookingTime >= limitStart && t.BookingTime < limitEnd).OrderBy(t => t.BookingTime))
            {
                // Einzige Rahmenbedingung: kommen->gehen->kommen->gehen....
                if( booking.eType != 12 && booking.eType != 13 && booking.eType != 10 && booking.eType != 14 && booking.eType != idAppOffline && booking.eType != 15)
                {
                    // Abbruch bei falschen Buchungstypen im Tag
                    if((booking.eType != 1) && (booking.eType != 2))
                    {
                        view.Code = 1;
                        view.Text = Timerecording.Timerecording.AutoCorrectionNotPossible;
                        return Content(JsonConvert.SerializeObject(view), application_json);
                    }
                    // Buchung ändern
                    if(booking.eType != (int)newBookingType)
                    {
                        booking.eType = (int)newBookingType;
                        hasChanged = true;
                    }
                    // Für nächste Buchung umstellen
                    if(newBookingType == BookingType.Come)
                    {
                        newBookingType = BookingType.Go;
                    }
                    else if(newBookingType == BookingType.Go)
                    {
                        newBookingType = BookingType.Come;
                    }
                }
            }
            if( hasChanged == true )
            {
                // Saving must come before the stored procedure, which reads the bookings from the
                // database and would not see unsaved changes. The view and the error text are
                // handed to SaveChanges.
                DbHelper.SaveChanges(timecardDB, view, Timerecording.Timerecording.AutoCorrectionError, true);
                // Zeitkonto neu berechnen
                ((TIMECARDEntities)timecardDB).uspCalculateDailyBalance(Id, new DateTime(2000, 1, 1), DateTime.Now, false);
            }
            else
            {
                // Code 2 covers both an empty window and bookings that already alternate
                // correctly.
                view.Text = Timerecording.Timerecording.AutoCorrectionNoBookings;
                view.Code = 2;
            }
            return Content(JsonConvert.SerializeObject(view), application_json);
        }

        /// <summary>
        /// Buchung aktualisieren
        /// </summary>
        /// <param name="bookingDetails"></param>
        [HttpPost]
        public ActionResult UpdateAsync(BookingDetailsView bookingDetails)
        {
            // Delegates entirely to UpdateInternal with the flag set to true; all validation and
            // saving happen there.
            return UpdateInternal(bookingDetails, true);
        }
    }
}
