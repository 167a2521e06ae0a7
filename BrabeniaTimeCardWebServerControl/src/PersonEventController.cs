/*
 * Serves a page listing birthdays and company anniversaries in five-year steps, for the persons
 * the session user may see, and a download of one such event as an iCalendar file. GetEvents walks
 * the requested range in one-year passes. For each person it asks GetNextEventDate for the next
 * birthday and entry-date anniversary on or after each pass, labels each one with GetPeriod, and
 * hands the list to DevExtreme. Anniversary rows carry the negated person id, and CalendarFile
 * reads that sign back to pick the file name. Both data actions rebuild the allowed-person list
 * from the rights of the Webclient held in session.
 */
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using PersonEvents = Brabenia.TimeCard.PersonEvent.PersonEvent;
using Brabenia.TimeCard.PersonMessage;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class PersonEventController : TcDbController
    {
        #region methods

        [TcUserAuthorizationFilter(Function = Security.Function.PersonEvent, Operations = Security.Operation.Read)]
        public ActionResult Index()
        {
            // ViewBag carries the localized page title and the signed-in person's name to the
            // view.
            ViewBag.PageName = PersonEvents.PersonEventsName;
            ViewBag.Name = Data.Models.DbHelper.GetCurrentPersonName(base.timecardDB);
            return View();
        }

        [TcUserAuthorizationFilter(Function = Security.Function.PersonEvent, Operations = Security.Operation.Read)]
        [HttpGet]
        public ActionResult GetEvents(DataSourceLoadOptions loadOptions, DateTime startDate, DateTime endDate)
        {
            // Rights come from the Webclient kept in session, and the two flags decide, through
            // DbHelper.GetAllowedPersons, whose events are listed.
            Webclient webclient = HttpContext.Session["Webclient"] as Webclient;
            bool readall = webclient.IsFunctionAllowed(Security.Function.PersonEvent, Security.Operation.ReadOtherPersonAll);
            bool readlimited = webclient.IsFunctionAllowed(Security.Function.PersonEvent, Security.Operation.ReadOtherPersonLimited);
            var allowedPersons = Data.Models.DbHelper.GetAllowedPersons(base.timecardDB, readall, readlimited, true);
            var output = new List<PersonEventView>();
            // Sequential row id for the grid. It advances for every event built, including those
            // later dropped for lying past endDate, so the ids in the output can have gaps.
            int eventId = 1;

            // One pass per year starting at startDate, so a range longer than a year still gets
            // each year's occurrence. Example: 2024-03-10 to 2025-06-01 runs passes for 2024-03-10
            // and 2025-03-10, and a 1 May birthday yields 2024-05-01 and 2025-05-01.
            for (DateTime month = startDate.Date; month <= endDate; month = month.AddYears(1))
            {
                foreach (int personId in allowedPersons)
                {
                    // The person is read without change tracking, since it is only displayed here.
                    var person = timecardDB.tblPERSON.AsNoTracking().Where(t => t.Id == personId).FirstOrDefault();
                    if (person != null && !person.Deleted)
                    {
                        var employee = person.tblEMPLOYEE.FirstOrDefault();
                        if (employee != null)
                        {
                            if (employee.DateOfTermination.HasValue)
                            {
                                // A person whose termination date lies before this pass's start
                                // gets neither a birthday nor an anniversary for that pass,
                                // because continue moves on to the next person.
                                if (employee.DateOfTermination.Value < month.Date) continue;
                            }
                        }
                        // birthday
                        DateTime? birthday = GetNextEventDate(person.Birthday, month);
                        if (birthday != null)
                        {
                            // Birthday.Value is present here, because GetNextEventDate returns
                            // null without it. The age is the year difference: born 1990 with the
                            // next birthday in 2025 gives 35.
                            int age = birthday.Value.Year - person.Birthday.Value.Year;
                            string heading = age.ToString() + ". " + PersonEvents.Birthday;
                            var pev = new PersonEventView { Id = eventId, PersonId = person.Id, Event = heading, Date = birthday.Value, Period = GetPeriod(birthday.Value), Firstname = person.Firstname, Surname = person.Surname, PersonNo = Data.Models.DbHelper.GetPersonalNoString(timecardDB, person.Id) };
                            eventId++;
                            // A pass can find a date beyond endDate, for example a December
                            // birthday in the last pass of a range ending in June, so it is
                            // dropped here.
                            if (pev.Date <= endDate) output.Add(pev);
                        }

                        // anniversary
                        if (employee != null)
                        {
                            DateTime? anniversary = GetNextEventDate(employee.DateOfEntry, month);
                            if (anniversary != null)
                            {
                                int years = anniversary.Value.Year - employee.DateOfEntry.Year;
                                // Only whole multiples of five years are shown: entry 2010-04-01
                                // gives 15 on 2025-04-01, while 14 or 16 give nothing. The entry
                                // year itself (0 years) is excluded.
                                if (years > 0 && years % 5 == 0)
                                {
                                    string heading = $"{years} {PersonEvents.CompanyYears}";
                                    // PersonId is negated so that CalendarFile can tell an
                                    // anniversary from a birthday by its sign.
                                    var pev = new PersonEventView { Id = eventId, PersonId = -person.Id, Event = heading, Date = anniversary.Value, Period = GetPeriod(anniversary.Value), Firstname = person.Firstname, Surname = person.Surname, PersonNo = Data.Models.DbHelper.GetPersonalNoString(timecardDB, person.Id) };
                                    eventId++;
                                    if (pev.Date <= endDate) output.Add(pev);
                                }
                            }
                        }
                    }
                }
            }
            // DataSourceLoader applies the grid's filter, sort and paging options to the in-memory
            // list before Newtonsoft serializes it.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(output, loadOptions)), "application/json");
        }

        /// <summary>
        /// Accepts an optional DateTime object (could be tblEmployee.DateOfEntry or tblPerson.Birthday) and returns it's next occurrence from the startDate.
        /// </summary>
        private DateTime? GetNextEventDate(DateTime? originalDate, DateTime startDate)
        {
            // No stored date means no event, and both callers rely on the null to skip the row.
            if (!originalDate.HasValue) return null;
            // special logic for Feb 29th
            bool adjusted = false;
            // A 29 February date cannot be built in most years, so it is moved to 28 February for
            // the search and moved one day forward afterwards.
            if (originalDate.Value.Month == 2) if (originalDate.Value.Day == 29)
                {
                    adjusted = true;
                    originalDate = originalDate.Value.AddDays(-1);
                }
            // get nextevent for 28th Feb
            DateTime next = new DateTime(startDate.Date.Year, originalDate.Value.Month, originalDate.Value.Day);
            // A date already past in this year moves to next year. A date equal to startDate is
            // kept, so an event falling on the pass's first day is still found.
            if (next < startDate.Date) next = next.AddYears(1);
            // if it is Feb 28th and the original birthday was Feb 29th, add one more day (and check for leap year), otherwise they won't see Feb 29th 
            if (adjusted)
            {
                next = next.AddDays(1);
                // Example: born 2000-02-29 and searching from 2025-01-10 finds 2025-02-28, one day
                // on is 2025-03-01, so null is returned. Searching from 2024-01-10 finds
                // 2024-02-28 and returns 2024-02-29.
                if (next.Month != 2) return null;       // not a leap year - don't return a date!
            }
            return next;
        }

        /// <summary>
        /// Returns tomorrow, today, yesterday if the event is tomorrow, today or yesterday
        /// Returns thisWeek if the event is this week, nextWeek if the event is next week etc.
        /// 
        /// We use descriptions like today, which if this is showing to a different time zone, may be incorrect. But they get other dates as part of the view, so they can work it out.
        /// </summary>
        private string GetPeriod(DateTime day)
        {
            // Labels go from coarse to fine: month, then week, then day, and each later match
            // overwrites the earlier one. A date matching none of them returns an empty string.
            string period = string.Empty;
            DateTime today = DateTime.Today;
            if ((day - today).TotalDays > 100) return string.Empty; // don't show next year, as we are running out of translated headers

            #region months
            // Month numbers are compared modulo 12 without the year. With today in December, a
            // January date gives (1-12+12)%12 = 1, so NextMonth, and a November date gives 11, so
            // LastMonth.
            if (day.Month == today.Month) period = PersonEvents.ThisMonth;
            else if (((day.Month - today.Month) + 12) % 12 == 1) period = PersonEvents.NextMonth;
            else if (((day.Month - today.Month) + 12) % 12 == 11) period = PersonEvents.LastMonth;
            #endregion

            // Week numbers follow the current culture's week rule and first day of week, so the
            // labels can differ between request cultures.
            CultureInfo cultureInfo = CultureInfo.CurrentCulture;
            int firstWeek = cultureInfo.Calendar.GetWeekOfYear(today, cultureInfo.DateTimeFormat.CalendarWeekRule,
                cultureInfo.DateTimeFormat.FirstDayOfWeek);
            int currentWeek = cultureInfo.Calendar.GetWeekOfYear(day, cultureInfo.DateTimeFormat.CalendarWeekRule,
                cultureInfo.DateTimeFormat.FirstDayOfWeek);
            int lastWeek = cultureInfo.Calendar.GetWeekOfYear(day.AddDays(-7), cultureInfo.DateTimeFormat.CalendarWeekRule,
                cultureInfo.DateTimeFormat.FirstDayOfWeek);
            int weekBeforeLast = cultureInfo.Calendar.GetWeekOfYear(day.AddDays(-14), cultureInfo.DateTimeFormat.CalendarWeekRule,
                cultureInfo.DateTimeFormat.FirstDayOfWeek);
            int nextWeek = cultureInfo.Calendar.GetWeekOfYear(day.AddDays(+7), cultureInfo.DateTimeFormat.CalendarWeekRule,
                cultureInfo.DateTimeFormat.FirstDayOfWeek);
            int weekAfterNext = cultureInfo.Calendar.GetWeekOfYear(day.AddDays(+14), cultureInfo.DateTimeFormat.CalendarWeekRule,
                cultureInfo.DateTimeFormat.FirstDayOfWeek);

            // The event date is shifted, not today. If the event minus 14 days falls in today's
            // week, the event is two weeks ahead: with today Wednesday 12 June and an event on 26
            // June, 26−14 = 12 June shares today's week, so WeekAfterNext.
            if (firstWeek == weekBeforeLast)
            {
                period = PersonEvents.WeekAfterNext;
            }
            else if (firstWeek == lastWeek)
            {
                period = PersonEvents.NextWeek;
            }
            else if (currentWeek == firstWeek)
            {
                period = PersonEvents.ThisWeek;
            }
            else if (firstWeek == nextWeek)
            {
                period = PersonEvents.LastWeek;
            }
            else if (firstWeek == weekAfterNext)
            {
                period = PersonEvents.WeekBeforeLast;
            }

            // Day labels take precedence over week and month labels. The comparison is exact, so
            // day must carry no time part, as the dates from GetNextEventDate do.
            if (day == today.AddDays(2)) period = PersonEvents.DayAfterTomorrow;
            else if (day == today.AddDays(1)) period = PersonEvents.Tomorrow;
            else if (day == today) period = PersonEvents.Today;
            else if (day == today.AddDays(-1)) period = PersonEvents.Yesterday;
            else if (day == today.AddDays(-2)) period = PersonEvents.DayBeforeYesterday;

            return period;
        }

        [TcUserAuthorizationFilter(Function = Security.Function.PersonEvent, Operations = Security.Operation.Read)]
        public ActionResult CalendarFile(int id, string date, string text)
        {
            // Negative ids come from the anniversary rows of GetEvents. The absolute value is the
            // person id, and the sign is kept only for the file name.
            int idPositiv = id > 0 ? id : -id;
            Webclient webclient = HttpContext.Session["Webclient"] as Webclient;
            bool readall = webclient.IsFunctionAllowed(Security.Function.PersonEvent, Security.Operation.ReadOtherPersonAll);
            bool readlimited = webclient.IsFunctionAllowed(Security.Function.PersonEvent, Security.Operation.ReadOtherPersonLimited);
            var allowedPersons = Data.Models.DbHelper.GetAllowedPersons(base.timecardDB, readall, readlimited, true);
            // Same rights check as GetEvents, so a person outside the allowed list raises an error
            // instead of producing a file.
            if (!allowedPersons.Contains(idPositiv)) throw new Exception(PersonEvents.ErrorMissingRights);

            // Throws FormatException for anything but yyyy-MM-dd. The date is that of the clicked
            // row, whether birthday or anniversary.
            DateTime birthday = DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var person = base.timecardDB.tblPERSON.Where(t => t.Id == idPositiv).FirstOrDefault();
            if (person == null) throw new Exception(PersonEvents.ErrorInvalidPerson);
            DateTime startdate = birthday;
            // All-day event: DTEND is the following day, since an iCalendar date end is exclusive.
            DateTime enddate = birthday.AddDays(1);
            string name = string.Empty;
            // Trim removes the leading space when Title is empty. NamePrefix sits between first
            // name and surname only when it is present.
            if (string.IsNullOrEmpty(person.NamePrefix))
                name = (person.Title + " " + person.Firstname + " " + person.Surname).Trim();
            else
                name = (person.Title + " " + person.Firstname + " " + person.NamePrefix + " " + person.Surname).Trim();
            string text1 = @"BEGIN:VCALENDAR" + Environment.NewLine;
            text1 += @"VERSION:2.0" + Environment.NewLine;
            text1 += @"PRODID: timeCard" + Environment.NewLine;
            text1 += @"METHOD: PUBLISH" + Environment.NewLine;
            text1 += @"BEGIN:VEVENT" + Environment.NewLine;
            text1 += @"STATUS:CONFIRMED" + Environment.NewLine;
            text1 += @"LOCATION:" + Environment.NewLine;
            text1 += @"SUMMARY:" + name + ": " + text + Environment.NewLine;
            text1 += @"DESCRIPTION:timeCard " + PersonEvents.EmployeeEvent + " " + text + Environment.NewLine;
            text1 += @"CLASS: PUBLIC" + Environment.NewLine;
            text1 += @"DTSTART;VALUE=DATE:" + startdate.ToString("yyyyMMdd") + Environment.NewLine; // 19970101T180000
            text1 += @"DTEND;VALUE=DATE:" + enddate.ToString("yyyyMMdd") + Environment.NewLine;
            // DTSTAMP is the server's local time, written without a UTC marker.
            text1 += @"DTSTAMP:" + DateTime.Now.ToString("yyyyMMddTHHmmss") + Environment.NewLine;
            text1 += @"END:VEVENT" + Environment.NewLine;
            text1 += @"END:VCALENDAR" + Environment.NewLine;
            byte[] array = new UTF8Encoding().GetBytes(text1);
            // The file name comes from the sign of id: id -42 gives the localized anniversary text
            // followed by 42.ics.
            string fileName = (id > 0 ? PersonEvents.Birthday : PersonEvents.Anniversary) + idPositiv.ToString() + ".ics";
            return File(array, "application/octet-stream", fileName);
        }
        #endregion
    }
}
