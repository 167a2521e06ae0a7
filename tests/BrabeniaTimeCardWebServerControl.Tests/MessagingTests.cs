/*
 * Drives the web server's messaging features through HTTP requests from a signed-in admin browser,
 * and checks the JSON, redirects and page text that come back and the database rows that result.
 * The constructor gives every test the same fresh state: a new installation, an admin session, two
 * seeded persons with birthdays three and four days ahead, one e-mail address for person 3, and
 * group 1. Get and both Post overloads send a request and parse the response body as JSON;
 * AddComment goes through a page first and returns a typed result. Configure and Raise set up a
 * notification rule for event type 21 and then fire it, so the notification tests share one setup
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using Link = Brabenia.TimeCard.MessageLinkRouter.MessageLinkRouter;
using PersonEvents = Brabenia.TimeCard.PersonEvent.PersonEvent;

namespace BrabeniaTimeCardWebServerControl.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the constructor and its seeding run again
    /// before every fact.
    /// </summary>
    public class MessagingTests
    {
        /// <summary>
        /// The application object is a shared singleton, so only NewInstallation in the constructor
        /// keeps one test's rows from leaking into the next.
        /// </summary>
        private readonly WebApplication app = WebApplication.Instance;
        /// <summary>
        /// Every helper below sends its requests through this session; the read-only user in the
        /// notification test uses a browser of its own instead.
        /// </summary>
        private readonly Browser admin = new Browser();
        /// <summary>
        /// Captured once so that every date a test builds and compares is based on the same
        /// midnight, even if the test runs across a day change.
        /// </summary>
        private readonly DateTime today = DateTime.Today;

        public MessagingTests()
        {
            // The installation is reset before anything else, so the sign-in and the inserted rows
            // below apply to the empty database.
            app.NewInstallation();
            admin.SignIn("admin", "admin");
            // Erika Muster (person 3) has an e-mail address; Otto Berg (person 4) none.
            app.Execute("INSERT INTO tblPERSON (Id, Firstname, Surname, refRegion, Birthday) VALUES (3, 'Erika', 'Muster', 1, @p0), (4, 'Otto', 'Berg', 1, @p1)",
                today.AddDays(3).AddYears(-30), today.AddDays(4).AddYears(-40));
            // Only person 3 gets an address row, which lets a notification resolve its recipient
            // by person id alone.
            app.Execute("INSERT INTO tblEMAIL (refPerson, Name, Email, eMailAddressType) VALUES (3, '', 'erika@firma.example', 1)");
            // Group 1 is the target for restriction groups and for a profile assignment in the
            // tests below.
            app.Execute("INSERT INTO tblGROUP (Id, Name, Department) VALUES (1, 'Lager', 1)");
        }

        /// <summary>
        /// JToken.Parse throws if the body is not JSON, so a redirect or an HTML error page fails
        /// the test at this point.
        /// </summary>
        private JToken Get(string url) => JToken.Parse(admin.Get(url, true).Body);

        private JToken Post(string url, object form) => JToken.Parse(admin.Post(url, form, true).Body);

        /// <summary>
        /// Takes alternating name/value arguments. For example ("Id", "-1", "Name", "Mittag") gives
        /// two pairs. An odd count throws on fields[i + 1]. A list is used rather than a dictionary
        /// so that order and indexed names such as mailsList[0] are kept exactly.
        /// </summary>
        private JToken Post(string url, params string[] fields)
        {
            var form = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < fields.Length; i += 2)
                form.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
            return JToken.Parse(admin.Post(url, form, true).Body);
        }

        /// <summary>
        /// Unlike the other helpers, posts via PostFromPage with the notification manager page. It
        /// deserializes the reply so tests can read Code: 0 on success, and 10 for an unknown id.
        /// </summary>
        private Brabenia.TimeCard.WebServer.Models.ErrorResultView AddComment(int id, string comment, bool confirmed)
        {
            return admin.Json<Brabenia.TimeCard.WebServer.Models.ErrorResultView>(admin.PostFromPage("/Notification/NotificationManager", "/Notification/AddComment", new { id, comment, confirmed }));
        }

        /// <summary>
        /// The reply is ignored; the call is used only to queue a mail, so the first call in a test
        /// creates mail 1 and the second creates mail 2.
        /// </summary>
        private void SendTestMail(string address)
        {
            Post("/SettingsSMTP/SendTestMail", new { Serveradress = "smtp.firma.example", Port = 25, TestMailAdress = address });
        }

        [Fact]
        public void MailTemplateIsChangedAndTheOutboxShowsASentMailInItsFrame()
        {
            var names = Get("/MailTemplate/GetMailtemplates")["data"].Select(t => (string)t["MailTemplateName"]);
            // The names are sorted before comparing, so the order the server returns them in does
            // not matter.
            Assert.Equal(new[] { "Benachrichtigung", "Fußzeile", "Kopfzeile" }, names.OrderBy(t => t));

            // Only two template fields are posted; the read-back shows that a field never set
            // comes back as an empty string rather than null.
            Assert.Equal(0, (int)Post("/MailTemplate/Update", "MailTemplate", "16", "SubjectFemaleEN", "Note", "BodyHtmlMaleDE", "<b>#TEXT#</b>")["Code"]);
            var template = Get("/MailTemplate/GetDetails?Id=16");
            Assert.Equal("Note", (string)template["SubjectFemaleEN"]);
            Assert.Equal("<b>#TEXT#</b>", (string)template["BodyHtmlMaleDE"]);
            Assert.Equal("", (string)template["SubjectNeutralDE"]);

            // Mail 1 is sent by the mail program (state 1), mail 2 only waits.
            SendTestMail("test@firma.example");
            SendTestMail("zweite@firma.example");
            // Marks only receiver 1 as sent, so the day's outbox list leaves out the second mail,
            // which is still waiting.
            app.Execute("INSERT INTO ltblMAIL_HISTORY (refMailReceiver, eMailState, ActionTime, Description) VALUES (1, 1, @p0, '250 OK')", DateTime.Now);
            var mail = Assert.Single(Get("/MailTemplate/GetMails?dayStart=" + today.ToString("yyyy-MM-dd"))["data"]);
            Assert.Equal("test@firma.example", (string)mail["Receivers"]);

            var details = Get("/MailTemplate/GetMailDetails?Id=1");
            Assert.Equal("timeCard SMTP Konfigurationstest", (string)details["Subject"]);
            // Checks that the HTML body starts with an inline image embedded as a base64 data URI.
            Assert.StartsWith("<body><img src='data:image/png;base64, iVBOR", (string)details["Html"]);
            Assert.Contains("<h3>timeCard</h3>Diese Email wird verschickt", (string)details["Html"]);
            Assert.EndsWith("Diese E-Mail wurde automatisch erstellt.", (string)details["Text"]);
            Assert.Equal("250 OK", (string)details["Receiver"][0]["Log"]);

            // A logo of its own replaces the built-in one when both its rows are filled.
            Post("/MailTemplate/Update", "MailTemplate", "42", "BodyTextNeutralDE", "JPG", "BodyHtmlNeutralDE", "QUJD");
            // Mail 2 was queued before template 42 changed, yet it shows the new logo, so the
            // details are rendered from the current templates when read, not when queued.
            Assert.StartsWith("<body><img src='data:image/jpeg;base64, QUJD'>", (string)Get("/MailTemplate/GetMailDetails?Id=2")["Html"]);
        }

        [Fact]
        public void SmtpSettingsAreSavedAndATestMailIsQueued()
        {
            // Checks the exact order as well as the names of the authentication modes.
            Assert.Equal(new[] { "Basic", "Office365" }, Get("/SettingsSMTP/GetAuthMode")["data"].Select(t => (string)t["Name"]));
            var saved = Post("/SettingsSMTP/UpdateSettings", new { Serveradress = "smtp.firma.example", Port = 587, Enabled = true, Security = true, Username = "zeit", SenderMailAdress = "zeit@firma.example", AuthMode = 0 });
            Assert.Equal(0, (int)saved["Code"]);
            var settings = Get("/SettingsSMTP/GetSettings");
            Assert.Equal("smtp.firma.example", (string)settings["Serveradress"]);
            // The port is read as a double because the value is compared as a plain JSON number.
            Assert.Equal(587.0, (double)settings["Port"]);
            Assert.True((bool)settings["Enabled"]);
            Assert.Equal(1, (int)settings["AuthMode"]);
            Assert.Equal("zeit@firma.example", (string)settings["SenderMailAdress"]);
            // The stored password is not sent back, and a save with the field left empty keeps it.
            Post("/SettingsSMTP/UpdateSettings", new { Serveradress = "smtp.firma.example", Port = 587, Username = "zeit", Password = "geheim", CertificatePath = "/etc/ssl/smtp.pem" });
            Post("/SettingsSMTP/UpdateSettings", new { Serveradress = "smtp.firma.example", Port = 587, Username = "zeit", Password = "", CertificatePath = "/etc/ssl/smtp.pem" });
            settings = Get("/SettingsSMTP/GetSettings");
            // A JSON null cast to string gives null, which concatenates as empty. So "|" plus the
            // path shows that the password is withheld and the certificate path is returned.
            Assert.Equal("|/etc/ssl/smtp.pem", (string)settings["Password"] + "|" + (string)settings["CertificatePath"]);
            // Reads the setting row directly, because the API never returns the password; the
            // second save with an empty field left the first value in place.
            Assert.Equal(new[] { "geheim" }, app.Rows("SELECT StringValue FROM tblSETTINGS WHERE Key = 'SmtpPassword'"));
            // A save with no server address is rejected with Code 10.
            Assert.Equal(10, (int)Post("/SettingsSMTP/UpdateSettings", new { Port = 25 })["Code"]);

            Assert.StartsWith("Email-Sendungsversuch", (string)Post("/SettingsSMTP/SendTestMail", new { Serveradress = "smtp.firma.example", Port = 587, TestMailAdress = "test@firma.example" })["Text"]);
            // The attempt queues a mail even though nothing sends it: Created is set and Sent
            // stays null.
            var queued = Get("/MailTemplate/GetMailDetails?Id=1")["Receiver"].Single();
            Assert.Equal("test@firma.example", (string)queued["Address"]);
            Assert.NotNull((DateTime?)queued["Created"]);
            Assert.Null((DateTime?)queued["Sent"]);

            Assert.Equal("Email konnte nicht gesendet werden. Es ist keine E-Mail-Adresse angegeben.",
                (string)Post("/SettingsSMTP/SendTestMail", new { Serveradress = "smtp.firma.example", Port = 587, TestMailAdress = "" })["Text"]);
            Assert.Equal("Email konnte nicht gesendet werden. Die Adresse vom SMTP Server muss angegeben werden.",
                (string)Post("/SettingsSMTP/SendTestMail", new { Port = 587, TestMailAdress = "test@firma.example" })["Text"]);
            // Neither rejected attempt above queued a mail, so no mail 2 exists and its subject is
            // null.
            Assert.Null((string)Get("/MailTemplate/GetMailDetails?Id=2")["Subject"]);
        }

        [Fact]
        public void MessageProfileIsCreatedChangedGivenAddressesAndRemoved()
        {
            // Id -1 asks for a new profile. The new id must lie above the five profiles that a
            // fresh installation already has.
            int id = (int)Post("/MessageProfile/Update", new { Id = -1, Name = "Team", SendToPerson = true })["Id"];
            Assert.True(id > 5);
            // This update omits SendToPerson, and the details later show it as false, so an update
            // replaces the flags rather than merging them.
            Post("/MessageProfile/Update", new { Id = id, Name = "Team Nord", SendToSupervisor = true });
            Post("/MessageProfile/UpdateMails", "messageProfileId", id.ToString(), "mailsList[0]", "a@firma.example", "mailsList[1]", "b@firma.example");
            // The second list replaces the first: the address missing from it is dropped and the
            // new one is added.
            Post("/MessageProfile/UpdateMails", "messageProfileId", id.ToString(), "mailsList[0]", "b@firma.example", "mailsList[1]", "c@firma.example");
            Assert.Equal(new[] { "b@firma.example", "c@firma.example" }, Get("/MessageProfile/LoadMails?profileId=" + id).Select(t => (string)t));

            var details = Get("/MessageProfile/GetMessageProfileDetails?detailsId=" + id);
            Assert.Equal("Team Nord", (string)details["messageProfiles"]["Name"]);
            Assert.True((bool)details["messageProfiles"]["SendToSupervisor"]);
            Assert.False((bool)details["messageProfiles"]["SendToPerson"]);
            Assert.False((bool)details["can_exchange_sync"]);
            // The overview list reports the supervisor setting as SendToPersonalSupervisor, while
            // the details use SendToSupervisor.
            Assert.Contains(Get("/MessageProfile/GetMessageProfiles")["data"], t => (string)t["Name"] == "Team Nord" && (bool)t["SendToPersonalSupervisor"]);

            Assert.Equal(0, (int)Post("/MessageProfile/RemoveMessageProfile", new { mpId = id })["Code"]);
            Assert.DoesNotContain(Get("/MessageProfile/GetMessageProfiles")["data"], t => (int)t["Id"] == id);
            // Removing the profile also removes its stored addresses.
            Assert.Empty(Get("/MessageProfile/LoadMails?profileId=" + id));
        }

        [Fact]
        public void UnassignedCopiesOfSystemProfilesAreRemoved()
        {
            // Profiles 20 and 21 are flagged as system-default copies, and 22 is an ordinary
            // profile.
            app.Execute("INSERT INTO tblMESSAGEPROFILE (Id, Name, SystemDefaultProfile) VALUES (20, 'Kopie', 1), (21, 'Kopie Lager', 1), (22, 'Eigenes', 0)");
            // Assigning 21 to group 1 is what separates it from 20.
            app.Execute("INSERT INTO ltblGROUP_MESSAGEPROFILE (refGroup, refMessageProfile, Category) VALUES (1, 21, 1)");
            var ids = Get("/MessageProfile/GetMessageProfiles")["data"].Select(t => (int)t["Id"]);
            // Listing drops only 20, the copy that no group uses. The assigned copy 21 and the
            // ordinary profile 22 stay, next to the built-in profiles 1 to 5.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 21, 22 }, ids.OrderBy(t => t));
            Assert.Equal(1, (int)Get("/MessageProfile/GetMessageProfileDetails?detailsId=21")["messageProfiles"]["SystemDefaultProfile"]);
            // A built-in profile itself reads 0 for this flag, unlike the inserted copy.
            Assert.Equal(0, (int)Get("/MessageProfile/GetMessageProfileDetails?detailsId=1")["messageProfiles"]["SystemDefaultProfile"]);
        }

        /// <summary>
        /// Builds a rule for event 21 with two recipients: person 3, whose address comes from the
        /// seeded row, and a free address padded with spaces that the read-back expects trimmed.
        /// Extra name/value pairs passed in more are appended unchanged.
        /// </summary>
        private JToken Configure(bool enabled, params string[] more)
        {
            var fields = new List<string> { "Notification[0].EventId", "21", "Notification[0].Enabled", enabled.ToString(), "Notification[0].Duration", "0",
                "Notification[0].EMails[0].refPerson", "3", "Notification[0].EMails[1].refPerson", "0", "Notification[0].EMails[1].EMail", " personal@firma.example " };
            // Sends seven German and seven English text slots. Slot 0 carries the mail subject and
            // slot 1 the body; the rest stay empty.
            for (int i = 0; i < 7; i++)
                fields.AddRange(new[] { "Notification[0].TextsDE[" + i + "]", i == 0 ? "Saldo geändert" : i == 1 ? "Ein Saldo wurde geändert." : "", "Notification[0].TextsEN[" + i + "]", "" });
            return Post("/Notification/Update", fields.Concat(more).ToArray());
        }

        private void Raise()
        {
            // Inserts one notification for person 3, dated today, for each event row of type 21.
            // The list shows the #BR# separators as line breaks and the mail shows them as <br/>.
            app.Execute("INSERT INTO tblNOTIFICATION (refEvent, refPerson, BalanceDate, EventTime, Message) SELECT Id, 3, @p0, @p1, 'Alter Wert: 1#BR#Neuer Wert: 2' FROM tblNOTIFICATION_EVENT WHERE eType = 21",
                today, DateTime.Now);
        }

        [Fact]
        public void NotificationIsConfiguredListedCommentedAndSentAsMail()
        {
            // The manager page lists the seeded person in surname, first-name form.
            Assert.Contains("Muster, Erika", admin.Get("/Notification").Text);
            Assert.Equal(0, (int)Configure(true)["Code"]);
            var configured = Get("/Notification/Get")["Notification"].Single(t => (int)t["EventId"] == 21);
            Assert.Equal("Ein Saldo wurde geändert.", (string)configured["TextsDE"][4]);
            Assert.Equal(new[] { "erika@firma.example", "personal@firma.example" }, configured["EMails"].Select(t => (string)t["EMail"]));

            Raise();
            var raised = Get("/Notification/GetNotifications?id=0&firstDay=" + today.ToString("yyyy-MM-dd")).Single();
            Assert.Equal("Erika Muster", (string)raised["PersonName"]);
            // Carriage returns are stripped so the comparison works with either line-ending style.
            Assert.Equal("Ein Saldo wurde geändert.\nAlter Wert: 1\nNeuer Wert: 2", ((string)raised["Text"]).Replace("\r", ""));

            int id = (int)raised["Id"];
            // A link comments on nothing, nor does a user who may only read the notifications.
            Assert.Equal(404, admin.Get("/Notification/AddComment?id=" + id + "&comment=x&confirmed=true", true).Status);
            app.Execute("INSERT INTO tblUSERPROFILE (Id, Name) VALUES (2, 'Leser')");
            app.Grant(2, Brabenia.TimeCard.WebServer.Security.Function.NOTIFICATION_MANAGER, Brabenia.TimeCard.WebServer.Security.Operation.READ);
            // The new user is tied to person 3 and to profile 2, which has read-only rights to the
            // notification manager.
            app.Execute("INSERT INTO tblUSER (UserName, refPerson, PasswordHash, refUserProfile) VALUES ('muster', 3, @p0, 2)", Brabenia.TimeCard.EntityFramework.UserPassword.Hash("geheim"));
            var reader = new Browser();
            reader.SignIn("muster", "geheim");
            // A read-only user gets 403 even when posting through the page.
            Assert.Equal(403, reader.PostFromPage("/Notification/NotificationManager", "/Notification/AddComment", new { id, comment = "x", confirmed = false }).Status);
            Assert.Equal(0, AddComment(id, "Geprüft", true).Code);
            var details = Get("/Notification/GetNotificationDetails?id=" + id);
            Assert.True((bool)details["Confirmed"]);
            Assert.Equal("Geprüft", (string)details["Comments"][0]["Text"]);
            Assert.Equal("Administrator, ", (string)details["Comments"][0]["Name"]);

            // Mail 1 uses slot 0 as its subject and addresses person 3 with a name and the free
            // address without one.
            var mail = Get("/MailTemplate/GetMailDetails?Id=1");
            Assert.Equal("Saldo geändert", (string)mail["Subject"]);
            Assert.Equal(new[] { "erika@firma.example (Erika Muster)", "personal@firma.example" }, mail["Receiver"].Select(t => (string)t["Address"]));
            Assert.Contains("<p>Ein Saldo wurde geändert.<br/>Alter Wert: 1<br/>Neuer Wert: 2</p>", (string)mail["Html"]);
            // Commenting on an id that does not exist gives Code 10.
            Assert.Equal(10, AddComment(99, "x", false).Code);
        }

        [Fact]
        public void NotificationOutsideTheEventsGroupsSendsNoMailAndDisablingRemovesIt()
        {
            // Restricts the event to group 1. Person 3 belongs to no group, so the notification
            // falls outside it.
            Configure(true, "Notification[0].RestrictionGroups[0]", "1");
            Assert.Equal(1, (int)Get("/Notification/Get")["Notification"].Single(t => (int)t["EventId"] == 21)["RestrictionGroups"].Single());
            Raise();
            int id = (int)Get("/Notification/GetNotifications?id=0&firstDay=" + today.ToString("yyyy-MM-dd")).Single()["Id"];
            AddComment(id, "x", false);
            // With the restriction, commenting on the notification leaves mail 1 missing, which is
            // shown by the null subject.
            Assert.Null((string)Get("/MailTemplate/GetMailDetails?Id=1")["Subject"]);

            Configure(false);
            // Disabling the rule also removes its notification from the list.
            Assert.Empty(Get("/Notification/GetNotifications?id=0&firstDay=" + today.ToString("yyyy-MM-dd")));
        }

        [Fact]
        public void AlarmsAreCountedReadAndDoneAndTheInboxShowsOnlyOwnMessages()
        {
            // Three alarms of types 3, 1 and 2, all in state 0 at the start.
            app.Execute("INSERT INTO tblAPPLICATIONMESSAGE (Id, Date, Subject, Text, eType, eState) VALUES (1, @p0, 'Sicherung', 'fehlgeschlagen', 3, 0), (2, @p0, 'Version', 'neu', 1, 0), (3, @p0, 'Platte', 'voll', 2, 0)", DateTime.Now);
            // Message 1 belongs to person 2 and message 2 to person 3; the counter below counts
            // only message 1 for the admin.
            app.Execute("INSERT INTO tblPERSONMESSAGE (Id, refPerson, Date, Subject, Text) VALUES (1, 2, @p0, 'Antrag', 'genehmigt'), (2, 3, @p0, 'Fremd', 'x')", DateTime.Now);
            Assert.Equal(3, (int)Get("/ApplicationMessage/GetMessagesCounter")["NumberOfApplicationMessages"]);
            Assert.Equal(1, (int)Get("/ApplicationMessage/GetMessagesCounter")["NumberOfPersonMessages"]);

            Assert.Equal(0, (int)Get("/ApplicationMessage/SetRead?Id=1")["Code"]);
            // SetRead returns 0 the first time, 1 when the message is already read, and 2 for an
            // id that does not exist.
            Assert.Equal(1, (int)Get("/ApplicationMessage/SetRead?Id=1")["Code"]);
            Assert.Equal(2, (int)Get("/ApplicationMessage/SetRead?Id=9")["Code"]);
            Get("/ApplicationMessage/SetDone?Id=3");
            var done = Get("/ApplicationMessage/GetApplicationMessages?showNew=false&showRead=false&showDone=true&showInformations=true&showWarnings=true&showErrors=true")["data"].Single();
            // The done list reports the finished alarm with a negated id, -3 for alarm 3.
            Assert.Equal(-3, (int)done["Id"]);
            Assert.Equal(" Administrator", (string)done["StatusPerson"]);
            Get("/ApplicationMessage/SetDoneAll");
            // After SetDoneAll, alarm 2 is still listed as new when only information messages are
            // shown.
            Assert.Equal(2, (int)Get("/ApplicationMessage/GetApplicationMessages?showNew=true&showRead=false&showDone=false&showInformations=true&showWarnings=false&showErrors=false")["data"].Single()["Id"]);
            Get("/ApplicationMessage/SetReadAll");
            Assert.Equal(0, (int)Get("/ApplicationMessage/GetMessagesCounter")["NumberOfApplicationMessages"]);

            Assert.Equal("Antrag", (string)Get("/PersonMessage/GetPersonMessages?showNew=true&showRead=true")["data"].Single()["Subject"]);
            // Another person's message gives the same Code 2 as an unknown id.
            Assert.Equal(2, (int)Get("/PersonMessage/SetRead?Id=2")["Code"]);
            Assert.Equal(0, (int)Get("/PersonMessage/SetRead?Id=1")["Code"]);
            Assert.Equal(1, (int)Get("/PersonMessage/SetRead?Id=1")["Code"]);
            Assert.Empty(Get("/PersonMessage/GetPersonMessages?showNew=true&showRead=false")["data"]);
            Assert.Equal(0, (int)Get("/PersonMessage/SetReadAll")["Code"]);
        }

        [Fact]
        public void BirthdaysAndAnniversariesWithTheirCalendarFile()
        {
            // Erika joined ten years ago; Otto is no employee.
            app.Execute("INSERT INTO tblEMPLOYEE (refPerson, RecordingBegin, DateOfEntry) VALUES (3, @p0, @p0)", today.AddDays(10).AddYears(-10));
            // Person 3 entered the company ten years before today+10, so the tenth anniversary
            // falls ten days ahead. Person 4 has no employee row, so it has no anniversary.
            var events = Get("/PersonEvent/GetEvents?startDate=" + today.ToString("yyyy-MM-dd") + "&endDate=" + today.AddYears(1).ToString("yyyy-MM-dd"))["data"];
            Assert.Equal(new[] { "30. Geburtstag", "10 Jahre im Unternehmen", "40. Geburtstag" }, events.Select(t => (string)t["Event"]));
            // The anniversary entry carries the person id negated, -3; birthdays carry the plain
            // id.
            Assert.Equal(new[] { 3, -3, 4 }, events.Select(t => (int)t["PersonId"]));
            // The birthday was set to today+3 minus 30 years, so it falls on today+3 and is the
            // 30th.
            Assert.Equal(today.AddDays(3), (DateTime)events[0]["Date"]);

            string day = today.AddDays(3).ToString("yyyy-MM-dd");
            // The surname changes before the file is fetched, and the summary shows the new name,
            // so the file reads the current data.
            app.Execute("UPDATE tblPERSON SET Surname = 'Müller' WHERE Id = 3");
            string ics = admin.Get("/PersonEvent/CalendarFile?id=3&date=" + day + "&text=30.%20Geburtstag").Body;
            Assert.Contains("SUMMARY:Erika Müller: 30. Geburtstag", ics);
            // The start is an all-day date in yyyyMMdd form, without a time.
            Assert.Contains("DTSTART;VALUE=DATE:" + day.Replace("-", ""), ics);
            // An unknown person redirects to the error page with the escaped missing-rights
            // message.
            Assert.Equal("/Home/Error?Error=" + Uri.EscapeDataString(PersonEvents.ErrorMissingRights), admin.Get("/PersonEvent/CalendarFile?id=99&date=" + day + "&text=x").Location);
        }

        [Fact]
        public void BirthdayOnTheLeapDayComesOnlyInLeapYears()
        {
            app.Execute("UPDATE tblPERSON SET Birthday = '2000-02-29 00:00:00' WHERE Id = 4");
            // 2027 has no 29 February, so Single succeeds only if no substitute date is produced
            // in that year. 2028 is a leap year, giving 2028-02-29 and age 2028 - 2000 = 28.
            var otto = Get("/PersonEvent/GetEvents?startDate=2027-01-01&endDate=2028-12-31")["data"].Single(t => (int)t["PersonId"] == 4);
            Assert.Equal(new DateTime(2028, 2, 29), (DateTime)otto["Date"]);
            Assert.Equal("28. Geburtstag", (string)otto["Event"]);
        }

        [Fact]
        public void LinksOfMailsLeadToTheirPages()
        {
            // Application 1 is unfinished and has a details row; application 2 is finished.
            app.Execute("INSERT INTO tblABSAPP (Id, refPerson, refAbsence, \"Begin\", \"End\", Finished) VALUES (1, 3, 1, @p0, @p0, 0), (2, 3, 1, @p0, @p0, 1)", today);
            app.Execute("INSERT INTO tblABSAPP_DETAILS (refAbsApp, \"Begin\", \"End\", Created) VALUES (1, @p0, @p0, @p0)", today);
            app.Execute("INSERT INTO tblCORRAPP (Id, refPerson, BalanceDate, Queue) VALUES (7, 3, @p0, 1)", today);
            app.Execute("INSERT INTO tblBOOKING (Id, refPerson, BookingTime, eType) VALUES (5, 3, @p0, 1)", today.AddHours(8));
            Assert.Equal("/AbsenceApplication/Approve?id=1", admin.Get("/MessageLinkRouter?id=1&category=1").Location);
            Assert.Equal("/AbsenceApplication/Display?id=2", admin.Get("/MessageLinkRouter?id=2&category=5").Location);
            Assert.Equal("/AbsenceApplication/CalendarFile?id=2", admin.Get("/MessageLinkRouter?id=2&category=6").Location);
            // A booking link leads to the time recording page for the booking's person and day.
            Assert.Equal("/Timerecording/Index?id=3&date=" + today.ToString("yyyy-MM-dd"), admin.Get("/MessageLinkRouter?id=5&category=7").Location);
            // A correction application opens the approval page with its id negated.
            Assert.Equal("/AbsenceApplication/Approve?id=-7", admin.Get("/MessageLinkRouter?id=7&category=8").Location);
            Assert.Equal("/Illness?id=4", admin.Get("/MessageLinkRouter?id=4&category=9").Location);
            Assert.Equal("/Notification/NotificationManager?id=8", admin.Get("/MessageLinkRouter?id=8&category=10").Location);
        }

        [Fact]
        public void LinksToVanishedOrUnknownTargetsGiveTheirMessage()
        {
            // No absence or correction rows exist here. Bookings 5 and 6 give person 3 a pair of
            // bookings on the same day.
            app.Execute("INSERT INTO tblBOOKING (Id, refPerson, BookingTime, eType) VALUES (5, 3, @p0, 1), (6, 3, @p1, 2)", today.AddHours(8), today.AddHours(16));
            Assert.Contains(Link.AbsAppNotFound, admin.Get("/MessageLinkRouter?id=1&category=1").Text);
            Assert.Contains(Link.CorrAppNotFound, admin.Get("/MessageLinkRouter?id=7&category=8").Text);
            // With that booking pair present, the inconsistency link reports the case as already
            // corrected.
            Assert.Contains(Link.InconsistentAlreadyCorrected, admin.Get("/MessageLinkRouter?id=5&category=7").Text);
            Assert.Contains(Link.PageNotFound, admin.Get("/MessageLinkRouter?id=1&category=99").Text);
            // An unknown category and a missing one both give the page-not-found text.
            Assert.Contains(Link.PageNotFound, admin.Get("/MessageLinkRouter?id=1").Text);
        }

        [Fact]
        public void SavedChangesReachTheHubsChannels()
        {
            app.Execute("INSERT INTO tblPERSONMESSAGE (Id, refPerson, Date, Subject) VALUES (1, 2, @p0, 'Antrag')", DateTime.Now);
            app.Execute("INSERT INTO tblAPPLICATIONMESSAGE (Id, Date, eType, eState) VALUES (1, @p0, 3, 0)", DateTime.Now);
            // Only broadcasts sent after this count are checked, so messages sent during setup do
            // not count.
            int before = app.HubMessages().Length;
            // Message 1 belongs to person 2, so its hub channel carries the suffix #2.
            Get("/PersonMessage/SetRead?Id=1");
            Get("/ApplicationMessage/SetDone?Id=1");
            Post("/Breaktime/Update", "Id", "-1", "Name", "Mittag", "Type", "1", "FirstTime", "06:00", "Duration", "30", "IsActive", "true");
            // Yesterday's booking, which is never in the future.
            string day = today.AddDays(-1).ToString("yyyy-MM-dd");
            int max = (int)Post("/Persons/Change", "Id", "-1", "Firstname", "Max", "Lastname", "Gleit", "Region", "1", "IsEmployee", "true", "DateOfEntry", day, "RecordingBegin", day,
                "TimeRecording.WorkingProfileId", "1", "TimeRecording.HolidayProfileId", "1", "IsTimecardUser", "false")["Id"];
            // Sets the license flag directly on the employee row before the booking is added.
            app.Execute("UPDATE tblEMPLOYEE SET UseEmployeeLicense = 1 WHERE refPerson = @p0", max);
            Post("/Bookings/AddBooking", "PersonId", max.ToString(), "Type", "1", "BookingDate", day, "BookingTime", today.AddDays(-1).AddHours(8).ToString("s"));
            var sent = app.HubMessages().Skip(before).ToList();
            Assert.Contains("broadcastMessage: TimeCardHub PersonalMessageHub#2", sent);
            Assert.Contains("broadcastMessage: TimeCardHub AlarmHub", sent);
            Assert.Contains("broadcastMessage: TimeCardHub BreaktimeChangedHub", sent);
            // The booking broadcast is addressed to the new person's own channel, using the id
            // returned when it was created.
            Assert.Contains("broadcastMessage: TimeCardHub BookingsChangedHub#" + max, sent);
        }
    }
}
