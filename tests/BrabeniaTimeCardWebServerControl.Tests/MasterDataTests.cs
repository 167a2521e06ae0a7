/*
 * Exercises the master data pages through an administrator browser on a fresh installation, going
 * through the same actions the pages call. Each test creates its records and changes them, then
 * reads them back through the detail and list actions, and ends by deleting them. Deletes are
 * refused while another record still uses the item and allowed once that link is removed. The
 * holiday template helper scrapes the holiday profile page for the holidays it offers for a year,
 * and the holiday tests build their forms from those.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Brabenia.TimeCard.WebServer.Models;
using Xunit;

namespace BrabeniaTimeCardWebServerControl.Tests
{
    /// <summary>
    /// The master data pages: holiday profiles, regions, surcharges, classes, calculation
    /// templates, projects and work operations.
    /// </summary>
    public class MasterDataTests
    {
        private readonly WebApplication app = WebApplication.Instance;
        private readonly Browser admin = new Browser();

        public MasterDataTests()
        {
            // The constructor runs before every test, so each test starts from the installation's
            // own data.
            app.NewInstallation();
            admin.SignIn("admin", "admin");
        }

        /// <summary>
        /// The holidays the holiday profile page offers as template for the year: name and date.
        /// </summary>
        private List<Tuple<string, string>> Template(int year)
        {
            // Each match holds a holiday's name, date, fix, religion and type. The name is
            // HTML-decoded so names with umlauts or ß compare as written, and the other four
            // fields are joined as "date|fix|religion|type".
            return Regex.Matches(admin.Get("/HolidayProfile/Index?year=" + year).Body, "data-name=\"([^\"]*)\" data-date=\"([^\"]*)\" data-fix=\"([^\"]*)\" data-religion=\"(\\d)\" data-type=\"(\\d)\"")
                .Cast<Match>().Select(m => Tuple.Create(HttpUtility.HtmlDecode(m.Groups[1].Value), m.Groups[2].Value + "|" + m.Groups[3].Value + "|" + m.Groups[4].Value + "|" + m.Groups[5].Value)).ToList();
        }

        [Theory]
        [InlineData(1981, "1981-04-19", "1981-04-17", "1981-06-18")]
        [InlineData(2025, "2025-04-20", "2025-04-18", "2025-06-19")]
        [InlineData(2049, "2049-04-18", "2049-04-16", "2049-06-17")]
        public void HolidayTemplateCountsFromEaster(int year, string easter, string goodFriday, string corpusChristi)
        {
            // Keyed by name, so two holidays with the same name in one year would make
            // ToDictionary throw.
            var days = Template(year).ToDictionary(t => t.Item1, t => t.Item2.Split('|')[0]);
            Assert.Equal(easter, days["Ostersonntag"]);
            Assert.Equal(goodFriday, days["Karfreitag"]);
            // The movable holidays follow Easter: Good Friday is 2 days before, Easter Monday 1
            // day after and Ascension 39 days after. Corpus Christi is 60 days after, so for 2025
            // Easter on 04-20 gives 06-19.
            Assert.Equal(DateTime.Parse(easter).AddDays(1).ToString("yyyy-MM-dd"), days["Ostermontag"]);
            Assert.Equal(DateTime.Parse(easter).AddDays(39).ToString("yyyy-MM-dd"), days["Christi Himmelfahrt"]);
            Assert.Equal(corpusChristi, days["Fronleichnam"]);
            Assert.Equal(year + "-12-25", days["1. Weihnachtstag"]);
            // The date of Buß- und Bettag moves from year to year, so only its weekday is checked.
            Assert.Equal(DayOfWeek.Wednesday, DateTime.Parse(days["Buß- und Bettag"]).DayOfWeek);
        }

        [Fact]
        public void HolidayProfileIsMadeFromTheTemplateAndItsHolidaysKept()
        {
            var fields = new List<string> { "name=Bayern 2025" };
            int i = 0;
            foreach (var day in Template(2025))
            {
                var value = day.Item2.Split('|');
                // Each template holiday becomes an indexed group of five fields, holidays[i].Name
                // to holidays[i].Type, so the list binds as a collection.
                fields.AddRange(new[] { "holidays[" + i + "].Name=" + day.Item1, "holidays[" + i + "].Date=" + value[0], "holidays[" + i + "].Fix=" + value[1], "holidays[" + i + "].Religion=" + value[2], "holidays[" + i + "].Type=" + value[3] });
                i++;
            }
            var created = admin.Send("/HolidayProfile/Create", fields.ToArray());
            Assert.Equal(0, created.Code);
            // Each holiday of the year is written as "MM-dd name status".
            string Holidays(int year) => string.Join(", ", admin.Read<PagedData<HolidayDetailsView>>("/Holiday/GetHolidays?onlyholidays=false&holidayProfileId=" + created.Id + "&year=" + year).data
                .Select(h => h.Date.ToString("MM-dd") + " " + h.Name + " " + h.Status));
            Assert.Contains("04-21 Ostermontag Arbeitsfrei", Holidays(2025));
            Assert.Contains("12-24 Heiligabend 1/2 Arbeitstag", Holidays(2025));

            Assert.Equal(0, admin.Read<ErrorResultView>("/HolidayProfile/SetDefault?Id=" + created.Id).Code);
            // Exactly one profile is marked as default, and it is the new one.
            Assert.Equal(created.Id, admin.Read<PagedData<HolidayProfileView>>("/HolidayProfile/GetHolidayProfiles").data.Single(p => p.IsDefault).Id);
            Assert.Equal(0, admin.Send("/HolidayProfile/Update", "Id=" + created.Id, "Name=Bayern", "Description=Mit Fronleichnam").Code);
            // Updating name and description leaves the default mark in place.
            Assert.True(admin.Read<HolidayProfileDetailsView>("/HolidayProfile/GetDetails?Id=" + created.Id).IsDefault);

            // Whit Monday from Easter, on the next 20 years.
            Assert.Equal(0, admin.Send("/Holiday/AddHoliday", "Id=" + created.Id, "name=Betriebsausflug", "calendarDate=2025-01-01", "isEaster=true", "nextSunday=false", "offset=50", "repeat=true", "percent=100").Code);
            // Easter 2026 falls on 04-05, and 50 days later is 05-25.
            Assert.Contains("05-25 Betriebsausflug Arbeitsfrei", Holidays(2026));
            int outing = admin.Read<PagedData<HolidayDetailsView>>("/Holiday/GetHolidays?onlyholidays=true&holidayProfileId=" + created.Id + "&year=2026").data.Single(h => h.Name == "Betriebsausflug").Id;
            Assert.Equal(0, admin.Send("/Holiday/ChangeHoliday", "Id=" + outing, "name=Ausflug", "calendarDate=2026-05-25", "changeAllYears=true", "percent=50").Code);
            // The change is made in 2026 with changeAllYears, yet 2025 still keeps the Easter
            // offset. Easter 2025 falls on 04-20, and 50 days later is 06-09; percent 50 shows as
            // a half working day.
            Assert.Contains("06-09 Ausflug 1/2 Arbeitstag", Holidays(2025));
            // The page's own forms with boxes left unticked: a fixed day on 20 years, changed in one year.
            string page = admin.Get("/HolidayProfile").Text;
            Assert.Equal(0, admin.Send("/Holiday/AddHoliday", MasterDataRequests.PageForm(page, "add", "Id=" + created.Id, "name=Firmenfest", "calendarDate=2025-07-01", "repeat=true")).Code);
            int party = admin.Read<PagedData<HolidayDetailsView>>("/Holiday/GetHolidays?onlyholidays=true&holidayProfileId=" + created.Id + "&year=2027").data.Single(h => h.Name == "Firmenfest").Id;
            // The change form is sent with changeAllYears left unticked, so only 2027 moves to
            // 07-02 at 50 percent.
            Assert.Equal(0, admin.Send("/Holiday/ChangeHoliday", MasterDataRequests.PageForm(page, "holiday", "Id=" + party, "name=Firmenfest", "calendarDate=2027-07-02", "percent=50")).Code);
            Assert.Equal(new[] { "07-01 Firmenfest Arbeitsfrei", "07-02 Firmenfest 1/2 Arbeitstag", "07-01 Firmenfest Arbeitsfrei" },
                new[] { 2026, 2027, 2044 }.Select(y => Holidays(y).Split(new[] { ", " }, StringSplitOptions.None).Single(h => h.Contains("Firmenfest"))));
            Assert.Equal(0, admin.Read<ErrorResultView>("/Holiday/Delete?changeAllYears=true&Id=" + outing).Code);
            Assert.DoesNotContain("Ausflug", Holidays(2030));

            Assert.Equal(0, admin.Read<ErrorResultView>("/HolidayProfile/Delete?Id=" + created.Id).Code);
            // A deleted profile's details come back with Id -1.
            Assert.Equal(-1, admin.Read<HolidayProfileDetailsView>("/HolidayProfile/GetDetails?Id=" + created.Id).Id);
        }

        [Fact]
        public void RegionsAreCreatedChangedAndDeletedWhenUnused()
        {
            var created = admin.Send("/Region/Update", "Id=-1", "Name=Österreich", "LCID=3079", "Active=true");
            Assert.Equal(0, created.Code);
            Assert.Equal(0, admin.Send("/Region/Update", "Id=" + created.Id, "Name=Österreich", "Description=Wien", "LCID=3079", "DateFormat=2", "AmPm=true", "StartOfWeek=2", "Active=false").Code);
            var details = admin.Read<RegionDetailsView>("/Region/GetRegionDetails?Id=" + created.Id);
            Assert.Equal("Wien", details.Description);
            // Date format, AM/PM and start of week come back as sent.
            Assert.Equal("2|True|2", details.DateFormat + "|" + details.AmPm + "|" + details.StartOfWeek);
            Assert.False(details.Active);
            // The new region was made inactive, leaving a single active region.
            Assert.Single(admin.Read<PagedData<RegionView>>("/Region/GetActiveRegions").data);
            Assert.Contains("Region", admin.Get("/Region").Text);

            // The installation's region 1 is refused with code 1, and a second delete of the new
            // region with code 2.
            Assert.Equal(1, admin.Read<ErrorResultView>("/Region/Delete?Id=1").Code);
            Assert.Equal(0, admin.Read<ErrorResultView>("/Region/Delete?Id=" + created.Id).Code);
            Assert.Equal(2, admin.Read<ErrorResultView>("/Region/Delete?Id=" + created.Id).Code);
        }

        /// <summary>
        /// The fields shared by the create and the update: a Monday surcharge from 22:00 to 24:00.
        /// </summary>
        private static readonly string[] Night = { "Name=Nacht", "Type=2", "Day=2025-01-01", "IsMonday=true", "From=22:00", "To=24:00", "Threshold=00:00", "InOutThreshold=00:00", "PrefixSuffixTime=04:00", "Prio=1", "CalculationType=1" };

        [Fact]
        public void SurchargesAreChangedWithHistoryAndKeptWhileTemplatesUseThem()
        {
            var created = admin.Send("/Surcharge/Update", Night.Concat(new[] { "Id=-1", "Percent=25" }).ToArray());
            Assert.Equal(0, created.Code);
            // Raises the percent from 25 to 30 and adds Friday.
            Assert.Equal(0, admin.Send("/Surcharge/Update", Night.Concat(new[] { "Id=" + created.Id, "Percent=30", "IsFriday=true" }).ToArray()).Code);
            var details = admin.Read<SurchargeDetailsView>("/Surcharge/GetDetails?Id=" + created.Id);
            Assert.Equal("22:00 24:00 30", details.From + " " + details.To + " " + details.Percent);

            // Each history entry is written as "action column value". The asserts show action 1 on
            // creation and 2 on change.
            var history = admin.Read<List<SurchargeHistoryView>>("/Surcharge/GetHistory?id=" + created.Id).Select(h => h.eAction + " " + h.Column + " " + h.Value).ToList();
            Assert.Contains("1 Prozent 25", history);
            Assert.Contains("2 Prozent 30", history);
            Assert.Contains("2 Wochentage Mo,Fr", history);
            Assert.Contains("1 Zeitraum vom 22:00:00", history);

            int template = admin.Send("/CalculationTemplate/Update", "Id=-1", "Name=Nachtzuschlag", "OrderNo=2", "Type=4", "Period=3", "IsActive=true", "SurchargeIds[0]=" + created.Id).Id;
            Assert.True(admin.Read<SurchargeDetailsView>("/Surcharge/GetDetails?Id=" + created.Id).IsUsed);
            // While the template refers to the surcharge, the delete is refused with 11. After the
            // template is deleted, the surcharge can be removed.
            Assert.Equal(11, admin.Read<ErrorResultView>("/Surcharge/Delete?Id=" + created.Id).Code);
            Assert.Equal(0, admin.Read<ErrorResultView>("/CalculationTemplate/Delete?Id=" + template).Code);
            Assert.Equal(0, admin.Read<ErrorResultView>("/Surcharge/Delete?Id=" + created.Id).Code);
        }

        [Fact]
        public void ClassesAreCreatedRenamedAndDeletedWhenUnused()
        {
            Assert.Equal(0, admin.Read<ErrorResultView>("/Class/Update?Id=-1&Name=Vollzeit").Code);
            // A second class with the same name is refused with 53.
            Assert.Equal(53, admin.Read<ErrorResultView>("/Class/Update?Id=-1&Name=Vollzeit").Code);
            int id = Assert.Single(admin.Read<PagedData<ClassView>>("/Class/GetClasses").data).Id;
            Assert.Equal(0, admin.Read<ErrorResultView>("/Class/Update?Id=" + id + "&Name=Teilzeit").Code);

            // The calculation template 1 is saved with the class linked.
            admin.Send("/CalculationTemplate/Update", "Id=1", "Name=Gleitzeitkonto", "IsActive=true", "ClassIds[0]=" + id);
            var used = Assert.Single(admin.Read<PagedData<ClassView>>("/Class/GetClasses").data);
            // CalcNames lists the templates that use the class.
            Assert.Equal("Teilzeit Gleitzeitkonto", used.Name + " " + used.CalcNames);
            Assert.Equal("Gleitzeitkonto", Assert.Single(admin.Read<PagedData<CalculationTemplateView>>("/Class/GetCalculationTemplates?classId=" + id).data).Name);
            Assert.Equal(51, admin.Read<ErrorResultView>("/Class/Delete?Id=" + id).Code);
            // Saving the template again without ClassIds removes the link, so the class can be
            // deleted.
            admin.Send("/CalculationTemplate/Update", "Id=1", "Name=Gleitzeitkonto", "IsActive=true");
            Assert.Equal(0, admin.Read<ErrorResultView>("/Class/Delete?Id=" + id).Code);
        }

        [Fact]
        public void CalculationTemplatesAreCreatedReorderedWithHistoryAndDeleted()
        {
            // OrderNo -1 puts the new template first in the order.
            var created = admin.Send("/CalculationTemplate/Update", "Id=-1", "Name=Sonderurlaub", "OrderNo=-1", "Type=2", "Period=6", "TargetType=1", "AbsenceId=1", "OutputFormat=2", "IsActive=true");
            Assert.Equal(0, created.Code);
            string Order() => string.Join(",", admin.Read<PagedData<CalculationTemplateView>>("/CalculationTemplate/GetCalculationTemplates?showActiveOnly=true").data.Select(t => t.Name));
            Assert.Equal("Sonderurlaub,Gleitzeitkonto,Urlaubskonto", Order());
            // SortDown swaps the new template with the one after it.
            Assert.Equal(0, admin.Read<ErrorResultView>("/CalculationTemplate/SortDown?Id=" + created.Id).Code);
            Assert.Equal("Gleitzeitkonto,Sonderurlaub,Urlaubskonto", Order());

            // A carry into a template calculated before is reported, and saved.
            Assert.Equal(-1, admin.Send("/CalculationTemplate/Update", "Id=" + created.Id, "Name=Sonderurlaub", "Type=2", "Period=6", "TargetType=1", "AbsenceId=1", "OutputFormat=2", "IsActive=true", "HasCarry=true", "OutputCalculationId=1").Code);
            // SortUp moves it back to first place.
            Assert.Equal(0, admin.Read<ErrorResultView>("/CalculationTemplate/SortUp?Id=" + created.Id).Code);
            var details = admin.Read<CalculationTemplateDetailsView>("/CalculationTemplate/GetDetails?Id=" + created.Id);
            // Code -1 did not stop the save: the carry into template 1 is stored with its name.
            Assert.Equal("Urlaub 1 Gleitzeitkonto", details.AbsenceName + " " + details.OutputCalculationId + " " + details.OutputCalculationName);

            var history = admin.Read<List<CalculationTemplateHistoryView>>("/CalculationTemplate/GetHistory?id=" + created.Id).Select(h => h.eAction + " " + h.Column + " " + h.Value).ToList();
            Assert.Contains("1 Bezeichnung Sonderurlaub", history);
            Assert.Contains("1 Abwesenheit Urlaub", history);
            Assert.Contains("1 Berechnung und Darstellung In Tagen", history);
            Assert.Contains("1 Zielkalkulationskonto Gleitzeitkonto", history);
            // The reordering is recorded as a change of the sort column.
            Assert.Contains("2 Sortierung 1", history);

            // Person 3's calculation schedule has the template from 2024 on.
            app.Execute("INSERT INTO tblPERSON (Id, Firstname, Surname, refRegion) VALUES (3, 'Maria', 'Meier', 1)");
            app.Execute("INSERT INTO tblTREC_PROFILE (Id, refPerson, ValidFrom) VALUES (1, 3, '2024-01-01 00:00:00')");
            app.Execute("INSERT INTO tblSCHEDULE (Id, refTRecProfile, eScheduleTask, ValidFrom, Created) VALUES (1, 1, 8, '2024-01-01 00:00:00', '2024-01-01 00:00:00')");
            app.Execute("INSERT INTO tblSCHEDULE_MULTIPLE (Id, refSchedule) VALUES (1, 1)");
            app.Execute("INSERT INTO ltblSCHEDULE_CALCULATION (refScheduleMultiple, refCalculation) VALUES (1, @p0)", created.Id);
            // With openPeriod=false, the usage lists Maria with the schedule's start.
            var affected = Assert.Single(admin.Read<List<HistoryUsageView>>("/CalculationTemplate/GetHistoryUsage?openPeriod=false&id=" + created.Id));
            Assert.Equal("Meier 2024-01-01", affected.Lastname + " " + affected.StartDate.ToString("yyyy-MM-dd"));
            Assert.Equal("01.01.2024", admin.Read<CalculationTemplateDetailsView>("/CalculationTemplate/GetDetails?Id=" + created.Id).firstUsedDate);

            // Template 2 is refused with code 11. The new template can be deleted even though
            // Maria's schedule lists it.
            Assert.Equal(11, admin.Read<ErrorResultView>("/CalculationTemplate/Delete?Id=2").Code);
            Assert.Equal(0, admin.Read<ErrorResultView>("/CalculationTemplate/Delete?Id=" + created.Id).Code);
            Assert.Equal("Gleitzeitkonto,Urlaubskonto", Order());
            Assert.Contains("Kalkulationsvorlagen", admin.Get("/CalculationTemplate").Text);
        }

        [Fact]
        public void CalculationTemplateSavedUnchangedFromThePageKeepsItsFields()
        {
            // Sets every optional field to a value that differs from the form's empty or unticked
            // state, so any field the page loses would show.
            int id = admin.Send("/CalculationTemplate/Update", "Id=-1", "Name=Mehrarbeit", "OrderNo=-1", "Type=1", "Period=3", "TargetType=1", "IsActive=true", "LimitMax=36000", "DynamicLimitMax=true",
                "SubtractIfLess=true", "SubtractIfEqual=true", "SubtractIfMore=true", "UseScript=true", "Script=value*2", "HasCarry=true", "OutputCalculationId=1", "OutputPeriodValue=3", "BalanceDateAdd=5", "NegativValue=true").Id;
            // The ajax reply is the JSON the edit page fills its form from.
            string saved = admin.Get("/CalculationTemplate/GetDetails?Id=" + id, true).Body;
            Assert.Equal(0, admin.Send("/CalculationTemplate/Update", MasterDataRequests.FilledForm(admin.Get("/CalculationTemplate").Body, "edit", saved)).Code);
            // Saving the filled form without changes gives back the same JSON.
            Assert.Equal(saved, admin.Get("/CalculationTemplate/GetDetails?Id=" + id, true).Body);
            var t = admin.Read<CalculationTemplateDetailsView>("/CalculationTemplate/GetDetails?Id=" + id);
            Assert.Equal("True True True True True value*2 3 5 True", string.Join(" ", t.DynamicLimitMax, t.SubtractIfLess, t.SubtractIfEqual, t.SubtractIfMore, t.UseScript, t.Script, (int)t.OutputPeriodValue, t.BalanceDateAdd, t.NegativValue));
        }

        [Fact]
        public void ProjectsAndWorkOperationsAreKeptAndTheirNumbersUnique()
        {
            var assembly = admin.Send("/WorkOperations/Update", "Id=-1", "Name=Montage", "Number=10", "IsActive=true", "BrowserAllowed=true");
            Assert.Equal(0, assembly.Code);
            // A second work operation with number 10 is refused with 13.
            Assert.Equal(13, admin.Send("/WorkOperations/Update", "Id=-1", "Name=Wartung", "Number=10", "IsActive=true").Code);
            Assert.Equal(0, admin.Send("/WorkOperations/Update", "Id=" + assembly.Id, "Name=Montage", "Number=11", "Description=vor Ort", "IsActive=true", "BrowserAllowed=true", "AppAllowed=true").Code);
            Assert.True(admin.Read<WorkOperationDetailsView>("/WorkOperations/GetWorkOperationDetails?Id=" + assembly.Id).AppAllowed);

            var project = admin.Send("/Projects/Update", "Id=-1", "Name=Neubau", "Number=100", "Token=NB", "IsActive=true", "WorkOperations=" + assembly.Id, "BrowserAllowed=true");
            Assert.Equal(0, project.Code);
            // Projects are refused with the same code 13 on a duplicate number. CheckNumber
            // reports a taken number with 1.
            Assert.Equal(13, admin.Send("/Projects/Update", "Id=-1", "Name=Umbau", "Number=100", "Token=UB", "IsActive=true").Code);
            Assert.Equal(1, admin.Read<ErrorResultView>("/Projects/CheckNumber?Id=-1&number=100").Code);
            Assert.Equal(0, admin.Send("/Projects/Update", "Id=" + project.Id, "Name=Neubau Halle", "Number=100", "Token=NB", "IsActive=true", "WorkOperations=" + assembly.Id, "BrowserAllowed=true", "TerminalAllowed=true").Code);
            var details = admin.Read<ProjectDetailsView>("/Projects/GetDetails?Id=" + project.Id);
            // App is not allowed because AppAllowed was not sent.
            Assert.Equal("Neubau Halle True True False", details.Name + " " + details.BrowserAllowed + " " + details.TerminalAllowed + " " + details.AppAllowed);
            Assert.Equal(new[] { assembly.Id }, details.WorkOperations);
            // Linking the work operation to the project marks it as used.
            Assert.True(admin.Read<WorkOperationDetailsView>("/WorkOperations/GetWorkOperationDetails?Id=" + assembly.Id).IsUsed);

            Assert.Equal("Neubau Halle", Assert.Single(admin.Read<PagedData<ProjectView>>("/Projects/GetProjectsPerson?personId=2&day=2025-03-04").data).Name);
            // The list for a project starts with an entry of Id -1, followed by the project's work
            // operation.
            Assert.Equal(new[] { -1, assembly.Id }, admin.Read<PagedData<WorkOperationView>>("/WorkOperations/GetWorkOperationsForProject?projectId=" + project.Id).data.Select(w => w.Id));

            // Starting an unknown project stores no booking and tells of the failure.
            Assert.Equal(99, admin.Read<ErrorResultView>("/Bookings/StartProjectBooking?projectID=999").Code);
            Assert.Empty(app.Rows("SELECT Id FROM tblBOOKING"));
            // The projects page shows automatic ending ticked until SetAutoEnd turns it off.
            Assert.Contains("id=\"autoEnd\" checked", admin.Get("/Projects").Body);
            Assert.Equal(0, admin.Read<ErrorResultView>("/Projects/SetAutoEnd?autoEnd=false").Code);
            Assert.DoesNotContain("id=\"autoEnd\" checked", admin.Get("/Projects").Body);
            Assert.Contains("Tätigkeiten", admin.Get("/WorkOperations").Text);

            Assert.Equal(0, admin.Read<ErrorResultView>("/Projects/Delete?Id=" + project.Id).Code);
            // A GET to the delete action gives 404. The delete succeeds as an ajax POST carrying
            // the anti-forgery token from the work operations page.
            Assert.Equal(404, admin.Get("/WorkOperations/Delete?Id=" + assembly.Id, true).Status);
            Assert.Equal(0, admin.Json<ErrorResultView>(admin.PostFromPage("/WorkOperations", "/WorkOperations/Delete", new { assembly.Id })).Code);
            // Deleting the project left none, inactive ones included.
            Assert.Empty(admin.Read<PagedData<ProjectView>>("/Projects/GetProjects?showInactiveProjects=true").data);
        }

        [Fact]
        public void AllowedProjectsFollowSubsystemGroupsAndTheDay()
        {
            app.Execute("INSERT INTO tblPERSON (Id, Firstname, Surname, refRegion) VALUES (3, 'Maria', 'Meier', 1)");
            app.Execute("INSERT INTO tblGROUP (Id, Name, Department) VALUES (1, 'Montage', 1)");
            // Maria belongs to group 1 in department 1 from 2025-01-01 to 2025-06-30.
            app.Execute("INSERT INTO ltblPERSON_GROUPS (refGroup, refPerson, ValidFrom, ValidTo) VALUES (1, 3, '2025-01-01 00:00:00', '2025-06-30 00:00:00')");
            admin.Send("/Projects/Update", "Id=-1", "Name=Alle", "Number=1", "Token=A", "IsActive=true", "BrowserAllowed=true");
            admin.Send("/Projects/Update", "Id=-1", "Name=Montage", "Number=2", "Token=M", "IsActive=true", "BrowserAllowed=true", "RestrictedDepartments=1");
            admin.Send("/Projects/Update", "Id=-1", "Name=Terminal", "Number=3", "Token=T", "IsActive=true", "TerminalAllowed=true");
            admin.Send("/Projects/Update", "Id=-1", "Name=App", "Number=4", "Token=P", "IsActive=true", "AppAllowed=true");
            // Five projects: one open to all browsers, one limited to department 1, one for
            // terminals only, one for the app only and one that ended in 2020.
            admin.Send("/Projects/Update", "Id=-1", "Name=Beendet", "Number=5", "Token=B", "IsActive=true", "BrowserAllowed=true", "Enddate=2020-01-01");
            Assert.Equal(new[] { 1 }, admin.Read<ProjectDetailsView>("/Projects/GetDetails?Id=2").RestrictedDepartments);

            string Allowed(Browser browser, int person, string day) => string.Join(",", browser.Read<PagedData<ProjectView>>("/Projects/GetProjectsPerson?personId=" + person + "&day=" + day).data.Select(p => p.Name));
            Assert.Equal("Alle,Montage", Allowed(admin, 3, "2025-03-04"));
            // After the group membership ends on 06-30, the department project is no longer
            // offered.
            Assert.Equal("Alle", Allowed(admin, 3, "2025-07-01"));
            // Person 2 is in no group, so only the unrestricted browser project is offered.
            Assert.Equal("Alle", Allowed(admin, 2, "2025-03-04"));

            // A user agent starting "timeCard" is taken as the app. It signs in through
            // CheckLoginByUsername and is offered only the app project.
            var appClient = new Browser("timeCard 10.4 (Android)");
            appClient.Get("/");
            appClient.Post("/Home/CheckLoginByUsername", new { Username = "admin", Password = "admin" });
            Assert.Equal("App", Allowed(appClient, 3, "2025-03-04"));
        }
    }
}
