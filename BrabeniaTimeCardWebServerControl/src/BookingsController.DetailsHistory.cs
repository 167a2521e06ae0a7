/*
 * Builds a readable change history for one booking from the event log and returns it as JSON. It
 * gathers log rows from three sources: the booking's own rows, rows of extension records linked to
 * it, and rows of absence bookings linked to it together with their approval records. Known column
 * names and raw values are turned into localized display text, and some columns are left out. The
 * helpers share the controller's timecardDB context. IsProjektActive checks a project and an
 * optional work operation for being active, SetAbsenceDetails fills absence fields of a details
 * view, and SetAbsenceRange sets its date range.
 */
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Timerecording;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web.Mvc;
using Brabenia.TimeCard.General;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class BookingsController : TcDbController
    {
        /// <summary>
        /// The filter attribute ties this read-only action to the booking-approval function with
        /// read access; Id is the booking's primary key as logged in TablePk.
        /// </summary>
        [HttpGet, TcUserAuthorizationFilter(Function = Function.ApprovalOfBookings, Operations = Operation.AccessRead)]
        public ActionResult GetDetailsHistory(int Id)
        {
            // Entries from every source are collected here unsorted and ordered by time only when
            // the response is built.
            List<BookingHistoryView> historyList = new List<BookingHistoryView>();

            // Each log row records one column value of the booking at one action time;
            // AsNoTracking keeps these read-only rows out of the context's change tracker.
            foreach (tblEVENTLOG ev in timecardDB.tblEVENTLOG.AsNoTracking().Where(t => t.TableName == "tblBOOKING" && t.TablePk == Id))
            {
                // Column and NewValue start as the raw logged name and value, so any column the
                // switch below does not handle is shown as stored; the user name is resolved for
                // the action time.
                BookingHistoryView h = new BookingHistoryView
                {
                    Id = ev.Id,
                    Created = ev.ActionTime,
                    Action = ev.eAction.ToString(),
                    Column = ev.ColumnName,
                    NewValue = ev.Value,
                    User = DbHelper.GetUserName(timecardDB, ev.User, ev.ActionTime)
                };


                switch (ev.ColumnName)
                {
                    case "BookingTime":
                        h.Column = Timerecording.Timerecording.BookingTime;
                        // The stored text is parsed with the current culture and shown in the
                        // general date/time format of that culture, so an unparsable value throws
                        // and fails the whole request.
                        h.NewValue = DateTime.Parse(ev.Value).ToString("G");
                        break;

                    case "eType":
                        h.Column = Timerecording.Timerecording.BookingType;
                        // The log stores the enum as its integer text, for example "1" is parsed
                        // and cast; an integer with no matching case keeps the raw number as
                        // NewValue.
                        switch ((BookingType)int.Parse(ev.Value))
                        {
                            case BookingType.Coming:
                                h.NewValue = General.General.Coming;
                                break;
                            case BookingType.Going:
                                h.NewValue = General.General.Going;
                                break;
                            case BookingType.GoingWithReason:
                                h.NewValue = General.General.GoingWithReason;
                                break;
                            case BookingType.AbsenceRequest:
                                h.NewValue = General.General.AbsenceRequest;
                                break;
                            case BookingType.AbsenceBooking:
                                h.NewValue = General.General.AbsenceBooking;
                                break;
                            case BookingType.ProjectBooking:
                                h.NewValue = Timerecording.Timerecording.ProjectBooking;
                                break;
                            case BookingType.SystemgeneratedGoing:
                                h.NewValue = Timerecording.Timerecording.SystemgeneratedGoing;
                                break;
                            case BookingType.SystemgeneratedComing:
                                h.NewValue = Timerecording.Timerecording.SystemgeneratedComing;
                                break;
                            case BookingType.NoAutomaticBreakAllUsers:
                                h.NewValue = Timerecording.Timerecording.NoAutomaticBreak;
                                break;
                            case BookingType.NoProfileRecognition:
                                h.NewValue = Timerecording.Timerecording.NoProfileRecognition;
                                break;
                            case BookingType.NoEvaluation:
                                h.NewValue = Timerecording.Timerecording.NoEvaluation;
                                break;
                            case BookingType.HolidayBan:
                                h.NewValue = Timerecording.Timerecording.HolidayBan;
                                break;
                        }

                        break;

                    case "eSubSystem":
                        h.Column = Timerecording.Timerecording.System;
                        // Same scheme as the booking type: integer text cast to SubSystem, with
                        // unknown values left as the raw number.
                        switch ((SubSystem)int.Parse(ev.Value))
                        {
                            case SubSystem.WWW:
                                h.NewValue = Timerecording.Timerecording.Browser;
                                break;
                            case SubSystem.APP:
                                h.NewValue = Timerecording.Timerecording.AbsenceApplication;
                                break;
                            case SubSystem.BookingMachine:
                                h.NewValue = Timerecording.Timerecording.BookingTerminal;
                                break;
                            case SubSystem.MobileApp:
                                h.NewValue = Timerecording.Timerecording.MobileApp;
                                break;
                            case SubSystem.MobileAppOffline:
                                h.NewValue = Timerecording.Timerecording.MobileAppOffline;
                                break;
                        }

                        break;
                    // continue here moves on to the next log row, so changes of the person
                    // reference never reach the list.
                    case "refPerson":
                        continue;
                }

                historyList.Add(h);
            }
            // Extension records are found through log rows that set their refBooking column to
            // this booking's Id, compared as text; each match's TablePk then selects all rows of
            // that extension record.
            foreach (tblEVENTLOG evExt in timecardDB.tblEVENTLOG.AsNoTracking().Where(t => t.TableName == "tblBOOKING_EXT" && t.Value == Id.ToString() && t.ColumnName == "refBooking"))
            {
                foreach (tblEVENTLOG ev in timecardDB.tblEVENTLOG.AsNoTracking().Where(t => t.TableName == "tblBOOKING_EXT" && t.TablePk == evExt.TablePk))
                {
                    BookingHistoryView h = new BookingHistoryView
                    {
                        Id = ev.Id,
                        Created = ev.ActionTime,
                        Action = ev.eAction.ToString(),
                        Column = ev.ColumnName,
                        NewValue = ev.Value,
                        User = DbHelper.GetUserName(timecardDB, ev.User, ev.ActionTime)
                    };

                    switch (ev.ColumnName)
                    {
                        case "Description":
                            h.Column = Timerecording.Timerecording.Comment;
                            h.NewValue = ev.Value;
                            break;
                        case "LocationX":
                            h.Column = Timerecording.Timerecording.Longitude;
                            // Coordinates are parsed with the invariant culture so a stored
                            // "13.4050" reads correctly on any server culture, then shown with six
                            // decimals, e.g. "13.405000" in the current culture's separator.
                            h.NewValue = decimal.Parse(ev.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture).ToString("F6");
                            break;
                        case "LocationY":
                            h.Column = Timerecording.Timerecording.Latitude;
                            h.NewValue = decimal.Parse(ev.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture).ToString("F6");
                            break;
                        case "Accuracy":
                            h.Column = Timerecording.Timerecording.Accuracy;
                            // F0 rounds to whole metres, so a stored "12.6" becomes "13 m".
                            h.NewValue = decimal.Parse(ev.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture).ToString("F0") + " m";
                            break;
                        // The link back to the booking is only the lookup key and is not shown.
                        case "refBooking":
                            continue;
                    }

                    historyList.Add(h);
                }
            }

            // Holds the absence booking key last expanded; because the outer query is ordered by
            // TablePk, repeated refBooking rows for the same absence booking are adjacent and it
            // is expanded only once. The start value -1 makes the first key differ.
            int currAbsApp = -1;
            foreach (tblEVENTLOG evExt in timecardDB.tblEVENTLOG.AsNoTracking().Where(t => t.TableName == "tblABSENCE_BOOKING" && t.Value == Id.ToString() && t.ColumnName == "refBooking").OrderBy(t => t.TablePk))
            {
                if (evExt.TablePk != currAbsApp)
                {
                    currAbsApp = evExt.TablePk;
                    // All logged columns of the absence booking are read, independent of which row
                    // linked it to this booking.
                    foreach (tblEVENTLOG ev in timecardDB.tblEVENTLOG.AsNoTracking().Where(t => t.TableName == "tblABSENCE_BOOKING" && t.TablePk == evExt.TablePk))
                    {
                        BookingHistoryView h = new BookingHistoryView
                        {
                            Id = ev.Id,
                            Created = ev.ActionTime,
                            Action = ev.eAction.ToString(),
                            Column = ev.ColumnName,
                            NewValue = ev.Value,
                            User = DbHelper.GetUserName(timecardDB, ev.User, ev.ActionTime)
                        };

                        switch (ev.ColumnName)
                        {
                            case "refAbsence":
                                h.Column = Timerecording.Timerecording.Reason;
                                // The logged value is the absence's key; its current Name is
                                // looked up, giving null if that absence no longer exists.
                                int absenceId = int.Parse(ev.Value);
                                h.NewValue = timecardDB.tblABSENCE.AsNoTracking().Where(t => t.Id == absenceId).Select(t => t.Name).FirstOrDefault();
                                break;

                            // Reference, working-time and duration columns of the absence booking
                            // are not shown in the history.
                            case "refBooking":
                                continue;
                            case "IsWorkingTime":
                                continue;
                            case "Duration":
                                continue;
                            case "eDurationState":
                                continue;
                        }

                        historyList.Add(h);
                    }
                    // Only the first log row linking an approval record to this absence booking is
                    // used, and its key then selects that record's rows.
                    tblEVENTLOG evAbsApp = timecardDB.tblEVENTLOG.AsNoTracking().Where(t => t.TableName == "tblABSAPP_BOOKING" && t.ColumnName == "refAbsenceBooking" && t.Value == evExt.TablePk.ToString()).FirstOrDefault();
                    if (evAbsApp != null)
                    {
                        foreach (tblEVENTLOG ev in timecardDB.tblEVENTLOG.AsNoTracking().Where(t => t.TableName == "tblABSAPP_BOOKING" && t.TablePk == evAbsApp.TablePk))
                        {
                            BookingHistoryView h = new BookingHistoryView
                            {
                                Id = ev.Id,
                                Created = ev.ActionTime,
                                Action = ev.eAction.ToString(),
                                Column = ev.ColumnName,
                                NewValue = ev.Value,
                                User = DbHelper.GetUserName(timecardDB, ev.User, ev.ActionTime)
                            };

                            switch (ev.ColumnName)
                            {
                                case "Temporary":
                                    h.Column = Timerecording.Timerecording.Approved;
                                    // Temporary "1" is shown as not approved and any other value,
                                    // e.g. "0", as approved.
                                    h.NewValue = ev.Value == "1" ? General.General.no : General.General.yes;
                                    break;

                                // The three reference columns of the approval record are internal
                                // keys and are skipped.
                                case "refAbsenceBooking":
                                    continue;
                                case "refAbsApp":
                                    continue;
                                case "refAbsAppDetail":
                                    continue;
                            }

                            historyList.Add(h);
                        }
                    }
                }
            }

            // OrderBy is stable, so entries with the same Created time keep the order in which
            // they were gathered above.
            return Content(JsonConvert.SerializeObject(historyList.OrderBy(t => t.Created)), application_json);
        }
        

        /// <summary>
        /// Returns false when the project is inactive, its end date lies before today, or the given
        /// work operation is inactive. An unknown project or work operation id counts as active
        /// because of DefaultIfEmpty(true), and a null end date counts as open. An end date equal
        /// to today still counts as active.
        /// </summary>
        private bool IsProjektActive(int refProject, int? refWorkOperations)
        {
            if (!timecardDB.tblPROJECT.Where(t => t.Id == refProject).Select(t => t.Active).DefaultIfEmpty(true).First()) return false;

            DateTime? enddate = timecardDB.tblPROJECT.Where(t => t.Id == refProject).Select(t => t.Enddate).DefaultIfEmpty(DateTime.MaxValue).First();
            if (enddate != null && enddate < DateTime.Today) return false;

            if (refWorkOperations != null)
            {
                if (!timecardDB.tblWORK_OPERATIONS.Where(t => t.Id == refWorkOperations).Select(t => t.Active).DefaultIfEmpty(true).First()) return false;
            }


            return true;
        }
        /// <summary>
        /// Uses only the first absence booking of the booking; with none it leaves the view
        /// unchanged and returns false. Reason, text, duration text and start time are filled, and
        /// true is returned only when the first approval record exists with Temporary false.
        /// </summary>
        private bool SetAbsenceDetails(BookingDetailsView bookingView, tblBOOKING booking)
        {
            bool update = false;
            var absBooking = booking.tblABSENCE_BOOKING.FirstOrDefault();
            if (absBooking != null)
            {

                bookingView.Reason = absBooking.tblABSENCE.Id;
                bookingView.ReasonText = absBooking.tblABSENCE.Name;
                // HasStartTime is set for half days and for percent or minute durations above
                // zero, but never for whole days; a zero duration leaves Duration unset.
                switch ((BookingDuration)absBooking.eDurationState)
                {
                    case BookingDuration.WholeDay:
                        bookingView.Duration = Timerecording.Timerecording.WholeDay;
                        break;
                    case BookingDuration.HalfDay:
                        bookingView.HasStartTime = true;
                        bookingView.Duration = Timerecording.Timerecording.HalfDay;
                        break;
                    case BookingDuration.Percent:
                        if (absBooking.Duration > 0)
                        {
                            bookingView.HasStartTime = true;
                            // The stored value is a percentage here, e.g. 50 becomes "50 %".
                            bookingView.Duration = (absBooking.Duration).ToString() + " %";
                        }
                        break;
                    case BookingDuration.Minute:
                        if (absBooking.Duration > 0)
                        {
                            bookingView.HasStartTime = true;
                            // In this state Duration holds seconds, e.g. 5400 becomes "01:30 h".
                            TimeSpan t = TimeSpan.FromSeconds(absBooking.Duration);
                            bookingView.Duration = t.ToString(@"hh\:mm") + " h";
                        }

                        break;
                }

                if (absBooking.StartTime != null)
                {
                    // The start time, when present, is shown as hours and minutes regardless of
                    // the duration state.
                    bookingView.StartTime = absBooking.StartTime.Value.ToString(@"hh\:mm");
                }

                tblABSAPP_BOOKING absAppBooking = absBooking.tblABSAPP_BOOKING.FirstOrDefault();
                if (absAppBooking != null && absAppBooking.Temporary == false)
                {
                    update = true;
                }
            }

            return update;
        }
        private void SetAbsenceRange(BookingDetailsView bookingView, tblBOOKING booking)
        {
            // Both limits come from DbHelper.GetLimitDate for the booking's date and person,
            // called with -1 for the start date and 1 for the end date.
            bookingView.StartDate = DbHelper.GetLimitDate(timecardDB, booking.BookingTime.Date, booking.refPerson, booking, -1);
            bookingView.EndDate = DbHelper.GetLimitDate(timecardDB, booking.BookingTime.Date, booking.refPerson, booking, 1);
        }

    }
}
