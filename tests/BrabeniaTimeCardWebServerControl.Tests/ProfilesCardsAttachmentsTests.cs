/*
 * Drives user profiles and rights, elevation by TOTP code, TOTP enrolment, access cards, file
 * attachments and free person fields through the web server's endpoints. Each test starts from a
 * new installation with employee person 3, who signs in as user "meier" under profile 2, and a
 * signed-in administrator browser. Profile 2 grants only showing the personnel management. Tests
 * set up rows and rights directly with app.Execute and app.Grant, then check what a browser sees.
 * Where rights change, the test signs in again, since a running session keeps the rights it had at
 * sign-in. The helpers build form fields and parse ErrorResultView answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brabenia.TimeCard.Core.Totp;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using Xunit;
using Home = Brabenia.TimeCard.Home.Home;

namespace BrabeniaTimeCardWebServerControl.Tests
{
    /// <summary>
    /// User profiles and elevation, TOTP enrolment, cards, file attachments and free fields.
    /// </summary>
    public class ProfilesCardsAttachmentsTests
    {
        private readonly WebApplication app = WebApplication.Instance;
        private readonly Browser admin = new Browser();

        public ProfilesCardsAttachmentsTests()
        {
            app.NewInstallation();
            new Browser().Get("/");
            // An employee (person 3, user 2) whose profile allows only the personnel management.
            app.Execute("INSERT INTO tblPERSON (Id, Firstname, Surname, refRegion) VALUES (3, 'Maria', 'Meier', 1)");
            app.Execute("INSERT INTO tblEMPLOYEE (refPerson, RecordingBegin, DateOfEntry) VALUES (3, '2024-01-01', '2024-01-01')");
            app.Execute("INSERT INTO tblUSERPROFILE (Id, Name) VALUES (2, 'Mitarbeiter')");
            app.Grant(2, Function.PersonManagement, Operation.Show);
            // The stored hash comes from the same UserPassword.Hash the server uses, so "meier"
            // can sign in with "geheim".
            app.Execute("INSERT INTO tblUSER (UserName, refPerson, PasswordHash, refUserProfile) VALUES ('meier', 3, @p0, 2)", Brabenia.TimeCard.EntityFramework.UserPassword.Hash("geheim"));
            admin.SignIn("admin", "admin");
        }

        /// <summary>
        /// This mirrors the {"data": [...]} shape of the list endpoints. The lowercase property
        /// name matches that JSON key.
        /// </summary>
        private class Rows<T>
        {
            public List<T> data { get; set; }
        }

        /// <summary>
        /// ToString turns a bool into "True" or "False", and an enum cast to int into its number.
        /// </summary>
        private static KeyValuePair<string, string> Field(string name, object value) => new KeyValuePair<string, string>(name, value.ToString());

        private static ErrorResultView Result(Browser browser, Response response) => browser.Json<ErrorResultView>(response);

        /// <summary>
        /// Only one function entry is sent, and it is listed in Changes[0] as changed. Id -1
        /// creates a new profile, and only CanSelect is set.
        /// </summary>
        private ErrorResultView UpdateProfile(int id, string name, Function function, bool select)
        {
            return Result(admin, admin.Post("/UserProfile/Update", new[] { Field("Id", id), Field("Name", name), Field("Functions[0].No", (int)function),
                Field("Functions[0].CanSelect", select), Field("Changes[0]", (int)function) }, true));
        }

        [Fact]
        public void PersonListsCoverEveryoneOnlyWithBothRightsElseTheUserAndTheLedPersons()
        {
            app.Execute("INSERT INTO tblPERSON (Id, Firstname, Surname, refRegion) VALUES (4, 'Karl', 'Klein', 1)");
            app.Execute("INSERT INTO tblPERSON (Id, Firstname, Surname, refRegion) VALUES (5, 'Olga', 'Ober', 1)");
            foreach (int person in new[] { 4, 5 })
                app.Execute("INSERT INTO tblUSER (UserName, refPerson, PasswordHash, refUserProfile) VALUES (@p0, @p1, 'x', 2)", "u" + person, person);
            app.Execute("INSERT INTO tblGROUP (Id, Name) VALUES (7, 'Team')");
            // Person 3 leads group 7 (Leader 1), and person 4 is a plain member. Person 5 is in no
            // group.
            app.Execute("INSERT INTO ltblPERSON_GROUPS (refGroup, refPerson, Leader, ValidFrom) VALUES (7, 3, 1, '2020-01-01 00:00:00'), (7, 4, 0, '2020-01-01 00:00:00')");
            app.Grant(2, Function.PersonalData, Operation.View);
            var meier = new Browser();
            meier.SignIn("meier", "geheim");
            var names = meier.Json<Rows<TotpPersonView>>(meier.Get("/Totp/GetPersons", true)).data.Select(p => p.Lastname).OrderBy(n => n);
            // With only View on personal data, the list holds meier and the person meier leads.
            // Ober is left out.
            Assert.Equal(new[] { "Klein", "Meier" }, names);

            app.Execute("UPDATE ltblUSERPROFILE_FUNCTION SET CanUpdate = 1 WHERE refUserProfile = 2 AND refFunction = @p0", (int)Function.PersonalData);
            // Signing in again picks up CanUpdate. The list then holds all four persons.
            meier.SignIn("meier", "geheim");
            Assert.Equal(4, meier.Json<Rows<TotpPersonView>>(meier.Get("/Totp/GetPersons", true)).data.Count);
        }

        [Fact]
        public void ProfilesAreListedChangedAndDeletedUnlessUsedOrOwn()
        {
            Assert.Contains("/UserProfile/Update", admin.Get("/UserProfile").Text);
            Assert.Contains(admin.Json<Rows<UserProfileView>>(admin.Get("/UserProfile/GetUserProfiles", true)).data, p => p.Name == "Mitarbeiter");
            var details = admin.Json<UserProfileDetailsView>(admin.Get("/UserProfile/GetDetails?Id=2", true));
            // Profile 2 counts as used because user "meier" has it. Its delete is refused with 11.
            Assert.True(details.IsUsed);
            Assert.True(details.Functions.Single(f => f.No == (int)Function.PersonManagement).CanSelect);

            Assert.Equal(11, Result(admin, admin.Get("/UserProfile/Delete?Id=2", true)).Code);
            // Changing profile 1 is refused with 16. A new profile with an empty name gets 11, and
            // one with the existing name "Mitarbeiter" gets 18.
            Assert.Equal(16, UpdateProfile(1, "Administrator", Function.PersonManagement, false).Code);
            Assert.Equal(11, UpdateProfile(-1, "", Function.PersonManagement, true).Code);
            Assert.Equal(18, UpdateProfile(-1, "Mitarbeiter", Function.PersonManagement, true).Code);

            var added = UpdateProfile(-1, "Gast", Function.Deputy, true);
            Assert.Equal(0, added.Code);
            // The new "Gast" profile keeps the Deputy function it was created with, and as it is
            // unused it can be deleted.
            Assert.True(admin.Json<UserProfileDetailsView>(admin.Get("/UserProfile/GetDetails?Id=" + added.Id, true)).Functions.Single(f => f.No == (int)Function.Deputy).CanSelect);
            Assert.Equal(0, Result(admin, admin.Get("/UserProfile/Delete?Id=" + added.Id, true)).Code);
        }

        [Fact]
        public void ChangedRightTakesEffectAtTheNextSignIn()
        {
            var meier = new Browser();
            meier.SignIn("meier", "geheim");
            Assert.Contains(Home.ManagePersonsTitle, meier.Get("/Home/Homepage").Text);
            Assert.Equal(200, meier.Get("/Persons/GetUsernameHistory?id=3", true).Status);

            Assert.Equal(0, UpdateProfile(2, "Mitarbeiter", Function.PersonManagement, false).Code);
            Assert.Contains(Home.ManagePersonsTitle, meier.Get("/Home/Homepage").Text);
            var again = new Browser();
            again.SignIn("meier", "geheim");
            Assert.DoesNotContain(Home.ManagePersonsTitle, again.Get("/Home/Homepage").Text);
            Assert.Equal(403, again.Get("/Persons/GetUsernameHistory?id=3", true).Status);

            // The change log keys a user's change by the user's id (2), not the person's (3).
            app.Execute("INSERT INTO tblEVENTLOG (TableName, TablePk, ColumnName, ActionTime) VALUES ('tblUSER', 2, 'refUserProfile', '2030-01-02 03:04:05')");
            var changed = again.Json<UserProfileChangeView>(again.Get("/UserProfile/LastChange", true));
            Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 5), changed.UserChanged);
            // The profile's own change time is today, from the update made earlier in this test.
            Assert.Equal(DateTime.Today, changed.UserProfileChanged.Date);
        }

        [Fact]
        public void TotpCodeElevatesAndDegradeEndsIt()
        {
            // The administrator has no elevated profile, so the page shows the matching message.
            Assert.Contains(Brabenia.TimeCard.UserProfile.UserProfile.NoElevatedUserProfile, admin.Get("/UserProfile/Elevate").Text);
            string secret = Base32.Random(20);
            app.Execute("INSERT INTO tblUSERPROFILE (Id, Name) VALUES (3, 'Erweitert')");
            app.Grant(3, Function.UserProfiles, Operation.View);
            app.Execute("UPDATE tblUSER SET refUserProfileElevated = 3 WHERE UserName = 'meier'");
            // Profile 3 grants viewing user profiles and becomes meier's elevated profile, and
            // meier gets a TOTP secret. Before elevation, /UserProfile still redirects to
            // MissingRights.
            app.Execute("INSERT INTO tblUSER_TOTP (refUser, Secret) SELECT Id, @p0 FROM tblUSER WHERE UserName = 'meier'", secret);
            var meier = new Browser();
            meier.SignIn("meier", "geheim");
            Assert.StartsWith("/Home/MissingRights", meier.Get("/UserProfile").Location);

            Assert.Contains("/UserProfile/TOTP", meier.Get("/UserProfile/Elevate").Text);
            // The code for the current time elevates the session, and Degrade ends it again.
            Assert.Equal(0, Result(meier, meier.Get("/UserProfile/TOTP?token=" + new Totp(secret).At(DateTime.UtcNow), true)).Code);
            Assert.Equal(200, meier.Get("/UserProfile").Status);
            Assert.Contains("Benutzerprofil", meier.Get("/UserProfile/Degrade").Text);
            Assert.StartsWith("/Home/MissingRights", meier.Get("/UserProfile").Location);

            Assert.Equal(1, Result(meier, meier.Get("/UserProfile/TOTP?token=x", true)).Code);
            Assert.Equal(13, Result(meier, meier.Get("/UserProfile/TOTP?token=" + new Totp(secret).At(DateTime.UtcNow), true)).Code);
            // Tries during the wait don't lengthen it.
            Assert.Equal(13, Result(meier, meier.Get("/UserProfile/TOTP?token=x", true)).Code);
            // The 2.1-second sleep outlasts that wait. The code for 30 seconds ahead, one step
            // later, is then accepted.
            System.Threading.Thread.Sleep(2100);
            Assert.Equal(0, Result(meier, meier.Get("/UserProfile/TOTP?token=" + new Totp(secret).At(DateTime.UtcNow.AddSeconds(30)), true)).Code);
        }

        [Fact]
        public void TotpIsEnrolledWithTheCodeOfTheNewSecret()
        {
            Assert.Equal(200, admin.Get("/Totp").Status);
            var enrolment = admin.Json<TotpView>(admin.Get("/Totp/GetTotp?id=3", true));
            Assert.StartsWith("otpauth://totp/", enrolment.QRCode);
            // The secret is the otpauth URI's query value between "secret=" and the next '&'.
            var totp = new Totp(enrolment.QRCode.Split(new[] { "secret=" }, StringSplitOptions.None)[1].Split('&')[0]);

            Assert.Equal(1, Result(admin, admin.Get("/Totp/ConfirmToken?id=3&token=x&required=true", true)).Code);
            Assert.Equal(0, Result(admin, admin.Get("/Totp/ConfirmToken?id=3&required=true&token=" + totp.At(DateTime.UtcNow), true)).Code);
            string before = totp.At(DateTime.UtcNow);
            // A step boundary may fall between the two calls, so the server's expected token may
            // match the code from just before or just after it.
            string expected = Result(admin, admin.Get("/Totp/ExpectedToken?id=3", true)).Text;
            Assert.Contains(expected, new[] { before, totp.At(DateTime.UtcNow) });
            // After a confirmed enrolment, person 3's TotpState reads 2.
            Assert.Equal(2, admin.Json<Rows<TotpPersonView>>(admin.Get("/Totp/GetPersons", true)).data.Single(p => p.Id == 3).TotpState);
        }

        [Fact]
        public void CardsAreAddedChangedAndDeleted()
        {
            Rows<CardView> Cards() => admin.Json<Rows<CardView>>(admin.Get("/CardManagement/GetCards", true));
            ErrorResultView Add(string key) => Result(admin, admin.Post("/CardManagement/Add", new { Key = key, PersonId = 3, Description = "Hauptausweis", ValidFrom = "2024-01-01", State = 0 }, true));

            Assert.Equal(200, admin.Get("/CardManagement").Status);
            // A person without a card is listed with the text "kein Ausweis" in Key.
            Assert.Equal("kein Ausweis", Cards().data.Single(c => c.PersonId == 3).Key);
            int id = Add("4711").Id;
            // "04711" has the same number as the stored 4711 and is refused with 11. Letters give
            // 10, and a negative number gives 13.
            Assert.Equal(11, Add("04711").Code);
            Assert.Equal(10, Add("abc").Code);
            Assert.Equal(13, Add("-5").Code);

            Assert.Equal(0, Result(admin, admin.Post("/CardManagement/Update", new { Id = id, Description = "Ersatz", ValidFrom = "2024-02-01", State = 1 }, true)).Code);
            var card = Cards().data.Single(c => c.PersonId == 3);
            Assert.Equal(new[] { "4711", "Ersatz" }, new[] { card.Key, card.Description });
            Assert.Equal(0, Result(admin, admin.Post("/CardManagement/Delete", new { id }, true)).Code);
            Assert.Equal("kein Ausweis", Cards().data.Single(c => c.PersonId == 3).Key);
        }

        [Fact]
        public void AttachmentIsUploadedListedDownloadedAndDeleted()
        {
            var form = new[] { Field("personId", 3), Field("type", (int)AttachmentType.Contract), Field("description", "Vertrag") };
            Assert.Contains("file0", admin.Get("/FileAttachment").Text);
            Assert.Contains(admin.Json<Rows<PersonView>>(admin.Get("/FileAttachment/GetPersons", true)).data, p => p.Lastname == "Meier");
            // The file goes up as form field "file0" together with person, type and description.
            // The redirect's page names person 3.
            var uploaded = admin.Upload("/FileAttachment/UploadFile", form, "file0", "vertrag.txt", "Inhalt");
            Assert.Contains("var person = '3'", admin.Get(uploaded.Location).Text);
            // Files are stored under the data folder in a folder named after the person's id and
            // full name.
            string file = Path.Combine(app.DataFolder, "Attachments", "Person", "3_MariaMeier", "vertrag.txt");
            Assert.True(File.Exists(file));
            // The same name once more leaves the stored file and its entry alone.
            Assert.Equal(500, admin.Upload("/FileAttachment/UploadFile", form, "file0", "vertrag.txt", "Neu").Status);

            var attachment = admin.Json<Rows<FileAttachmentView>>(admin.Get("/FileAttachment/GetFileAttachments?PersonId=3", true)).data.Single();
            Assert.Equal("Vertragsdokument", attachment.FiletypeString);
            Assert.Equal("Inhalt", admin.Get("/FileAttachment/GetAttachment?AttachmentId=" + attachment.Id).Body);
            // A GET to the delete URL gives 404. Only the page post deletes, and it also removes
            // the stored file.
            Assert.Equal(404, admin.Get("/FileAttachment/DeleteFileAttachment?AttachmentId=" + attachment.Id, true).Status);
            Assert.Equal(0, Result(admin, admin.PostFromPage("/FileAttachment", "/FileAttachment/DeleteFileAttachment", new { AttachmentId = attachment.Id })).Code);
            Assert.False(File.Exists(file));

            // A .exe upload fails with 500 and leaves no entry in the list.
            Assert.Equal(500, admin.Upload("/FileAttachment/UploadFile", form, "file0", "programm.exe", "MZ").Status);
            Assert.Empty(admin.Json<Rows<FileAttachmentView>>(admin.Get("/FileAttachment/GetFileAttachments?PersonId=3", true)).data);
        }

        [Fact]
        public void FreeFieldsAreInsertedAfterReorderedAndDeletedUnlessUsed()
        {
            // OrderNo carries the Id of the field to place the new one after, with 0 meaning the
            // first place.
            ErrorResultView Save(string name, int after) => Result(admin, admin.Post("/FreeFields/UpdateFreeField", new { Id = -1, Name = name, Type = "Person", DataType = "String250Single", IsActive = true, OrderNo = after }, true));
            string Order() => string.Join(",", admin.Json<Rows<FreeFieldView>>(admin.Get("/FreeFields/GetFreeFields", true)).data.Select(f => f.Name));

            Assert.Equal(200, admin.Get("/FreeFields").Status);
            int shoe = Save("Schuhe", 0).Id;
            Save("Jacke", shoe);
            int parking = Save("Parkplatz", shoe).Id;
            // Parkplatz, placed after Schuhe, comes before Jacke, which was placed after Schuhe
            // earlier.
            Assert.Equal("Schuhe,Parkplatz,Jacke", Order());
            Assert.Equal(11, Save("", 0).Code);

            admin.Get("/FreeFields/SortDown?Id=" + shoe, true);
            admin.Get("/FreeFields/SortUp?Id=" + shoe, true);
            admin.Get("/FreeFields/SortDown?Id=" + parking, true);
            // Trace: Schuhe,Parkplatz,Jacke; Schuhe down gives Parkplatz,Schuhe,Jacke; Schuhe up
            // gives Schuhe,Parkplatz,Jacke; Parkplatz down gives Schuhe,Jacke,Parkplatz.
            Assert.Equal("Schuhe,Jacke,Parkplatz", Order());

            app.Execute("INSERT INTO tblFREEFIELD_PERSON (refFreeField, refPerson, Value) VALUES (@p0, 3, '42')", shoe);
            // A stored value for person 3 makes the delete of Schuhe answer 2. The unused
            // Parkplatz is deleted with 0 only through the page post.
            Assert.Equal(2, Result(admin, admin.PostFromPage("/FreeFields", "/FreeFields/Delete", new { Id = shoe })).Code);
            Assert.Equal(404, admin.Get("/FreeFields/Delete?Id=" + parking, true).Status);
            Assert.Equal(0, Result(admin, admin.PostFromPage("/FreeFields", "/FreeFields/Delete", new { Id = parking })).Code);
            Assert.Equal("Schuhe,Jacke", Order());
        }
    }
}
