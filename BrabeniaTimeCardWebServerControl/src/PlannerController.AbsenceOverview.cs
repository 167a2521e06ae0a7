/*
 * Builds absence-overview grids for the planner from two database queries and returns them as
 * lists of AbsenceOverview rows. GetAbsOvrYearPerson returns one row per month of a year for a
 * single person. GetAbsOvrPersonAll returns one row per person for a single month. Both read the
 * elevated flag from the session's Webclient and the current person id from DbHelper, and pass
 * them to the query together with the options string and a length-checked absence filter. Each
 * result row is then mapped in memory into the same shape: person data, 31 day cells and a block
 * of three sums.
 */
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Web.Http;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class PlannerController : TcDbController
    {
        /// <summary>
        /// Returns the year view for the person nPerson. Each result row stands for one month of
        /// the year: its month number comes back in the monthId column, and the month's name goes
        /// in the slot that the all-persons view uses for the department. year, nPerson, options
        /// and isAlt go to getAbsOvrYearData unchanged. absFilter is forwarded only if its length
        /// passes the check below. The list is built in full before it is returned, so the query
        /// has already run when the method ends.
        /// </summary>
        public List<AbsenceOverview> GetAbsOvrYearPerson(int year, int nPerson, string options, string absFilter, int? absenceTypes,
            string absenceIds, int? isAlt)
        {
            // The session entry is read with an as-cast. If the session holds no "Webclient"
            // entry, or holds an object of another type, webClient is null and the Elevated read
            // on the next line throws a NullReferenceException. A valid Webclient must therefore
            // be stored in the session before this endpoint is called.
            Webclient webClient = Session["Webclient"] as Webclient;
            // The flag is read once and passed to the query together with the current person id.
            // This method does no filtering of its own by either value, so any difference in what
            // an elevated client sees comes from the database result.
            bool bElevated = webClient.Elevated;
            // Always 0, and handed to the query in the position right after options.
            // GetAbsOvrPersonAll sends the same 0 in the same relative position. Changing it
            // changes what the database receives, not anything in this method.
            int nZero = 0;
            // Keeps absFilter only when its length is between 3 and 150 characters, inclusive. For
            // example, "ab" (length 2) is dropped, "abc" (length 3) is kept, and a 151-character
            // string is dropped. A null filter skips the check because of the short-circuit &&,
            // and it reaches the query as null just like a rejected one. The same rule appears in
            // GetAbsOvrPersonAll, so a change here should be mirrored there.
            if ((absFilter != null) && ((absFilter.Length < 3) || (absFilter.Length > 150))) { 
                // A rejected filter is sent as null, not as an empty string. The query therefore
                // cannot tell a too-short or too-long filter apart from no filter at all.
                absFilter = null; 
            }
            // The result is turned into an enumerable first, so the Select projection runs in
            // memory in C# and can call CultureInfo and make casts per row. For each row,
            // PersonData.departmentName gets the month name for monthId in the current thread
            // culture: monthId 3 under an English culture gives "March". GetMonthName accepts only
            // 1 to 13, so any other monthId throws. Each DayN cell repeats the row Id and monthId
            // and sets ColumnCount to N, from 1 to 31. AbsSumData copies the three sum columns.
            // ToList then materialises every row.
            return timecardDB.getAbsOvrYearData(year, nPerson, DbHelper.GetCurrentPersonId(timecardDB), bElevated, isAlt, options, nZero, absFilter)
                .AsEnumerable().Select(p => new AbsenceOverview
                {
                    Id = (int)p.Id,
                    PersonData = new AbsenceOverviewPerson
                    {
                        Id = (int)p.Id,
                        departmentName = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName((int)p.monthId),
                    },
                    Day1 = new AbsenceOverviewDayData
                    { 
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 1,
                        BackGroundInfo = p.Day1DayInfos,
                        BackGroundColorCSS = p.Day1DayColors,
                        AbsenceCircle = p.Day1CircleData,
                        AbsenceInfo = p.Day1CircleInfo,
                    },
                    Day2 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 2,
                        BackGroundInfo = p.Day2DayInfos,
                        BackGroundColorCSS = p.Day2DayColors,
                        AbsenceCircle = p.Day2CircleData,
                        AbsenceInfo = p.Day2CircleInfo,
                    },
                    Day3 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 3,
                        BackGroundInfo = p.Day3DayInfos,
                        BackGroundColorCSS = p.Day3DayColors,
                        AbsenceCircle = p.Day3CircleData,
                        AbsenceInfo = p.Day3CircleInfo,
                    },
                    Day4 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 4,
                        BackGroundInfo = p.Day4DayInfos,
                        BackGroundColorCSS = p.Day4DayColors,
                        AbsenceCircle = p.Day4CircleData,
                        AbsenceInfo = p.Day4CircleInfo,
                    },
                    Day5 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 5,
                        BackGroundInfo = p.Day5DayInfos,
                        BackGroundColorCSS = p.Day5DayColors,
                        AbsenceCircle = p.Day5CircleData,
                        AbsenceInfo = p.Day5CircleInfo,
                    },
                    Day6 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 6,
                        BackGroundInfo = p.Day6DayInfos,
                        BackGroundColorCSS = p.Day6DayColors,
                        AbsenceCircle = p.Day6CircleData,
                        AbsenceInfo = p.Day6CircleInfo,
                    },
                    Day7 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 7,
                        BackGroundInfo = p.Day7DayInfos,
                        BackGroundColorCSS = p.Day7DayColors,
                        AbsenceCircle = p.Day7CircleData,
                        AbsenceInfo = p.Day7CircleInfo,
                    },
                    Day8 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 8,
                        BackGroundInfo = p.Day8DayInfos,
                        BackGroundColorCSS = p.Day8DayColors,
                        AbsenceCircle = p.Day8CircleData,
                        AbsenceInfo = p.Day8CircleInfo,
                    },
                    Day9 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 9,
                        BackGroundInfo = p.Day9DayInfos,
                        BackGroundColorCSS = p.Day9DayColors,
                        AbsenceCircle = p.Day9CircleData,
                        AbsenceInfo = p.Day9CircleInfo,
                    },
                    Day10 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 10,
                        BackGroundInfo = p.Day10DayInfos,
                        BackGroundColorCSS = p.Day10DayColors,
                        AbsenceCircle = p.Day10CircleData,
                        AbsenceInfo = p.Day10CircleInfo,
                    },
                    Day11 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 11,
                        BackGroundInfo = p.Day11DayInfos,
                        BackGroundColorCSS = p.Day11DayColors,
                        AbsenceCircle = p.Day11CircleData,
                        AbsenceInfo = p.Day11CircleInfo,
                    },
                    Day12 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 12,
                        BackGroundInfo = p.Day12DayInfos,
                        BackGroundColorCSS = p.Day12DayColors,
                        AbsenceCircle = p.Day12CircleData,
                        AbsenceInfo = p.Day12CircleInfo,
                    },
                    Day13 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 13,
                        BackGroundInfo = p.Day13DayInfos,
                        BackGroundColorCSS = p.Day13DayColors,
                        AbsenceCircle = p.Day13CircleData,
                        AbsenceInfo = p.Day13CircleInfo,
                    },
                    Day14 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 14,
                        BackGroundInfo = p.Day14DayInfos,
                        BackGroundColorCSS = p.Day14DayColors,
                        AbsenceCircle = p.Day14CircleData,
                        AbsenceInfo = p.Day14CircleInfo,
                    },
                    Day15 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 15,
                        BackGroundInfo = p.Day15DayInfos,
                        BackGroundColorCSS = p.Day15DayColors,
                        AbsenceCircle = p.Day15CircleData,
                        AbsenceInfo = p.Day15CircleInfo,
                    },
                    Day16 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 16,
                        BackGroundInfo = p.Day16DayInfos,
                        BackGroundColorCSS = p.Day16DayColors,
                        AbsenceCircle = p.Day16CircleData,
                        AbsenceInfo = p.Day16CircleInfo,
                    },
                    Day17 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 17,
                        BackGroundInfo = p.Day17DayInfos,
                        BackGroundColorCSS = p.Day17DayColors,
                        AbsenceCircle = p.Day17CircleData,
                        AbsenceInfo = p.Day17CircleInfo,
                    },
                    Day18 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 18,
                        BackGroundInfo = p.Day18DayInfos,
                        BackGroundColorCSS = p.Day18DayColors,
                        AbsenceCircle = p.Day18CircleData,
                        AbsenceInfo = p.Day18CircleInfo,
                    },
                    Day19 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 19,
                        BackGroundInfo = p.Day19DayInfos,
                        BackGroundColorCSS = p.Day19DayColors,
                        AbsenceCircle = p.Day19CircleData,
                        AbsenceInfo = p.Day19CircleInfo,
                    },
                    Day20 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 20,
                        BackGroundInfo = p.Day20DayInfos,
                        BackGroundColorCSS = p.Day20DayColors,
                        AbsenceCircle = p.Day20CircleData,
                        AbsenceInfo = p.Day20CircleInfo,
                    },
                    Day21 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 21,
                        BackGroundInfo = p.Day21DayInfos,
                        BackGroundColorCSS = p.Day21DayColors,
                        AbsenceCircle = p.Day21CircleData,
                        AbsenceInfo = p.Day21CircleInfo,
                    },
                    Day22 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 22,
                        BackGroundInfo = p.Day22DayInfos,
                        BackGroundColorCSS = p.Day22DayColors,
                        AbsenceCircle = p.Day22CircleData,
                        AbsenceInfo = p.Day22CircleInfo,
                    },
                    Day23 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 23,
                        BackGroundInfo = p.Day23DayInfos,
                        BackGroundColorCSS = p.Day23DayColors,
                        AbsenceCircle = p.Day23CircleData,
                        AbsenceInfo = p.Day23CircleInfo,
                    },
                    Day24 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 24,
                        BackGroundInfo = p.Day24DayInfos,
                        BackGroundColorCSS = p.Day24DayColors,
                        AbsenceCircle = p.Day24CircleData,
                        AbsenceInfo = p.Day24CircleInfo,
                    },
                    Day25 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 25,
                        BackGroundInfo = p.Day25DayInfos,
                        BackGroundColorCSS = p.Day25DayColors,
                        AbsenceCircle = p.Day25CircleData,
                        AbsenceInfo = p.Day25CircleInfo,
                    },
                    Day26 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 26,
                        BackGroundInfo = p.Day26DayInfos,
                        BackGroundColorCSS = p.Day26DayColors,
                        AbsenceCircle = p.Day26CircleData,
                        AbsenceInfo = p.Day26CircleInfo,
                    },
                    Day27 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 27,
                        BackGroundInfo = p.Day27DayInfos,
                        BackGroundColorCSS = p.Day27DayColors,
                        AbsenceCircle = p.Day27CircleData,
                        AbsenceInfo = p.Day27CircleInfo,
                    },
                    Day28 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 28,
                        BackGroundInfo = p.Day28DayInfos,
                        BackGroundColorCSS = p.Day28DayColors,
                        AbsenceCircle = p.Day28CircleData,
                        AbsenceInfo = p.Day28CircleInfo,
                    },
                    Day29 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 29,
                        BackGroundInfo = p.Day29DayInfos,
                        BackGroundColorCSS = p.Day29DayColors,
                        AbsenceCircle = p.Day29CircleData,
                        AbsenceInfo = p.Day29CircleInfo,
                    },
                    Day30 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 30,
                        BackGroundInfo = p.Day30DayInfos,
                        BackGroundColorCSS = p.Day30DayColors,
                        AbsenceCircle = p.Day30CircleData,
                        AbsenceInfo = p.Day30CircleInfo,
                    },
                    Day31 = new AbsenceOverviewDayData
                    {
                        Id = (int)p.Id,
                        DepartmentId = (int)p.monthId,
                        ColumnCount = 31,
                        BackGroundInfo = p.Day31DayInfos,
                        BackGroundColorCSS = p.Day31DayColors,
                        AbsenceCircle = p.Day31CircleData,
                        AbsenceInfo = p.Day31CircleInfo,
                    },
                    AbsSumData = new AbsenceOverviewAbsSum
                    {
                        Id = (int)p.Id,
                        depId = (int)p.monthId,
                        sumCol1 = (int)p.absSumCol1,
                        sumCol2 = (int)p.absSumCol2,
                        sumCol3 = (int)p.absSumCol3
                    }
                }).ToList();
        }

        /// <summary>
        /// Returns the month view for all persons visible to the caller: each result row is one
        /// person, with name, personal number, recording begin, termination date, department and
        /// the department's start and end. The month is the one that contains date, or the current
        /// month when date is null. The absence filter follows the same length rule as in the year
        /// view. personsFilter and isAlt are replaced before the query runs, so the values the
        /// caller passes for them have no effect on the result.
        /// </summary>
        public List<AbsenceOverview> GetAbsOvrPersonAll(string date, string options, string absFilter, string personsFilter, int? isAlt)
        {
            // Same session lookup as in the year view. A missing or wrongly typed "Webclient"
            // session entry makes webClient null, and the Elevated read further down then throws a
            // NullReferenceException.
            Webclient webClient = Session["Webclient"] as Webclient;
            // Falls back to the server's local current date, so a request with no date shows the
            // month in which the server handles it.
            DateTime dtFirstDate = DateTime.Today;
            // DateTime.Parse uses the current thread culture. The same text can therefore be read
            // as a different day and month under another culture, and text that can't be parsed
            // throws a FormatException instead of falling back to today.
            if (date != null) { dtFirstDate = DateTime.Parse(date); }
            // Drops any time-of-day part from the parsed value. The result is midnight, so the
            // first-of-month date passed to the query carries no hours.
            dtFirstDate = dtFirstDate.Date;
            // get the first day of the month
            dtFirstDate = dtFirstDate.AddDays(1 - dtFirstDate.Day);
            // Read before the query and passed on with the current person id. As in the year view,
            // this method does no filtering of its own by either value.
            bool bElevated = webClient.Elevated;
            // DaysInMonth minus one is the offset from the first day of the month to its last day.
            // For a 31-day month nDays is 30, and the first date plus 30 days is the 31st. For a
            // 30-day month it is 29, and for February it is 27, or 28 in a leap year. The day
            // cells always run to Day31, so cells past the month's length depend only on what the
            // query returns for them.
            int nDays = (DateTime.DaysInMonth(dtFirstDate.Year, dtFirstDate.Month) - 1);
            // Always 0, sent in the position after options, matching the constant the year view
            // sends.
            int nZero = 0;
            // The same 3-to-150 character rule as in the year view: a shorter or longer filter is
            // replaced by null, and a null filter passes through unchanged.
            if ((absFilter != null) && ((absFilter.Length < 3) || (absFilter.Length > 150))) {  absFilter = null; }
            // Whatever the caller sends in personsFilter is replaced here, so the query always
            // receives null in that position from this method.
            personsFilter = null;
            // isAlt is fixed to 2 for every call from this method, whatever the caller passes,
            // including null. The value the query receives therefore never varies from this
            // endpoint.
            isAlt = 2;
            // As in the year view, the projection runs in memory and ToList materialises all rows
            // before returning. Fullname joins first and last name with one space; because C#
            // string concatenation treats null as empty, a missing first name gives a leading
            // space. Every DayN cell and AbsSumData carry the person Id and the department id from
            // DepId, not a month id, and ColumnCount again runs from 1 to 31 to give each cell its
            // day position.
            return timecardDB.getAbsOvrPersonAll(dtFirstDate, nDays, DbHelper.GetCurrentPersonId(timecardDB), bElevated, options, nZero, absFilter, personsFilter, isAlt)
                .AsEnumerable().Select(p => new AbsenceOverview
            {
                Id = (int)p.Id,
                PersonData = new AbsenceOverviewPerson
                {
                    Id = (int)p.Id,
                    Firstname = p.Firstname,
                    Lastname = p.Lastname,
                    Fullname = p.Firstname + " " + p.Lastname,
                    PersonalNo = p.PersonalNo.ToString(),
                    erfBeginn = (DateTime)p.RecordingBegin,
                    terminDate = (DateTime)p.DateOfTermination,
                    departmentName = p.Department,
                    depStart = (DateTime)p.DepStart,
                    depEnd = (DateTime)p.DepEnd,
                },
                Day1 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 1,
                    BackGroundInfo = p.Day1DayInfos,
                    BackGroundColorCSS = p.Day1DayColors,
                    AbsenceCircle = p.Day1CircleData,
                    AbsenceInfo = p.Day1CircleInfo,
                },
                Day2 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 2,
                    BackGroundInfo = p.Day2DayInfos,
                    BackGroundColorCSS = p.Day2DayColors,
                    AbsenceCircle = p.Day2CircleData,
                    AbsenceInfo = p.Day2CircleInfo,
                },
                Day3 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 3,
                    BackGroundInfo = p.Day3DayInfos,
                    BackGroundColorCSS = p.Day3DayColors,
                    AbsenceCircle = p.Day3CircleData,
                    AbsenceInfo = p.Day3CircleInfo,
                },
                Day4 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 4,
                    BackGroundInfo = p.Day4DayInfos,
                    BackGroundColorCSS = p.Day4DayColors,
                    AbsenceCircle = p.Day4CircleData,
                    AbsenceInfo = p.Day4CircleInfo,
                },
                Day5 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 5,
                    BackGroundInfo = p.Day5DayInfos,
                    BackGroundColorCSS = p.Day5DayColors,
                    AbsenceCircle = p.Day5CircleData,
                    AbsenceInfo = p.Day5CircleInfo,
                },
                Day6 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 6,
                    BackGroundInfo = p.Day6DayInfos,
                    BackGroundColorCSS = p.Day6DayColors,
                    AbsenceCircle = p.Day6CircleData,
                    AbsenceInfo = p.Day6CircleInfo,
                },
                Day7 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 7,
                    BackGroundInfo = p.Day7DayInfos,
                    BackGroundColorCSS = p.Day7DayColors,
                    AbsenceCircle = p.Day7CircleData,
                    AbsenceInfo = p.Day7CircleInfo,
                },
                Day8 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 8,
                    BackGroundInfo = p.Day8DayInfos,
                    BackGroundColorCSS = p.Day8DayColors,
                    AbsenceCircle = p.Day8CircleData,
                    AbsenceInfo = p.Day8CircleInfo,
                },
                Day9 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 9,
                    BackGroundInfo = p.Day9DayInfos,
                    BackGroundColorCSS = p.Day9DayColors,
                    AbsenceCircle = p.Day9CircleData,
                    AbsenceInfo = p.Day9CircleInfo,
                },
                Day10 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 10,
                    BackGroundInfo = p.Day10DayInfos,
                    BackGroundColorCSS = p.Day10DayColors,
                    AbsenceCircle = p.Day10CircleData,
                    AbsenceInfo = p.Day10CircleInfo,
                },
                Day11 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 11,
                    BackGroundInfo = p.Day11DayInfos,
                    BackGroundColorCSS = p.Day11DayColors,
                    AbsenceCircle = p.Day11CircleData,
                    AbsenceInfo = p.Day11CircleInfo,
                },
                Day12 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 12,
                    BackGroundInfo = p.Day12DayInfos,
                    BackGroundColorCSS = p.Day12DayColors,
                    AbsenceCircle = p.Day12CircleData,
                    AbsenceInfo = p.Day12CircleInfo,
                },
                Day13 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 13,
                    BackGroundInfo = p.Day13DayInfos,
                    BackGroundColorCSS = p.Day13DayColors,
                    AbsenceCircle = p.Day13CircleData,
                    AbsenceInfo = p.Day13CircleInfo,
                },
                Day14 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 14,
                    BackGroundInfo = p.Day14DayInfos,
                    BackGroundColorCSS = p.Day14DayColors,
                    AbsenceCircle = p.Day14CircleData,
                    AbsenceInfo = p.Day14CircleInfo,
                },
                Day15 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 15,
                    BackGroundInfo = p.Day15DayInfos,
                    BackGroundColorCSS = p.Day15DayColors,
                    AbsenceCircle = p.Day15CircleData,
                    AbsenceInfo = p.Day15CircleInfo,
                },
                Day16 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 16,
                    BackGroundInfo = p.Day16DayInfos,
                    BackGroundColorCSS = p.Day16DayColors,
                    AbsenceCircle = p.Day16CircleData,
                    AbsenceInfo = p.Day16CircleInfo,
                },
                Day17 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 17,
                    BackGroundInfo = p.Day17DayInfos,
                    BackGroundColorCSS = p.Day17DayColors,
                    AbsenceCircle = p.Day17CircleData,
                    AbsenceInfo = p.Day17CircleInfo,
                },
                Day18 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 18,
                    BackGroundInfo = p.Day18DayInfos,
                    BackGroundColorCSS = p.Day18DayColors,
                    AbsenceCircle = p.Day18CircleData,
                    AbsenceInfo = p.Day18CircleInfo,
                },
                Day19 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 19,
                    BackGroundInfo = p.Day19DayInfos,
                    BackGroundColorCSS = p.Day19DayColors,
                    AbsenceCircle = p.Day19CircleData,
                    AbsenceInfo = p.Day19CircleInfo,
                },
                Day20 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 20,
                    BackGroundInfo = p.Day20DayInfos,
                    BackGroundColorCSS = p.Day20DayColors,
                    AbsenceCircle = p.Day20CircleData,
                    AbsenceInfo = p.Day20CircleInfo,
                },
                Day21 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 21,
                    BackGroundInfo = p.Day21DayInfos,
                    BackGroundColorCSS = p.Day21DayColors,
                    AbsenceCircle = p.Day21CircleData,
                    AbsenceInfo = p.Day21CircleInfo,
                },
                Day22 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 22,
                    BackGroundInfo = p.Day22DayInfos,
                    BackGroundColorCSS = p.Day22DayColors,
                    AbsenceCircle = p.Day22CircleData,
                    AbsenceInfo = p.Day22CircleInfo,
                },
                Day23 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 23,
                    BackGroundInfo = p.Day23DayInfos,
                    BackGroundColorCSS = p.Day23DayColors,
                    AbsenceCircle = p.Day23CircleData,
                    AbsenceInfo = p.Day23CircleInfo,
                },
                Day24 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 24,
                    BackGroundInfo = p.Day24DayInfos,
                    BackGroundColorCSS = p.Day24DayColors,
                    AbsenceCircle = p.Day24CircleData,
                    AbsenceInfo = p.Day24CircleInfo,
                },
                Day25 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 25,
                    BackGroundInfo = p.Day25DayInfos,
                    BackGroundColorCSS = p.Day25DayColors,
                    AbsenceCircle = p.Day25CircleData,
                    AbsenceInfo = p.Day25CircleInfo,
                },
                Day26 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 26,
                    BackGroundInfo = p.Day26DayInfos,
                    BackGroundColorCSS = p.Day26DayColors,
                    AbsenceCircle = p.Day26CircleData,
                    AbsenceInfo = p.Day26CircleInfo,
                },
                Day27 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 27,
                    BackGroundInfo = p.Day27DayInfos,
                    BackGroundColorCSS = p.Day27DayColors,
                    AbsenceCircle = p.Day27CircleData,
                    AbsenceInfo = p.Day27CircleInfo,
                },
                Day28 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 28,
                    BackGroundInfo = p.Day28DayInfos,
                    BackGroundColorCSS = p.Day28DayColors,
                    AbsenceCircle = p.Day28CircleData,
                    AbsenceInfo = p.Day28CircleInfo,
                },
                Day29 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 29,
                    BackGroundInfo = p.Day29DayInfos,
                    BackGroundColorCSS = p.Day29DayColors,
                    AbsenceCircle = p.Day29CircleData,
                    AbsenceInfo = p.Day29CircleInfo,
                },
                Day30 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 30,
                    BackGroundInfo = p.Day30DayInfos,
                    BackGroundColorCSS = p.Day30DayColors,
                    AbsenceCircle = p.Day30CircleData,
                    AbsenceInfo = p.Day30CircleInfo,
                },
                Day31 = new AbsenceOverviewDayData
                {
                    Id = (int)p.Id,
                    DepartmentId = (int)p.DepId,
                    ColumnCount = 31,
                    BackGroundInfo = p.Day31DayInfos,
                    BackGroundColorCSS = p.Day31DayColors,
                    AbsenceCircle = p.Day31CircleData,
                    AbsenceInfo = p.Day31CircleInfo,
                },
                AbsSumData = new AbsenceOverviewAbsSum
                {
                    Id = (int)p.Id,
                    depId = (int)p.DepId,
                    sumCol1 = (int)p.absSumCol1,
                    sumCol2 = (int)p.absSumCol2,
                    sumCol3 = (int)p.absSumCol3
                }
            }).ToList();
        }

    }
}
