using System;
using System.Collections.Generic;
using System.IO;
using Brabenia.TimeCard.WebServer.Models;
using Newtonsoft.Json;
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

        public SettingsTests()
        {
            app.NewInstallation();
            admin.SignIn("admin", "admin");
        }

        private class Grid<T>
        {
            public List<T> data { get; set; }
        }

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
            app.Execute("INSERT INTO tblFREE_FIELD (Id, Name, eType, Active) VALUES (7, 'Kostenstelle', 9, 1)");
            string terminal = Path.Combine(app.DataFolder, "WebTerminal", "web.config");
            Directory.CreateDirectory(Path.GetDirectoryName(terminal));
            File.WriteAllText(terminal, "<configuration><system.webServer><httpProtocol><customHeaders><add name=\"Content-Security-Policy\" value=\"\" /></customHeaders></httpProtocol></system.webServer></configuration>");

            string[] settings = { "ManualServerURL", "https://zeit.firma.example/", "ReminderDays", "5", "BookingPictures", "true", "HalfHolidayAllowed", "false",
                "PartnerSupportLink", "mailto:hilfe@partner.example", "FreeFields[0].FreeFieldId", "7", "FreeFields[0].Value", "4711" };
            Assert.Equal(999, Post("/Settings/UpdateSettings", settings).Code);
            Assert.Contains("default-src 'self' zeit.firma.example:*;", File.ReadAllText(terminal));
            Assert.Equal(0, Post("/Settings/UpdateSettings", settings).Code);

            var saved = Get<SettingsView>("/Settings/GetSettings");
            Assert.Equal("https://zeit.firma.example", saved.ManualServerURL);
            Assert.Equal(5, saved.ReminderDays);
            Assert.True(saved.BookingPictures);
            Assert.False(saved.HalfHolidayAllowed);
            Assert.Equal("4711", Assert.Single(saved.FreeFields).Value);

            // Refused values leave the saved ones.
            Assert.Equal(20, Post("/Settings/UpdateSettings", "ManualServerURL", "http://neu.firma.example", "ReminderDays", "9").Code);
            Assert.Equal(13, Post("/Settings/UpdateSettings", "ManualServerURL", "https://10.0.0.1").Code);
            Assert.Equal(15, Post("/Settings/UpdateSettings", "ManualServerURL", "https://zeit.firma.example", "PartnerSupportLink", "mailto:a@tcvendor.example").Code);
            Assert.Equal(5, Get<SettingsView>("/Settings/GetSettings").ReminderDays);
        }

        [Fact]
        public void BackupOptionsAreSavedAndABackupIsMadeAndListed()
        {
            Assert.Contains("Sicherung anlegen", admin.Get("/SettingsDatabase").Text);
            string folder = Path.Combine(app.DataFolder, "Sicherung");
            Assert.Equal(0, Post("/SettingsDatabase/UpdateSettings", "BackupPath", folder, "DaysDeleteBackup", "14", "Delete", "true", "KeepBackupFirstDay", "true").Code);
            var saved = Get<SettingsDatabaseView>("/SettingsDatabase/GetSettings");
            Assert.Equal(folder, saved.BackupPath);
            Assert.Equal(14, saved.DaysDeleteBackup);
            Assert.True(saved.Delete && saved.KeepBackupFirstDay);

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
            app.Execute("INSERT INTO tblSETTINGS (Key, StringValue) VALUES ('DomainName', 'https://zeit.firma.example')");
            string path = "LDAP://127.0.0.1:" + app.Ldap.SecurePort + "/dc=firma,dc=example", user = "uid=mmeier,ou=people,dc=firma,dc=example";
            string[] settings = { "LoginMode", "2", "LDAPConnectionString", path, "LDAPAuthActive", "true", "LDAPUsername", user, "LDAPPassword", LdapServer.UserPassword };
            Assert.Equal(999, Post("/SettingsLogin/UpdateSettings", settings).Code);
            var saved = Get<SettingsLoginView>("/SettingsLogin/GetSettings");
            Assert.Equal(2, saved.LoginMode);
            Assert.Equal(path, saved.LDAPConnectionString);
            Assert.Equal(user, saved.LDAPUsername);
            Assert.Equal(21, Post("/SettingsLogin/UpdateSettings", "LoginMode", "2", "LDAPConnectionString", "ldap.firma.example").Code);

            Assert.Equal(0, Post("/SettingsLogin/TestLDAPConnection", settings).Code);
            settings[9] = "falsch";
            Assert.Contains("The supplied credential is invalid.", Post("/SettingsLogin/TestLDAPConnection", settings).Text);
            // Without TLS on the port the connection is not made.
            settings[3] = "LDAP://127.0.0.1:" + app.Ldap.Port + "/dc=firma,dc=example";
            Assert.Equal(1, Post("/SettingsLogin/TestLDAPConnection", settings).Code);

            var entra = Post("/SettingsLogin/TestEntraConnection", "AzureTenantID", "", "AzureAppID", "", "AzureAppSecret", "");
            Assert.Equal(100, entra.Code);
            Assert.StartsWith("Die Verbindung zu Entra ID war nicht erfolgreich", entra.Text);
        }
    }
}
