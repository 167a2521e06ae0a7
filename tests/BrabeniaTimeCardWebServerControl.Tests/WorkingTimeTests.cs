/*
 * Tests for the web application's master-data actions on break rules, working profiles,
 * recognition profiles and shift work profiles, run through a browser signed in as admin. Requests
 * go through the MasterDataRequests extensions, which post "name=value" fields or issue a GET and
 * read the JSON answer into a view. Most tests create records with Send, then check the stored
 * state with Read and the result codes of later updates and deletes. Some tests add rows straight
 * to the database with Execute to set up persons, schedules and assignments. Profile and
 * PersonUsing build that input and are also used outside this class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Brabenia.TimeCard.WebServer.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrabeniaTimeCardWebServerControl.Tests
{
    /// <summary>
    /// The working profile pages: break rules, working profiles, recognition and shift work
    /// profiles, and the persons a change affects.
    /// </summary>
    public class WorkingTimeTests
    {
        /// <summary>
        /// One shared application instance; the constructor renews its installation, so each test
        /// starts from the same state and the tests depend on nothing left behind by another test.
        /// </summary>
        private readonly WebApplication app = WebApplication.Instance;
        private readonly Browser admin = new Browser();

        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one.
        /// </summary>
        public WorkingTimeTests()
        {
            // The installation is renewed first and the admin signs in afterwards.
            app.NewInstallation();
            admin.SignIn("admin", "admin");
        }

        /// <summary>
        /// A daily working profile: Monday to Friday 8 hours (Saturday as given), core time 9 to 15
        /// with the break rule.
        /// </summary>
        internal static string[] Profile(int id, string name, string token, int pause, string saturday = null)
        {
            // Id=-1 asks for a new profile, while a real Id updates that profile; the type,
            // excluded minutes and active flag are the same for every profile this builds.
            var fields = new List<string> { "Id=" + id, "Name=" + name, "Token=" + token, "Type=1", "ExcludeMin=00:15", "IsActive=true" };
            // Index 0 is Sunday, 1 to 5 are Monday to Friday and 6 is Saturday; the tests read the
            // same indices back as WorkingDays[i] and as dayOfWeek.
            for (int i = 0; i < 7; i++)
            {
                string d = "WorkingDays[" + i + "].";
                // Saturday works only when a target time is given for it; Sunday never works.
                bool work = (i >= 1 && i <= 5) || (i == 6 && saturday != null);
                // A day Id of 0 marks a working day and -1 a free day; the copy test expects -1
                // back for Sunday.
                fields.Add(d + "Id=" + (work ? 0 : -1));
                // Tuesday to Friday get SameAsDay 1, and Monday, Saturday and Sunday get -1; index
                // 3 (Wednesday) reads back as 1.
                fields.Add(d + "SameAsDay=" + (i > 1 && i < 6 ? 1 : -1));
                // Only working days get a target time, core time and the break rule; Saturday
                // takes the given time, so "04:30" gives 16200 seconds.
                if (work)
                    fields.AddRange(new[] { d + "TargetTime=" + (i == 6 ? saturday : "08:00"), d + "HasCoreTime=true", d + "CoreTimeStart=09:00", d + "CoreTimeEnd=15:00", d + "Breaktimes[0]=" + pause });
            }
            return fields.ToArray();
        }

        /// <summary>
        /// Person 3 has a personal profile from 2024; its working profile schedule uses the profile
        /// from 2024-01-01 and the standard profile from 2024-07-01.
        /// </summary>
        internal static void PersonUsing(WebApplication app, int workingProfile)
        {
            // The person is created without a group, so only the personal profile below applies.
            app.Execute("INSERT INTO tblPERSON (Id, Firstname, Surname, refRegion) VALUES (3, 'Maria', 'Meier', 1)");
            app.Execute("INSERT INTO tblTREC_PROFILE (Id, refPerson, ValidFrom) VALUES (1, 3, '2024-01-01 00:00:00')");
            // Both schedules belong to time recording profile 1; the second schedule's ValidFrom
            // closes the first one's period on the day before, 2024-06-30.
            app.Execute("INSERT INTO tblSCHEDULE (Id, refTRecProfile, eScheduleTask, ValidFrom, Created) VALUES (1, 1, 1, '2024-01-01 00:00:00', '2024-01-01 00:00:00'), (2, 1, 1, '2024-07-01 00:00:00', '2024-01-01 00:00:00')");
            // Schedule 1 gets the profile under test through the @p0 parameter, and schedule 2
            // gets profile 1, the standard profile.
            app.Execute("INSERT INTO ltblSCHEDULE_WORKING_PROFILE (refSchedule, refWorkingProfile) VALUES (1, @p0), (2, 1)", workingProfile);
        }

        [Fact]
        public void WorkingProfileIsCreatedCopiedChangedAndDeleted()
        {
            // The new break rule's Id comes back in the answer's Id field and is used as the
            // profile's Breaktimes[0].
            int pause = admin.Send("/Breaktime/Update", "Id=-1", "Name=Mittag", "Type=1", "FirstTime=06:00", "Duration=30", "IsActive=true").Id;
            var created = admin.Send("/WorkingProfile/Update", Profile(-1, "Gleitzeit", "GZ", pause));
            Assert.Equal(0, created.Code);
            // A second new profile with the token "GZ" is refused with code 14, so tokens must be
            // unique.
            Assert.Equal(14, admin.Send("/WorkingProfile/Update", Profile(-1, "Andere", "GZ", pause)).Code);
            // The token check for a new profile (-1) reports 1 because "GZ" is already taken.
            Assert.Equal(1, admin.Read<ErrorResultView>("/WorkingProfile/CheckToken?workingProfileId=-1&token=GZ").Code);

            // A negative Id asks for a copy of the profile: the answer keeps the data but has Id
            // -1 and an empty name.
            var copy = admin.Read<WorkingProfileDetailsView>("/WorkingProfile/GetDetails?Id=-" + created.Id);
            Assert.Equal(-1, copy.Id);
            Assert.Equal("", copy.Name);
            // The week's target is five 8-hour days: 5 × 8 × 3600 = 144000 seconds.
            Assert.Equal(5 * 8 * 3600, copy.TargetTimeWeekInSec);
            Assert.Equal(new[] { pause }, copy.WorkingDays[3].Breaktimes);
            Assert.Equal(1, copy.WorkingDays[3].SameAsDay);
            Assert.Equal("15:00", copy.WorkingDays[3].CoreTimeEnd);
            Assert.Equal(-1, copy.WorkingDays[0].Id);

            // Each info row is a label and value pair; 2025-03-05 is a Wednesday, which has core
            // time and a target.
            var info = admin.Read<List<string[]>>("/WorkingProfile/GetWorkingProfileInfo?id=" + created.Id + "&date=2025-03-05").ToDictionary(t => t[0], t => t[1]);
            Assert.Equal("09:00 - 15:00", info["Kernzeit"]);
            Assert.Equal("Mittag", info["Pausenregel"]);
            Assert.Equal("08:00 h", info["Sollzeit"]);
            Assert.Equal(28800, admin.Read<WorkingProfileTargetTimeView>("/WorkingProfile/GetTargetTime?Id=" + created.Id + "&dayOfWeek=3").TargetTime);
            // Saturday has no target yet, which reads as -1.
            Assert.Equal(-1, admin.Read<WorkingProfileTargetTimeView>("/WorkingProfile/GetTargetTime?Id=" + created.Id + "&dayOfWeek=6").TargetTime);

            // Updating with the existing Id and a Saturday of 04:30 keeps the token; Saturday then
            // reads 4.5 × 3600 = 16200 seconds.
            Assert.Equal(0, admin.Send("/WorkingProfile/Update", Profile(created.Id, "Gleitzeit Sa", "GZ", pause, "04:30")).Code);
            Assert.Equal(16200, admin.Read<WorkingProfileTargetTimeView>("/WorkingProfile/GetTargetTime?Id=" + created.Id + "&dayOfWeek=6").TargetTime);
            Assert.Equal("Gleitzeit Sa", admin.Read<WorkingProfileDetailsView>("/WorkingProfile/GetDetails?Id=" + created.Id).Name);

            // The monthly average comes back in the Id field of an ErrorResultView; it starts at
            // 30.
            Assert.Equal(30, admin.Read<ErrorResultView>("/WorkingProfile/GetMonthlyAverage").Id);
            admin.Read<ErrorResultView>("/WorkingProfile/SetMonthlyAverage?average=21");
            Assert.Equal(21, admin.Read<ErrorResultView>("/WorkingProfile/GetMonthlyAverage").Id);

            Assert.Equal(0, admin.Read<ErrorResultView>("/WorkingProfile/Delete?Id=" + created.Id).Code);
            // A second delete of the same profile fails with code 1.
            Assert.Equal(1, admin.Read<ErrorResultView>("/WorkingProfile/Delete?Id=" + created.Id).Code);
            Assert.Contains("Arbeitszeitprofile", admin.Get("/WorkingProfile").Text);
        }

        [Fact]
        public void WorkingProfileInUseStaysAndNamesTheAffectedPersons()
        {
            int pause = admin.Send("/Breaktime/Update", "Id=-1", "Name=Mittag", "Type=1", "FirstTime=06:00", "Duration=30", "IsActive=true").Id;
            int profile = admin.Send("/WorkingProfile/Update", Profile(-1, "Gleitzeit", "GZ", pause)).Id;
            PersonUsing(app, profile);

            Assert.True(admin.Read<WorkingProfileDetailsView>("/WorkingProfile/GetDetails?Id=" + profile).IsUsed);
            // A profile that a schedule uses can't be deleted (code 10), nor can the break rule it
            // uses (code 2).
            Assert.Equal(10, admin.Read<ErrorResultView>("/WorkingProfile/Delete?Id=" + profile).Code);
            Assert.Equal(2, admin.Read<ErrorResultView>("/Breaktime/Delete?Id=" + pause).Code);

            // openPeriod=false still lists the person; the usage runs from the first schedule's
            // start to the day before the standard profile's schedule.
            var affected = Assert.Single(admin.Read<List<HistoryUsageView>>("/WorkingProfile/GetHistoryUsage?openPeriod=false&id=" + profile));
            Assert.Equal("Meier", affected.Lastname);
            Assert.Equal(new DateTime(2024, 1, 1), affected.StartDate);
            Assert.Equal(new DateTime(2024, 6, 30), affected.EndDate);
            // The break rule's usage follows the profile that holds it, so it ends on the same
            // day.
            Assert.Equal(affected.EndDate, Assert.Single(admin.Read<List<HistoryUsageView>>("/Breaktime/GetHistoryUsage?openPeriod=false&id=" + pause)).EndDate);

            // The person's current working profile is the standard one, which is still open.
            var standard = Assert.Single(admin.Read<List<HistoryUsageView>>("/WorkingProfile/GetHistoryUsage?openPeriod=false&id=1"));
            Assert.Equal(new DateTime(2024, 7, 1), standard.StartDate);
            Assert.Null(standard.EndDate);
        }

        [Fact]
        public void GroupProfileCountsWhileNoPersonalProfileIsInForce()
        {
            // Profile 2 takes the personal profile's first half of 2024, so the standard profile's
            // personal use starts only on 2024-07-01.
            app.Execute("INSERT INTO tblWORKING_PROFILE (Id, Name) VALUES (2, 'Teilzeit')");
            PersonUsing(app, 2);
            app.Execute("INSERT INTO tblPERSON (Id, Firstname, Surname, refRegion) VALUES (4, 'Otto', 'Huber', 1)");
            app.Execute("INSERT INTO tblGROUP (Id, Name) VALUES (1, 'Schicht')");
            // Both persons get group 1 as their default group: Meier from 2023 and Huber from
            // 2024-03-01.
            app.Execute("INSERT INTO ltblPERSON_GROUPS (refGroup, refPerson, IsDefault, ValidFrom) VALUES (1, 3, 1, '2023-01-01 00:00:00'), (1, 4, 1, '2024-03-01 00:00:00')");
            // The group's time recording profile gives the standard profile from 2023-01-01
            // through schedule 3.
            app.Execute("INSERT INTO tblTREC_PROFILE (Id, refGroup, ValidFrom) VALUES (2, 1, '2023-01-01 00:00:00')");
            app.Execute("INSERT INTO tblSCHEDULE (Id, refTRecProfile, eScheduleTask, ValidFrom, Created) VALUES (3, 2, 1, '2023-01-01 00:00:00', '2023-01-01 00:00:00')");
            app.Execute("INSERT INTO ltblSCHEDULE_WORKING_PROFILE (refSchedule, refWorkingProfile) VALUES (3, 1)");

            // Expected: Huber from joining the group with no end; Meier under the group until the
            // personal profile starts (2023-01-01 to 2023-12-31); then Meier again from the
            // personal schedule's switch to the standard profile. Meier's first half of 2024 is on
            // Teilzeit and is not listed.
            var affected = admin.Read<List<HistoryUsageView>>("/WorkingProfile/GetHistoryUsage?openPeriod=false&id=1");
            Assert.Equal(new[] { "Huber 2024-03-01 -", "Meier 2023-01-01 2023-12-31", "Meier 2024-07-01 -" }, affected.Select(t => t.Lastname + " " + t.StartDate.ToString("yyyy-MM-dd") + " " + (t.EndDate?.ToString("yyyy-MM-dd") ?? "-")));
        }

        [Fact]
        public void RecognitionProfileIsCreatedChangedAndDeleted()
        {
            // The second range's From is written "1200" without a colon and reads back as 12:00.
            var created = admin.Send("/WorkingProfileRecognition/Update", "Id=-1", "Name=Früh/Spät", "UseFirstCO=true", "Ranges[0].From=00:00", "Ranges[0].ProfileId=-1", "Ranges[1].From=1200", "Ranges[1].ProfileId=1");
            Assert.Equal(0, created.Code);
            var details = admin.Read<RecognitionProfileDetailsView>("/WorkingProfileRecognition/GetDetails?Id=" + created.Id);
            // Each range reads back ending where another begins or at 24:00, and ProfileId -1
            // reads back as "Standardprofil".
            Assert.Equal(new[] { "12:00-24:00 Standard", "00:00-12:00 Standardprofil" }, details.Ranges.Select(r => r.From + "-" + r.To + " " + r.ProfileName));

            // A profile whose day begins at 6 cannot be recognised from 5:30 on, nor shift its day
            // begin past a range it is recognised in.
            app.Execute("UPDATE tblWORKING_PROFILE SET BeginAddHours = 6 WHERE Id = 1");
            // Code 12 refuses the change, and the recognition profile keeps its earlier name.
            Assert.Equal(12, admin.Send("/WorkingProfileRecognition/Update", "Id=" + created.Id, "Name=Spät", "Ranges[0].From=05:30", "Ranges[0].ProfileId=1").Code);
            Assert.Equal(0, admin.Send("/WorkingProfileRecognition/Update", "Id=" + created.Id, "Name=Spät", "Ranges[0].From=06:15", "Ranges[0].ProfileId=1").Code);
            Assert.Equal("Spät", admin.Read<RecognitionProfileDetailsView>("/WorkingProfileRecognition/GetDetails?Id=" + created.Id).Name);
            // The standard profile sent with Begin=7 while it is recognised from 06:15 is refused
            // with code 19.
            Assert.Equal(19, admin.Send("/WorkingProfile/Update", Profile(1, "Standard", "ST", 0).Concat(new[] { "Begin=7" }).ToArray()).Code);

            app.Execute("INSERT INTO tblPERSON (Id, Firstname, Surname, refRegion) VALUES (3, 'Maria', 'Meier', 1)");
            app.Execute("INSERT INTO tblTREC_PROFILE (Id, refPerson, ValidFrom) VALUES (1, 3, '2024-01-01 00:00:00')");
            // The recognition profile is assigned to person 3 for February 2024 only.
            app.Execute("INSERT INTO ltblTREC_PROFILE_WP_RECOGNITION (refTRecProfile, refWorkingProfileRecognition, ValidFrom, ValidTo) VALUES (1, @p0, '2024-02-01 00:00:00', '2024-02-29 00:00:00')", created.Id);
            Assert.Equal("Spät", Assert.Single(admin.Read<PagedData<RecognitionProfileHistoryView>>("/WorkingProfileRecognition/GetHistory?trecProfileId=1").data).Name);
            // The usage end date is the assignment's ValidTo.
            Assert.Equal(new DateTime(2024, 2, 29), Assert.Single(admin.Read<List<HistoryUsageView>>("/WorkingProfileRecognition/GetHistoryUsage?openPeriod=false&id=" + created.Id)).EndDate);
            // Deleting is refused with code 12 while an assignment exists and succeeds once the
            // link rows are gone.
            Assert.Equal(12, admin.Read<ErrorResultView>("/WorkingProfileRecognition/Delete?Id=" + created.Id).Code);
            app.Execute("DELETE FROM ltblTREC_PROFILE_WP_RECOGNITION");
            Assert.Equal(0, admin.Read<ErrorResultView>("/WorkingProfileRecognition/Delete?Id=" + created.Id).Code);
            Assert.Empty(admin.Read<PagedData<RecognitionProfileView>>("/WorkingProfileRecognition/GetRecognitionProfiles").data);
        }

        [Fact]
        public void ShiftWorkProfileIsPlannedOverWeeksChangedAndDeleted()
        {
            // Week w (counted from 0) gets one day, w + 1, that uses the given working profile;
            // with three weeks that gives days 1, 2 and 3.
            string[] Plan(int id, int weeks, int profile) => new[] { "Id=" + id, "Name=Wechselschicht", "Type=1" }
                .Concat(Enumerable.Range(0, weeks).SelectMany(w => new[] { "ShiftPlanWeeks[" + w + "].WeekNo=" + w, "ShiftPlanWeeks[" + w + "].ShiftPlanDays[0].Day=" + (w + 1), "ShiftPlanWeeks[" + w + "].ShiftPlanDays[0].WorkTimeProfileId=" + profile })).ToArray();
            var created = admin.Send("/ShiftWorkProfile/Update", Plan(-1, 3, 1));
            Assert.Equal(0, created.Code);
            var plan = admin.Read<ShiftWorkProfileDetailsView>("/ShiftWorkProfile/GetShiftPlan?id=" + created.Id);
            Assert.Equal(new[] { 1, 2, 3 }, plan.ShiftPlanWeeks.Select(w => w.ShiftPlanDays.Single(d => d.WorkTimeProfileId == 1).Day));
            // Working profile 1 can't be deleted (code 10) while the shift plan uses it.
            Assert.Equal(10, admin.Read<ErrorResultView>("/WorkingProfile/Delete?Id=1").Code);

            // A plan of 10 weeks is refused with code 12.
            Assert.Equal(12, admin.Send("/ShiftWorkProfile/Update", Plan(created.Id, 10, 1)).Code);
            // Profile 2 gets eTargetType 2 and, named "Monat", is refused in a shift plan with
            // code 13.
            app.Execute("INSERT INTO tblWORKING_PROFILE (Id, Name, eTargetType) VALUES (2, 'Monat', 2)");
            Assert.Equal(13, admin.Send("/ShiftWorkProfile/Update", Plan(created.Id, 2, 2)).Code);
            // Updating with one week replaces the three-week plan, leaving a single week.
            Assert.Equal(0, admin.Send("/ShiftWorkProfile/Update", Plan(created.Id, 1, 1)).Code);
            Assert.Single(admin.Read<ShiftWorkProfileDetailsView>("/ShiftWorkProfile/GetShiftPlan?id=" + created.Id).ShiftPlanWeeks);
            Assert.Contains("Standard (Tagessoll)", admin.Get("/ShiftWorkProfile").Text);

            Assert.Equal(0, admin.Send("/ShiftWorkProfile/RemoveShiftProfile", "id=" + created.Id).Code);
            // Removing the same shift profile again fails with code 1.
            Assert.Equal(1, admin.Send("/ShiftWorkProfile/RemoveShiftProfile", "id=" + created.Id).Code);
        }

        [Fact]
        public void BreakRuleIsCreatedChangedAndDeleted()
        {
            // Type 3 is an interval break: 30 minutes that fit in the window from 12:00 to 13:00.
            var created = admin.Send("/Breaktime/Update", "Id=-1", "Name=Intervall", "Type=3", "FirstTime=12:00", "SecondTime=13:00", "Duration=30", "IsActive=true");
            Assert.Equal(0, created.Code);
            // A 30-minute window for a 30-minute break is refused with code 15.
            Assert.Equal(15, admin.Send("/Breaktime/Update", "Id=" + created.Id, "Name=Intervall", "Type=3", "FirstTime=12:00", "SecondTime=12:30", "Duration=30").Code);

            // Type 2 is a fixed break, sent with Duration=0 and inactive.
            Assert.Equal(0, admin.Send("/Breaktime/Update", "Id=" + created.Id, "Name=Fest", "Type=2", "FirstTime=12:00", "SecondTime=12:45", "Duration=0", "IsActive=false").Code);
            var details = admin.Read<BreaktimeDetailsView>("/Breaktime/GetDetails?Id=" + created.Id);
            // The fixed break's duration is taken from its times, 12:00 to 12:45, which gives 45
            // minutes.
            Assert.Equal(45, details.Duration);
            Assert.Equal(BreakTime.FixedIdle, details.Type);
            // The inactive rule is left out of the active-only list but appears in the full list.
            Assert.Empty(admin.Read<PagedData<BreaktimeView>>("/Breaktime/GetBreaktimes?activeOnly=true").data);
            Assert.Equal("Fest", Assert.Single(admin.Read<PagedData<BreaktimeView>>("/Breaktime/GetBreaktimes?activeOnly=false").data).Name);
            Assert.Contains("Pausenregeln", admin.Get("/Breaktime").Text);

            Assert.Equal(0, admin.Read<ErrorResultView>("/Breaktime/Delete?Id=" + created.Id).Code);
            Assert.Equal(1, admin.Read<ErrorResultView>("/Breaktime/Delete?Id=" + created.Id).Code);
        }
    }

    /// <summary>
    /// The rows of a grid's JSON answer.
    /// </summary>
    internal sealed class PagedData<T>
    {
        /// <summary>
        /// Named in lower case, as the property in the grid's JSON answer.
        /// </summary>
        public List<T> data { get; set; }
    }

    internal static class MasterDataRequests
    {
        /// <summary>
        /// Posts form fields ("name=value") to a JSON action and reads its answer.
        /// </summary>
        public static ErrorResultView Send(this Browser browser, string url, params string[] fields)
        {
            // Each field is split at its first '=', so a value may itself hold '='; a field
            // without '=' makes Substring throw. The pairs are built lazily, when Post enumerates
            // them.
            var form = fields.Select(f => new KeyValuePair<string, string>(f.Substring(0, f.IndexOf('=')), f.Substring(f.IndexOf('=') + 1)));
            return browser.Json<ErrorResultView>(browser.Post(url, form, true));
        }

        /// <summary>
        /// GET counterpart of Send, for actions that answer with JSON.
        /// </summary>
        public static T Read<T>(this Browser browser, string url) => browser.Json<T>(browser.Get(url, true));

        /// <summary>
        /// The fields a form of the page posts, as a browser does: its named inputs with the page's
        /// values, check boxes only when ticked. The first input of a name given ("name=value")
        /// takes that value, a check box of that name is ticked.
        /// </summary>
        public static string[] PageForm(string page, string form, params string[] values)
        {
            // A name given twice makes ToDictionary throw, and a value without '=' makes Substring
            // throw.
            var given = values.ToDictionary(v => v.Substring(0, v.IndexOf('=')), v => v.Substring(v.IndexOf('=') + 1));
            var fields = new List<string>();
            // Only the first form with that id is read, up to its first "</form>"; Singleline lets
            // the match span lines. A missing form gives an empty string and so no fields.
            foreach (Match input in Regex.Matches(
                Regex.Match(page, "<form id=\"" + form + "\".*?</form>", RegexOptions.Singleline).Value, "<input [^>]*>"))
            {
                // A missing attribute, or one not written in double quotes after a space, reads as
                // an empty string.
                string Attribute(string name) => Regex.Match(input.Value, " " + name + "=\"([^\"]*)\"").Groups[1].Value;
                string field = Attribute("name");
                // Inputs without a name are never posted.
                if (field.Length == 0)
                    continue;
                // A given value is used once: a later input of the same name falls back to its
                // page value, and a later check box of that name is left out. For example, inputs
                // A="x" and A="y" with A=z post A=z and A=y.
                if (given.TryGetValue(field, out string value))
                    given.Remove(field);
                else if (Attribute("type") == "checkbox")
                    continue;
                else
                    value = Attribute("value");
                // Fields keep the page's order, so names that repeat post in order.
                fields.Add(field + "=" + value);
            }
            return fields.ToArray();
        }

        /// <summary>
        /// The fields a form of the page posts once its script has filled it from a load action's
        /// JSON answer: each named input and select of the form with the answer's value of that
        /// name ("A.B", "A[0].B"), a list as one field per entry.
        /// </summary>
        public static string[] FilledForm(string page, string form, string details)
        {
            // DateParseHandling.None keeps date strings exactly as the answer wrote them, instead
            // of turning them into dates and formatting them again.
            var answer = JsonConvert.DeserializeObject<JObject>(details, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            // Each name is read once, even when several inputs share it, and is used as a JSON
            // path into the answer. An array gives one field per entry, and null values are left
            // out. Values are written with the invariant culture, so 1.5 posts as "1.5" and true
            // as "True".
            return Regex.Matches(Regex.Match(page, "<form id=\"" + form + "\".*?</form>", RegexOptions.Singleline).Value, "<(?:input|select) [^>]*name=\"([^\"]+)\"")
                .Cast<Match>().Select(m => m.Groups[1].Value).Distinct()
                .SelectMany(n => (answer.SelectToken(n) as JArray ?? new JArray(answer.SelectToken(n))).Where(v => v.Type != JTokenType.Null)
                    .Select(v => n + "=" + Convert.ToString(((JValue)v).Value, CultureInfo.InvariantCulture))).ToArray();
        }
    }
}
