using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Mvc;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class TimerecordingController
    {
        /// <summary>
        /// The employee after Id in the order of the names (see GetEmployeeOrdered), the counterpart
        /// of GetPreviousEmployee.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.EmployeeListTimeManagement, Operations = Operation.View, Order = 0)]
        [TcUserAuthorizationFilter(Function = Function.PortalEmployeeList, Operations = Operation.View, Order = 1)]
        public ActionResult GetNextEmployee(int Id, string day, string departments)
        {
            return GetEmployeeOrdered(Id, day, departments, true);
        }

        /// <summary>
        /// The longest working time of a day the law allows (seconds); a day above it is a
        /// violation of the working time.
        /// </summary>
        private const int MaxWorkingTimeOfDay = 10 * 3600;

        /// <summary>
        /// The days from startDate to endDate of the persons the user may see (the month overview's
        /// rights: all employees, or the user and the persons the user leads) that need a look: days
        /// whose come and go bookings do not pair (Type 1), past working days without any booking or
        /// absence (Type 2), days whose working time exceeds the legal maximum (Type 3).
        /// </summary>
        private List<InconsistentBookingView> ListInconsistentBookings(DateTime startDate, DateTime endDate, bool includeInconsistentBooking, bool includeNotBooked, bool includeTimeViolation)
        {
            var webclient = HttpContext.Session["Webclient"] as Webclient;
            bool allEmployees = webclient.IsFunctionAllowed(Function.TIMERECORDING_MonthOverview, Operation._039);
            bool ledEmployees = webclient.IsFunctionAllowed(Function.TIMERECORDING_MonthOverview, Operation._057);
            List<int> persons = DbHelper.GetAllowedPersons(timecardDB, allEmployees, ledEmployees, true);
            DateTime first = startDate.Date, last = endDate.Date;
            DateTime yesterday = DateTime.Today.AddDays(-1);

            var days = new List<Tuple<int, DateTime, int, string>>();
            if (includeInconsistentBooking)
            {
                foreach (var day in timecardDB.viewDAILY_INCONSISTENT.Where(t => persons.Contains(t.refPerson) && t.BalanceDate >= first && t.BalanceDate <= last).ToList()
                    .OrderBy(t => t.BookingTime).GroupBy(t => new { t.refPerson, t.BalanceDate }))
                {
                    string text = string.Join(", ", day.Select(t => t.BookingTime.ToString("HH:mm") + " " + (t.eType == (int)BookingType.Going || t.eType == (int)BookingType.GoingWithReason || t.eType == (int)BookingType.SystemgeneratedGoing
                        ? Timerecording.Timerecording.GoWithoutCome : Timerecording.Timerecording.ComeWithoutGo)));
                    days.Add(Tuple.Create(day.Key.refPerson, day.Key.BalanceDate, 1, text));
                }
            }
            if (includeNotBooked || includeTimeViolation)
            {
                DateTime lastPast = last < yesterday ? last : yesterday;
                foreach (var balance in timecardDB.tblDAILY_BALANCE.Where(t => persons.Contains(t.refPerson) && t.BalanceDate >= first && t.BalanceDate <= lastPast).ToList())
                {
                    if (includeNotBooked && balance.TargetTime > 0 && balance.ActualTime == 0 && balance.AbsenceTime == 0)
                    {
                        DateTime next = balance.BalanceDate.AddDays(1);
                        if (!timecardDB.tblBOOKING.Any(t => t.refPerson == balance.refPerson && t.BookingTime >= balance.BalanceDate && t.BookingTime < next))
                            days.Add(Tuple.Create(balance.refPerson, balance.BalanceDate, 2, Timerecording.Timerecording.NoBookingOnWorkingDay));
                    }
                    if (includeTimeViolation && balance.ActualTime > MaxWorkingTimeOfDay)
                        days.Add(Tuple.Create(balance.refPerson, balance.BalanceDate, 3, Timerecording.Timerecording.WorkingTimeAboveMaximum));
                }
            }

            var result = new List<InconsistentBookingView>();
            foreach (var day in days)
            {
                var person = timecardDB.tblPERSON.Where(t => t.Id == day.Item1).Select(t => new { t.Surname, t.Firstname }).First();
                DbHelper.GetDepartment(timecardDB, day.Item1, day.Item2, out string department);
                result.Add(new InconsistentBookingView
                {
                    PersonId = day.Item1,
                    Name = person.Surname + ", " + person.Firstname,
                    PersonNo = DbHelper.GetPersonalNoString(timecardDB, day.Item1),
                    Department = department,
                    Date = day.Item2,
                    Type = day.Item3,
                    Text = day.Item4,
                });
            }
            result = result.OrderBy(t => t.Date).ThenBy(t => t.Name).ThenBy(t => t.Type).ToList();
            for (int i = 0; i < result.Count; i++)
                result[i].Id = i + 1;
            return result;
        }

        /// <summary>
        /// Whether the month report draws the absence and profile columns wide: each takes the room
        /// of one more column, so they are wide when at least two of the other columns are hidden.
        /// </summary>
        private bool IsAbsenceColumnWide(MonthOverviewColumnsView columns)
        {
            bool[] others = { columns.ShowCOBooking, columns.ShowCORounded, columns.ShowCOEvaluated, columns.ShowGOBooking, columns.ShowGORounded, columns.ShowGOEvaluated,
                columns.ShowBreak, columns.ShowTargetTime, columns.ShowPresent, columns.ShowFlexitimeDay, columns.ShowTimeAdd, columns.ShowFlexitimeAdd, columns.ShowFlexitimeMonth, columns.ShowFlexitimeTotal };
            return others.Count(t => !t) >= 2;
        }

        /// <summary>
        /// A table of the rows: one column a public property of T (of its type; a nullable one of the
        /// underlying type), one row an item.
        /// </summary>
        private static DataTable ConvertToDataTable<T>(List<T> items)
        {
            var table = new DataTable(typeof(T).Name);
            var properties = typeof(T).GetProperties();
            foreach (var property in properties)
                table.Columns.Add(property.Name, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
            foreach (var item in items)
                table.Rows.Add(properties.Select(p => p.GetValue(item) ?? DBNull.Value).ToArray());
            return table;
        }
    }
}
