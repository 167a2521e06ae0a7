/*
 * Serves one employee's bookings for one day as JSON for a DevExtreme grid, and accepts posted
 * manual bookings. GetBookings reads the session Webclient's read-all and read-group rights and
 * asks the database which persons those rights allow. It rejects any employee outside that set
 * before parsing the date and loading that day's bookings. Both add actions pass the posted
 * booking to a shared helper with different flag pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Brabenia.TimeCard.Timerecording;
using Microsoft.Kiota.Abstractions.Authentication;

using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;

using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public partial class BookingsController : TcDbController
    {
        private const int idWebClient = 3;
        private const int idApp = 6;
        private const int idAppOffline = 11;
        private const string application_json = "application/json";

        [TcUserAuthorizationFilter(Function = Function.Program_Editors_EmployeeBookings, Operations = Operation.READ)]
        public ActionResult GetBookings(DataSourceLoadOptions loadOptions, int employeeID, string date, bool? includeDeletedBookings, bool? corrBookings)
        {
            try
            {
                var bookingViews = new List<BookingView>();
                // The format string is passed to the database call, which uses it for the booking
                // times; seconds appear only when ShowSeconds is true.
                var secondsString = ShowSeconds() ? "H:mm:ss" : "H:mm";

                // IDs outside 1 to 999999 skip loading, so the grid gets an empty result rather
                // than an error.
                if (employeeID > 0 && employeeID < 1000000)
                {
                    var webclient = Session["Webclient"] as Webclient;
                    var viewAll = webclient.IsFunctionAllowed(Function.Program_Editors_EmployeeBookings, Operation.READ_ALL);
                    var viewGrp = webclient.IsFunctionAllowed(Function.Program_Editors_EmployeeBookings, Operation.READ_GROUP);
                    var allowedPersons = timecardDB.GetAllowedPersons(viewAll, viewGrp, false);

                    if (!allowedPersons.Contains(employeeID))
                        throw new Exception(Timerecording.Timerecording.ErrorViewingBookingData);

                    // The date is split on slashes and read as year, month, day; a malformed part
                    // makes int.Parse or the DateTime constructor throw, which the catch below
                    // reports.
                    var newDate = date.Split('/');
                    if (employeeID >= 0 || newDate.Length == 3)
                    {
                        var year = int.Parse(newDate[0]);
                        var month = int.Parse(newDate[1]);
                        var day = int.Parse(newDate[2]);

                        var dateToGetBookings = new DateTime(year, month, day).Date;
                        bookingViews = timecardDB.GetBookingsForUI(employeeID, dateToGetBookings, secondsString, includeDeletedBookings, corrBookings);
                    }
                }
                // Bookings whose Info equals "-:--:--" are dropped before DataSourceLoader applies
                // the grid's paging, sorting and filtering from loadOptions.
                return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(bookingViews.Where(t => t.Info != "-:--:--"), loadOptions),
                    Formatting.None), application_json);
            }
            catch (Exception ex)
            {
                // Failures are still returned through Content as JSON, with code 10 and the
                // exception message appended to the error text.
                StatusResult sr = new ErrorResultView
                {
                    Code = 10,
                    Text = Timerecording.Timerecording.ErrorReadingBookings + ": " + ex.Message
                };

                return Content(JsonConvert.SerializeObject(sr), application_json);
            }
        }

        [HttpPost]
        public ActionResult AddBookingWithoutCalculation(BookingManualView manualBooking)
        {
            // Both flags are false here, while AddBookingAsync passes both as true.
            return AddBookingInternal(manualBooking, false, false);
        }

        [HttpPost]
        public ActionResult AddBookingAsync(BookingManualView manualBooking)
        {
            return AddBookingInternal(manualBooking, true, true);
        }
    }
}
