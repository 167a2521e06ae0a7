/*
 * Tests the persons administration through a Browser signed in as admin. xUnit builds a new class
 * instance for each test, so the constructor gives every test a fresh installation, groups 10 and
 * 11, and free field 5. Tests either post forms built from name/value pairs (Employee) or fill the
 * page's own form from GetDetails JSON through MasterDataRequests.FilledForm (PageForm). Either
 * way the form goes to /Persons/Change. Results are read back through GetDetails, the other
 * endpoints or SQL run through app.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabenia.TimeCard.WebServer.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrabeniaTimeCardWebServerControl.Tests
{
    public class PersonsTests
    {
        /// <summary>
        /// The application is shared by all tests; only NewInstallation in the constructor isolates
        /// one test from another.
        /// </summary>
        private readonly WebApplication app = WebApplication.Instance;
        private readonly Browser admin = new Browser();
        /// <summary>
        /// Static, so it is fixed when the class is first used, in the yyyy-MM-dd form that the
        /// date fields expect.
        /// </summary>
        private static readonly string today = DateTime.Today.ToString("yyyy-MM-dd");

        public PersonsTests()
        {
            app.NewInstallation();
            admin.SignIn("admin", "admin");
            // Group 10 is used below as a department and group 11 as a plain group; group 11's
            // name appears in the refused-hide message.
            app.Execute("INSERT INTO tblGROUP (Id, Name, Department) VALUES (10, 'Vertrieb', 1), (11, 'Außendienst', 0)");
            // Free field 5 is the one the tests fill through FreeFields[0].
            app.Execute("INSERT INTO tblFREE_FIELD (Id, Name, eType, OrderNo) VALUES (5, 'Kostenstelle', 1, 1)");
        }

        /// <summary>
        /// The fields of the persons page for a new employee with a user login.
        /// </summary>
        private static Dictionary<string, string> Employee(string lastname, string personalNo = "", string user = "", string begin = null)
        {
            // Id -1 asks for a new person. IsTimecardUser follows the user name: "" gives "False",
            // while any name gives "True" and a login with the fixed password. Without begin, both
            // dates are today.
            return new Dictionary<string, string>
            {
                ["Id"] = "-1", ["Firstname"] = "Erika", ["Lastname"] = lastname, ["PersonalNo"] = personalNo, ["Region"] = "1",
                ["IsEmployee"] = "true", ["DateOfEntry"] = begin ?? today, ["RecordingBegin"] = begin ?? today,
                ["TimeRecording.WorkingProfileId"] = "1", ["TimeRecording.HolidayProfileId"] = "1",
                ["IsTimecardUser"] = (user != "").ToString(), ["UserName"] = user, ["Password"] = "Geheim-123", ["UserProfile"] = "1",
            };
        }

        /// <summary>
        /// Both overloads post with the flag set and parse the reply as ErrorResultView; this one
        /// takes name/value pairs and the next an anonymous object.
        /// </summary>
        private ErrorResultView Post(string url, IEnumerable<KeyValuePair<string, string>> form)
        {
            return admin.Json<ErrorResultView>(admin.Post(url, form, true));
        }

        private ErrorResultView Post(string url, object form)
        {
            return admin.Json<ErrorResultView>(admin.Post(url, form, true));
        }

        private PersonDetailsView Details(int id)
        {
            return admin.Json<PersonDetailsView>(admin.Get("/Persons/GetDetails?Id=" + id, true));
        }

        [Fact]
        public void PersonIsCreatedWithCardMailFreeFieldDepartmentGroupAndUserWhoSignsIn()
        {
            // With LoginMode 2 the persons page lists the directory's user as a choice, which the
            // asserts below check.
            app.Execute("UPDATE tblSETTINGS SET IntValue = 2 WHERE Key = 'LoginMode'");
            string page = admin.Get("/Persons/Details").Text;
            Assert.Contains("Personen verwalten", page);
            Assert.Contains("<option>mmeier</option>", page);

            var form = Employee("Muster", "101", "emuster");
            form["AccessKey"] = "4711";
            form["Email"] = "erika@firma.example";
            form["FreeFields[0].FreeFieldId"] = "5";
            form["FreeFields[0].Value"] = "K100";
            // Code 0 is the success reply, and Id holds the new person's id for the update below.
            var created = Post("/Persons/Change", form);
            Assert.Equal(0, created.Code);

            // Department and groups are changed with their dates, as the page sends a change.
            form["Id"] = created.Id.ToString();
            // The update sends an empty password, and the sign-in at the end still works with the
            // first one, so an empty password keeps the stored one.
            form["Password"] = "";
            form["changes[0]"] = "person-department";
            form["changes[1]"] = "button-groups";
            form["Department"] = "10";
            form["DepartmentChangeDate"] = today;
            form["Groups"] = "11";
            form["GroupChangeDate"] = today;
            Assert.Equal(0, Post("/Persons/Change", form).Code);

            var person = Details(created.Id);
            // PersonalNo comes back as a long and the ids as ints; with no directory user chosen,
            // DomainUserName holds the page's placeholder text.
            Assert.Equal(new object[] { "Muster", 101L, true, 10, 11, "4711", "erika@firma.example", "K100", "emuster", "Auswählen..." },
                new object[] { person.Lastname, person.PersonalNo, person.IsEmployee, person.Department, person.Groups.Single(), person.AccessKey, person.Email, person.FreeFields.Single().Value, person.UserName, person.DomainUserName });

            // A separate Browser has its own session, so its sign-in tests the new user's
            // credentials and not the admin's.
            var erika = new Browser();
            erika.SignIn("emuster", "Geheim-123");
            Assert.True(erika.SignedIn);
        }

        /// <summary>
        /// The fields of the persons page's form, filled from the details as its script fills them.
        /// </summary>
        private string[] PageForm(JObject details) => MasterDataRequests.FilledForm(admin.Get("/Persons/Details").Body, "person", details.ToString(Formatting.None));

        /// <summary>
        /// PageForm loads the persons page and fills its "person" form from the compact JSON the
        /// way the page script does, giving the fields that admin.Send posts. DetailsJson keeps the
        /// raw body so the round trip below can be compared as exact text.
        /// </summary>
        private string DetailsJson(int id) => admin.Get("/Persons/GetDetails?Id=" + id, true).Body;

        /// <summary>
        /// DateParseHandling.None keeps date strings such as "1980-05-17" as strings, so after
        /// Merge and ToString they are sent back exactly as received.
        /// </summary>
        private static JObject Parse(string json) => JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

        [Fact]
        public void NewEmployeeIsSavedWithDepartmentAndGroup()
        {
            // Unlike the update in the first test, a new person takes its department and group in
            // the first post without any changes[] entries.
            var form = Employee("Muster");
            form["Department"] = "10";
            form["DepartmentChangeDate"] = today;
            form["Groups"] = "11";
            form["GroupChangeDate"] = today;
            var person = Details(Post("/Persons/Change", form).Id);
            Assert.Equal(new object[] { 10, 11 }, new object[] { person.Department, person.Groups.Single() });
        }

        [Fact]
        public void PersonSavedUnchangedFromThePageKeepsItsFieldsProfilesAndGroups()
        {
            // Group 11 has a time-recording profile and message profiles (an application group).
            app.Execute("INSERT INTO tblTREC_PROFILE (Id, refGroup, ValidFrom) VALUES (1, 11, '2020-01-01')");
            // The schedule ties time-recording profile 1 to working profile 1, which gives group
            // 11 a full profile.
            app.Execute("INSERT INTO tblSCHEDULE (Id, refTRecProfile, eScheduleTask, ValidFrom, Created) VALUES (1, 1, 1, '2020-01-01', '2020-01-01')");
            app.Execute("INSERT INTO ltblSCHEDULE_WORKING_PROFILE (refSchedule, refWorkingProfile) VALUES (1, 1)");
            app.Execute("INSERT INTO ltblPERSON_MESSAGEPROFILE (refGroup, refMessageProfile, Category) VALUES (11, 1, 1)");
            // Two rounds: an employee with extra fields, and a group profile for group 11 that is
            // also its application group.
            var people = new object[]
            {
                new { AUPeriodPerson = 3, PersonalFile = "P-7", GpsTrackingRequired = true, NoBookingImagesAllowed = true, TimeRecording = new { HolidayType = 2, NumberHolidays = 30,
                    Supervisor1Used = true, Supervisor1Department = 10, Supervisor2Used = true, Supervisor2Type = 2, Supervisor2Person = 1, Supervisor2Global = true, MessageProfileIdAbsAppApprove = 4 } },
                new { IsGroupProfile = true, GroupId = 11, ApplicationGroup = 11 },
            };
            // Each round starts from the blank details of Id -1 and merges the common fields and
            // then the round's own fields. It saves through the page form, reopens the person and
            // saves it unchanged. The JSON must then be identical, so a page round trip loses or
            // changes nothing.
            var saved = people.Select(fields =>
            {
                var details = Parse(DetailsJson(-1));
                details.Merge(JObject.FromObject(new { Firstname = "Erika", Lastname = "Muster", NamePrefix = "von", Sex = 3, Birthday = "1980-05-17", IsEmployee = true, DateOfEntry = today, RecordingBegin = today }));
                details.Merge(JObject.FromObject(fields));
                int id = admin.Send("/Persons/Change", PageForm(details)).Id;
                string json = DetailsJson(id);
                Assert.Equal(0, admin.Send("/Persons/Change", PageForm(Parse(json))).Code);
                Assert.Equal(json, DetailsJson(id));
                return JsonConvert.DeserializeObject<PersonDetailsView>(json);
            }).ToList();

            var t = saved[0];
            // FirstDayOfMonth 1, templates 1 and 2 and MessageProfileIdAbsAppCreate 1 are never
            // set by the test, so they are what a new person gets.
            Assert.Equal(new object[] { "von", 3, "1980-05-17", "P-7", true, true, 1, "1,2", 30f, 3, 10, 1, true, 4, 1 }, new object[] { t.NamePrefix, t.Sex, t.Birthday, t.PersonalFile, t.GpsTrackingRequired, t.NoBookingImagesAllowed,
                t.TimeRecording.FirstDayOfMonth, string.Join(",", t.TimeRecording.CalculationTemplateId), t.TimeRecording.NumberHolidays, t.AUPeriodPerson, t.TimeRecording.Supervisor1Department,
                t.TimeRecording.Supervisor2Person, t.TimeRecording.Supervisor2Global, t.TimeRecording.MessageProfileIdAbsAppApprove, t.TimeRecording.MessageProfileIdAbsAppCreate });
            Assert.Equal(new object[] { "von", "1980-05-17", true, 11, 11 }, new object[] { saved[1].NamePrefix, saved[1].Birthday, saved[1].IsGroupProfile, saved[1].GroupId, saved[1].ApplicationGroup });
        }

        [Fact]
        public void WorkingProfileChangedOnThePageFromADateIsInForceFromThatDate()
        {
            // (DayOfWeek + 6) % 7 counts the days since Monday, since Sunday is 0. For a Thursday
            // this is (4 + 6) % 7 = 3, so -7 - 3 = -10 days gives the previous week's Monday.
            DateTime monday = DateTime.Today.AddDays(-7 - ((int)DateTime.Today.DayOfWeek + 6) % 7), wednesday = monday.AddDays(2);
            // A 30-minute break from 06:00, which the new working profile uses.
            int pause = admin.Send("/Breaktime/Update", "Id=-1", "Name=Mittag", "Type=1", "FirstTime=06:00", "Duration=30", "IsActive=true").Id;
            int profile = admin.Send("/WorkingProfile/Update", WorkingTimeTests.Profile(-1, "Gleitzeit", "GZ", pause)).Id;
            var details = Parse(DetailsJson(-1));
            details.Merge(JObject.FromObject(new { Firstname = "Erika", Lastname = "Muster", IsEmployee = true, DateOfEntry = monday.ToString("yyyy-MM-dd"), RecordingBegin = monday.ToString("yyyy-MM-dd"), TimeRecording = new { HolidayType = 2 } }));
            int id = admin.Send("/Persons/Change", PageForm(details)).Id;

            // The page marks the working profile changed when the user chooses another one.
            var opened = Parse(DetailsJson(id));
            // The new profile applies from that week's Wednesday.
            opened.Merge(JObject.FromObject(new { TimeRecording = new { WorkingProfileId = profile, DateOfWorkingProfile = wednesday.ToString("yyyy-MM-dd"), WorkingProfileChanged = true } }));
            Assert.Equal(0, admin.Send("/Persons/Change", PageForm(opened)).Code);

            // The profile and its start date read back as set.
            var t = Details(id).TimeRecording;
            Assert.Equal(new object[] { profile, wednesday.ToString("yyyy-MM-dd") }, new object[] { t.WorkingProfileId, t.DateOfWorkingProfile });
            string target = "SELECT TargetTime FROM tblDAILY_BALANCE WHERE refPerson = @p0 AND date(BalanceDate) = @p1";
            // The daily target is 0 on Tuesday (before Wednesday) and 28800 on Thursday (after
            // it), so the change counts only from its date.
            Assert.Equal(new[] { "0", "28800" }, new[] { app.Rows(target, id, monday.AddDays(1).ToString("yyyy-MM-dd")).Single(), app.Rows(target, id, monday.AddDays(3).ToString("yyyy-MM-dd")).Single() });
        }

        [Fact]
        public void ChangeRefusesMissingSurnameTakenNumberAndTakenUserName()
        {
            // The first employee takes personal number 101 and the user name emuster.
            Assert.Equal(0, Post("/Persons/Change", Employee("Muster", "101", "emuster")).Code);
            // An empty surname is refused with code 15 and this text.
            var missing = Post("/Persons/Change", Employee(""));
            Assert.Equal(new object[] { 15, "Der Nachname fehlt." }, new object[] { missing.Code, missing.Text });
            // Reusing number 101 gives code 11, and a new number with the taken user name gives
            // 29.
            Assert.Equal(11, Post("/Persons/Change", Employee("Zweite", "101")).Code);
            Assert.Equal(29, Post("/Persons/Change", Employee("Zweite", "102", "emuster")).Code);
        }

        [Fact]
        public void PersonIsHiddenActivatedUnlockedAndDeletedButALeaderIsNotHidden()
        {
            int id = Post("/Persons/Change", Employee("Muster", "", "emuster")).Id;
            // Making the person leader of group 11 from today blocks hiding, and the refusal lists
            // the role and the group's name.
            app.Execute("INSERT INTO ltblPERSON_GROUPS (refGroup, refPerson, Leader, ValidFrom) VALUES (11, @p0, 1, @p1)", id, today);
            var refused = admin.Json<HidePersonNotPossibleListView>(admin.Post("/Persons/Hide", new { Id = id, RemoveLicense = false }, true));
            Assert.Equal(28, refused.Code);
            Assert.Equal("Gruppenleiter Außendienst", refused.Data.Select(t => t.Role + " " + t.Name).Single());

            // Once every group link is gone the hide succeeds; a hidden person reports IsDeleted,
            // and Activate clears it.
            app.Execute("DELETE FROM ltblPERSON_GROUPS");
            Assert.Equal(0, Post("/Persons/Hide", new { Id = id, RemoveLicense = false }).Code);
            Assert.True(Details(id).IsDeleted);
            Assert.Equal(0, Post("/Persons/Activate", new { Id = id }).Code);
            Assert.False(Details(id).IsDeleted);

            // Five wrong passwords lock the sign-in until the account is unlocked.
            var erika = new Browser();
            // Five wrong passwords and then the right one: the sixth attempt still fails, because
            // the account is already locked.
            for (int i = 0; i < 6; i++)
                erika.SignIn("emuster", i < 5 ? "falsch" : "Geheim-123");
            Assert.False(erika.SignedIn);
            Assert.Equal(0, Post("/Persons/UnlockAccount", new { Id = id }).Code);
            erika.SignIn("emuster", "Geheim-123");
            Assert.True(erika.SignedIn);

            // Deleting person 2 is refused with 13; deleting the new person twice gives 0 and then
            // 12, since it is gone.
            Assert.Equal(13, Post("/Persons/Delete", new { Id = 2 }).Code);
            Assert.Equal(0, Post("/Persons/Delete", new { Id = id }).Code);
            Assert.Equal(12, Post("/Persons/Delete", new { Id = id }).Code);
        }

        [Fact]
        public void ManualBalanceIsAddedChangedAndDeletedWithItsHistory()
        {
            // The first of the current month is both entry date and recording start, and it is
            // also the date the accounts are read for.
            string month = DateTime.Today.ToString("yyyy-MM-01");
            var form = Employee("Konto", begin: month);
            // Template 2 with holiday type 2 and 10 first-year days gives the single holiday
            // account read below.
            form["TimeRecording.CalculationTemplateId[0]"] = "2";
            form["TimeRecording.HolidayType"] = "2";
            form["TimeRecording.HolidayTypeFirstYear"] = "2";
            form["TimeRecording.NumberHolidaysFirstYear"] = "10";
            int id = Post("/Persons/Change", form).Id;
            var accounts = admin.Json<List<CalculationAccountView>>(admin.Get($"/Persons/GetCalculationAccounts?personID={id}&date={month}", true));
            Assert.Equal("Urlaubskonto", accounts.Single().Name);

            var balance = new { Id = 0, PersonId = id, CalculationId = 2, BalanceDate = today, Value = 2.5, Reason = "Nachtrag", AddToTotal = true };
            // Without the employee licence flag the balance is refused with 21; once it is set,
            // the same post succeeds.
            Assert.Equal(21, Post("/Persons/UpdateCalculationAccountsBalance", balance).Code);
            // Behind the licence check: the person uses an employee licence.
            app.Execute("UPDATE tblEMPLOYEE SET UseEmployeeLicense = 1 WHERE refPerson = @p0", id);
            int balanceId = Post("/Persons/UpdateCalculationAccountsBalance", balance).Id;
            // Spaces the add, change and delete more than a second apart, and the history is
            // checked in that order below.
            System.Threading.Thread.Sleep(1100);
            Assert.Equal(0, Post("/Persons/UpdateCalculationAccountsBalance", new { Id = balanceId, PersonId = id, CalculationId = 2, BalanceDate = today, Value = 3, Reason = "Korrektur", AddToTotal = true }).Code);
            System.Threading.Thread.Sleep(1100);
            Assert.Equal(0, Post("/Persons/DeleteCalculationAccountsBalance", new { ID = balanceId, personID = id }).Code);

            var history = admin.Json<List<ManualBalanceHistoryView>>(admin.Get("/Persons/GetManualBalanceHistory?id=" + balanceId, true));
            // The actions run 1, 2 and 3 for add, change and delete, and the delete keeps the last
            // value and reason. The invariant culture writes 2.5 with a dot.
            Assert.Equal("1 2.5 Nachtrag True|2 3 Korrektur True|3 3 Korrektur True", string.Join("|", history.Select(t => FormattableString.Invariant($"{t.Action} {t.Value} {t.Reason} {t.AddToTotal}"))));
            var month2 = admin.Json<List<CalculationAccountBalanceView>>(admin.Get($"/Persons/GetCalculationAccountsBalance?personID={id}&calculationID=2&date={month}", true));
            // The month shows the 10 first-year days plus a line for the deleted carry-over, whose
            // Id is the negated balance id.
            Assert.Equal("10.0 Tage|Übertrag gelöscht", string.Join("|", month2.Select(t => t.FormattedValue)));
            Assert.Equal(-balanceId, month2[1].Id);

            // With the close date set to today, a balance dated today is refused with 12.
            app.Execute("UPDATE tblSETTINGS SET DateValue = @p0 WHERE Key = 'CloseDate'", today + " 00:00:00");
            Assert.Equal(12, Post("/Persons/UpdateCalculationAccountsBalance", balance).Code);
        }
    }
}
