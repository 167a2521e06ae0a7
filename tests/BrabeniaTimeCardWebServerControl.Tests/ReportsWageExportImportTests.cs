/*
 * Exercises the report, wage export and person import endpoints of the running web application
 * through an administrator browser session. The constructor resets the shared application to a new
 * installation and signs in as admin before every test, so each test starts from the same data and
 * adds its own rows with raw SQL. ImportReport uploads layout text, Workbook builds a spreadsheet
 * in memory, and Preview sends it through the upload, column assignment and preview steps in that
 * order. Import posts one preview row the way the import page does. Tests then check result codes
 * and read data back through detail endpoints or the database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Brabenia.TimeCard.WebServer.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Xunit;

namespace BrabeniaTimeCardWebServerControl.Tests
{
    /// <summary>
    /// Reports, wage export clients and profiles, and the import of persons from a workbook and
    /// from other software.
    /// </summary>
    public class ReportsWageExportImportTests
    {
        /// <summary>
        /// Serialized report layout with one parameter. Its Name attribute becomes the report name,
        /// the parameter value shows up in the viewer, and the plain export must give back exactly
        /// this text.
        /// </summary>
        private const string Layout = "<XtraReportsLayoutSerializer Name=\"Stundenliste\"><Parameters><Item1 Name=\"Monat\" ValueInfo=\"2025-01\" /></Parameters></XtraReportsLayoutSerializer>";

        /// <summary>
        /// Header row for the first workbook test, in the order its values are given; that test
        /// calls Preview with no changes, so it relies on the page assigning columns from these
        /// header texts alone.
        /// </summary>
        private static readonly string[] Headers = { "Personalnummer", "Vorname", "Nachname", "Abteilung", "Gruppen", "Ausweisnummer", "E-Mail-Adresse", "timeCard Benutzer", "Benutzername", "Anfangskennwort" };

        /// <summary>
        /// xUnit creates a new test class object for each test, so the constructor's reset runs
        /// before every test on this shared instance.
        /// </summary>
        private readonly WebApplication app = WebApplication.Instance;
        /// <summary>
        /// Administrator session used by every helper; it keeps the constructor's sign-in for all
        /// requests of a test.
        /// </summary>
        private readonly Browser admin = new Browser();

        public ReportsWageExportImportTests()
        {
            // The reset comes first because the sign-in below needs the admin user with the
            // password of a new installation.
            app.NewInstallation();
            admin.SignIn("admin", "admin");
        }

        /// <summary>
        /// Sends no extra form fields; content is the file body as given, so each caller decides
        /// whether it is Base64 text or raw XML.
        /// </summary>
        private Response ImportReport(string fileName, string content) => admin.Upload("/Report/ImportReport", new KeyValuePair<string, string>[0], "file", fileName, content);

        /// <summary>
        /// Report list with the designer flag set; only the page data is returned.
        /// </summary>
        private List<ReportView> Reports() => admin.Read<PagedData<ReportView>>("/Report/GetReports?reportsForDesigner=true").data;

        /// <summary>
        /// Layouts travel as Base64 of their UTF-8 bytes; the raw XML upload in the first test is
        /// refused because it skips this step.
        /// </summary>
        private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// A workbook of one sheet; texts are shared strings, numbers numbers.
        /// </summary>
        private static byte[] Workbook(params object[][] rows)
        {
            // The stream is not disposed with the document. Disposing the document writes the
            // package into the stream, so ToArray must come after the using block.
            var stream = new MemoryStream();
            using (var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
            {
                var book = document.AddWorkbookPart();
                book.Workbook = new Workbook();
                var strings = book.AddNewPart<SharedStringTablePart>();
                strings.SharedStringTable = new SharedStringTable();
                var data = new SheetData();
                // Row index r becomes the 1-based row number and column index c a letter counted
                // from A, so r=1, c=2 gives cell C2.
                for (int r = 0; r < rows.Length; r++)
                {
                    var row = data.AppendChild(new Row());
                    for (int c = 0; c < rows[r].Length; c++)
                    {
                        var cell = row.AppendChild(new Cell { CellReference = (char)('A' + c) + (r + 1).ToString() });
                        // Text goes into the shared string table and the cell stores that item's
                        // index; repeated texts get an item each.
                        if (rows[r][c] is string text)
                        {
                            strings.SharedStringTable.AppendChild(new SharedStringItem(new Text(text)));
                            cell.DataType = CellValues.SharedString;
                            // Count minus one is the index of the item just appended, e.g. the
                            // third string gets index 2.
                            cell.CellValue = new CellValue((strings.SharedStringTable.Count() - 1).ToString());
                        }
                        else
                            cell.CellValue = new CellValue(rows[r][c].ToString());
                    }
                }
                var sheet = book.AddNewPart<WorksheetPart>();
                sheet.Worksheet = new Worksheet(data);
                // Links the workbook to the worksheet part by its relationship id; without this
                // entry the workbook lists no sheet.
                book.Workbook.AppendChild(new Sheets(new Sheet { Id = book.GetIdOfPart(sheet), SheetId = 1, Name = "Personen" }));
            }
            return stream.ToArray();
        }

        /// <summary>
        /// Uploads the workbook, keeps the column assignment the column page shows (with the
        /// changes given: header, column type) and reads the preview.
        /// </summary>
        private List<ImportView> Preview(byte[] workbook, params (string, int)[] changes)
        {
            // The column and preview requests below work on the workbook uploaded here, so the
            // three requests must run in this order.
            Assert.Equal(200, admin.Upload("/Import/UploadExcelFile", "file", "personen.xlsx", workbook).Status);
            var columns = admin.Read<PagedData<ImportColumnsView>>("/Import/GetColumns").data;
            foreach (var change in changes)
                columns.Single(c => c.Name == change.Item1).ColumnType = change.Item2;
            // Sends the columns as indexed form fields, e.g. columns[0].Name=Kennung and
            // columns[0].ColumnType=10; code 0 means the assignment was accepted.
            Assert.Equal(0, admin.Send("/Import/ImportData", columns.SelectMany((c, i) => new[] { "columns[" + i + "].Name=" + c.Name, "columns[" + i + "].ColumnType=" + c.ColumnType }).ToArray()).Code);
            // The preview rows follow the assignment sent just before.
            return admin.Read<PagedData<ImportView>>("/Import/GetPreviewData").data;
        }

        /// <summary>
        /// Imports a preview row as the import page does, with the fields of the workbook's columns.
        /// </summary>
        private ErrorResultView Import(ImportView row, params string[] active)
        {
            // Only the listed field names are marked active; fields left out get no entry.
            row.ActiveColumns = active.ToDictionary(a => a, a => true);
            // An empty change list is sent with the row.
            row.Changes = new List<string>();
            return admin.Json<ErrorResultView>(admin.PostJson("/Import/UpdatePerson", row));
        }

        [Fact]
        public void ReportIsImportedPermittedExportedAndDeleted()
        {
            // Accepted: an .xml name with Base64 content.
            Assert.Equal(200, ImportReport("liste.xml", Base64(Layout)).Status);
            // Refused because the content is raw XML, not Base64.
            Assert.Equal(400, ImportReport("liste.xml", Layout).Status);
            // Plain Base64 under the .trps name is refused; the encrypted export is accepted under
            // that name further down.
            Assert.Equal(400, ImportReport("liste.trps", Base64(Layout)).Status);
            // Only the first upload created a report, so the list holds exactly one.
            var report = Reports().Single();
            Assert.Equal("Stundenliste", report.ReportName);

            // Group 10 must exist before the report can be given to it.
            app.Execute("INSERT INTO tblGROUP (Id, Name) VALUES (10, 'Team')");
            // Gives the report to person 2 and group 10; the details read below return both ids.
            Assert.Equal(0, admin.Send("/Report/Update", "ID=" + report.ID, "PersonIDs=2", "GroupIDs=10").Code);
            var details = admin.Read<ReportView>("/Report/GetDetails?Id=" + report.ID);
            Assert.Equal(new int?[] { 2 }, details.PersonIDs);
            Assert.Equal(new int?[] { 10 }, details.GroupIDs);
            // The list without the designer flag also shows the one report once these ids are set.
            Assert.Single(admin.Read<PagedData<ReportView>>("/Report/GetReports").data);

            Assert.Equal(Layout, Encoding.UTF8.GetString(Convert.FromBase64String(admin.Post("/Report/Export", new { Id = report.ID }).Body)));
            // Importing the encrypted export creates a second report, which is marked encrypted
            // and whose viewer still shows the parameter name.
            Assert.Equal(200, ImportReport("liste.trps", admin.Post("/Report/ExportEncrypted", new { Id = report.ID }).Body).Status);
            var copy = Reports().Single(r => r.ID != report.ID);
            Assert.True(admin.Read<ReportView>("/Report/GetDetails?Id=" + copy.ID).IsEncrypted);
            Assert.Contains("Monat", admin.Get("/Report/Viewer?Id=" + copy.ID).Text);

            // The first delete gives 0; the same id a second time gives 1 because the report is
            // gone.
            Assert.Equal(0, admin.Read<ErrorResultView>("/Report/Delete?Id=" + report.ID).Code);
            Assert.Equal(1, admin.Read<ErrorResultView>("/Report/Delete?Id=" + report.ID).Code);
        }

        [Fact]
        public void ViewerAndDesignerShowTheReportAndTheApiCannotRenderIt()
        {
            // The status is not checked here; the first test covers the upload.
            ImportReport("liste.xml", Base64(Layout));
            int id = Reports().Single().ID;
            var viewer = admin.Get("/Report/Viewer?Id=" + id).Text;
            Assert.Contains("Bericht: Stundenliste", viewer);
            // The viewer shows the parameter value stored in the layout.
            Assert.Contains("2025-01", viewer);
            Assert.Contains("Bericht: Stundenliste", admin.Get("/Report/Designer?Id=" + id).Text);
            // An unknown id gives a message page, not an error status.
            Assert.Contains("Der Bericht existiert nicht.", admin.Get("/Report/Designer?Id=99").Text);

            // rParameters is a JSON string inside the form: name picks the report and Monat
            // replaces the layout's value. The test expects the PDF export to fail and report so
            // in the body.
            var run = admin.Post("/ReportApi/RunReport", new { rParameters = "{\"name\":\"Stundenliste\",\"exportFormat\":\"pdf\",\"parameters\":{\"Monat\":\"2025-02\"}}" });
            Assert.StartsWith("Error: Export to format: pdf failed!", run.Body);
            // A truncated JSON string is also answered with an error text.
            Assert.StartsWith("Error: can", admin.Post("/ReportApi/RunReport", new { rParameters = "{" }).Body);
        }

        [Fact]
        public void WageExportClientsAndProfilesWithPersonsGroupsAndRows()
        {
            // Id=-1 creates a client; the answer carries the new Id used by the later calls.
            var client = admin.Send("/WageExportClientSettings/UpdateWageExportClient", "Id=-1", "Name=Mandant Nord", "ClientNumber=10001");
            Assert.Equal(0, client.Code);
            // A 51-character name is refused with code 12.
            Assert.Equal(12, admin.Send("/WageExportClientSettings/UpdateWageExportClient", "Id=" + client.Id, "Name=" + new string('x', 51)).Code);
            // Renames the client and sets a consultant number; the read-back confirms the new
            // name.
            Assert.Equal(0, admin.Send("/WageExportClientSettings/UpdateWageExportClient", "Id=" + client.Id, "Name=Mandant Süd", "ConsultantNumber=4711").Code);
            Assert.Equal("Mandant Süd", admin.Read<WageExportClientSettingsView>("/WageExportClientSettings/GetWageExportClientDetails?Id=" + client.Id).Name);

            // Person 3 with an employee record that uses the wage licence, and group 10, give the
            // profile a person and a group to point to.
            app.Execute("INSERT INTO tblPERSON (Id, Firstname, Surname, refRegion) VALUES (3, 'Maria', 'Meier', 1)");
            app.Execute("INSERT INTO tblEMPLOYEE (refPerson, RecordingBegin, DateOfEntry, UseWageLicence) VALUES (3, '2025-01-01', '2025-01-01', 1)");
            app.Execute("INSERT INTO tblGROUP (Id, Name) VALUES (10, 'Team')");
            // p prefixes the fields of the first entry of WageParameterList, in the indexed form a
            // list is read from.
            string update = "/WageExportProfile/UpdateWageExportProfile", p = "WageParameterList[0].";
            // Id=0 creates the profile; ToCreate marks the parameter entry as new with account
            // type 1, account 1 and number 100.
            var profile = admin.Send(update, "Id=0", "Name=Monatslohn", "MandantId=" + client.Id, "PersonIDs=3", "GroupIDs=10",
                p + "Id=0", p + "ToCreate=true", p + "ExportAccountTyp=1", p + "AccountId=1", p + "Lohnartnummer=100");
            Assert.Equal(0, profile.Code);
            var details = admin.Read<WageExportProfileDetailsView>("/WageExportProfile/GetWageExportProfileDetails?Id=" + profile.Id);
            Assert.Equal(new int?[] { 3 }, details.PersonIDs);
            Assert.Equal(new int?[] { 10 }, details.GroupIDs);
            var row = admin.Read<PagedData<WageExportParameterView>>("/WageExportProfile/GetWageExportParameters?Id=" + profile.Id).data.Single();
            Assert.Equal((1, 1, 100), (row.ExportAccountTyp, row.AccountId, row.Lohnartnummer.Value));

            // ToChange with the entry's Id edits that entry instead of adding one; leaving out
            // PersonIDs clears the persons while group 10 stays.
            Assert.Equal(0, admin.Send(update, "Id=" + profile.Id, "Name=Monatslohn", "MandantId=" + client.Id, "GroupIDs=10",
                p + "Id=" + row.Id, p + "ToChange=true", p + "ExportAccountTyp=0", p + "AccountId=2", p + "Lohnartnummer=200").Code);
            row = admin.Read<PagedData<WageExportParameterView>>("/WageExportProfile/GetWageExportParameters?Id=" + profile.Id).data.Single();
            Assert.Equal((0, 2, 200), (row.ExportAccountTyp, row.AccountId, row.Lohnartnummer.Value));
            Assert.Empty(admin.Read<WageExportProfileDetailsView>("/WageExportProfile/GetWageExportProfileDetails?Id=" + profile.Id).PersonIDs);
            // Expects the account names of the first list in this order.
            Assert.Equal(new[] { "Urlaub", "Krankheit" }, admin.Read<PagedData<List<WageExportAccount>>>("/WageExportProfile/GetAccountData").data[0].Select(a => a.Name));

            Assert.True(admin.Read<WageExportClientSettingsView>("/WageExportClientSettings/GetWageExportClientDetails?Id=" + client.Id).IsUsedInProfile);
            // While a profile uses the client its delete is refused with code 99.
            Assert.Equal(99, admin.Read<ErrorResultView>("/WageExportClientSettings/Delete?Id=" + client.Id).Code);
            // A plain GET to the profile delete gives 404; the POST made from the profile page
            // deletes it.
            Assert.Equal(404, admin.Get("/WageExportProfile/Delete?Id=" + profile.Id, true).Status);
            Assert.Equal(0, admin.Json<ErrorResultView>(admin.PostFromPage("/WageExportProfile", "/WageExportProfile/Delete", new { profile.Id })).Code);
            // With the profile gone, the client delete succeeds.
            Assert.Equal(0, admin.Read<ErrorResultView>("/WageExportClientSettings/Delete?Id=" + client.Id).Code);
        }

        [Fact]
        public void WorkbookPersonIsImportedWithDepartmentGroupCardMailAndLoginThatSignsIn()
        {
            // Mail and login cells hold patterns with % placeholders; the expected values below
            // show them filled from first and last name, e.g. %v%%nachname% gives jweiss for Jonas
            // Weiß.
            var workbook = Workbook(Headers.Cast<object>().ToArray(),
                new object[] { 201, "Jonas", "Weiß", "Vertrieb", "Außendienst", 5001, "%v%.%nachname%@firma.example", 1, "%v%%nachname%", "Start-2025" });
            var row = Preview(workbook).Single();
            // State 1 marks a person not yet stored; after the import the same workbook previews
            // with state 2.
            Assert.Equal(1, row.State);
            Assert.Equal(0, Import(row, "PersonalNo", "Firstname", "Lastname", "Department", "Groups", "AccessKey", "Email", "TimecardUser", "LoginName", "Password").Code);

            // The test expects the imported person at Id 3.
            var person = admin.Json<PersonDetailsView>(admin.Get("/Persons/GetDetails?Id=3", true));
            // The personal number reads back as a long, the card number as text, and the group
            // list holds the one imported group.
            Assert.Equal(new object[] { "Weiß", 201L, "5001", "j.weiss@firma.example", "jweiss", 1 },
                new object[] { person.Lastname, person.PersonalNo, person.AccessKey, person.Email, person.UserName, person.Groups.Count() });
            // The department is created from its name, so it gets a nonzero id.
            Assert.NotEqual(0, person.Department);
            var jonas = new Browser();
            // Signing in with the workbook's initial password shows the login was created with it.
            jonas.SignIn("jweiss", "Start-2025");
            Assert.True(jonas.SignedIn);
            Assert.Equal(2, Preview(workbook).Single().State);
        }

        [Fact]
        public void ColumnAssignmentIsKeptAndThePreviewTellsNewFromExistingPersons()
        {
            // An existing person with personal number 202, so the second workbook row matches a
            // stored person.
            app.Execute("INSERT INTO tblPERSON (Id, Firstname, Surname, PersonalNo, refRegion) VALUES (3, 'Lena', 'Berg', 202, 1)");
            // Only Kennung is reassigned, to the personal number type; 45717 is a spreadsheet
            // serial day that the preview reads as 1 March 2025.
            var rows = Preview(Workbook(new object[] { "Kennung", "Vorname", "Spitzname", "Geschlecht", "Eintrittsdatum", "Erfassungsbeginn" },
                new object[] { 201, "Jonas", "Jo", "Herr", "01.03.2025", 45717 },
                new object[] { 202, "Lena", "Le", "Frau", "02.03.2025", 45718 }), ("Kennung", (int)ImportColumn.Person_Personalnummer));
            // The stored assignment keeps the override (10) for Kennung next to the types the page
            // chose, with Spitzname at 0.
            Assert.Equal(new[] { 10, 2, 0, 4, 31, 32 }, admin.Read<PagedData<ImportColumnsView>>("/Import/GetColumns").data.Select(c => c.ColumnType));

            // Jonas is new (state 1) and gets the proposed password 1234; Lena matches personal
            // number 202 (state 2) and gets none. Herr and Frau give Sex 1 and 2.
            Assert.Equal(new[] { "201 Jonas 1 1 1234", "202 Lena 2 2 " }, rows.Select(r => string.Join(" ", r.PersonalNo, r.Firstname, r.State, r.Sex, r.Password)));
            // The text date in day.month.year form is read as 1 March 2025.
            Assert.Equal(new DateTime(2025, 3, 1), rows[0].DateOfEntry);
            Assert.Equal(new DateTime(2025, 3, 1), rows[0].RecordingBegin);
        }

        /// <summary>
        /// Each case breaks one field of an otherwise valid row: an empty first name, a department
        /// named like the group inserted below, a non-numeric card number, the card number already
        /// given to person 2, an empty login, and the login admin.
        /// </summary>
        [Theory]
        [InlineData("Firstname", "", 53)]
        [InlineData("Department", "Team", 33)]
        [InlineData("AccessKey", "abc", 16)]
        [InlineData("AccessKey", "4711", 12)]
        [InlineData("LoginName", "", 14)]
        [InlineData("LoginName", "admin", 15)]
        public void ImportRowWithAnErrorGivesItsCode(string field, string value, int code)
        {
            app.Execute("INSERT INTO tblGROUP (Id, Name) VALUES (10, 'Team')");
            app.Execute("INSERT INTO tblACCESS_KEY (refPerson, AccessKey, eType, ValidFrom) VALUES (2, '4711', 1, '2025-01-01')");
            // Id -1 marks the row as a new person.
            var row = new ImportView { Id = -1, PersonalNo = "301", Firstname = "Jonas", Lastname = "Weiß", Department = "Vertrieb", Groups = "Außendienst", AccessKey = "5001", TimecardUser = true, LoginName = "jweiss", Sex = 3 };
            // Reflection overwrites the chosen property with the case's string value.
            typeof(ImportView).GetProperty(field).SetValue(row, value);
            Assert.Equal(code, Import(row, "PersonalNo", "Firstname", "Lastname", "Department", "Groups", "AccessKey", "TimecardUser", "LoginName").Code);
        }

        [Fact]
        public void LeaveChangedFromDaysToHoursIsStoredInSeconds()
        {
            // The first import creates the person with 30 days of leave type 2.
            var row = new ImportView { Id = -1, PersonalNo = "301", Firstname = "Jonas", Lastname = "Weiß", Sex = 3, NumberOfHolidays = 30, LeaveType = 2 };
            Assert.Equal(0, Import(row, "PersonalNo", "Firstname", "Lastname", "NumberOfHolidays", "LeaveType").Code);
            // The second import points at the stored person by its Id.
            row.Id = int.Parse(app.Rows("SELECT Id FROM tblPERSON WHERE Firstname = 'Jonas'").Single());
            row.NumberOfHolidays = 200;
            row.LeaveType = 1;
            Assert.Equal(0, Import(row, "PersonalNo", "Firstname", "Lastname", "NumberOfHolidays", "LeaveType").Code);
            // 200 hours times 3600 gives 720000 seconds; the newest leave row carries type 1.
            Assert.Equal("720000|1", app.Rows("SELECT Leave, eType FROM ltblSCHEDULE_LEAVE ORDER BY Id DESC").First());
        }

        [Fact]
        public void ApiImportsAListInOneGoAndABadListChangesNothing()
        {
            // Group 10 named Vertrieb in department 1, for the department name of the first
            // person.
            app.Execute("INSERT INTO tblGROUP (Id, Name, Department) VALUES (10, 'Vertrieb', 1)");
            // Two persons as JSON: one with department, card and login, one with names only.
            var persons = new object[] { new { PersonNo = 301, Firstname = "Tom", Lastname = "Kraus", Department = "Vertrieb", AccessKey = "6001", LoginName = "tkraus" }, new { PersonNo = 302, Firstname = "Ida", Lastname = "Lang" } };
            var imported = admin.Json<ErrorResultView>(admin.PostJson("/ImportPersonsApi/ImportPersons", persons));
            Assert.Equal(0, imported.Code);
            // The new user signs in with the password of their own that the answer tells.
            string password = imported.Text.Substring(imported.Text.IndexOf("tkraus: ") + "tkraus: ".Length);
            // The generated password is not the default 1234.
            Assert.NotEqual("1234", password);
            var tom = new Browser();
            tom.SignIn("tkraus", password);
            Assert.True(tom.SignedIn);

            // The second entry repeats personal number 301, so the whole list is refused.
            var duplicate = new object[] { new { PersonNo = 303, Firstname = "Max", Lastname = "Neu" }, new { PersonNo = 301, Firstname = "Doppelt", Lastname = "Nummer" } };
            Assert.Equal((int)ErrorEnum.savePersonDatDublicate, admin.Json<ErrorResultView>(admin.PostJson("/ImportPersonsApi/ImportPersons", duplicate)).Code);
            // The first entry alone now succeeds, so the refused list stored nothing for 303.
            Assert.Equal(0, admin.Json<ErrorResultView>(admin.PostJson("/ImportPersonsApi/ImportPersons", new[] { duplicate[0] })).Code);
            // RecordingBegin makes the person an employee; the test expects no licence left for
            // one and the code noFreeLicences.
            var employee = new[] { new { PersonNo = 304, Firstname = "Eva", Lastname = "Zeit", RecordingBegin = "2025-01-01" } };
            Assert.Equal((int)ErrorEnum.noFreeLicences, admin.Json<ErrorResultView>(admin.PostJson("/ImportPersonsApi/ImportPersons", employee)).Code);
        }
    }
}
