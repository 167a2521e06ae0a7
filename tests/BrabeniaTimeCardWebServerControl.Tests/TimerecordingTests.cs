/*
 * Runs the time recording pages end to end through a browser signed in as admin. Each test starts
 * from a new installation's database and sets up a break rule, a working profile, a daily
 * flexitime calculation template and two employees. It then books come and go times, or writes
 * rows straight into the database with SQL, and checks the JSON lists, pages and error codes the
 * endpoints answer. All dates are counted from the first day of last month and its first Monday,
 * so the booked week always lies in a month that has already ended. The helpers Month, Summary and
 * Day always ask for Max's month.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using Xunit;

namespace BrabeniaTimeCardWebServerControl.Tests
{
    /// <summary>
    /// The time recording pages for two employees made on the persons page from the first day of
    /// last month, who work Monday to Friday 8 hours with a break of 30 minutes after 6 hours; Max
    /// has a flexitime template evaluated by the day.
    /// </summary>
    public class TimerecordingTests
    {
        /// <summary>
        /// One hosted application is shared by every test; only its database is reset, in the
        /// constructor.
        /// </summary>
        private readonly WebApplication app = WebApplication.Instance;
        private readonly Browser admin = new Browser();
        /// <summary>
        /// The first day of last month, at midnight.
        /// </summary>
        private static readonly DateTime first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
        /// <summary>
        /// The first Monday on or after first. If first is a Sunday (0), (8 - 0) % 7 = 1 day is
        /// added; if it is a Wednesday (3), 5 days are added; if it is a Monday, (8 - 1) % 7 = 0
        /// days are added. Monday plus six days is always in the same month.
        /// </summary>
        private static readonly DateTime monday = first.AddDays((8 - (int)first.DayOfWeek) % 7);
        private readonly int profile, flexi, max, erika;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test runs on a freshly reset
        /// database with its own ids.
        /// </summary>
        public TimerecordingTests()
        {
            app.NewInstallation();
            admin.SignIn("admin", "admin");
            // The break of 30 minutes after 6 hours. Its id comes from the Id of the answer and is
            // needed by the working profile.
            int pause = admin.Send("/Breaktime/Update", "Id=-1", "Name=Mittag", "Type=1", "FirstTime=06:00", "Duration=30", "IsActive=true").Id;
            profile = admin.Send("/WorkingProfile/Update", WorkingTimeTests.Profile(-1, "Gleitzeit", "GZ", pause)).Id;
            flexi = admin.Send("/CalculationTemplate/Update", "Id=-1", "Name=Gleitzeit täglich", "OrderNo=3", "Type=1", "Period=1", "TargetType=1", "IsActive=true").Id;
            // Max gets the new flexitime template in the first slot and the installation's
            // template 1 in the second, both from the first of last month. This is why Month(1)
            // can read a second account for him.
            max = Employee("Max", "Gleit", "PersonalNo=1001", "TimeRecording.CalculationTemplateId[0]=" + flexi, "TimeRecording.CalculationTemplateId[1]=1", "TimeRecording.CalculationTemplateChanged=true",
                "TimeRecording.DateOfCalculationTemplate=" + D(first), "TimeRecording.HolidayType=2");
            erika = Employee("Erika", "Muster");
        }

        /// <summary>
        /// Creates an employee who enters on the first of last month with the shared working
        /// profile. The extra fields are appended after the defaults, and the new id is returned.
        /// </summary>
        private int Employee(string firstname, string lastname, params string[] fields)
        {
            int id = admin.Send("/Persons/Change", new[] { "Id=-1", "Firstname=" + firstname, "Lastname=" + lastname, "Region=1", "IsEmployee=true", "DateOfEntry=" + D(first),
                "RecordingBegin=" + D(first), "TimeRecording.WorkingProfileId=" + profile, "TimeRecording.HolidayProfileId=1", "TimeRecording.FirstDayOfMonth=1", "IsTimecardUser=false" }.Concat(fields).ToArray()).Id;
            // The license flag is set in the database because the person form does not send it.
            app.Execute("UPDATE tblEMPLOYEE SET UseEmployeeLicense = 1 WHERE refPerson = @p0", id);
            return id;
        }

        /// <summary>
        /// ISO dates, as the forms and queries here expect them; GetBookings instead takes slashes.
        /// </summary>
        private static string D(DateTime day) => day.ToString("yyyy-MM-dd");

        /// <summary>
        /// Type 1 is listed as "Kommen" and type 2 as "Gehen" in the assertions. The time is sent
        /// in the sortable "s" form, for example 2000-01-03T08:00:00.
        /// </summary>
        private ErrorResultView Book(int person, int type, DateTime time)
        {
            return admin.Send("/Bookings/AddBooking", "PersonId=" + person, "Type=" + type, "BookingDate=" + D(time), "BookingTime=" + time.ToString("s"));
        }

        /// <summary>
        /// Any calculation id of 0 or less falls back to Max's own flexitime template.
        /// </summary>
        private List<BalanceListView> Month(int calculation = 0) => admin.Read<PagedData<BalanceListView>>("/Timerecording/GetMonthOverview?personId=" + max + "&date=" + D(first) + "&calculation_id=" + (calculation > 0 ? calculation : flexi)).data;

        private List<SummaryView> Summary() => admin.Read<PagedData<SummaryView>>("/Timerecording/GetMonthSummary?personId=" + max + "&date=" + D(first) + "&calculationId=" + flexi).data;

        /// <summary>
        /// Single throws if the month has no row, or more than one row, for that date.
        /// </summary>
        private BalanceListView Day(DateTime day) => Month().Single(d => d.FullDate == D(day));

        [Fact]
        public void TimeRecordingPageListsThePersonsTheUserMaySeeAndTheirBookings()
        {
            int otto = Employee("Otto", "Neu");
            Book(max, 1, monday.AddHours(8));
            string page = admin.Get("/Timerecording?date=" + D(monday)).Text;
            // The personal number must sit in the table cell right after Max's name.
            Assert.True(new[] { "Gleit, Max</td><td>1001", "Muster, Erika", "Neu, Otto" }.All(page.Contains));
            Assert.Equal("Kommen", admin.Read<PagedData<BookingView>>("/Bookings/GetBookings?employeeID=" + max + "&date=" + monday.ToString("yyyy/MM/dd")).data.Single().Info);

            // Erika may see the persons she leads: herself and Max, not Otto.
            app.Execute("INSERT INTO tblUSERPROFILE (Id, Name) VALUES (2, 'Teamleitung')");
            app.Grant(2, Function.Bookings, Operation.Read);
            // Restricts profile 2 to the persons its users lead.
            app.Execute("UPDATE ltblUSERPROFILE_FUNCTION SET OnlyInferiorEntries = 1 WHERE refUserProfile = 2");
            app.Execute("INSERT INTO tblUSER (UserName, refPerson, PasswordHash, refUserProfile) VALUES ('muster', @p0, @p1, 2)", erika, Brabenia.TimeCard.EntityFramework.UserPassword.Hash("geheim"));
            app.Execute("INSERT INTO tblGROUP (Id, Name) VALUES (50, 'Team')");
            // Erika is leader (1) of group 50 and Max a member (0), both from the first of last
            // month; @p2 is the third value.
            app.Execute("INSERT INTO ltblPERSON_GROUPS (refGroup, refPerson, Leader, ValidFrom) VALUES (50, @p0, 1, @p2), (50, @p1, 0, @p2)", erika, max, D(first) + " 00:00:00");
            var muster = new Browser();
            muster.SignIn("muster", "geheim");
            page = muster.Get("/Timerecording").Text;
            Assert.True(page.Contains("Gleit, Max") && page.Contains("Muster, Erika") && !page.Contains("Neu, Otto"));
        }

        [Fact]
        public void MonthOverviewShowsTheDaysAndSumsStepsThroughMonthsAndPersonsAndKeepsTheColumns()
        {
            // Monday 08:00–17:00 is 9 hours less the 30-minute break, so 8:30 present and +0:30
            // against 8:00. Tuesday 08:00–15:00 gives 6:30 and -1:30.
            Book(max, 1, monday.AddHours(8));
            Book(max, 2, monday.AddHours(17));
            Book(max, 1, monday.AddDays(1).AddHours(8));
            Book(max, 2, monday.AddDays(1).AddHours(15));
            // The JSON fields shared by the absence request: Max, Monday to Friday, at 100
            // percent.
            string week = "\"PersonIds\":[" + max + "],\"UseMonday\":true,\"UseTuesday\":true,\"UseWednesday\":true,\"UseThursday\":true,\"UseFriday\":true,\"UsePercent\":true,\"AbsencePercent\":100";
            // Absence 1 on Wednesday alone; it counts the full 8:00 target as present and shows as
            // "Urlaub".
            admin.Send("/Bookings/AbsenceEx", "bookingAbsence={\"Id\":1,\"From\":\"" + D(monday.AddDays(2)) + "\",\"To\":\"" + D(monday.AddDays(2)) + "\"," + week + "}");
            Assert.Contains("Max Gleit", admin.Get("/Timerecording/MonthOverview/" + max + "?date=" + D(first)).Text);

            // The daily balance calculation keeps Max's flexitime accounts: his own template's and the
            // seeded daily "Gleitzeitkonto" list the booked days.
            var days = Month();
            Assert.Equal(new[] { "08:00|17:00|0:30|8:00|8:30|0:30|", "08:00|15:00|0:30|8:00|6:30|-1:30|", "||0:00|8:00|8:00|0:00|Urlaub" },
                Enumerable.Range(0, 3).Select(i => days.Single(d => d.FullDate == D(monday.AddDays(i)))).Select(d => d.COBooking + "|" + d.GOBooking + "|" + d.Break + "|" + d.TargetTime + "|" + d.Present + "|" + d.FlexitimeDay + "|" + d.Absence));
            var seededDays = Month(1);
            var seeded = seededDays.Single(d => d.FullDate == D(monday));
            Assert.Equal("08:00|17:00|8:30|0:30", seeded.COBooking + "|" + seeded.GOBooking + "|" + seeded.Present + "|" + seeded.FlexitimeDay);
            // The flexitime account sums its days: the week's row and the month's sum take every
            // working day's target, the time worked and the difference.
            var weekRow = seededDays.SkipWhile(d => d.FullDate != D(monday.AddDays(6))).ElementAt(1);
            Assert.Equal("True|40:00|23:00|-17:00", weekRow.IsSummary + "|" + weekRow.TargetTime + "|" + weekRow.Present + "|" + weekRow.FlexitimeDay);
            // The weekdays of last month; with 21 of them the month's sum is 168:00 target and 23
            // - 168 = -145:00.
            int workingDays = Enumerable.Range(0, DateTime.DaysInMonth(first.Year, first.Month)).Count(i => first.AddDays(i).DayOfWeek != DayOfWeek.Saturday && first.AddDays(i).DayOfWeek != DayOfWeek.Sunday);
            var sum = seededDays.Last();
            Assert.Equal(new[] { workingDays * 8 + ":00", "23:00", 23 - workingDays * 8 + ":00" }, new[] { sum.TargetTime, sum.Present, sum.FlexitimeDay });
            var leave = Summary().Single(s => s.Type == 2);
            // The leave of one 8-hour day is given in seconds: 8 × 3600 = 28800.
            Assert.Equal("Urlaub|28800|1 Tag", leave.Name + "|" + leave.Value + "|" + leave.Comment);

            Assert.Equal(first.AddMonths(1), admin.Read<DateTimeOffset>("/Timerecording/GetNextMonth?Id=" + max + "&day=" + D(first)).Date);
            Assert.Equal(first.AddMonths(-1), admin.Read<DateTimeOffset>("/Timerecording/GetPreviousMonth?Id=" + max + "&day=" + D(first)).Date);
            Assert.Equal(erika, admin.Read<EmployeeView>("/Timerecording/GetNextEmployee?Id=" + max + "&day=" + D(monday) + "&departments=").Id);
            Assert.Equal(max, admin.Read<EmployeeView>("/Timerecording/GetPreviousEmployee?Id=" + erika + "&day=" + D(monday) + "&departments=").Id);
            // Asking for the employee before the first one answers id 0.
            Assert.Equal(0, admin.Read<EmployeeView>("/Timerecording/GetPreviousEmployee?Id=" + max + "&day=" + D(monday) + "&departments=").Id);

            Assert.Equal(0, admin.Send("/Timerecording/ChangeColumns", "ShowTargetTime=true", "ShowPresent=true").Code);
            var columns = admin.Read<MonthOverviewColumnsView>("/Timerecording/GetColumns");
            Assert.True(columns.ShowTargetTime && columns.ShowPresent && !columns.ShowCOBooking);
            // A form with ShowTargetTime=false alone is answered with code 2.
            Assert.Equal(2, admin.Send("/Timerecording/ChangeColumns", "ShowTargetTime=false").Code);
        }

        [Fact]
        public void ClosedMonthRefusesChangesOfItsBookingsUntilReopenedAndTheCurrentMonthStaysOpen()
        {
            // One second before the first of last month: the month before last is closed and last
            // month is still open.
            DateTime closed = first.AddSeconds(-1);
            app.Execute("UPDATE tblSETTINGS SET DateValue = @p0 WHERE Key = 'CloseDate'", closed.ToString("yyyy-MM-dd HH:mm:ss"));
            // The booking is made while its month is open, so that it can be changed later.
            int come = Book(max, 1, monday.AddHours(8)).Id;
            // Closing two months would also close the current month, which is refused.
            Assert.Equal(ErrorCodes.MonthEndClosingCurrent, (ErrorCodes)admin.Send("/Timerecording/CloseMonth", "months=2", "comment=").Code);
            Assert.Equal(0, admin.Send("/Timerecording/CloseMonth", "months=1", "comment=geprüft").Code);
            // Reads the event log entry of the close date, with ";geprüft" after its id. The
            // comment setting must hold "id;comment", the new close date must be the last second
            // of last month, and the user must be admin.
            string logged = app.Rows("SELECT Id || ';geprüft', Value, User FROM tblEVENTLOG WHERE TableName = 'tblSETTINGS' AND ColumnName = 'DateValue'").Single();
            Assert.Equal(logged, string.Join("|", app.Rows("SELECT StringValue FROM tblSETTINGS WHERE Key = 'CloseDateComment'").Single(), first.AddMonths(1).AddSeconds(-1).ToString("yyyy-MM-dd HH:mm:ss"), "admin"));
            // Changing a booking in a closed month, like adding one, is answered with code 13.
            Assert.Equal(13, admin.Send("/Bookings/Update", "Id=" + come, "Type=1", "BookingTime=" + monday.AddHours(7).ToString("s")).Code);
            Assert.Equal(13, Book(max, 2, monday.AddHours(16)).Code);

            // Going back one month restores the earlier close date, which the closing page then
            // shows.
            Assert.Equal(0, admin.Send("/Timerecording/ReopenMonth", "months=-1", "comment=Korrektur").Code);
            Assert.Contains(closed.ToString("dd.MM.yyyy"), admin.Get("/Timerecording/MonthEndClosing").Text);
            Assert.Equal(0, admin.Send("/Bookings/Update", "Id=" + come, "Type=1", "BookingTime=" + monday.AddHours(7).ToString("s")).Code);
        }

        [Fact]
        public void DaysWhoseComeAndGoDoNotPairAreListedAndMarked()
        {
            // Monday has only a come, Tuesday a complete pair and Wednesday only a go, so Monday
            // and Wednesday are inconsistent.
            Book(max, 1, monday.AddHours(8));
            Book(max, 1, monday.AddDays(1).AddHours(8));
            Book(max, 2, monday.AddDays(1).AddHours(16));
            Book(max, 2, monday.AddDays(2).AddHours(17));
            string query = "/Timerecording/GetInconsistentBookings?startDate=" + D(first) + "&endDate=" + D(first.AddMonths(1).AddDays(-1)) + "&includeInconsistentBooking=true&includeTimeViolation=false";
            var listed = admin.Read<PagedData<InconsistentBookingView>>(query + "&includeNotBooked=false").data;
            Assert.Equal(new[] { D(monday) + " 08:00 Kommen ohne Gehen", D(monday.AddDays(2)) + " 17:00 Gehen ohne Kommen" }, listed.Select(d => D(d.Date) + " " + d.Text));
            Assert.Equal("Inkonsistent", Day(monday).Present);
            // Summary rows of type 3 name each inconsistent day by its date.
            Assert.Equal(new[] { monday, monday.AddDays(2) }.Select(d => d.ToString("dd.MM.yyyy")), Summary().Where(s => s.Type == 3).Select(s => s.Name));
            // Working days without any booking are listed when asked for: Erika's Monday.
            Assert.Contains(admin.Read<PagedData<InconsistentBookingView>>(query + "&includeNotBooked=true").data, d => d.PersonId == erika && d.Date == monday && d.Type == 2);
        }

        [Fact]
        public void ProfileHistoryOfThePersonAndOfItsGroupAndTheClockFormat()
        {
            string from = D(monday);
            // The group's time recording settings all start on the Monday, with 28 days of leave.
            int team = admin.Send("/Group/Change", "Id=-1", "Name=Team A", "IsActive=true", "HasTrProfile=true", "TimeRecording.WorkingProfileId=" + profile, "TimeRecording.DateOfWorkingProfile=" + from,
                "TimeRecording.CalculationTemplateId=" + flexi, "TimeRecording.DateOfCalculationTemplate=" + from, "TimeRecording.FirstDayOfMonth=1", "TimeRecording.DateFirstDayOfMonth=" + from,
                "TimeRecording.NumberHolidays=28", "TimeRecording.HolidayType=2", "TimeRecording.DateOfHoliday=" + from, "TimeRecording.HolidayProfileId=1", "TimeRecording.DateOfHolidayProfile=" + from).Id;
            // Erika switches to the group's profile from the Monday.
            admin.Send("/Persons/Change", "Id=" + erika, "Firstname=Erika", "Lastname=Muster", "Region=1", "IsEmployee=true", "DateOfEntry=" + D(first), "RecordingBegin=" + D(first),
                "IsGroupProfile=true", "GroupId=" + team, "TRecProfileChangeDate=" + from, "TimeRecording.WorkingProfileId=" + profile, "TimeRecording.HolidayProfileId=1", "IsTimecardUser=false");

            var profiles = admin.Read<List<TRecProfileHistoryView>>("/Timerecording/GetTRecHistory?id=" + erika);
            // The history holds two entries. Her own settings (type 0) end on the Sunday before
            // the Monday, and the group's settings (type 1) have no end.
            Assert.Equal(new[] { "0||" + D(monday.AddDays(-1)), "1|Team A|" }, profiles.Select(p => p.Type + "|" + p.GroupName + "|" + (p.To.HasValue ? D(p.To.Value) : "")));
            // Joins one history entry's settings as "type: value".
            string Settings(int id) => string.Join(", ", admin.Read<List<TimeRecordingHistoryView>>("/Timerecording/GetHistory?Id=" + id).Select(s => s.Type + ": " + s.Value));
            Assert.Contains("Arbeitszeitprofil: Gleitzeit", Settings(profiles[0].Id));
            Assert.Contains("Urlaub pro Jahr: 28 Tage", Settings(profiles[1].Id));

            // The clock format is given in Id: 1 before seconds are switched on, 2 after.
            Assert.Equal(1, admin.Read<ErrorResultView>("/Timerecording/GetClockFormat").Id);
            Assert.Equal(0, admin.Read<ErrorResultView>("/Timerecording/SetClockFormat?showSeconds=true").Code);
            Assert.Equal(2, admin.Read<ErrorResultView>("/Timerecording/GetClockFormat").Id);
        }

        [Fact]
        public void MonthReportsOfAllPersonsAnswerThatTheReportIsMissingOrCannotBeRendered()
        {
            var form = new { date = D(first), sort = 1, format = 2, ids = "[" + max + "]" };
            // Without a stored month report template, the answer names the missing template.
            Assert.Contains("Vorlage des Monatsberichts", admin.Post("/Timerecording/MonthReportAll", form).Text);
            app.Execute("INSERT INTO tblREPORT_XTRA_STORAGE (Name, ReportTemplate) VALUES ('SystemMonthOverview', '<XtraReport Name=\"SystemMonthOverview\" />')");
            // Once a template is stored, the answer is a redirect whose escaped Location says the
            // renderer is not available.
            Assert.Contains("renderer is not available", Uri.UnescapeDataString(admin.Post("/Timerecording/MonthReportAll", form).Location));
        }
    }
}
