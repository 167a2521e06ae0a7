/*
 * Drives absence and correction applications and the planner through the web application with
 * three signed-in browsers: the administrator who sets up the data, the employee who applies and
 * the supervisor who decides. The constructor resets the installation and builds a break, a
 * working profile, two rights profiles and both persons, so each test starts from the same state.
 * Helpers file applications as Erik and find an application's latest details version, which is the
 * id that approve, reject and undo take. Other helpers read bookings and balances straight from
 * the database to check what each step stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrabeniaTimeCardWebServerControl.Tests
{
    /// <summary>
    /// Absence and correction applications and the planner, for an employee (Erik) whose
    /// time-recording profile names a supervisor (Vera) as its first level, both made on the persons
    /// page, who work Monday to Friday 8 hours; applications are for the next week.
    /// </summary>
    public class ApplicationsTests
    {
        private readonly WebApplication app = WebApplication.Instance;
        private readonly Browser admin = new Browser(), erik = new Browser(), vera = new Browser();
        /// <summary>
        /// The next Monday strictly after today: (DayOfWeek + 6) % 7 counts the days since Monday.
        /// On a Wednesday (3) that is 2, so 7 - 2 = 5 days ahead. On a Sunday (0) it is 6, giving
        /// 1. On a Monday it is 0, giving 7, so today itself is never chosen.
        /// </summary>
        private static readonly DateTime monday = DateTime.Today.AddDays(7 - ((int)DateTime.Today.DayOfWeek + 6) % 7);
        private readonly int employee, supervisor;

        public ApplicationsTests()
        {
            // xUnit builds a new instance for each test, so every test starts from a fresh
            // installation.
            app.NewInstallation();
            admin.SignIn("admin", "admin");
            // The working profile below needs this break's id.
            int pause = admin.Send("/Breaktime/Update", "Id=-1", "Name=Mittag", "Type=1", "FirstTime=06:00", "Duration=30", "IsActive=true").Id;
            int profile = admin.Send("/WorkingProfile/Update", WorkingTimeTests.Profile(-1, "Gleitzeit", "GZ", pause)).Id;
            app.Execute("INSERT INTO tblUSERPROFILE (Id, Name) VALUES (2, 'Mitarbeiter'), (3, 'Vorgesetzter')");
            // Both rights profiles get the same four functions. Profile 2 is limited to the user's
            // own entries and profile 3 to entries of inferiors, which is what lets Vera see and
            // decide on Erik's applications.
            foreach (var function in new[] { Function.AbsenceApplication, Function.Absence, Function.TIMECORRECTION, Function.PlannerMonth })
                app.Execute("INSERT INTO ltblUSERPROFILE_FUNCTION (refUserProfile, refFunction, CanSelect, CanInsert, CanUpdate, OnlySelfEntries, OnlyInferiorEntries) VALUES (2, @p0, 1, 1, 1, 1, 0), (3, @p0, 1, 1, 1, 0, 1)", (int)function);
            // Vera is made first because Erik's time-recording profile names her id as its
            // first-level supervisor.
            supervisor = Person("Vera", profile, 3);
            employee = Person("Erik", profile, 2, "TimeRecording.Supervisor1Used=true", "TimeRecording.Supervisor1Type=2", "TimeRecording.Supervisor1Person=" + supervisor, "TimeRecording.MessageProfileIdAbsAppApprove=2");
            // The password is the one Person sets for both users.
            erik.SignIn("erik", "Geheim-123");
            vera.SignIn("vera", "Geheim-123");
        }

        /// <summary>
        /// A person from the persons page with a user of the rights profile, the time-recording
        /// licence set behind its check.
        /// </summary>
        private int Person(string name, int workingProfile, int userProfile, params string[] fields)
        {
            // Entry and recording begin two weeks before the next Monday, so the current week,
            // where the correction test books, is inside the recorded range.
            string begin = D(monday.AddDays(-14));
            int id = admin.Send("/Persons/Change", new[] { "Id=-1", "Firstname=" + name, "Lastname=Muster", "Region=1", "IsEmployee=true", "DateOfEntry=" + begin, "RecordingBegin=" + begin,
                "TimeRecording.WorkingProfileId=" + workingProfile, "TimeRecording.HolidayProfileId=1", "IsTimecardUser=true", "UserName=" + name.ToLower(), "Password=Geheim-123",
                "UserProfile=" + userProfile }.Concat(fields).ToArray()).Id;
            // The licence flag is set in the database after the persons page has saved the person.
            app.Execute("UPDATE tblEMPLOYEE SET UseEmployeeLicense = 1 WHERE refPerson = @p0", id);
            return id;
        }

        private static string D(DateTime day) => day.ToString("yyyy-MM-dd");

        private ErrorResultView Apply(DateTime from, DateTime to) => erik.Send("/AbsenceApplication/CreateAbsApp", "PersonId=" + employee, "AbsenceId=1", "From=" + D(from), "To=" + D(to));

        /// <summary>
        /// The highest details id of an application is its latest version. Approve, reject and undo
        /// take this id rather than the application id.
        /// </summary>
        private int Version(int appId) => int.Parse(app.Rows("SELECT MAX(Id) FROM tblABSAPP_DETAILS WHERE refAbsApp = @p0", appId).Single());

        /// <summary>
        /// The absence bookings of an application: day, kind (5 absence, 6 requested).
        /// </summary>
        private string[] Bookings(int appId)
        {
            // Each row comes back as "date|kind", as the asserts compare it, ordered by day.
            return app.Rows("SELECT date(b.BookingTime), b.eType FROM tblBOOKING b JOIN tblABSENCE_BOOKING a ON a.refBooking = b.Id JOIN tblABSAPP_BOOKING x ON x.refAbsenceBooking = a.Id WHERE x.refAbsApp = @p0 ORDER BY 1", appId);
        }

        private List<AbsenceApplicationView> Listed(Browser browser, string url) => browser.Read<PagedData<AbsenceApplicationView>>(url).data;

        [Fact]
        public void LeaveOverSeveralDaysIsAppliedForAndADayTakenIsRefused()
        {
            // The create page's form posts to the action that Apply calls.
            Assert.Contains("/AbsenceApplication/CreateAbsApp", erik.Get("/AbsenceApplication/Create").Text);
            var created = Apply(monday, monday.AddDays(2));
            Assert.Equal(0, created.Code);
            // Monday to Wednesday gives three requested bookings, one per day, while the
            // application is open.
            Assert.Equal(new[] { D(monday) + "|6", D(monday.AddDays(1)) + "|6", D(monday.AddDays(2)) + "|6" }, Bookings(created.Id));

            string overlap = "Überlappung mit Anträgen " + created.Id;
            // Wednesday is already covered by the first application, so the new one is refused,
            // and the message names that application's id.
            Assert.Equal(overlap, Apply(monday.AddDays(2), monday.AddDays(4)).Text);
            Assert.Equal(overlap, erik.Send("/AbsenceApplication/checkAbsenceOverflow", "PersonId=" + employee, "AbsenceId=1", "From=" + D(monday.AddDays(2)), "To=" + D(monday.AddDays(4))).Text);
            // A day off alone books nothing; a day an absence is booked on is taken.
            Assert.Equal(103, Apply(monday.AddDays(5), monday.AddDays(6)).Code);
            // An absence booked directly on Friday at 17:59:59, outside any application.
            app.Execute("INSERT INTO tblBOOKING (Id, refPerson, BookingTime, eType, eSubSystem) VALUES (900, @p0, @p1, 5, 3)", employee, D(monday.AddDays(4)) + " 17:59:59");
            app.Execute("INSERT INTO tblABSENCE_BOOKING (refBooking, refAbsence, eDurationState) VALUES (900, 1, 1)");
            // The refusal names Friday, the day that already carries the absence.
            Assert.Equal("Am " + monday.AddDays(4).ToString("dd.MM.yyyy") + " ist bereits eine Abwesenheit gebucht.", Apply(monday.AddDays(3), monday.AddDays(4)).Text);
        }

        [Fact]
        public void SupervisorApprovesOneAndRejectsAnotherAndTheEmployeeSeesBothWithTheirHistory()
        {
            // Two applications: Monday to Tuesday and Thursday to Friday.
            int granted = Apply(monday, monday.AddDays(1)).Id, refused = Apply(monday.AddDays(3), monday.AddDays(4)).Id;
            // Vera's page shows the count of applications waiting for her.
            Assert.Contains("(2)", vera.Get("/AbsenceApplication").Text);
            var queue = Listed(vera, "/AbsenceApplication/GetAbsAppToApprove");
            Assert.Equal(new[] { "Zur Genehmigung bereit" }, queue.Select(a => a.Status).Distinct());
            // Erik's rights are limited to his own entries, so he has nothing to decide.
            Assert.Empty(Listed(erik, "/AbsenceApplication/GetAbsAppToApprove"));

            Assert.Equal(0, vera.Send("/AbsenceApplication/ApproveAbsApp", "id=" + Version(granted), "description=Gern").Code);
            Assert.Equal(0, vera.Send("/AbsenceApplication/RejectAbsApp", "id=" + Version(refused), "description=Messe").Code);
            // Approval turns the requested bookings (kind 6) into absence bookings (kind 5).
            // Rejection leaves no bookings at all.
            Assert.Equal(new[] { D(monday) + "|5", D(monday.AddDays(1)) + "|5" }, Bookings(granted));
            Assert.Empty(Bookings(refused));
            // The balance counts the leave as the working day's target.
            Assert.Equal("28800|28800|0", app.Rows("SELECT TargetTime, AbsenceTime, Balance FROM tblDAILY_BALANCE WHERE refPerson = @p0 AND date(BalanceDate) = @p1", employee, D(monday)).Single());
            // Deciding again on the version already rejected is answered with code 25.
            Assert.Equal(25, vera.Send("/AbsenceApplication/ApproveAbsApp", "id=" + Version(refused)).Code);

            var mine = Listed(erik, "/AbsenceApplication/GetAbsAppToDisplay?dayStart=" + D(monday));
            // Ordered by AppId, the first application created is the granted one.
            Assert.Equal(new[] { "Genehmigt", "Abgelehnt" }, mine.OrderBy(a => a.AppId).Select(a => a.Status));
            var history = erik.Read<PagedData<AbsenceApplicationHistoryView>>("/AbsenceApplication/AbsAppHistory?appId=" + refused).data;
            // The applicant's entry has no description, hence the trailing space.
            Assert.Equal(new[] { "Gestellt Erik Muster ", "Abgelehnt Vera Muster Messe" }, history.Select(h => h.Action + " " + h.PersonName + " " + h.Description));
        }

        [Fact]
        public void LevelsDecideOneAfterTheOtherAndOnlyTheirSupervisors()
        {
            app.Execute("INSERT INTO tblPERSON (Id, Firstname, Surname, refRegion) VALUES (9, 'Otto', 'Ober', 1)");
            app.Execute("INSERT INTO tblUSER (UserName, refPerson, PasswordHash, refUserProfile) VALUES ('otto', 9, @p0, 3)", Brabenia.TimeCard.EntityFramework.UserPassword.Hash("geheim"));
            // Adds Otto for each existing supervisor row, copying its time-recording profile. The
            // rest of the test shows that Otto decides after Vera.
            app.Execute("INSERT INTO tblSUPERVISOR (refTRecProfile, refPerson, eType, ValidationQueueNo) SELECT refTRecProfile, 9, 3, 1 FROM tblSUPERVISOR");
            var otto = new Browser();
            otto.SignIn("otto", "geheim");
            int id = Apply(monday, monday).Id, version = Version(id);

            // While Vera's level is still open, Otto is refused with 27. Erik, the applicant, is
            // refused with 26.
            Assert.Equal(27, otto.Send("/AbsenceApplication/ApproveAbsApp", "id=" + version).Code);
            Assert.Equal(26, erik.Send("/AbsenceApplication/ApproveAbsApp", "id=" + version).Code);
            Assert.Equal("Der Antrag wurde an den nächsten Vorgesetzten weitergeleitet.", vera.Send("/AbsenceApplication/ApproveAbsApp", "id=" + version).Text);
            // After Vera's approval the booking is still requested, because one level remains.
            Assert.Equal(new[] { D(monday) + "|6" }, Bookings(id));
            Assert.Empty(Listed(vera, "/AbsenceApplication/GetAbsAppToApprove"));
            Assert.Equal("Zur Genehmigung bereit", Listed(otto, "/AbsenceApplication/GetAbsAppToApprove").Single().Status);
            Assert.Equal("Der Antrag wurde genehmigt.", otto.Send("/AbsenceApplication/ApproveAbsApp", "id=" + version).Text);
            Assert.Equal(new[] { D(monday) + "|5" }, Bookings(id));
        }

        [Fact]
        public void ApplicationsAreChangedCancelledUndoneDeletedAndGivenAsCalendarFile()
        {
            int open = Apply(monday, monday).Id;
            // Changing the still-open application to Monday and Tuesday returns 0, and the change
            // list then reports two days.
            Assert.Equal(0, erik.Send("/AbsenceApplication/CreateChangeAbsApp", "AbsAppId=" + open, "AbsenceId=1", "From=" + D(monday), "To=" + D(monday.AddDays(1))).Code);
            Assert.Equal("2 Tage", Listed(erik, "/AbsenceApplication/GetAbsAppToChange").Single().CalcTime);
            // An open application is cancelled at once and its bookings are removed.
            Assert.Equal("Der Antrag wurde storniert.", erik.Send("/AbsenceApplication/CreateCancelAbsApp", "id=" + open, "personId=" + employee).Text);
            Assert.Empty(Bookings(open));

            int granted = Apply(monday.AddDays(2), monday.AddDays(3)).Id;
            vera.Send("/AbsenceApplication/ApproveAbsApp", "id=" + Version(granted));
            // A granted application is not cancelled directly; a cancellation is requested
            // instead.
            Assert.Equal("Die Stornierung des Antrags wurde beantragt.", erik.Send("/AbsenceApplication/CreateCancelAbsApp", "id=" + granted, "personId=" + employee).Text);
            Assert.Equal("Stornierung beantragt", Listed(erik, "/AbsenceApplication/GetAbsAppToChange").Single().Status);
            Assert.Equal(0, erik.Send("/AbsenceApplication/UndoAbsApp", "detailsId=" + Version(granted)).Code);
            // The first undo withdraws the cancellation request. A second undo on the same version
            // is refused with 23, and the application stays granted.
            Assert.Equal(23, erik.Send("/AbsenceApplication/UndoAbsApp", "detailsId=" + Version(granted)).Code);
            var mine = Listed(erik, "/AbsenceApplication/GetAbsAppToDisplay?dayStart=" + D(monday)).ToDictionary(a => a.AppId, a => a.Status);
            Assert.Equal(new[] { "Storniert", "Genehmigt" }, new[] { mine[open], mine[granted] });

            // The surname is changed after the application was made. The calendar summary shows
            // the name as it stands when the file is fetched.
            app.Execute("UPDATE tblPERSON SET Surname = 'Müller' WHERE Id = @p0", employee);
            var ics = erik.Get("/AbsenceApplication/CalendarFile/" + granted).Body;
            Assert.Contains("SUMMARY:Erik Müller: ", ics);
            Assert.Contains("DTSTART;VALUE=DATE:" + monday.AddDays(2).ToString("yyyyMMdd"), ics);
            // The application covers Wednesday and Thursday. DTEND is the Friday because iCalendar
            // all-day events end on the day after the last day.
            Assert.Contains("DTEND;VALUE=DATE:" + monday.AddDays(4).ToString("yyyyMMdd"), ics);

            Assert.Equal(0, admin.Send("/AbsenceApplication/DeleteAbsApp", "id=" + granted).Code);
            Assert.Empty(Bookings(granted));
            // Deleting the granted application also takes its absence time out of Wednesday's
            // balance.
            Assert.Equal("0", app.Rows("SELECT AbsenceTime FROM tblDAILY_BALANCE WHERE refPerson = @p0 AND date(BalanceDate) = @p1", employee, D(monday.AddDays(2))).Single());
        }

        [Fact]
        public void WeekdaysAndShareOfTheDayAreKeptWhenTheChangePageChangesOnlyTheEnd()
        {
            // Reads the latest details row: time type, factor, weekday mask and end date.
            string Stored(int appId) => app.Rows("SELECT eTimeType, Factor, WeekDayMask, date(End) FROM tblABSAPP_DETAILS WHERE refAbsApp = @p0 ORDER BY Id DESC LIMIT 1", appId).Single();
            // The form is filled through the create page's own form. Only Monday and Wednesday are
            // ticked, and the factor is 2500.
            int id = erik.Send("/AbsenceApplication/CreateAbsApp", MasterDataRequests.PageForm(erik.Get("/AbsenceApplication/Create").Text, "create",
                "AbsenceId=1", "From=" + D(monday), "To=" + D(monday.AddDays(4)), "Monday=true", "Wednesday=true", "Factor=2500")).Id;
            // 10 is the mask stored for the Monday and Wednesday choice.
            Assert.Equal("4|2500|10|" + D(monday.AddDays(4)), Stored(id));

            // The Change page fills its form with the chosen version's details; only the end is changed.
            int version = Listed(erik, "/AbsenceApplication/GetAbsAppToChange").Single().DetailsId;
            // DateParseHandling.None keeps the dates as text, so the midnight time can be cut off
            // below.
            var details = JsonConvert.DeserializeObject<JObject>(erik.Post("/AbsenceApplication/GetAbsAppDetails", new { detailsId = version }, true).Body,
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            details["To"] = D(monday.AddDays(9));
            // True booleans are sent as "true", while false ones and nulls are left out, as an
            // unticked box sends nothing. A value like "...T00:00:00" is cut down to its date.
            var filled = details.Properties().Where(p => p.Value.Type == JTokenType.Boolean ? (bool)p.Value : p.Value.Type != JTokenType.Null)
                .Select(p => p.Name + "=" + (p.Value.Type == JTokenType.Boolean ? "true" : p.Value.ToString().Replace("T00:00:00", ""))).ToArray();
            Assert.Equal(0, erik.Send("/AbsenceApplication/CreateChangeAbsApp", MasterDataRequests.PageForm(erik.Get("/AbsenceApplication/Change").Text, "change", filled)).Code);
            Assert.Equal("4|2500|10|" + D(monday.AddDays(9)), Stored(id));
            // The end moves to the Wednesday of the following week. Bookings fall only on the
            // Mondays and Wednesdays: days 0, 2, 7 and 9.
            Assert.Equal(new[] { 0, 2, 7, 9 }.Select(d => D(monday.AddDays(d)) + "|6"), Bookings(id));
            // Every absence booking in the database shares one duration state and a duration of
            // 25, taken from the factor 2500.
            Assert.Equal(new[] { "3|25" }, app.Rows("SELECT DISTINCT eDurationState, Duration FROM tblABSENCE_BOOKING"));
        }

        [Fact]
        public void CorrectionForAMissingBookingIsApprovedAndAnotherRejected()
        {
            // The Monday of the current week, inside the recorded range and already past or today.
            DateTime day = monday.AddDays(-7);
            Assert.Contains("/CorrectionApplication/CreateCorrApp", erik.Get("/CorrectionApplication/Create?date=" + D(day)).Text);
            // Builds a correction that adds one booking of the given type at the given hour, with
            // the time in sortable "s" format.
            string[] Correction(DateTime date, int type, int hour) => new[] { "PersonId=" + employee, "Date=" + D(date), "Type=1", "CorrAppBookings[0].ChangeType=1",
                "CorrAppBookings[0].BookingType=" + type, "CorrAppBookings[0].Bookingtime=" + date.AddHours(hour).ToString("s") };
            Assert.Equal(0, erik.Send("/CorrectionApplication/CreateCorrApp", Correction(day, 1, 8)).Code);
            // A second application for the same day is refused with 1008, so the clock-out is
            // applied for on the next day.
            Assert.Equal(1008, erik.Send("/CorrectionApplication/CreateCorrApp", Correction(day, 2, 17)).Code);
            Assert.Equal(0, erik.Send("/CorrectionApplication/CreateCorrApp", Correction(day.AddDays(1), 2, 17)).Code);

            var queue = Listed(vera, "/AbsenceApplication/GetAbsAppToApprove").OrderByDescending(a => a.AppId).ToList();
            Assert.Equal(new[] { "Korrekturantrag" }, queue.Select(a => a.Typ).Distinct());
            // Both decisions send the negated DetailsId. The booking check below shows that the
            // approved entry is the 08:00 one.
            Assert.Equal(0, vera.Send("/CorrectionApplication/Approve", "id=" + -queue[0].DetailsId).Code);
            Assert.Equal(0, vera.Send("/CorrectionApplication/Reject", "id=" + -queue[1].DetailsId).Code);
            Assert.Equal(new[] { day.AddHours(8).ToString("yyyy-MM-dd HH:mm:ss") + "|1" }, app.Rows("SELECT datetime(BookingTime), eType FROM tblBOOKING WHERE refPerson = @p0", employee));
            // Both the approved and the rejected correction are marked finished.
            Assert.Equal(new[] { "True", "True" }, app.Rows("SELECT Finished FROM tblCORRAPP"));

            // A booking of another person is not one the applicant may ask to delete.
            DateTime third = day.AddDays(2);
            app.Execute("INSERT INTO tblBOOKING (Id, refPerson, BookingTime, eType) VALUES (901, @p0, @p1, 1)", supervisor, D(third) + " 08:00:00");
            // Asks to delete (change type 3) booking 901, which belongs to Vera; the request is
            // refused with 1007.
            Assert.Equal(1007, erik.Send("/CorrectionApplication/CreateCorrApp", "PersonId=" + employee, "Date=" + D(third), "Type=1", "CorrAppBookings[0].ChangeType=3",
                "CorrAppBookings[0].BookingId=901", "CorrAppBookings[0].BookingType=1", "CorrAppBookings[0].Bookingtime=" + third.AddHours(8).ToString("s")).Code);

            // A working profile of another target type is refused on approval, and the day keeps its own.
            DateTime fourth = day.AddDays(3);
            Assert.Equal(0, admin.Send("/Bookings/SetOptionalTRProfile", "Id=1", "From=" + D(fourth), "To=" + D(fourth), "PersonIds=" + employee).Code);
            app.Execute("INSERT INTO tblWORKING_PROFILE (Id, Name, eTargetType) VALUES (9, 'Stunden', 2)");
            // The application itself is accepted; the refusal (1108) comes only on approval.
            Assert.Equal(0, erik.Send("/CorrectionApplication/CreateCorrApp", "PersonId=" + employee, "Date=" + D(fourth), "Type=4", "WorkingProfile=9").Code);
            Assert.Equal(1108, vera.Send("/CorrectionApplication/Approve", "id=" + -Listed(vera, "/AbsenceApplication/GetAbsAppToApprove").Single().DetailsId).Code);
            // Only the profile set by the administrator covers the fourth day.
            Assert.Equal("1", app.Rows("SELECT COUNT(*) FROM tblSCHEDULE WHERE date(ValidFrom) = @p0 AND date(ValidTo) = @p0", D(fourth)).Single());
        }

        [Fact]
        public void PlannerShowsTheAbsencesInMonthAndYearAndWalksThePersons()
        {
            // Monday and Tuesday are granted; Thursday stays requested.
            int granted = Apply(monday, monday.AddDays(1)).Id;
            vera.Send("/AbsenceApplication/ApproveAbsApp", "id=" + Version(granted));
            Apply(monday.AddDays(3), monday.AddDays(3));

            // The month data has one row per person, with one entry per day under the key "Day"
            // plus the day of the month.
            string Day(DateTime day) => (string)admin.Read<PagedData<Dictionary<string, JToken>>>("/Planner/GetMonthAbsData?date=" + D(day)).data
                .Single(p => (int)p["Id"] == employee)["Day" + day.Day]["AbsenceInfo"];
            Assert.Equal(new[] { "Urlaub", "Urlaub (beantragt)" }, new[] { Day(monday), Day(monday.AddDays(3)) });
            // The year data has one row per month, indexed from 0, with days under "D" plus the
            // day.
            string Code(DateTime day) => (string)admin.Read<PagedData<Dictionary<string, JToken>>>("/Planner/GetYearAbsData?id=" + employee + "&year=" + day.Year).data[day.Month - 1]["D" + day.Day];
            Assert.Equal(new[] { "U", "U?" }, new[] { Code(monday), Code(monday.AddDays(3)) });
            // The year's totals built in code count the granted days as holidays, none as illness.
            var sum = admin.Read<PagedData<Dictionary<string, JToken>>>("/Planner/GetYearAbsData?id=" + employee + "&year=" + monday.Year + "&oldVersion=1").data.Single(r => (int)r["Id"] == 0);
            Assert.Equal("2|", (string)sum["Holidays"] + "|" + (string)sum["Ill"]);

            // Walking forward from Erik reaches Vera, and walking back from Vera reaches Erik.
            Assert.Equal(supervisor, admin.Read<SimpleListView>("/Planner/GetNextPerson?currentPersonId=" + employee).Id);
            Assert.Equal(employee, admin.Read<SimpleListView>("/Planner/GetPreviousPerson?currentPersonId=" + supervisor).Id);
            Assert.Contains("var id = " + employee, erik.Get("/Planner/Month").Text);
            // Erik may see only his own entries. Opening Vera's year redirects with the refusal
            // text in the Location, URL-encoded with '+' for spaces. A missing Location gives an
            // empty string, so the assert fails instead of throwing.
            Assert.Contains("Sie haben keine Rechte", Uri.UnescapeDataString(erik.Get("/Planner/Year?id=" + supervisor + "&year=" + monday.Year).Location ?? "").Replace('+', ' '));
        }
    }
}
