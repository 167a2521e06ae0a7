/*
 * Tests the administrator's settings pages. The constructor runs before each test, giving a fresh
 * installation and a signed-in admin. Form turns a flat name, value list into form pairs. Post
 * sends them and parses the ErrorResultView reply, and Get<T> parses JSON from a GET. Tests
 * prepare rows with app.Execute, files under app.DataFolder, or the directory at app.Ldap.
 * Registration, licence and Entra calls are not answered successfully here, so those tests check
 * refusal codes and texts along with what was still stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brabenia.TimeCard.WebServer.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrabeniaTimeCardWebServerControl.Tests
{
    /// <summary>
    /// The settings, backup, sign-in, registration, consent, licence, scheduled task and
    /// auto-responder pages, used by the administrator.
    /// </summary>
    public class SettingsTests
    {
        private readonly WebApplication app = WebApplication.Instance;
        private readonly Browser admin = new Browser();
        /// <summary>
        /// An empty field set for uploads that send only the file.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] NoFields = new KeyValuePair<string, string>[0];

        public SettingsTests()
        {
            app.NewInstallation();
            admin.SignIn("admin", "admin");
        }

        /// <summary>
        /// List endpoints wrap their rows in an object with a "data" array, which this class reads.
        /// </summary>
        private class Grid<T>
        {
            public List<T> data { get; set; }
        }

        /// <summary>
        /// Reads the list as name, value, name, value; an odd count throws when the last name has
        /// no value, and an empty list gives no fields.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> Form(params string[] pairs)
        {
            for (int i = 0; i < pairs.Length; i += 2)
                yield return new KeyValuePair<string, string>(pairs[i], pairs[i + 1]);
        }

        private ErrorResultView Post(string url, params string[] pairs) => admin.Json<ErrorResultView>(admin.Post(url, Form(pairs), true));

        private T Get<T>(string url) => admin.Json<T>(admin.Get(url, true));

        [Fact]
        public void GeneralSettingsAreSavedReadBackAndRewriteTheWebTerminalPolicy()
        {
            Assert.Contains("/Settings/UpdateSettings", admin.Get("/Settings").Text);
            // Free field 7 is active, so the settings' FreeFields[0] entry refers to a field that
            // exists.
            app.Execute("INSERT INTO tblFREE_FIELD (Id, Name, eType, Active) VALUES (7, 'Kostenstelle', 9, 1)");
            string terminal = Path.Combine(app.DataFolder, "WebTerminal", "web.config");
            Directory.CreateDirectory(Path.GetDirectoryName(terminal));
            // A stub web.config is copied from three levels above the test output, giving the save
            // a terminal file to rewrite.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../stubs/WebTerminal/web.config"), terminal);

            string[] settings = { "ManualServerURL", "https://zeit.firma.example/", "ReminderDays", "5", "BookingPictures", "true", "HalfHolidayAllowed", "false",
                "PartnerSupportLink", "mailto:hilfe@partner.example", "FreeFields[0].FreeFieldId", "7", "FreeFields[0].Value", "4711" };
            // The first save returns 999 yet has already written the host, with a port wildcard,
            // into the terminal's policy; the same save again returns 0.
            Assert.Equal(999, Post("/Settings/UpdateSettings", settings).Code);
            Assert.Contains("default-src 'self' zeit.firma.example:*;", File.ReadAllText(terminal));
            Assert.Equal(0, Post("/Settings/UpdateSettings", settings).Code);

            var saved = Get<SettingsView>("/Settings/GetSettings");
            // The stored URL comes back without its trailing slash.
            Assert.Equal("https://zeit.firma.example", saved.ManualServerURL);
            Assert.Equal(5, saved.ReminderDays);
            Assert.True(saved.BookingPictures);
            Assert.False(saved.HalfHolidayAllowed);
            Assert.Equal("4711", Assert.Single(saved.FreeFields).Value);

            // Refused values leave the saved ones.
            Assert.Equal(20, Post("/Settings/UpdateSettings", "ManualServerURL", "http://neu.firma.example", "ReminderDays", "9").Code);
            // An http URL is refused with 20, an IP-address URL with 13, and this support link
            // with 15; none of them is stored, so ReminderDays stays 5 and not 9.
            Assert.Equal(13, Post("/Settings/UpdateSettings", "ManualServerURL", "https://10.0.0.1").Code);
            Assert.Equal(15, Post("/Settings/UpdateSettings", "ManualServerURL", "https://zeit.firma.example", "PartnerSupportLink", "mailto:a@tcvendor.example").Code);
            Assert.Equal(5, Get<SettingsView>("/Settings/GetSettings").ReminderDays);
        }

        [Fact]
        public void BackupOptionsAreSavedAndABackupIsMadeAndListed()
        {
            Assert.Contains("Sicherung anlegen", admin.Get("/SettingsDatabase").Text);
            string folder = Path.Combine(app.DataFolder, "Sicherung");
            // The backup folder lies under the data folder, so the backup files can be read below.
            Assert.Equal(0, Post("/SettingsDatabase/UpdateSettings", "BackupPath", folder, "DaysDeleteBackup", "14", "Delete", "true", "KeepBackupFirstDay", "true").Code);
            var saved = Get<SettingsDatabaseView>("/SettingsDatabase/GetSettings");
            Assert.Equal(folder, saved.BackupPath);
            Assert.Equal(14, saved.DaysDeleteBackup);
            Assert.True(saved.Delete && saved.KeepBackupFirstDay);

            // One backup call lists two files, the main .bak and the eAU_ one; only the first
            // listed is checked to be non-empty.
            Assert.Equal(0, Get<ErrorResultView>("/SettingsDatabase/CreateBackup").Code);
            var backups = Get<Grid<BackupView>>("/SettingsDatabase/GetBackups").data;
            Assert.Equal(2, backups.Count);
            Assert.Contains(backups, b => b.FileName.StartsWith("TIMECARD_") && b.FileName.EndsWith(".bak"));
            Assert.Contains(backups, b => b.FileName.StartsWith("eAU_"));
            Assert.True(new FileInfo(Path.Combine(folder, backups[0].FileName)).Length > 0);
        }

        [Fact]
        public void SignInSettingsAreSavedAndTheDirectoryIsTested()
        {
            Assert.Contains("LDAP testen", admin.Get("/SettingsLogin").Text);
            // A DomainName row is inserted before the sign-in settings are saved.
            app.Execute("INSERT INTO tblSETTINGS (Key, StringValue) VALUES ('DomainName', 'https://zeit.firma.example')");
            // The path uses the TLS port, with the directory person's DN as the bind user.
            string path = "LDAP://127.0.0.1:" + app.Ldap.SecurePort + "/dc=firma,dc=example", user = "uid=mmeier,ou=people,dc=firma,dc=example";
            string[] settings = { "LoginMode", "2", "LDAPConnectionString", path, "LDAPAuthActive", "true", "LDAPUsername", user, "LDAPPassword", LdapServer.UserPassword };
            Assert.Equal(999, Post("/SettingsLogin/UpdateSettings", settings).Code);
            var saved = Get<SettingsLoginView>("/SettingsLogin/GetSettings");
            Assert.Equal(2, saved.LoginMode);
            Assert.Equal(path, saved.LDAPConnectionString);
            Assert.Equal(user, saved.LDAPUsername);
            Assert.Equal(21, Post("/SettingsLogin/UpdateSettings", "LoginMode", "2", "LDAPConnectionString", "ldap.firma.example").Code);

            // In settings, index 9 is the password value and index 3 the connection string. The
            // correct values give 0, and a wrong password gives the directory's invalid-credential
            // message.
            Assert.Equal(0, Post("/SettingsLogin/TestLDAPConnection", settings).Code);
            settings[9] = "falsch";
            Assert.Contains("The supplied credential is invalid.", Post("/SettingsLogin/TestLDAPConnection", settings).Text);
            // Without TLS on the port the connection is not made.
            settings[3] = "LDAP://127.0.0.1:" + app.Ldap.Port + "/dc=firma,dc=example";
            // The same test over the plain port gives 1.
            Assert.Equal(1, Post("/SettingsLogin/TestLDAPConnection", settings).Code);

            // With empty tenant, app and secret, the Entra test gives 100 and a German failure
            // text.
            var entra = Post("/SettingsLogin/TestEntraConnection", "AzureTenantID", "", "AzureAppID", "", "AzureAppSecret", "");
            Assert.Equal(100, entra.Code);
            Assert.StartsWith("Die Verbindung zu Entra ID war nicht erfolgreich", entra.Text);
        }

        [Fact]
        public void SavedDirectoryPathGoesIntoWebConfigAndChecksWindowsPasswords()
        {
            Assert.Contains("/SettingsLogin/UpdateWebConfigLDAPConnection", admin.Get("/SettingsLogin").Text);
            // Links user "meier" and person 2 to the directory user's name, so the directory
            // sign-in has a timecard user to match.
            app.Execute("INSERT INTO tblUSER (UserName, refPerson, DomainUserName) VALUES ('meier', 2, 'mmeier')");
            string user = "uid=mmeier,ou=people,dc=firma,dc=example";
            // Saved as the page saves them, the application restarts and signs in against the saved tree.
            foreach (string tree in new[] { "dc=andere,dc=example", "dc=firma,dc=example" })
            {
                // First a tree without the person, then the right one; only the second round may
                // sign in.
                string path = "LDAP://127.0.0.1:" + app.Ldap.Port + "/" + tree;
                // Admin signs in again each round, because the previous round restarted the
                // application.
                admin.SignIn("admin", "admin");
                Assert.Equal(999, Post("/SettingsLogin/UpdateSettings", "LoginMode", "2", "LDAPConnectionString", path, "LDAPUsername", user, "LDAPPassword", LdapServer.UserPassword).Code);
                // Writes the connection, user and password into Web.config, and the restart makes
                // the application use them.
                Assert.Equal(200, admin.Post("/SettingsLogin/UpdateWebConfigLDAPConnection", Form("connection", path, "username", user, "password", LdapServer.UserPassword)).Status);
                app.Restarted();
                var browser = new Browser();
                // A fresh browser opens a session, then signs in in two steps: the user name
                // check, then the directory password.
                browser.Get("/");
                browser.Post("/Home/CheckLoginByUsername", new { Username = "mmeier" });
                browser.Post("/Home/CheckLoginLDAPPassword", new { Username = "mmeier", Password = LdapServer.UserPassword });
                Assert.Equal(tree == "dc=firma,dc=example", browser.SignedIn);
            }
            // After both rounds Web.config holds the bind DN as connectionUsername.
            Assert.Contains("connectionUsername=\"" + user + "\"", File.ReadAllText(Path.Combine(app.DataFolder, "../app/Web.config")));
        }

        [Fact]
        public void RegistrationDataAndPartnerAccountAreSavedAndReadBackThoughTheServerRefusesThem()
        {
            Assert.Contains("Kontaktperson", admin.Get("/RegistrationData").Text);
            // Before anything is saved, the contact person is -1.
            Assert.Equal(-1, Get<RegistrationDataView>("/RegistrationData/GetRegistrationData").ContactPersonId);
            string[] data = { "CompanyName", "Firma GmbH", "FirstName", "Anna", "LastName", "Admin", "City", "Ort", "CustomerEMail", "anna@firma.example",
                "ContactPersonId", "2", "UserName", "fernwartung", "Password", "geheim", "License", "FW-1" };
            var saved = Post("/RegistrationData/UpdateRegistrationData", data);
            // The registration server refuses the data with 13, yet the fields are stored, as the
            // reads below show.
            Assert.Equal(13, saved.Code);
            Assert.Contains("Die Registrierung wurde vom Registrierungsserver abgelehnt.", saved.Text);

            // The page sends the password back empty: saving again keeps the stored one.
            data[15] = "";
            // data[15] is the password value, here sent empty.
            Post("/RegistrationData/UpdateRegistrationData", data);
            var read = Get<RegistrationDataView>("/RegistrationData/GetRegistrationData");
            Assert.Equal("Firma GmbH", read.CompanyName);
            Assert.Equal("anna@firma.example", read.CustomerEMail);
            Assert.Equal(2, read.ContactPersonId);
            Assert.Equal("fernwartung", read.UserName);
            Assert.True(read.IsRMMInit);
            // The stored password is never returned, and the partner details stay an empty JSON
            // array.
            Assert.Equal("", read.Password);
            Assert.Equal("[]", admin.Get("/RegistrationData/GetPartnerDetails", true).Body);

            // data[11] is the contact person; -1 gives code 1.
            data[11] = "-1";
            Assert.Equal(1, Post("/RegistrationData/UpdateRegistrationData", data).Code);
        }

        [Fact]
        public void ConsentsAreReadButNotSavedWhileUnlicensed()
        {
            // With contact person 2 but no licence, the consent save is refused, and both consents
            // still read true and not yet given.
            app.Execute("UPDATE tblSETTINGS SET IntValue = 2 WHERE Key = 'ContactPersonId'");
            Assert.Contains("Wichtige Informationen", admin.Get("/Consents").Text);
            Assert.False(Get<ConsentsView>("/Consents/GetConsents").HasAlreadyGivenConsent);
            var refused = Post("/RegistrationData/UpdateConsents", "ConsentForImportantInfo", "false", "ConsentForGeneralInfo", "false");
            Assert.Equal("Um diese Aktion auszuführen, muss timeCard lizensiert sein.", refused.Text);
            var consents = Get<ConsentsView>("/Consents/GetConsents");
            Assert.True(consents.ConsentForImportantInfo && consents.ConsentForGeneralInfo && !consents.HasAlreadyGivenConsent);

            // With contact person 1, the same save gives 20.
            app.Execute("UPDATE tblSETTINGS SET IntValue = 1 WHERE Key = 'ContactPersonId'");
            Assert.Equal(20, Post("/RegistrationData/UpdateConsents", "ConsentForImportantInfo", "false").Code);
        }

        /// <summary>
        /// Builds an export file with one licence, 50 seats, valid for a year from today, and one
        /// token tied to it through refLicense 1; the signature is a fixed string.
        /// </summary>
        private static string Export(string nameType, string key) => JsonConvert.SerializeObject(new
        {
            Licence = new[] { new { Id = 1, NameType = nameType, Key = key, Count = 50, ActivationDate = DateTime.Today, LicenseExpirationDate = DateTime.Today.AddYears(1), LicenceSignature = "c2lnbmF0dXJl" } },
            Token = new[] { new { Id = 1, refLicense = 1, Token = Guid.NewGuid(), TokenExpiration = DateTime.Today.AddMonths(6) } },
        });

        [Fact]
        public void LicencesAreListedRefusedImportedRenewedExportedAndDeleted()
        {
            Assert.Contains("Testlizenz anfordern", admin.Get("/License").Text);
            // The grid starts empty, and activation is refused until registration data, a contact
            // person and a partner exist.
            Assert.Empty(Get<Grid<LicenseView>>("/License/GetLicenses").data);
            string[] licence = { "LicKey", "ABCD-1234-EFGH-5678", "ActivationDate", DateTime.Today.ToString("yyyy-MM-dd") };
            Assert.Equal("Ihre Registrierungsdaten müssen vor einer Aktivierung hinterlegt werden.", Post("/License/AddLicense", licence).Text);
            app.Execute("INSERT INTO tblREGISTRATIONDATA (CompanyName, Email) VALUES ('Firma GmbH', 'anna@firma.example')");
            app.Execute("UPDATE tblSETTINGS SET IntValue = 2 WHERE Key = 'ContactPersonId'");
            app.Execute("INSERT INTO tblPARTNER (PartnerToken) VALUES ('P-42')");

            var activation = Post("/License/AddLicense", licence);
            Assert.Equal(1, activation.Code);
            // The licence server refuses the key with code 1, and its message shows the key
            // without dashes.
            Assert.Contains("ABCD1234EFGH5678 - Der Lizenzserver hat die Lizenz nicht bestätigt. Fehlercode: LICSERVER_LICENCE_UNKNOWN", activation.Text);
            // The test licence asks SQL Server for a sequential id, which SQLite cannot give.
            Assert.Equal(13, Post("/License/AddTestLicense").Code);
            // The page still addresses the licence overview through id -1.
            Assert.Contains("GetLicById?LicenseId=-1", admin.Get("/License").Text);

            // The import succeeds; renewal returns 0 but reports that the server does not know the
            // token.
            Assert.Equal(0, admin.Json<ErrorResultView>(admin.Upload("/License/ImportLic", NoFields, "file", "Lics.export", Export("Timerecording", "ABCD1234EFGH5678"), true)).Code);
            var renewal = Post("/License/RenewLic");
            Assert.Equal(0, renewal.Code);
            Assert.Contains("ABCD-1234-EFGH-5678: Das Token ist dem Lizenzserver unbekannt.", renewal.Text);

            var export = admin.Post("/License/ExportLic", Form());
            // The export holds the imported licence and its one token; the licence's Id is then
            // used to delete it through a GET.
            var exported = JObject.Parse(export.Body)["Licence"].Single();
            Assert.Equal("ABCD1234EFGH5678", (string)exported["Key"]);
            Assert.Equal(1, JObject.Parse(export.Body)["Token"].Count());

            Assert.Equal(0, Get<ErrorResultView>("/License/DeleteLic?licId=" + exported["Id"]).Code);
            Assert.Contains("GetLicById?LicenseId=-1", admin.Get("/License").Text);
        }

        [Fact]
        public void ImportedLicencesWithoutTheServersConfirmationLeaveTheInstallationUnlicensed()
        {
            // An imported SBE licence is not listed, and its name does not appear on the page.
            admin.Upload("/License/ImportLic", NoFields, "file", "Lics.export", Export("SmallBusinessEditionTR", "SBE0000000000001"), true);
            Assert.Empty(Get<Grid<LicenseView>>("/License/GetLicenses").data);
            Assert.DoesNotContain(Brabenia.TimeCard.General.General.LicenceSBETR, admin.Get("/License").Text);
            // A Timerecording import returns 0 but adds no counted or free seats.
            Assert.Equal(0, admin.Json<ErrorResultView>(admin.Upload("/License/ImportLic", NoFields, "file", "Lics.export", Export("Timerecording", "ZEIT000000000001"), true)).Code);
            var seats = Get<LicenseView>("/License/GetLicById?LicenseId=-1");
            Assert.Equal(0, seats.SumLicTimerecording);
            Assert.Equal(0, seats.FreeLicTimerecording);

            // With contact person 2 the consent save now gives 1, where the unlicensed run above
            // was refused with a text.
            app.Execute("UPDATE tblSETTINGS SET IntValue = 2 WHERE Key = 'ContactPersonId'");
            Assert.Equal(1, Post("/RegistrationData/UpdateConsents", "ConsentForImportantInfo", "false").Code);
        }

        [Fact]
        public void ScheduledTasksAreListedDetailedAndDeletedUnlessFeaturesNeedThem()
        {
            // Two tasks: report task 1, which users may change and is tied to report 1, and system
            // task 2, which they may not change and runs UpdateT3Task.
            app.Execute("INSERT INTO tblREPORT_XTRA_STORAGE (Id, Name) VALUES (1, 'Monatsbericht')");
            app.Execute("INSERT INTO tblSCHEDULED_TASK (Id, Name, StartTime, UserAlterAllowed) VALUES (1, 'Bericht', '2026-01-01 06:00:00', 1), (2, 'Terminalupdate', '2026-01-01 02:00:00', 0)");
            app.Execute("INSERT INTO tblSCHEDULED_REPORT (refSCHEDULED_TASK, refREPORT_XTRA_STORAGE, Recipients) VALUES (1, 1, 'chef@firma.example')");
            app.Execute("INSERT INTO tblSCHEDULED_SYS_TASK (refSCHEDULED_TASK, Task) VALUES (2, 'UpdateT3Task')");
            Assert.Contains("Automatische Systemaufgaben", admin.Get("/ScheduledTasks").Text);

            var tasks = Get<JObject>("/ScheduledTasks/GetScheduledTasks")["data"];
            Assert.Equal(2, tasks.Count());
            Assert.Equal("Monatsbericht", (string)tasks[0]["ReportTask"]["ReportName"]);
            Assert.Equal("UpdateT3Task", (string)Get<JObject>("/ScheduledTasks/GetScheduledTasksDetails?id=2")["SystemTask"]["Task"]);

            // Deleting task 1 returns 200 and task 2 returns 500, so only Terminalupdate is left.
            Assert.Equal(200, admin.Get("/ScheduledTasks/DeleteScheduledTask?id=1", true).Status);
            Assert.Equal(500, admin.Get("/ScheduledTasks/DeleteScheduledTask?id=2", true).Status);
            Assert.Equal("Terminalupdate", (string)Get<JObject>("/ScheduledTasks/GetScheduledTasks")["data"].Single()["Name"]);
        }

        [Fact]
        public void AutoResponderBasicAndPersonalTextsAreSavedAndReadBack()
        {
            Assert.Contains("Grundeinstellungen", admin.Get("/ExchSyncAutoResponder/BasicSettings").Text);
            // The offset list "1;2" is stored and read back as the same string.
            Assert.Equal(0, Post("/ExchSyncAutoResponder/ChangeBasicSettings", "Offset", "1;2", "UseInternal", "true", "SubjectInternal", "Abwesend", "BodyExternal", "Ich bin nicht da.").Code);
            var basic = Get<ExchSyncAutoResponderView>("/ExchSyncAutoResponder/GetBasicSettings");
            Assert.Equal("1;2", basic.Offset);
            Assert.True(basic.UseInternal);
            Assert.Equal("Ich bin nicht da.", basic.BodyExternal);

            Assert.Contains("Individualisierung", admin.Get("/ExchSyncAutoResponder/IndividualSettings").Text);
            // Two saves for person 2; the second overwrites the first, and the Id stays 1, so
            // there is one row, updated.
            Assert.Equal(0, Post("/ExchSyncAutoResponder/ChangeIndividualSettings", "Id", "2", "UseTemplate", "false", "SubjectInternal", "Urlaub").Code);
            Assert.Equal(0, Post("/ExchSyncAutoResponder/ChangeIndividualSettings", "Id", "2", "UseTemplate", "false", "SubjectInternal", "Urlaub bis Montag").Code);
            var own = Get<ExchSyncAutoResponderView>("/ExchSyncAutoResponder/GetIndividualSettings?PersonId=2");
            Assert.Equal(1, own.Id);
            Assert.Equal("Urlaub bis Montag", own.SubjectInternal);
            Assert.False(own.UseTemplate);
        }
    }
}
