/*
 * Drives the organisation pages end to end and reads every result back through JSON endpoints.
 * Each test starts from a new installation, a signed-in administrator browser and an extra person
 * 3, who serves as member, supervisor and deputy. The helpers turn "name=value" strings into form
 * posts, create departments and groups with Id -1 and return the new Id. Tests chain these Ids
 * into later calls. Some states that should block a change or delete are written straight into the
 * database with app.Execute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabenia.TimeCard.WebServer.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrabeniaTimeCardWebServerControl.Tests
{
    /// <summary>
    /// Departments, groups, application groups and deputies, as the administrator (person 2) keeps them.
    /// </summary>
    public class OrganisationTests
    {
        /// <summary>
        /// xUnit builds a new instance of the test class for each test, so this constructor runs
        /// before every test and resets the shared application each time.
        /// </summary>
        private readonly WebApplication app = WebApplication.Instance;
        private readonly Browser admin = new Browser();
        /// <summary>
        /// Posts use this yyyy-MM-dd form for dates. Being static, it is computed once and not per
        /// test.
        /// </summary>
        private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

        public OrganisationTests()
        {
            app.NewInstallation();
            admin.SignIn("admin", "admin");
            app.Execute("INSERT INTO tblPERSON (Id, Firstname, Surname, refRegion) VALUES (3, 'Maria', 'Meier', 1)");
        }

        private JToken Get(string url) => admin.Json<JToken>(admin.Get(url, true));

        private JToken Post(string url, params string[] fields)
        {
            // Each field is split at its first '=', so "Name=a=b" gives key "Name" and value
            // "a=b". A field without '=' makes IndexOf return -1, and Substring(0, -1) then
            // throws. Repeated keys stay separate pairs, which is how two CalculationTemplateId
            // values are sent in the group test.
            return admin.Json<JToken>(admin.Post(url, fields.Select(f => new KeyValuePair<string, string>(f.Substring(0, f.IndexOf('=')), f.Substring(f.IndexOf('=') + 1))), true));
        }

        private int Department(string name, int parent = 0) => (int)Post("/Department/Change", "Id=-1", "Name=" + name, "ParentId=" + parent, "IsActive=true", "Changes=group-leaders")["Id"];

        /// <summary>
        /// Groups, application groups and free fields are deleted through a post made from their
        /// page. A GET to the same URL gives 404, and a plain post without the page's token gives
        /// 500.
        /// </summary>
        private ErrorResultView Delete(string page, string url, int id) => admin.Json<ErrorResultView>(admin.PostFromPage(page, url, new { Id = id }));

        private JToken Tree() => Get("/Department/GetDepartmentsTree?isDepartment=true")["data"];

        /// <summary>
        /// The extra fields are appended after Id, Name and IsActive, so callers can add leaders,
        /// members, a parent or a time recording profile.
        /// </summary>
        private int Group(string name, params string[] fields) => (int)Post("/Group/Change", new[] { "Id=-1", "Name=" + name, "IsActive=true" }.Concat(fields).ToArray())["Id"];

        [Fact]
        public void DepartmentsAreAddedRenamedMovedFilteredAndDeleted()
        {
            Assert.Contains("Abteilungen", admin.Get("/Department").Text);
            int sales = Department("Vertrieb");
            int inside = Department("Innendienst", sales);
            Assert.Equal(sales, (int)Tree().Single(d => (int)d["Id"] == inside)["ParentId"]);

            // Renaming and setting ParentId=0 in one change moves the child to the top level. Code
            // 0 is the success answer throughout these tests.
            Assert.Equal(0, (int)Post("/Department/Change", "Id=" + inside, "Name=Innendienst Nord", "ParentId=0", "IsActive=true", "Changes=group-leaders")["Code"]);
            var moved = Tree().Single(d => (int)d["Id"] == inside);
            Assert.Equal("Innendienst Nord", (string)moved["Name"]);
            Assert.Equal(0, (int)moved["ParentId"]);

            // The filter is stored per module, here "absence". Only the department sent in
            // SelectedDepartments reads back as Selected.
            Assert.Equal(0, (int)Post("/Department/SetFilter", "Module=absence", "SelectedDepartments=" + inside)["Code"]);
            var filter = Get("/Department/GetDepartments?module=absence")["data"];
            Assert.True((bool)filter.Single(d => (int)d["Id"] == inside)["Selected"]);
            Assert.False((bool)filter.Single(d => (int)d["Id"] == sales)["Selected"]);

            // Departments are deleted by a plain GET, unlike groups. Single() on the tree then
            // proves that only sales is left.
            Assert.Equal(0, (int)Get("/Department/Delete?Id=" + inside)["Code"]);
            Assert.Equal(sales, (int)Tree().Single()["Id"]);
        }

        [Fact]
        public void DepartmentChangesAgainstTheRulesAreRefused()
        {
            int sales = Department("Vertrieb");
            int inside = Department("Innendienst", sales);

            // A refused new department leaves no placeholder behind.
            Assert.Equal(15, (int)Post("/Department/Change", "Id=-1", "Name=Vertrieb", "IsActive=true", "Changes=group-leaders")["Code"]);
            // The count staying at two shows the refused post with a name already in use created
            // nothing.
            Assert.Equal(2, Tree().Count());
            Assert.Equal(10, (int)Post("/Department/Change", "Id=-1", "Name=", "IsActive=true", "Changes=group-leaders")["Code"]);

            // Moving sales under its own child would close a cycle, and the change is answered
            // with 11. CheckHierarchy gives 1 for that pair and 0 for the existing, reverse
            // arrangement.
            Assert.Equal(11, (int)Post("/Department/Change", "Id=" + sales, "Name=Vertrieb", "ParentId=" + inside, "IsActive=true", "Changes=group-leaders")["Code"]);
            Assert.Equal(1, (int)Get("/Department/CheckHierarchy?Id=" + sales + "&parentId=" + inside)["Code"]);
            Assert.Equal(0, (int)Get("/Department/CheckHierarchy?Id=" + inside + "&parentId=" + sales)["Code"]);

            // A membership row that refers to the department's id is enough to make its delete
            // answer 10.
            app.Execute("INSERT INTO ltblPERSON_GROUPS (refGroup, refPerson, ValidFrom) VALUES (@p0, 3, '2020-01-01')", inside);
            Assert.Equal(10, (int)Get("/Department/Delete?Id=" + inside)["Code"]);
        }

        [Fact]
        public void GroupMembersLeadersAndTimeRecordingProfileAreKept()
        {
            Assert.Contains("Gruppen", admin.Get("/Group").Text);
            int team = Group("Team A", "GroupLeaders=2", "GroupMembersChanged=true", "GroupMembersChangeDate=" + Today, "GroupMembers=3", "HasTrProfile=true",
                "TimeRecording.WorkingProfileId=1", "TimeRecording.DateOfWorkingProfile=" + Today, "TimeRecording.CalculationTemplateId=1", "TimeRecording.CalculationTemplateId=2",
                "TimeRecording.DateOfCalculationTemplate=" + Today, "TimeRecording.FirstDayOfMonth=1", "TimeRecording.DateFirstDayOfMonth=" + Today, "TimeRecording.NumberHolidays=30",
                "TimeRecording.HolidayType=2", "TimeRecording.DateOfHoliday=" + Today, "TimeRecording.HolidayProfileId=1", "TimeRecording.DateOfHolidayProfile=" + Today);

            var details = Get("/Group/GetDetails?Id=" + team);
            Assert.Equal(2, (int)details["GroupLeaders"].Single());
            Assert.True((bool)details["HasTrProfile"]);
            Assert.Equal("Standard", (string)details["TimeRecording"]["WorkingProfileCurrent"]);
            Assert.Equal(30, (float)details["TimeRecording"]["NumberHolidays"]);
            Assert.Equal(new[] { 1, 2 }, details["TimeRecording"]["CalculationTemplateId"].Select(t => (int)t));
            Assert.Equal(team, (int)Get("/Group/GetTRecGroups")["data"].Single()["Id"]);
            // Person 3's only membership is still open, with no end date.
            Assert.Null((DateTime?)Get("/Group/GetGroupHistory?id=3").Single()["To"]);

            // Members left out of the list leave the day before the change date.
            string leave = DateTime.Today.AddDays(7).ToString("yyyy-MM-dd");
            // This post leaves GroupMembers out, so person 3 leaves the group. With a change date
            // of today+7, the membership ends on today+6.
            Assert.Equal(0, (int)Post("/Group/Change", "Id=" + team, "Name=Team A", "IsActive=true", "Changes=group-leaders", "GroupLeaders=2", "GroupMembersChanged=true", "GroupMembersChangeDate=" + leave)["Code"]);
            Assert.Equal(DateTime.Today.AddDays(6), (DateTime)Get("/Group/GetGroupHistory?id=3").Single()["To"]);
            // A later change leaves the ended membership as it ended.
            string later = DateTime.Today.AddDays(14).ToString("yyyy-MM-dd");
            Assert.Equal(0, (int)Post("/Group/Change", "Id=" + team, "Name=Team A", "IsActive=true", "Changes=group-leaders", "GroupLeaders=2", "GroupMembersChanged=true", "GroupMembersChangeDate=" + later)["Code"]);
            Assert.Equal(DateTime.Today.AddDays(6), (DateTime)Get("/Group/GetGroupHistory?id=3").Single()["To"]);

            // Team A, which still holds person 3's ended membership, is refused with 10. The new
            // Team B has no members and is deleted with 0 only through the page post.
            Assert.Equal(10, Delete("/Group", "/Group/Delete", team).Code);
            int teamB = Group("Team B", "Changes=group-leaders");
            // A link, or a post without the page's token, deletes nothing.
            Assert.Equal(404, admin.Get("/Group/Delete?Id=" + teamB, true).Status);
            Assert.Equal(500, admin.Post("/Group/Delete", new { Id = teamB }, true).Status);
            Assert.Equal(0, Delete("/Group", "/Group/Delete", teamB).Code);
        }

        [Fact]
        public void GroupSavedUnchangedFromThePageKeepsItsParent()
        {
            int leaders = Group("Leitung", "Changes=group-leaders");
            int team = Group("Team A", "Changes=group-leaders", "ParentId=" + leaders);
            // The raw body is kept so the round trip can be compared byte for byte, not just on
            // ParentId.
            string saved = admin.Get("/Group/GetDetails?Id=" + team, true).Body;
            // The page's form filled from the details, and its hidden field naming the change.
            var form = MasterDataRequests.FilledForm(admin.Get("/Group").Body, "form", saved).Concat(new[] { "Changes=group-leaders" }).ToArray();
            Assert.Equal(0, (int)Post("/Group/Change", form)["Code"]);
            // Any field that the page's form loses or alters on the way back would make this
            // comparison fail.
            Assert.Equal(saved, admin.Get("/Group/GetDetails?Id=" + team, true).Body);
            Assert.Equal(leaders, (int)Get("/Group/GetDetails?Id=" + team)["ParentId"]);
        }

        [Fact]
        public void GroupChangesAgainstTheRulesAreRefused()
        {
            // The profile needs its dates; a refused new group is not kept.
            var refused = Post("/Group/Change", "Id=-1", "Name=Team A", "IsActive=true", "HasTrProfile=true", "TimeRecording.WorkingProfileId=1");
            // A working profile without its dates is answered with 13. The empty group list shows
            // no half-made group was kept.
            Assert.Equal(13, (int)refused["Code"]);
            Assert.Empty(Get("/Group/GetGroups")["data"]);
            Assert.Equal(10, (int)Post("/Group/Change", "Id=-1", "Name=", "IsActive=true")["Code"]);

            int team = Group("Team A", "Changes=group-leaders");
            int leaders = Group("Leitung", "Changes=group-leaders", "GroupLeaders=2");
            // A second group named "Leitung" is refused with 15.
            Assert.Equal(15, (int)Post("/Group/Change", "Id=-1", "Name=Leitung", "IsActive=true", "Changes=group-leaders")["Code"]);
            // Team A's first supervisor level now points at the Leitung group.
            Assert.Equal(0, (int)Post("/ApplicationGroups/Change", "Id=" + team, "Supervisor1Used=true", "Supervisor1Type=1", "Supervisor1Group=" + leaders)["Code"]);
            // This post leaves out GroupLeaders=2 for a group in use as a supervisor group, and it
            // is refused with 19. The delete that follows is refused with 12.
            Assert.Equal(19, (int)Post("/Group/Change", "Id=" + leaders, "Name=Leitung", "IsActive=true", "Changes=group-leaders")["Code"]);
            Assert.Equal(12, Delete("/Group", "/Group/Delete", leaders).Code);
        }

        [Fact]
        public void ApplicationGroupsKeepSupervisorLevelsAndMessageProfiles()
        {
            int team = Group("Team A", "Changes=group-leaders");
            int leaders = Group("Leitung", "Changes=group-leaders", "GroupLeaders=2");
            Assert.Contains("Leitung", admin.Get("/ApplicationGroups/Index").Text);
            // Both new groups can be added before either is an application group.
            Assert.Equal(2, Get("/ApplicationGroups/GetGroupsToAdd")["data"].Count());

            // Level 1 names person 3 (Type=2) and level 2 the Leitung group (Type=1). The same
            // Type=1 with a SupervisorGroup field is used in the rules test.
            var added = Post("/ApplicationGroups/Change", "Id=" + team, "Supervisor1Used=true", "Supervisor1Type=2", "Supervisor1Person=3",
                "Supervisor2Used=true", "Supervisor2Type=1", "Supervisor2Group=" + leaders, "Supervisor2Global=true", "MessageProfileIdAbsAppCreate=1", "MessageProfileIdAbsAppApprove=2");
            Assert.Equal("Die Antragsgruppe wurde hinzugefügt.", (string)added["Text"]);
            Assert.Equal(team, (int)Get("/ApplicationGroups/GetApplicationGroups")["data"].Single()["Id"]);
            // Once Team A is an application group, only Leitung is still offered.
            Assert.Equal(leaders, (int)Get("/ApplicationGroups/GetGroupsToAdd")["data"].Single()["Id"]);
            var details = Get("/ApplicationGroups/GetDetails?Id=" + team);
            Assert.Equal(3, (int)details["Supervisor1Person"]);
            Assert.Equal(leaders, (int)details["Supervisor2Group"]);
            Assert.True((bool)details["Supervisor2Global"]);
            Assert.Equal(2, (int)details["MessageProfileIdAbsAppApprove"]);
            // An unknown Id 999 is refused with 2001, and its details come back with Id -1.
            Assert.Equal(2001, (int)Post("/ApplicationGroups/Change", "Id=999")["Code"]);
            Assert.Equal(-1, (int)Get("/ApplicationGroups/GetDetails?Id=999")["Id"]);

            // Assigning person 3 to the application group makes its delete answer 2101. Removing
            // all such rows lets the delete go through.
            app.Execute("INSERT INTO ltblPERSON_APPLICATIONGROUPS (refPerson, refGroup) VALUES (3, @p0)", team);
            Assert.Equal(2101, Delete("/ApplicationGroups", "/ApplicationGroups/Delete", team).Code);
            app.Execute("DELETE FROM ltblPERSON_APPLICATIONGROUPS");
            Assert.Equal(404, admin.Get("/ApplicationGroups/Delete?Id=" + team, true).Status);
            Assert.Equal(0, Delete("/ApplicationGroups", "/ApplicationGroups/Delete", team).Code);
            Assert.Empty(Get("/ApplicationGroups/GetApplicationGroups")["data"]);
            // Its supervisor levels go with it.
            Assert.False((bool)Get("/ApplicationGroups/GetDetails?Id=" + team)["Supervisor1Used"]);
        }

        [Fact]
        public void DeputiesAreAddedListedAndDeleted()
        {
            // The deputy page lists persons as "Surname, Firstname".
            Assert.Contains("Meier, Maria", admin.Get("/Deputy").Text);
            string inFive = DateTime.Today.AddDays(5).ToString("yyyy-MM-dd");
            var added = Post("/Deputy/Add", "DeputyId=3", "From=" + Today, "To=" + inFive, "OnlyAbsentDays=true");
            Assert.Equal(0, (int)added["Code"]);
            // A second rule for person 3 that overlaps the first is answered with 5. One beginning
            // yesterday is answered with 1.
            Assert.Equal(5, (int)Post("/Deputy/Add", "DeputyId=3", "From=" + inFive, "To=" + inFive)["Code"]);
            Assert.Equal(1, (int)Post("/Deputy/Add", "DeputyId=3", "From=" + DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), "To=" + Today)["Code"]);

            var rule = Get("/Deputy/GetDeputies")["data"].Single();
            Assert.Equal("Meier", (string)rule["Surname"]);
            Assert.Equal(DateTime.Today.AddDays(5), (DateTime)rule["To"]);
            // The rule is deleted by GET with the Id returned when it was added. The empty list
            // shows both refused rules were never stored.
            Assert.Equal(0, (int)Get("/Deputy/Delete?Id=" + added["Id"])["Code"]);
            Assert.Empty(Get("/Deputy/GetDeputies")["data"]);
        }
    }
}
