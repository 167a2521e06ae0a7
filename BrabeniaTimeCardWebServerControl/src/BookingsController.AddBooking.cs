/*
 * Handles manual booking requests for the bookings controller. AddBooking hands its work to a
 * shared internal routine. PostChangesForAddBooking runs the follow-up work after a booking is
 * added: it optionally recalculates balances and notifies clients, then stores a German
 * notification text describing the new booking. Recalculate reruns one person's daily balances,
 * and GetDetails builds a JSON detail view of one booking. Both actions read the Webclient from
 * session and check the target person against the list DbHelper.GetAllowedPersons returns for the
 * user's see and maintain rights. Recalculate reports a failed check with code 2 and a message,
 * while GetDetails throws.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Brabenia.TimeCard.AbsenceApplication;
using Brabenia.TimeCard.CorrectionApplication;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Timerecording;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Helper;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Validation;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class BookingsController : TcDbController
    {
  
       //-----------------------------------------
        //POST: /Bookings/AddBooking
        [HttpPost]
        public ActionResult AddBooking(BookingManualView manualBooking)
        {
            // Passes all work to AddBookingInternal with the fixed flags true and false; the
            // meaning of those flags is defined in that method.
            return AddBookingInternal(manualBooking, true, false);
        }
        /// <summary>
        /// Runs after a booking has been added, in two stages that each open their own context
        /// inside their own try block. A failed recalculation is logged but does not stop the
        /// notification stage. Errors are logged as fatal and never rethrown, so the caller gets no
        /// signal of failure.
        /// </summary>
        private void PostChangesForAddBooking(PostChangesActionParameter parameter)
        {
            // The null-conditional keeps this start log line from throwing when parameter is null;
            // that case is handled just below.
            log.Debug($"PostChangesForAddBooking starting: {parameter?.personId}");

            PostChangesActionParameterForAddBooking realParameter = null;
            if (parameter == null)
            {
                log.Fatal("Parameter null");
                return;
            }

            try
            {
                // The explicit cast throws when a different PostChangesActionParameter subtype is
                // passed. The catch logs the serialized parameter and stops, because every later
                // step reads fields of the add-booking subtype.
                realParameter = (PostChangesActionParameterForAddBooking)parameter;
            }
            catch (Exception x) 
            {
                log.Fatal($"Error casting parameter {JsonConvert.SerializeObject(parameter)} Reason: {JsonConvert.SerializeObject(x)}");
                return;
            }

            // WithCalculation is read from the base parameter. When it is false, both the balance
            // recalculation and the client notification are skipped.
            if (parameter.WithCalculation)
            {
                try
                {
                    using (var ctx = realParameter.webclient.CreateCtx())
                    {
                        Stopwatch calculationtimer = Stopwatch.StartNew();
                        // Recalculates from midnight of the day before the booking up to the
                        // current clock time one day ahead. Example: a booking on the 10th at
                        // 14:00, with now being the 15th at 09:30, gives the range from the 9th at
                        // 00:00 to the 16th at 09:30.
                        ctx.uspCalculateDailyBalance(realParameter.personId, realParameter.bookingTime.Date.AddDays(-1), DateTime.Now.AddDays(+1), false);
                        calculationtimer.Stop();
                        // Only the stored procedure's run time is measured, in milliseconds, and
                        // it is used just for debug logging.
                        log.Debug("time calculating: " + calculationtimer.ElapsedMilliseconds);

                        // Set notifications
                        ctx.NotifyClients(typeof(tblBOOKING), realParameter.personId);
                    }
                }
                catch (Exception x)
                {
                    log.Fatal($"Error calculating person {JsonConvert.SerializeObject(realParameter)} Reason: {JsonConvert.SerializeObject(x)}");
                }
            }

            // Verification notification on insert
            try
            {
                // A new context is opened here instead of reusing the earlier one, so this stage
                // also runs when the calculation was skipped or failed.
                using (var ctx = realParameter.webclient.CreateCtx())
                {
                    // Notify gates the whole notification stage; when it is false, the context is
                    // opened and disposed without any query.
                    if (realParameter.Notify)
                    {
                        // The booked person is loaded only to build the display name used in the
                        // message text.
                        var person = ctx.tblPERSON.Where(t => t.Id == realParameter.personId).FirstOrDefault();
                        string empname = string.Empty;
                        // The name prefix goes between first name and surname only when it is set.
                        // Trim removes the leading space left by an empty title, e.g. empty title,
                        // first name A and surname B give "A B".
                        if (string.IsNullOrEmpty(person.NamePrefix))
                        {
                            empname = (person.Title + " " + person.Firstname + " " + person.Surname).Trim();
                        }
                        else
                        {
                            empname = (person.Title + " " + person.Firstname + " " + person.NamePrefix + " " + person.Surname).Trim();
                        }

                        // bookingeType selects the message: values 1, 2, 3 and 6 produce a time
                        // booking text, 4 and 5 a project booking text, and any other value adds
                        // no notification.
                        switch (realParameter.bookingeType)
                        {
                            case 1:
                            case 2:
                            case 3:
                            case 6:

                                string text = "Die folgende Zeitbuchung für " + empname + " wurde hinzugefügt:#BR##BR#";
                                // The booking time uses the pattern dd.MM.yyyy HH:mm.ss, so a dot
                                // separates minutes from seconds.
                                text += realParameter.bookingTime.ToString("dd.MM.yyyy HH:mm.ss");

                                // Type 1 appends coming (Kommen) and 2 going (Gehen). Types 6 and
                                // 3 append coming or going with the absence name in parentheses.
                                if (realParameter.bookingeType == 1)
                                {
                                    text += " Kommen";
                                }
                                else if (realParameter.bookingeType == 6)
                                {
                                    text += " Kommen mit Grund (" + realParameter.absenceName + ")";
                                }
                                else if (realParameter.bookingeType == 3)
                                {
                                    text += " Gehen mit Grund (" + realParameter.absenceName + ")";
                                }
                                else if (realParameter.bookingeType == 2)
                                {
                                    text += " Gehen";
                                }

                                // Two #BR# markers separate the time line from the optional
                                // comment and the editor line, in the same way as after the
                                // heading.
                                text += "#BR##BR#";

                                // The comment line is added only when a comment is present.
                                if (!string.IsNullOrEmpty(realParameter.Comment))
                                {
                                    text += "Kommentar: " + realParameter.Comment + "#BR##BR#";
                                }

                                // The editor line names the current person as
                                // DbHelper.GetCurrentPersonName reports it from this context, not
                                // the booked person.
                                text += "Bearbeiter: " + DbHelper.GetCurrentPersonName(ctx);

                                // Time booking texts are stored with notification type 18 for the
                                // booked person, dated to the booking day without its time; the
                                // last argument is passed empty.
                                ctx.uspAddNotification(
                                    18,
                                    realParameter.personId,
                                    realParameter.bookingTime.Date,
                                    text,
                                    string.Empty);
                                break;

                            case 4:
                            case 5:

                                string textProject = "Die folgende Projektbuchung für " + empname + " wurde hinzugefügt:#BR##BR#";
                                textProject += realParameter.bookingTime.ToString("dd.MM.yyyy HH:mm.ss");

                                // Type 4 appends project start (Projektbeginn); any other value
                                // reaching this branch, that is 5, appends project end
                                // (Projektende).
                                if (realParameter.bookingeType == 4)
                                {
                                    textProject += " Projektbeginn";
                                }
                                else
                                {
                                    textProject += " Projektende";

                                }

                                // Project and work operation names are added only when set, so a
                                // booking without an operation ends right after the project name.
                                if (!string.IsNullOrEmpty(realParameter.projectName))
                                {
                                    textProject += " Projekt: " + realParameter.projectName;
                                }
                                if (!string.IsNullOrEmpty(realParameter.workOperationName))
                                {
                                    textProject += ", Tätigkeit: " + realParameter.workOperationName;
                                }

                                textProject += "#BR##BR#";

                                if (!string.IsNullOrEmpty(realParameter.Comment))
                                {
                                    textProject += "Kommentar: " + realParameter.Comment + "#BR##BR#";
                                }

                                textProject += "Bearbeiter: " + DbHelper.GetCurrentPersonName(ctx);

                                // Project booking texts use notification type 19, with the same
                                // person, date and empty last argument as time bookings.
                                ctx.uspAddNotification(
                                    19,
                                    realParameter.personId,
                                    realParameter.bookingTime.Date,
                                    textProject,
                                    string.Empty);
                                break;
                        }
                    }
                }
            }
            catch (Exception x)
            {
                // Any failure in the person lookup, the text building or the stored procedure
                // lands here. The notification is dropped and only logged.
                log.Fatal($"Error notify {JsonConvert.SerializeObject(realParameter)} Reason: {JsonConvert.SerializeObject(x)}");
            }

            log.Debug($"PostChangesForAddBooking ending: {parameter?.personId}");
        }
        //-----------------------------------------
        //GET: /Bookings/Recalculate
        //     /Id
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.EmployeeBookingOfOthers, Operations = Operation.Order2)]
        public ActionResult Recalculate(int Id)
        {
            // Starts as the success answer with code 0. Each check below overwrites code and text
            // with 2 and an error message, then returns early.
            var model = new ErrorResultView()
            {
                Code = 0,
                Text = Timerecording.Timerecording.BalanceRecalculated
            };

            // Check if the user is allowed authorized for this/these person(s)
            Webclient _webclient = Session["Webclient"] as Webclient;
            // Order3 and Order4 are the two rights handed to GetAllowedPersons, with the last
            // argument fixed to false, as in GetDetails.
            bool userAllowedToSeeOthers = _webclient.IsFunctionAllowed(Function.EmployeeBookingOfOthers, Operation.Order3);
            bool userAllowedToMaintainOthers = _webclient.IsFunctionAllowed(Function.EmployeeBookingOfOthers, Operation.Order4);
            List<int> persons = DbHelper.GetAllowedPersons(timecardDB, userAllowedToSeeOthers, userAllowedToMaintainOthers, false);
            // When Id is not among the allowed persons, the action returns before any license
            // check or calculation.
            if (!persons.Contains(Id))
            {
                model.Code = 2;
                model.Text = Timerecording.Timerecording.ErrorMissingRightsBalance;
                return Content(JsonConvert.SerializeObject(model), "application/json");
            }

            // Check if person has active license
            bool useEmployeeLicense = (from t in timecardDB.viewEMPLOYEE
                                       where t.pID == Id
                                       select t.UseEmployeeLicense).DefaultIfEmpty(false).First();
            // A person without a row in viewEMPLOYEE counts as unlicensed, because
            // DefaultIfEmpty(false) yields false for an empty result.
            if (!useEmployeeLicense)
            {
                model.Code = 2;
                model.Text = Timerecording.Timerecording.ErrorBookingAddWithoutLicense;
                return Content(JsonConvert.SerializeObject(model), "application/json");
            }

            // The forward range comes from the setting whose key is
            // viewSettingsKeyname.KeyBalanceFuture. When no row exists or its IntValue is null, 30
            // days are used. Example: with no setting, the calculation runs up to today plus 30
            // days.
            int numberOfDayToCalculateInFuture = (from sett in timecardDB.tblSETTINGS
                                                  where sett.Key.Equals(timecardDB.viewSettingsKeyname.FirstOrDefault().KeyBalanceFuture)
                                                  select sett.IntValue).FirstOrDefault() ?? 30;

            // recalculate on manual balance tuning adds wrong booking to calculate
            timecardDB.uspCalculateDailyBalance(Id, new DateTime(2000, 1, 1), DateTime.Today.AddDays(numberOfDayToCalculateInFuture), false);
            // The success answer is returned after the recalculation, which runs from the fixed
            // early start date up to the forward limit.
            return Content(JsonConvert.SerializeObject(model), "application/json");
        }

        //-----------------------------------------
        //GET: /Bookings/GetDetails
        //     /Id
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.EmployeeBookingOfOthers, Operations = Operation.Order1)]
        public ActionResult GetDetails(int Id)
        {
            // Defaults fill every field, so the JSON has values even for booking types the switch
            // below does not handle. A value of -1 marks no project, work operation or reason.
            var model = new BookingDetailsView()
            {
                Type = 0,
                IsMonthClosed = false,
                Comment = string.Empty,
                Project = -1,
                WorkOperation = -1,
                IsActive = true,
                ProjectName = string.Empty,
                WorkOperationName = string.Empty,
                Reason = -1,
                ReasonText = string.Empty,
                Duration = string.Empty,
                Creator = string.Empty,
                LocationLink = string.Empty,
                LocationLatitude = 0,
                LocationLongitude = 0,
                LocationAccuracy = 0,
                History = null,
                StartDate = DateTime.Today,
                EndDate = DateTime.Today,
                HasStartTime = false,
                StartTime = string.Empty
            };

            // The booking is read without change tracking because the action only reads. A missing
            // id is reported through IsDeleted instead of as an error.
            tblBOOKING booking = (from t in timecardDB.tblBOOKING.AsNoTracking()
                                  where t.Id == Id
                                  select t).FirstOrDefault();

            if (booking == null)
            {
                // Returns the default model with IsDeleted set; this happens before the close date
                // and rights checks below.
                model.IsDeleted = true;
                return Content(JsonConvert.SerializeObject(model), "application/json");
            }

            model.IsDeleted = false;

            //Check if month is closed
            string keyCloseDate = (from t in timecardDB.viewSettingsKeyname
                                   select t.KeyCloseDate).First();

            // The close date is found in two steps: the key name comes from viewSettingsKeyname,
            // and tblSETTINGS holds its DateValue. First throws if either query returns no row.
            DateTime? CloseDate = (from t in timecardDB.tblSETTINGS
                                   where t.Key == keyCloseDate
                                   select t.DateValue).First();

            if (CloseDate != null)
            {
                // Only dates are compared, so bookings on or before the close day count as closed.
                // Example: with the close date at the end of January, a booking on that day at
                // 23:00 is closed and one a day later is not.
                if (booking.BookingTime.Date <= CloseDate.Value.Date)
                {
                    model.IsMonthClosed = true;
                }
                else
                {
                    model.IsMonthClosed = false;
                }
            }
            else
            {
                model.IsMonthClosed = false;
            }


            // For all people of this context, check if the user is supervisor or administrator
            // If he's neither, throw exceptions
            Webclient _webclient = Session["Webclient"] as Webclient;
            bool userAllowedToSeeOthers = _webclient.IsFunctionAllowed(Function.EmployeeBookingOfOthers, Operation.Order3);
            bool userAllowedToMaintainOthers = _webclient.IsFunctionAllowed(Function.EmployeeBookingOfOthers, Operation.Order4);
            List<int> persons = DbHelper.GetAllowedPersons(timecardDB, userAllowedToSeeOthers, userAllowedToMaintainOthers, false);
            // Unlike Recalculate, a missing right here throws instead of returning an error code.
            // refPerson is cast to int for the lookup.
            if (!persons.Contains((int)booking.refPerson))
            {
                throw new Exception(Timerecording.Timerecording.ErrorMissingRightsBookings);
            }

            model.Id = booking.Id;
            model.BookingTime = booking.BookingTime;

            // Only the first extension row is used; it supplies the comment here and the creator,
            // terminal and location further down.
            tblBOOKING_EXT bookingExt = booking.tblBOOKING_EXT.FirstOrDefault();
            if (bookingExt != null)
            {
                if (string.IsNullOrEmpty(bookingExt.Description))
                {
                    model.Comment = string.Empty;
                }
                else
                {
                    // The markers #ABSAPP# and #CORRAPP# in the stored description are replaced by
                    // the localized labels for absence request and correction application.
                    model.Comment = bookingExt.Description.Replace("#ABSAPP#", AbsenceApplication.AbsenceApplication.AbsenceRequest).Replace("#CORRAPP#", CorrectionApplication.CorrectionApplication.CorrApp);
                }
            }

            // The stored eType is mapped to the view's Type numbers 1 to 9. A type not listed
            // leaves Type at its default of 0.
            switch ((BookingType)booking.eType)
            {
                case BookingType.CameIncludingReason:
                    model.Type = 1;
                    break;
                case BookingType.AlreadygWentExcludingReason:
                    model.Type = 2;
                    break;
                case BookingType.ProjectStart:
                    // The project row's Begin flag decides between Type 3 and Type 4, so a
                    // ProjectStart booking whose row has Begin false is shown as type 4.
                    tblPROJECT_BOOKING projectBooking = booking.tblPROJECT_BOOKING.FirstOrDefault();
                    if (projectBooking!=null)
                    {
                        if (projectBooking.Begin)
                        {
                            model.Type = 3;
                        }
                        else
                        {
                            model.Type = 4;
                        }
                        model.Project = projectBooking.refProject;
                        // A missing work operation is shown as -1.
                        model.WorkOperation = projectBooking.refWorkOperations ?? -1;

                        // Names are filled only when IsProjektActive reports the project or
                        // operation as inactive. Fallback labels are used when the project or
                        // operation row no longer exists.
                        model.IsActive = IsProjektActive(projectBooking.refProject, projectBooking.refWorkOperations);
                        if (!model.IsActive)
                        {
                            model.ProjectName = (from t in timecardDB.tblPROJECT
                                                 where t.Id == projectBooking.refProject
                                                 select t.Name).DefaultIfEmpty(Timerecording.Timerecording.UnknownProject).First();

                            model.WorkOperationName = (from t in timecardDB.tblWORK_OPERATIONS
                                                       where t.Id == projectBooking.refWorkOperations
                                                       select t.Name).DefaultIfEmpty(Timerecording.Timerecording.NoWorkoperation).First();
                        }
                    }
                    else
                    {
                        // Without a project row, the booking is shown as a project start with no
                        // project.
                        model.Type = 3;
                        model.Project = -1;
                        model.WorkOperation = -1;
                        model.ProjectName = string.Empty;
                        model.WorkOperationName = string.Empty;
                    }
                    break;

                case BookingType.AbsenceRequest:
                    // SetAbsenceDetails fills the reason fields, and its true result switches the
                    // type from 5 to 6.
                    if (SetAbsenceDetails(model, booking))
                    {
                        model.Type = 6;
                    }
                    else
                    {
                        model.Type = 5;
                    }
                    break;

                case BookingType.AttendanceAbsence:
                    model.Type = 7;
                    SetAbsenceDetails(model, booking);
                    // Attendance absences are the only type that also gets a start and end range,
                    // through SetAbsenceRange.
                    SetAbsenceRange(model, booking);
                    break;
                case BookingType.AbsenceAbsenceBooking:
                    model.Type = 8;
                    SetAbsenceDetails(model, booking);
                    break;
                case BookingType.GoWithReasonPresencecard:
                    model.Type = 9;
                    SetAbsenceDetails(model, booking);
                    break;
                default:
                    break;
            }

            // The creator text is built in stages: a person name with an app or browser suffix, or
            // a retired-employee label when the person row is gone, and then the terminal name.
            if (bookingExt != null)
            {
                if (bookingExt.refExecutingPerson != null)
                {
                    tblPERSON creator = (from t in timecardDB.tblPERSON.AsNoTracking()
                                         where t.Id == bookingExt.refExecutingPerson.Value
                                         select t).FirstOrDefault();

                    if (creator == null)
                    {
                        // When the executing person no longer exists, only ApiMobile gets the app
                        // label; every other subsystem, offline app included, gets the browser
                        // label.
                        if (booking.eSubSystem == (int)SubSystem.ApiMobile)
                        {
                            model.Creator = Timerecording.Timerecording.RetiredEmployeeApp;
                        }
                        else
                        {

                            model.Creator = Timerecording.Timerecording.RetiredEmployeeBrowser;

                        }
                    }
                    else
                    {
                        string creatorName = string.Empty;
                        if (string.IsNullOrEmpty(creator.NamePrefix))
                        {
                            creatorName = (creator.Title + " " + creator.Firstname + " " + creator.Surname).Trim();
                        }
                        else
                        {
                            creatorName = (creator.Title + " " + creator.Firstname + " " + creator.NamePrefix + " " + creator.Surname).Trim();
                        }

                        //If the subsystem is "ApiMobile" the system assumes that the booking has been created via app
                        switch (booking.eSubSystem)
                        {
                            case (int)SubSystem.ApiMobile:
                                model.Creator = creatorName.Trim() + " " + Timerecording.Timerecording.UsingApp;
                                break;
                            case (int)SubSystem.AppMobileOffline:
                                model.Creator = creatorName.Trim() + " " + Timerecording.Timerecording.UsingAppOffline;
                                break;
                            default:
                                model.Creator = creatorName.Trim() + " " + Timerecording.Timerecording.UsingBrowser;
                                break;
                        }

                    }
                }

                // Example: a creator text of X plus the browser suffix, with terminal T, becomes
                // that text followed by (T). With no executing person, the terminal name alone
                // becomes the creator.
                if (string.IsNullOrEmpty(model.Creator))
                {
                    if (!string.IsNullOrEmpty(bookingExt.TerminalName))
                    {
                        model.Creator = bookingExt.TerminalName;
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(bookingExt.TerminalName))
                    {
                        model.Creator = model.Creator + " (" + bookingExt.TerminalName + ")";
                    }

                }

                //Location is stored in details
                if (bookingExt.LocationX != null)
                {
                    // Both coordinates must be present. Y is used as latitude and X as longitude,
                    // each written with six decimals in invariant culture so the separator is a
                    // dot, e.g. 52.5 becomes 52.500000.
                    if (bookingExt.LocationY != null)
                    {
                        // The link is a map search query in the order latitude,longitude. The same
                        // values are also copied to the model as floats.
                        model.LocationLink = "https://www.google.com/maps/search/?api=1&query=" + bookingExt.LocationY.Value.ToString("F6", CultureInfo.InvariantCulture) + "," + bookingExt.LocationX.Value.ToString("F6", CultureInfo.InvariantCulture);
                        model.LocationLatitude = (float)bookingExt.LocationY.Value;
                        model.LocationLongitude = (float)bookingExt.LocationX.Value;
                    }
                }

                if (bookingExt.Accuracy != null)
                {
                    // Accuracy is set only when stored, otherwise it stays at the default of 0.
                    model.LocationAccuracy = (int)bookingExt.Accuracy.Value;
                }
            }
            // Every path that reaches this line returns the filled model as JSON; a failed rights
            // check throws before this point.
            return Content(JsonConvert.SerializeObject(model), "application/json");
        }
    }
}
