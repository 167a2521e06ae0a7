/*
 * Runs the web server's booking, absence, day-rule, balance and image endpoints end to end through
 * a signed-in administrator session, and checks both the codes and ids the server returns and the
 * rows it leaves in the database. xUnit builds a new instance for each test, so the constructor's
 * fresh installation, break, working profile, unpaid absence type and employee are set up again
 * before every test. Tests send form fields through Book, Json and PageForm, and read a day's
 * stored balance through Day, whose six numbers are seconds. All days are offsets from the static
 * monday, so the same offsets apply whatever day the tests run on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Brabenia.TimeCard.WebServer.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrabeniaTimeCardWebServerControl.Tests
{
    /// <summary>
    /// Bookings, absences, day rules, the daily balances and the pictures of persons and bookings,
    /// for an employee made on the persons page who works Monday to Friday 8 hours with a break of 30
    /// minutes after 6 hours, from the Monday one or two weeks back.
    /// </summary>
    public class BookingsTests
    {
        private readonly WebApplication app = WebApplication.Instance;
        private readonly Browser admin = new Browser();
        /// <summary>
        /// Always the Monday of the previous Monday-based week, 7 to 13 days back: on a Wednesday,
        /// DayOfWeek is 3 and (3 + 6) % 7 = 2, giving Today minus 9 days; on a Sunday, (0 + 6) % 7
        /// = 6 gives minus 13. So monday.AddDays(7) is never after today, and monday.AddDays(14) is
        /// always in the future.
        /// </summary>
        private static readonly DateTime monday = DateTime.Today.AddDays(-7 - ((int)DateTime.Today.DayOfWeek + 6) % 7);
        private readonly int profile, person;

        public BookingsTests()
        {
            app.NewInstallation();
            admin.SignIn("admin", "admin");
            // The break's Id is passed into the working profile, which links this break to the
            // profile.
            int pause = admin.Send("/Breaktime/Update", "Id=-1", "Name=Mittag", "Type=1", "FirstTime=06:00", "Duration=30", "IsActive=true").Id;
            profile = admin.Send("/WorkingProfile/Update", WorkingTimeTests.Profile(-1, "Gleitzeit", "GZ", pause)).Id;
            // An absence type that does not count as working time; the calculation test books it
            // on a Tuesday, where the absence column stays 0.
            app.Execute("INSERT INTO tblABSENCE (Id, Name, IsWorkingTime) VALUES (2, 'Unbezahlt', 0)");
            person = Employee("Gleit");
        }

        /// <summary>
        /// An employee from the persons page, with the time-recording licence set behind its check.
        /// </summary>
        private int Employee(string name)
        {
            // DateOfEntry and RecordingBegin are both monday, so balances start there. That is why
            // days before monday never add to the carried balance, and why Monday and Tuesday
            // without bookings each carry minus 28800.
            int id = admin.Send("/Persons/Change", "Id=-1", "Firstname=Max", "Lastname=" + name, "Region=1", "IsEmployee=true", "DateOfEntry=" + D(monday), "RecordingBegin=" + D(monday),
                "TimeRecording.WorkingProfileId=" + profile, "TimeRecording.HolidayProfileId=1", "IsTimecardUser=false").Id;
            app.Execute("UPDATE tblEMPLOYEE SET UseEmployeeLicense = 1 WHERE refPerson = @p0", id);
            return id;
        }

        /// <summary>
        /// Gives yyyy-MM-dd, the same text that SQL date() yields, so D works both as a form value
        /// and for the WHERE clauses in Day and in the schedule count.
        /// </summary>
        private static string D(DateTime day) => day.ToString("yyyy-MM-dd");

        /// <summary>
        /// BookingDate is the day alone and BookingTime the full local timestamp in sortable form;
        /// any extra fields follow those four. Type 1 is listed as Kommen and type 2 as Gehen.
        /// </summary>
        private ErrorResultView Book(int type, DateTime time, params string[] fields)
        {
            return admin.Send("/Bookings/AddBooking", new[] { "PersonId=" + person, "Type=" + type, "BookingDate=" + D(time), "BookingTime=" + time.ToString("s") }.Concat(fields).ToArray());
        }

        /// <summary>
        /// The whole JSON text is sent as the value of one form field named by field.
        /// </summary>
        private ErrorResultView Json(string url, string field, string json) => admin.Send(url, field + "=" + json);

        /// <summary>
        /// The day's balance: target, actual, break, absence, balance, carried balance (seconds).
        /// </summary>
        private string Day(DateTime day)
        {
            // Single() fails the test if the day has no balance row or has several. A full 8-hour
            // target shows as 28800.
            return app.Rows("SELECT TargetTime, ActualTime, BreakTime, AbsenceTime, Balance, TotalBalance FROM tblDAILY_BALANCE WHERE refPerson = @p0 AND date(BalanceDate) = @p1", person, D(day)).Single();
        }

        [Fact]
        public void ComeAndGoAreBookedFromBrowserAndAppListedShownWithHistory()
        {
            DateTime wednesday = monday.AddDays(2);
            Assert.Equal(0, Book(1, wednesday.AddHours(8)).Code);
            int go = Book(2, wednesday.AddHours(17), "Comment=Feierabend").Id;
            var day = admin.Read<PagedData<BookingView>>("/Bookings/GetBookings?employeeID=" + person + "&date=" + wednesday.ToString("yyyy/MM/dd")).data;
            Assert.Equal(new[] { "8:00 Kommen", "17:00 Gehen" }, day.Select(b => b.Time + " " + b.Info));

            var details = admin.Read<BookingDetailsView>("/Bookings/GetDetails?Id=" + go);
            // Type, comment and time are compared as one array, so a failure shows all three
            // values together.
            Assert.Equal(new object[] { 2, "Feierabend", wednesday.AddHours(17) }, new object[] { details.Type, details.Comment, details.BookingTime.DateTime });
            Assert.StartsWith("Administrator per Browser", details.Creator);
            var history = admin.Read<List<BookingHistoryView>>("/Bookings/GetDetailsHistory?Id=" + go).Select(h => h.Column + "=" + h.NewValue).ToList();
            Assert.Contains("Buchungsart=Gehen", history);
            Assert.Contains("Kommentar=Feierabend", history);

            // A second client with an app-like user agent; the booking's Creator then reads "per
            // App" instead of "per Browser".
            var appClient = new Browser("timeCard 10.4 (Android)");
            appClient.Get("/");
            appClient.Post("/Home/CheckLoginByUsername", new { Username = "admin", Password = "admin" });
            int now = appClient.Send("/Bookings/AddBookingWithoutCalculation", "PersonId=" + person, "Type=1", "BookingDate=" + D(DateTime.Today), "BookingTime=" + DateTime.Now.ToString("s")).Id;
            Assert.StartsWith("Administrator per App", admin.Read<BookingDetailsView>("/Bookings/GetDetails?Id=" + now).Creator);
        }

        /// <summary>
        /// The fields a form of the time recording page sends: its named inputs and selects, with the
        /// value given, else the page's.
        /// </summary>
        private static string[] PageForm(string page, string form, Func<string, string> value)
        {
            // The first regex takes the form with the given id, up to its first closing tag. The
            // second regex takes every input or select whose name is in double quotes. For each
            // field the callback's value wins; when it returns null, the element's own value
            // attribute is used, or an empty string if it has none (as for a select). For example,
            // a hidden input named Id with value 0 becomes "Id=0".
            return Regex.Matches(Regex.Match(page, "<form id=\"" + form + "\".*?</form>", RegexOptions.Singleline).Value, "<(?:input|select) [^>]*?name=\"([^\"]+)\"[^>]*>").Cast<Match>()
                .Select(m => m.Groups[1].Value + "=" + (value(m.Groups[1].Value) ?? Regex.Match(m.Value, " value=\"([^\"]*)\"").Groups[1].Value)).ToArray();
        }

        [Fact]
        public void TimeRecordingPageAddsChangesAndDeletesABookingWithItsForms()
        {
            // The page is fetched once and reused for all three forms; only the field names and
            // default values are read from it.
            string page = admin.Get("/Timerecording?date=" + D(monday)).Text;
            var add = new Dictionary<string, string> { ["PersonId"] = person.ToString(), ["Type"] = "1", ["BookingTime"] = "08:00" };
            Assert.Equal(0, admin.Send("/Bookings/AddBooking", PageForm(page, "add", n => add.TryGetValue(n, out string v) ? v : null)).Code);
            add["Type"] = "2";
            add["BookingTime"] = "16:30";
            int go = admin.Send("/Bookings/AddBooking", PageForm(page, "add", n => add.TryGetValue(n, out string v) ? v : null)).Id;
            // 8:00 to 16:30 is 8.5 hours, that is 30600 seconds present. Past 6 hours the
            // 1800-second break is deducted, giving an actual of 28800, which equals the target,
            // so the balance is 0.
            Assert.Equal("28800|28800|1800|0|0|0", Day(monday));

            // DateParseHandling.None keeps the dates as the server's strings, so
            // (string)details[n] sends them back unchanged. A key missing from details casts to
            // null, so PageForm falls back to the page's value.
            var details = JsonConvert.DeserializeObject<JObject>(admin.Get("/Bookings/GetDetails?Id=" + go, true).Body, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            Assert.Equal(0, admin.Send("/Bookings/Update", PageForm(page, "change", n => n == "BookingTime" ? "17:30:00" : (string)details[n])).Code);
            // Going at 17:30 gives 9.5 hours, or 34200 seconds, minus the 1800 break = 32400. That
            // is 3600 over the target, and being the first day, also the carried balance.
            Assert.Equal("28800|32400|1800|0|3600|3600", Day(monday));

            // Every field of the delete form is set to the Go booking's id.
            Assert.Equal(0, admin.Read<ErrorResultView>("/Bookings/Delete?" + string.Join("&", PageForm(page, "delete", n => go.ToString()))).Code);
            Assert.Equal("8:00 Kommen", admin.Read<PagedData<BookingView>>("/Bookings/GetBookings?employeeID=" + person + "&date=" + monday.ToString("yyyy/MM/dd")).data.Select(b => b.Time + " " + b.Info).Single());
            // With only the Kommen booking left, nothing counts as present, so the day is the full
            // target short: minus 28800.
            Assert.Equal("28800|0|0|0|-28800|-28800", Day(monday));
        }

        [Fact]
        public void BookingIsChangedAndDeletedButNotInAClosedMonth()
        {
            DateTime wednesday = monday.AddDays(2);
            int come = Book(1, wednesday.AddHours(8)).Id;
            Assert.Equal(0, admin.Send("/Bookings/Update", "Id=" + come, "Type=1", "BookingTime=" + wednesday.AddHours(7.5).ToString("s")).Code);
            Assert.Equal(wednesday.AddHours(7.5), admin.Read<BookingDetailsView>("/Bookings/GetDetails?Id=" + come).BookingTime.DateTime);

            // A close date at Wednesday midnight already closes Wednesday: updating, deleting and
            // booking on that day all give code 13.
            app.Execute("UPDATE tblSETTINGS SET DateValue = @p0 WHERE Key = 'CloseDate'", D(wednesday) + " 00:00:00");
            Assert.Equal(13, admin.Send("/Bookings/Update", "Id=" + come, "Type=1", "BookingTime=" + wednesday.AddHours(7).ToString("s")).Code);
            Assert.Equal(13, admin.Read<ErrorResultView>("/Bookings/Delete?Id=" + come).Code);
            Assert.Equal(13, Book(2, wednesday.AddHours(16)).Code);

            // Moving the close date back to Monday reopens Wednesday. A second delete of the same
            // booking then gives code 1.
            app.Execute("UPDATE tblSETTINGS SET DateValue = @p0 WHERE Key = 'CloseDate'", D(monday) + " 00:00:00");
            Assert.Equal(0, admin.Read<ErrorResultView>("/Bookings/Delete?Id=" + come).Code);
            Assert.Equal(1, admin.Read<ErrorResultView>("/Bookings/Delete?Id=" + come).Code);
            // The deleted booking is kept and flagged, not removed; it shows up only when deleted
            // bookings are asked for.
            Assert.True(admin.Read<PagedData<BookingView>>("/Bookings/GetBookings?includeDeletedBookings=true&employeeID=" + person + "&date=" + wednesday.ToString("yyyy/MM/dd")).data.Single().IsDeleted);
        }

        [Fact]
        public void DailyBalanceHoldsTargetActualAndCarriedBalanceAndIsRecalculatedAlike()
        {
            DateTime wednesday = monday.AddDays(2);
            Book(1, wednesday.AddHours(8));
            Book(2, wednesday.AddHours(17));
            // 9 hours present less the break; Monday and Tuesday without bookings carried on.
            Assert.Equal("28800|30600|1800|0|1800|-55800", Day(wednesday));
            // Recalculating the person from scratch must reproduce the stored row: minus 28800 for
            // Monday and for Tuesday, plus 1800 for Wednesday, carried as minus 55800.
            Assert.Equal(0, admin.Read<ErrorResultView>("/Bookings/Recalculate?Id=" + person).Code);
            Assert.Equal("28800|30600|1800|0|1800|-55800", Day(wednesday));
        }

        [Fact]
        public void CalculationTakesTargetBreaksHolidaysAndAbsencesAsTheProfilesDefine()
        {
            // Holiday profile 1 is the one the employee was given. Wednesday is a 50 percent
            // holiday and Thursday a 100 percent one.
            app.Execute("INSERT INTO tblHOLIDAY (refHolidayProfile, Name, CalendarDate, Percent) VALUES (1, 'Halb', @p0, 50), (1, 'Ganz', @p1, 100)", D(monday.AddDays(2)) + " 00:00:00", D(monday.AddDays(3)) + " 00:00:00");
            // Monday: a break of 45 minutes taken, none added; Tuesday: 5 hours, under 6.
            Book(1, monday.AddHours(8));
            // Monday: 4 hours, then a 45-minute gap, then 4.25 hours, which is 29700 seconds. The
            // gap already exceeds the 30-minute break, so the break column stays 0 and the balance
            // is plus 900.
            Book(2, monday.AddHours(12));
            Book(1, monday.AddHours(12.75));
            Book(2, monday.AddHours(17));
            Book(1, monday.AddDays(1).AddHours(8));
            Book(2, monday.AddDays(1).AddHours(13));
            // The week fields allow Monday to Friday, so Saturday gets no absence even though it
            // is checked below.
            string week = "\"PersonIds\":[" + person + "],\"UseMonday\":true,\"UseTuesday\":true,\"UseWednesday\":true,\"UseThursday\":true,\"UseFriday\":true,\"UsePercent\":true,\"AbsencePercent\":100";
            Assert.Equal(0, Json("/Bookings/AbsenceEx", "bookingAbsence", "{\"Id\":2,\"From\":\"" + D(monday.AddDays(1)) + "\",\"To\":\"" + D(monday.AddDays(1)) + "\"," + week + "}").Code);
            // Absence type 1 over Wednesday to Friday. On Wednesday it fills the halved target of
            // 14400; on Thursday the full holiday leaves a target of 0 and no absence time; on
            // Friday it credits 28800.
            Assert.Equal(0, Json("/Bookings/AbsenceEx", "bookingAbsence", "{\"Id\":1,\"From\":\"" + D(monday.AddDays(2)) + "\",\"To\":\"" + D(monday.AddDays(4)) + "\"," + week + "}").Code);

            // Tuesday: 5 hours (18000) is under 6, so no break, and the unpaid absence adds
            // nothing, giving minus 10800. Carried: 900 minus 10800 = minus 9900, unchanged over
            // the later days, whose balances are 0.
            Assert.Equal(new[] { "28800|29700|0|0|900|900", "28800|18000|0|0|-10800|-9900", "14400|0|0|14400|0|-9900", "0|0|0|0|0|-9900", "28800|0|0|28800|0|-9900", "0|0|0|0|0|-9900" },
                Enumerable.Range(0, 6).Select(d => Day(monday.AddDays(d))));
        }

        [Fact]
        public void ProjectBookingStartsAndEndsAndAProjectThePersonMayNotBookIsRefused()
        {
            // Department 50 exists only for this group. The employee is not in it, so the second
            // project, restricted to department 50, is refused below.
            app.Execute("INSERT INTO tblGROUP (Id, Name, Department) VALUES (50, 'Montage', 1)");
            admin.Send("/Projects/Update", "Id=-1", "Name=Neubau", "Number=100", "Token=NB", "IsActive=true", "BrowserAllowed=true");
            admin.Send("/Projects/Update", "Id=-1", "Name=Halle", "Number=200", "Token=HA", "IsActive=true", "BrowserAllowed=true", "RestrictedDepartments=50");
            // The projects are addressed by Ids 1 and 2, which a fresh installation gives in
            // creation order.
            Assert.Equal(0, Book(4, DateTime.Now, "ProjectId=1", "UseServerTime=true").Code);
            Assert.Equal("Neubau", admin.Read<ErrorResultView>("/Bookings/GetActiveProject?Id=" + person).Text);
            // Code 24: the person may not book the restricted project. The Neubau project stays
            // active.
            Assert.Equal(24, Book(4, DateTime.Now, "ProjectId=2", "UseServerTime=true").Code);
            Assert.Equal(0, Book(5, DateTime.Now, "UseServerTime=true").Code);
            // Code 20 for a second project end with no project still running; GetActiveProject
            // then answers Id 0.
            Assert.Equal(20, Book(5, DateTime.Now, "UseServerTime=true").Code);
            Assert.Equal(0, admin.Read<ErrorResultView>("/Bookings/GetActiveProject?Id=" + person).Id);
        }

        [Fact]
        public void DayRulesAndOptionalProfilesAreSetAndCounted()
        {
            DateTime wednesday = monday.AddDays(2);
            Book(1, wednesday.AddHours(8));
            Book(2, wednesday.AddHours(17));
            string rule = "/Bookings/SetEvaluationBreakRule?Id=" + person + "&date=" + D(wednesday) + "&noAutoPause=true&noEvaluation=true";
            // The span runs from 16:00 to 0900, so From is after To, which gives code 14. The
            // second call shows that 0900, without a colon, is read as 09:00.
            Assert.Equal(14, admin.Read<ErrorResultView>(rule + "&evalFrom=16:00&evalTo=0900").Code);
            Assert.Equal(0, admin.Read<ErrorResultView>(rule + "&evalFrom=0900&evalTo=16:00").Code);
            Assert.Equal(2, admin.Read<ErrorResultView>("/Bookings/GetPauseRule?Id=" + person + "&date=" + D(wednesday)).Id);
            var span = admin.Read<EvaluationView>("/Bookings/GetEvaluationRule?Id=" + person + "&date=" + D(wednesday));
            Assert.Equal("09:00-16:00 False", span.From + "-" + span.To + " " + span.UseDefaultEvaluation);
            // 7 hours within the span, no automatic break.
            Assert.Equal("28800|25200|0|0|-3600|-61200", Day(wednesday));

            Assert.Equal(0, admin.Read<ErrorResultView>("/Bookings/SetProfileReco?Id=" + person + "&date=" + D(wednesday) + "&noProfileReco=true").Code);
            Assert.Equal(2, admin.Read<ErrorResultView>("/Bookings/GetProfileReco?Id=" + person + "&date=" + D(wednesday)).Id);

            // Thursday by the standard profile (no working days), Friday too for the span set.
            Assert.Equal(0, admin.Send("/Bookings/SetOptionalTRProfile", "Id=1", "From=" + D(monday.AddDays(3)), "To=" + D(monday.AddDays(3)), "PersonIds=" + person).Code);
            // A target of 0 shows that the optional profile replaced the working profile for
            // Thursday.
            Assert.StartsWith("0|", Day(monday.AddDays(3)));
            // A profile of another target type is refused, and the day keeps the profile it has.
            app.Execute("INSERT INTO tblWORKING_PROFILE (Id, Name, eTargetType) VALUES (9, 'Stunden', 2)");
            // Code 16 for a profile with a different eTargetType. The count below shows that
            // Thursday still has exactly one schedule row, the one set before.
            Assert.Equal(16, admin.Send("/Bookings/SetOptionalTRProfile", "Id=9", "From=" + D(monday.AddDays(3)), "To=" + D(monday.AddDays(3)), "PersonIds=" + person).Code);
            Assert.Equal("1", app.Rows("SELECT COUNT(*) FROM tblSCHEDULE WHERE date(ValidFrom) = @p0 AND date(ValidTo) = @p0", D(monday.AddDays(3))).Single());
            // Friday is given profile 1 through the JSON variant, with the person's Id in the Id
            // field.
            Assert.Equal(0, Json("/Bookings/SetOptionalWorkingProfileEx", "profileView", "[{\"Id\":" + person + ",\"From\":\"" + D(monday.AddDays(4)) + "\",\"To\":\"" + D(monday.AddDays(4)) + "\",\"refWorkingProfile\":1}]").Code);
            admin.Read<ErrorResultView>("/Bookings/Recalculate?Id=" + person);
            // Thursday and Friday have no target, so the carried minus 61200 stands.
            // monday.AddDays(7) is this week's Monday, never after today, so it brings minus 28800
            // with nothing booked, ending at minus 90000.
            Assert.Equal(new[] { "0|0|0|0|0|-61200", "0|0|0|0|0|-61200", "28800|0|0|0|-28800|-90000" }, new[] { 3, 4, 7 }.Select(d => Day(monday.AddDays(d))));
        }

        [Fact]
        public void AbsencesOfSeveralPersonsAreBookedAndDeletedAndHolidayBansAndFreeTimeChecked()
        {
            int other = Employee("Zweite");
            string persons = "\"PersonIds\":[" + person + "," + other + "],\"UseThursday\":true,\"UseFriday\":true,\"UsePercent\":true,\"AbsencePercent\":100";
            string range = "\"From\":\"" + D(monday.AddDays(3)) + "\",\"To\":\"" + D(monday.AddDays(4)) + "\",";
            Assert.Equal(0, Json("/Bookings/AbsenceEx", "bookingAbsence", "{\"Id\":1," + range + persons + "}").Code);
            // Two persons times Thursday and Friday gives four type-5 rows.
            Assert.Equal("4", app.Rows("SELECT COUNT(*) FROM tblBOOKING WHERE eType = 5").Single());
            Assert.Equal(0, Json("/Bookings/DeleteAbsencesEx", "bookingAbsence", "{\"Id\":1,\"From\":\"" + D(monday.AddDays(3)) + "\",\"To\":\"" + D(monday.AddDays(3)) + "\"," + persons + "}").Code);
            // Deleting Thursday for both persons leaves their two Friday rows.
            Assert.Equal("2", app.Rows("SELECT COUNT(*) FROM tblBOOKING WHERE eType = 5").Single());

            string ban = "\"From\":\"" + D(monday.AddDays(14)) + "\",\"To\":\"" + D(monday.AddDays(15)) + "\",\"PersonIds\":[";
            Assert.Equal(0, Json("/Bookings/HolidayBanEx", "bookingHolidayBan", "{\"Add\":true," + ban + person + "]}").Code);
            // Code 1: the ban covers this person. The other person, not named in the ban, gets 0.
            Assert.Equal(1, Json("/Bookings/CheckHolidayBan", "bookingAbsence", "{\"Id\":1," + ban + person + "]}").Code);
            Assert.Equal(0, Json("/Bookings/CheckHolidayBan", "bookingAbsence", "{\"Id\":1," + ban + other + "]}").Code);

            // Two hours no longer fit into Friday, which the absence takes whole.
            app.Execute("UPDATE tblABSENCE SET WeightingType = 1 WHERE Id = 1");
            // The "2:00" manual amount is checked against days the absence already fills; only
            // Friday is listed, as absence name and dd.MM.yyyy date joined by a bar.
            var full = admin.Json<List<SimpleListView>>(admin.Post("/Bookings/CheckFreeTime", new[] { new KeyValuePair<string, string>("bookingAbsenceView", "{\"Id\":1," + range + persons + ",\"AbsenceManual\":\"2:00\"}") }, true));
            Assert.Equal(new[] { "Urlaub|" + monday.AddDays(4).ToString("dd.MM.yyyy") }, full.Select(f => f.Name));

            app.Execute("UPDATE tblSETTINGS SET DateValue = @p0 WHERE Key = 'CloseDate'", D(monday.AddDays(4)) + " 00:00:00");
            // With the close date set to Friday, booking over Thursday and Friday is refused with
            // code 12.
            Assert.Equal(12, Json("/Bookings/AbsenceEx", "bookingAbsence", "{\"Id\":1," + range + persons + "}").Code);
            // Nor are absences of a closed month deleted from the calendar.
            Assert.Equal(12, Json("/Bookings/DeleteAbsencesEx", "bookingAbsence", "{\"Id\":1," + range + "\"SelectedPersons\":[{\"Id\":" + person + ",\"Date\":\"" + D(monday.AddDays(4)) + "\"}]}").Code);
            // The refused deletion left both Friday rows in place.
            Assert.Equal("2", app.Rows("SELECT COUNT(*) FROM tblBOOKING WHERE eType = 5").Single());
        }

        [Fact]
        public void AllBalancesAreRecalculatedWithProgressAndCanBeStopped()
        {
            Book(1, monday.AddHours(8));
            Book(2, monday.AddHours(17));
            app.Execute("DELETE FROM tblDAILY_BALANCE");
            // The recalculation page loads, and its text contains Saldenberechnung.
            Assert.Contains("Saldenberechnung", admin.Get("/Balance/RecalculateBalance").Text);
            Assert.Equal(0, admin.Send("/Balance/Update").Code);
            // Polls every 500 ms for up to 120 rounds, about 60 seconds, until the server no
            // longer reports a running calculation.
            for (int i = 0; i < 120 && admin.Read<CalculateBalanceProgessView>("/Balance/CalculateBalanceProgress").IsRunning; i++)
                Thread.Sleep(500);
            // The rows were deleted beforehand, so this Monday row was written by the full
            // recalculation: 9 hours less the break, 30600; Monday is the first day, so the
            // carried balance equals its own balance.
            Assert.Equal("28800|30600|1800|0|1800|1800", Day(monday));

            // Marks a calculation as running directly in the settings row. The progress view reads
            // '1|3' from StringValue as 1 done out of 3.
            app.Execute("UPDATE tblSETTINGS SET BooleanValue = 1, StringValue = '1|3' WHERE Key = 'CalculationCurrentlyRunning'");
            var progress = admin.Read<CalculateBalanceProgessView>("/Balance/CalculateBalanceProgress");
            Assert.Equal("True 1/3", progress.IsRunning + " " + progress.Count + "/" + progress.Total);
            // Code 5: no second calculation starts while one is marked as running.
            Assert.Equal(5, admin.Send("/Balance/Update").Code);
            Assert.Equal(0, admin.Read<ErrorResultView>("/Balance/CancelBalanceProgress").Code);
            // Cancelling leaves IntValue at 1 in the CalculationCurrentlyRunning row.
            Assert.Equal("1", app.Rows("SELECT IntValue FROM tblSETTINGS WHERE Key = 'CalculationCurrentlyRunning'").Single());
        }

        [Fact]
        public void PersonPhotoIsUploadedShownAndDeletedAndBookingPhotosFallBack()
        {
            // The upload's bytes are the text FOTO, so the file and the later response can be
            // compared as text.
            Assert.Equal(200, admin.Upload("/Image/CreatePersonalImage", new[] { new KeyValuePair<string, string>("personId", person.ToString()) }, "file", "foto.jpg", "FOTO").Status);
            // Stored under the person's id alone, with no file extension.
            Assert.True(File.Exists(Path.Combine(app.DataFolder, "PersonnelPictures", person.ToString())));
            Assert.Equal("FOTO", admin.Get("/Image/GetPersonalImageByPersonId?personId=" + person).Body);
            Assert.Equal(200, admin.Get("/Image/DeletePersonalImage?personId=" + person).Status);
            // Bytes 1 to 3 of a PNG file's signature are the letters PNG, so after deletion the
            // server sends a PNG image in place of the photo.
            Assert.Equal("PNG", admin.Get("/Image/GetPersonalImageByPersonId?personId=" + person).Body.Substring(1, 3));

            int booking = Book(1, monday.AddHours(8)).Id;
            // A booking's picture is the file named by the booking id in this folder; the test
            // writes it directly, without any upload.
            Directory.CreateDirectory(Path.Combine(app.DataFolder, "Terminal", "BookingImage"));
            File.WriteAllText(Path.Combine(app.DataFolder, "Terminal", "BookingImage", booking.ToString()), "BILD");
            Assert.Equal("BILD", admin.Get("/Image/GetBookingImageByBookingId?bookingId=" + booking).Body);
            Assert.Equal(200, admin.Get("/Image/DeleteBookingImage?bookingId=" + booking).Status);
            // As with the person's photo, a deleted booking picture falls back to a PNG image.
            Assert.Equal("PNG", admin.Get("/Image/GetBookingImageByBookingId?bookingId=" + booking).Body.Substring(1, 3));
        }
    }
}
