/*
 * Drives the sick-note pages through an admin browser and checks the results in two stores: the
 * main database through Rows, and the eAU database through EauRows and Eau. The constructor
 * creates a break, a working profile and the employee, then opens the sick-notes page so the eAU
 * database exists before the eAU person row is inserted. Submit posts a sick note and returns its
 * result code and illness id. SickDays reads each booked day as "date|absence|state". Tests that
 * insert eAU requests and replies call Transfer to take them over, then check the detail states
 * and the day states it leaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabenia.TimeCard.WebServer.Models;
using Xunit;

namespace BrabeniaTimeCardWebServerControl.Tests
{
    /// <summary>
    /// Sick notes, certificates, the eAU system's replies and the illness settings, for an employee
    /// made on the persons page (personal number 42, working Monday to Friday) with the eAU licence
    /// set behind its check, whom the eAU system knows with a statutory insurer.
    /// </summary>
    public class IllnessTests
    {
        private readonly WebApplication app = WebApplication.Instance;
        private readonly Browser admin = new Browser();
        /// <summary>
        /// Counts back to the Monday of the week two weeks before the current one: ((int)DayOfWeek
        /// + 6) % 7 is the number of days since Monday. On a Wednesday this gives (3 + 6) % 7 = 2,
        /// so monday = today - 16. The fields are static, so every test shares the same week.
        /// </summary>
        private static readonly DateTime monday = DateTime.Today.AddDays(-14 - ((int)DateTime.Today.DayOfWeek + 6) % 7), friday = monday.AddDays(4);
        private readonly int person;

        public IllnessTests()
        {
            app.NewInstallation();
            admin.SignIn("admin", "admin");
            int pause = admin.Send("/Breaktime/Update", "Id=-1", "Name=Mittag", "Type=1", "FirstTime=06:00", "Duration=30", "IsActive=true").Id;
            int profile = admin.Send("/WorkingProfile/Update", WorkingTimeTests.Profile(-1, "Gleitzeit", "GZ", pause)).Id;
            // Entry and recording start one week before monday, so every submitted day falls
            // inside the recording period.
            person = admin.Send("/Persons/Change", "Id=-1", "Firstname=Eva", "Lastname=Muster", "PersonalNo=42", "Region=1", "IsEmployee=true", "DateOfEntry=" + D(monday.AddDays(-7)),
                "RecordingBegin=" + D(monday.AddDays(-7)), "TimeRecording.WorkingProfileId=" + profile, "TimeRecording.HolidayProfileId=1", "IsTimecardUser=false", "AUPeriodPerson=-1").Id;
            // The eAU licence flag is set directly on the employee row, after the person exists.
            app.Execute("UPDATE tblEMPLOYEE SET UseEAULicense = 1 WHERE refPerson = @p0", person);
            // The sick notes page opens (and so creates) the eAU database.
            admin.Get("/Illness");
            // PersonalNoAlpha '42' matches the personal number given on the persons page. That
            // match is how the eAU system finds her.
            Eau("INSERT INTO tblPERSON (PersonalNoAlpha, Surname, HealthInsuranceBN) VALUES ('42', 'Muster', '12345678')");
        }

        private static string D(DateTime day) => day.ToString("yyyy-MM-dd");

        private void Eau(string sql, params object[] values) => app.ExecuteEAU(sql, values);

        private string[] EauRows(string sql, params object[] values) => app.RowsEAU(sql, values);

        private SubmitSickNoteResult Submit(DateTime? from, DateTime? to, int illness = 0, int? who = null)
        {
            // A null date becomes an empty field and who defaults to the class's person. Illness 0
            // creates a new illness, while an existing id changes that illness.
            var form = new Dictionary<string, string> { ["PersonId"] = (who ?? person).ToString(), ["IllnessId"] = illness.ToString(), ["From"] = from.HasValue ? D(from.Value) : "", ["To"] = to.HasValue ? D(to.Value) : "", ["eAUAllowed"] = "true" };
            return admin.Json<SubmitSickNoteResult>(admin.Post("/Illness/SubmitSickNote", form, true));
        }

        /// <summary>
        /// The sick days of the illness: day, absence, state of the certificate.
        /// </summary>
        private string[] SickDays(int illness)
        {
            // Rows come back joined by '|'. A day with no eAU state shows '-', and the rows are
            // ordered by day.
            return app.Rows("SELECT date(b.BookingTime), ab.refAbsence, ifnull(ab.eAUState, '-') FROM tblBOOKING b JOIN tblABSENCE_BOOKING ab ON ab.refBooking = b.Id WHERE ab.refIllness = @p0 ORDER BY 1", illness);
        }

        private List<SickNoteDetailsView> Details(int illness) => admin.Read<PagedData<SickNoteDetailsView>>("/Illness/GetSickNotesDetails?id=" + illness).data;

        [Fact]
        public void SickNoteBooksTheSickDaysAndHandsTheSickLeaveToTheEAUSystem()
        {
            var result = Submit(monday, friday);
            Assert.Equal(0, result.Result.Code);
            int illness = result.Result.Id;
            // Each of the five weekdays is booked with absence 6 and state 3.
            Assert.Equal(Enumerable.Range(0, 5).Select(i => D(monday.AddDays(i)) + "|6|3"), SickDays(illness));
            Assert.Equal("28800", app.Rows("SELECT AbsenceTime FROM tblDAILY_BALANCE WHERE refPerson = @p0 AND date(BalanceDate) = @p1", person, D(monday)).Single());
            // The eAU sick leave carries the illness id as IdOriginal, the required period 3 and
            // the submitted range.
            Assert.Equal(illness + "|42|3|" + D(monday) + "|" + D(friday),
                EauRows("SELECT s.IdOriginal, s.PersonalNoAlpha, s.AURequiredPeriod, date(r.\"From\"), date(r.\"To\") FROM tblSICKLEAVE s JOIN ltblSICKLEAVE_RANGE r ON r.refSickLeave = s.Id").Single());

            // A sick note for Friday to Sunday, which overlaps the booked Friday, yields 4005.
            Assert.Equal(4005, Submit(friday, friday.AddDays(2)).Result.Code);
        }

        [Fact]
        public void SickNoteIsRefusedAsTheCodeSaysAndItsChangesRebookTheSickDays()
        {
            // A start on 2021-09-30 yields 4007, a range from Friday back to Monday yields 4006,
            // and a note with the licence switched off yields 4008.
            Assert.Equal(4007, Submit(new DateTime(2021, 9, 30), friday).Result.Code);
            Assert.Equal(4006, Submit(friday, monday).Result.Code);
            app.Execute("UPDATE tblEMPLOYEE SET UseEAULicense = 0 WHERE refPerson = @p0", person);
            Assert.Equal(4008, Submit(monday, friday).Result.Code);
            app.Execute("UPDATE tblEMPLOYEE SET UseEAULicense = 1 WHERE refPerson = @p0", person);

            // Within the required period (3 days) no certificate is needed.
            int illness = Submit(monday, monday.AddDays(2)).Result.Id;
            Assert.Equal(new[] { "-", "-", "-" }, SickDays(illness).Select(d => d.Split('|')[2]));
            // The last working day before the next Monday is Friday: extend the illness instead.
            Assert.Equal(0, Submit(friday, friday).Result.Code);
            // A note for the Monday and Tuesday after the following weekend yields 4009.
            Assert.Equal(4009, Submit(monday.AddDays(7), monday.AddDays(8)).Result.Code);

            // Resubmitting with the illness id rebooks it to Monday through Thursday, which gives
            // four days.
            Assert.Equal(0, Submit(monday, monday.AddDays(3), illness).Result.Code);
            Assert.Equal(4, SickDays(illness).Length);
            // Empty dates remove every sick day and cancel the eAU record, leaving Storno true and
            // no ranges.
            Assert.Equal(0, Submit(null, null, illness).Result.Code);
            Assert.Empty(SickDays(illness));
            Assert.Equal("True|0", EauRows("SELECT Storno, (SELECT COUNT(*) FROM ltblSICKLEAVE_RANGE r WHERE r.refSickLeave = s.Id) FROM tblSICKLEAVE s WHERE IdOriginal = @p0", illness).Single());

            // A person the eAU system does not know gets the error as the sick note's state.
            app.Execute("UPDATE tblPERSON SET PersonalNo = 43 WHERE Id = @p0", person);
            int unknown = Submit(monday.AddDays(14), monday.AddDays(15)).Result.Id;
            // The row with Type 2 holds the eAU state and its description.
            Assert.Equal("Abgelehnt|Die Personalnummer ist im eAU System nicht bekannt.", Details(unknown).Where(n => n.Type == 2).Select(n => n.MessageStatetext + "|" + n.Description).Single());
        }

        [Fact]
        public void CertificateIsRecordedWithItsImageShownAndPrintedAsTheReportAllows()
        {
            int illness = Submit(monday, friday).Result.Id;
            // Records a certificate for the booked week, and its id then receives the uploaded
            // image.
            var added = admin.Send("/Illness/AddAU", "IllnessId=" + illness, "From=" + D(monday), "To=" + D(friday), "FollowUp=false", "Description=Dr. Huber");
            Assert.Equal(0, added.Code);
            Assert.Equal(200, admin.Upload("/Illness/AddAUImage", new Dictionary<string, string> { ["illnessStateId"] = added.Id.ToString() }, "file", "au.png", "Bild der AU").Status);

            var state = Details(illness).Single(n => n.Type == 2);
            Assert.Equal(new object[] { added.Id, "Bescheinigung erfasst", "Dr. Huber" }, new object[] { state.IdeAU, state.MessageStatetext, state.Description });
            Assert.Equal("Bild der AU", admin.Get("/Illness/DisplayAUImage/" + added.Id).Body);
            // Once the certificate is recorded, every sick day has state 2.
            Assert.All(SickDays(illness), d => Assert.EndsWith("|2", d));

            // With no SystemAU report stored, printing shows a message. With a minimal template
            // stored, printing redirects to the error page.
            Assert.Contains("Der Bericht der Bescheinigung (SystemAU) ist nicht vorhanden.", admin.Get("/Illness/PrintAU/" + added.Id).Text);
            app.Execute("INSERT INTO tblREPORT_XTRA_STORAGE (Name, ReportTemplate) VALUES ('SystemAU', '<XtraReport Name=\"SystemAU\" />')");
            Assert.StartsWith("/Home/Error", admin.Get("/Illness/PrintAU/" + added.Id).Location);
        }

        [Fact]
        public void SickNotesListThePersonsTheirNotesDetailsAndState()
        {
            int illness = Submit(monday, friday).Result.Id;
            var listed = admin.Read<PagedData<PersonView>>("/Illness/GetPersons?onlySelf=false").data.Single();
            Assert.Equal(new object[] { person, "Eva Muster", "42", true }, new object[] { listed.Id, listed.Name, listed.PersonNoString, listed.GKV });

            var note = admin.Read<PagedData<SickNoteView>>("/Illness/GetSickNotes?days=365&storno=false&illnessId=0&onlySelf=false").data.Single();
            // The period is formatted dd.MM.yyyy, and the range bounds are the first and last
            // submitted days.
            Assert.Equal(new object[] { illness, monday.ToString("dd.MM.yyyy") + " - " + friday.ToString("dd.MM.yyyy"), "#FF0000", (int)AuState.Requested, monday, friday },
                new object[] { note.Id, note.Period, note.Color, note.AUState, note.RangeAUMin, note.RangeAUMax });
            var first = Details(illness).Single();
            Assert.Equal(new object[] { "Erstmeldung", 5, "Krankheit" }, new object[] { first.MessageStatetext, first.CalendarDays, first.Absence });

            // Monday to Wednesday gives 3 ill days, equal to the limit of 3, and no certificate
            // question is shown.
            var state = admin.Read<AUStateView>("/Illness/GetAUState?personId=" + person + "&startDate=" + D(monday) + "&endDate=" + D(monday.AddDays(2)));
            Assert.Equal(new object[] { 3, 3, false }, new object[] { state.IllDays, state.AULimitDays, state.ShowAUQuestion });
            Assert.Contains("Krankmeldungen", admin.Get("/Illness?id=" + illness).Text);
        }

        [Fact]
        public void TransferTakesTheSentRequestAndTheReplyOverOnceAndSendsAgain()
        {
            int illness = Submit(monday, friday).Result.Id;
            // A request marked as sent two days ago makes Transfer move every sick day to state 1.
            Eau("INSERT INTO tblREQUEST (refSickLeave, FileName, Created, Sent) SELECT Id, 'eAU_1.xml', @p0, @p0 FROM tblSICKLEAVE", DateTime.Now.AddDays(-2));
            Assert.Equal(0, admin.Read<ErrorResultView>("/Illness/Transfer").Code);
            Assert.All(SickDays(illness), d => Assert.EndsWith("|1", d));

            // The reply covers Monday to Thursday only.
            Eau("INSERT INTO tblRESPONSE (refRequest, Received, Code, Message, \"From\", \"To\", DiagnoseDate, FollowUp) VALUES (1, @p0, 0, 'AU liegt vor', @p1, @p2, @p1, 0)", DateTime.Now, monday, friday.AddDays(-1));
            // Transfer runs twice, yet the details below list the reply only once.
            admin.Read<ErrorResultView>("/Illness/Transfer");
            admin.Read<ErrorResultView>("/Illness/Transfer");
            Assert.Equal(new[] { "Erstmeldung", "eAU angefragt", "eAU erhalten|" + monday.ToString("dd.MM.yyyy") + " - " + friday.AddDays(-1).ToString("dd.MM.yyyy") },
                Details(illness).Select(n => n.MessageStatetext + (n.IdeAU > 0 ? "|" + n.Period : "")));
            // The day the certificate does not cover has none: the request has had its reply.
            Assert.Equal(new[] { "2", "2", "2", "2", "3" }, SickDays(illness).Select(d => d.Split('|')[2]));

            // Afterwards SendAgain is possible on every detail, and calling it sets SendAgain on
            // the eAU sick leave.
            Assert.True(Details(illness).All(n => n.SendAgainPossible));
            Assert.Equal(0, admin.Read<ErrorResultView>("/Illness/SendAgain?id=" + illness).Code);
            Assert.Equal("True", EauRows("SELECT SendAgain FROM tblSICKLEAVE").Single());
        }

        [Fact]
        public void RepliesBecomeStatesByTheirKindAndTheSickDaysFollowTheLastOne()
        {
            int illness = Submit(monday, friday).Result.Id;
            // Request 1 has been sent. Request 2 has no Sent time, so Transfer leaves it
            // untransferred.
            Eau("INSERT INTO tblREQUEST (Id, refSickLeave, Created, Sent) SELECT 1, Id, @p0, @p0 FROM tblSICKLEAVE", DateTime.Now.AddDays(-1));
            Eau("INSERT INTO tblREQUEST (Id, refSickLeave, Created) SELECT 2, Id, @p0 FROM tblSICKLEAVE", DateTime.Now);
            // Four replies to request 1: error code 17, a hospital stay (KHFrom set), a
            // cancellation, and a reply with no certificate.
            Eau("INSERT INTO tblRESPONSE (refRequest, Received, Code, Message, \"From\", \"To\", StornoDate, KHFrom, KHTo) VALUES "
                + "(1, @p0, 17, 'Versicherter unbekannt', NULL, NULL, NULL, NULL, NULL), (1, @p0, 0, NULL, NULL, NULL, NULL, @p1, NULL), "
                + "(1, @p0, 0, 'storniert', @p1, @p2, @p2, NULL, NULL), (1, @p0, 0, 'keine AU', NULL, NULL, NULL, NULL, NULL)", DateTime.Now, monday, friday);
            admin.Read<ErrorResultView>("/Illness/Transfer");

            // Each reply becomes its own state after the initial request state, in the order of
            // insertion.
            Assert.Equal(new[] { "eAU angefragt", "Abgelehnt|17: Versicherter unbekannt", "Krankenhausaufenthalt", "eAU storniert|storniert", "eAU liegt nicht vor|keine AU" },
                Details(illness).Where(n => n.Type == 2).Select(n => n.MessageStatetext + (n.Description == null ? "" : "|" + n.Description)));
            // The request not yet sent waits; the cancelled certificate covers no day.
            Assert.Equal("False", EauRows("SELECT Transferred FROM tblREQUEST WHERE Id = 2").Single());
            // The last reply covers no day, so every sick day is left at state 3.
            Assert.All(SickDays(illness), d => Assert.EndsWith("|3", d));
        }

        [Fact]
        public void IllnessSettingsAreReadAndSavedAndTheEAUManagerNeedsTheDomainName()
        {
            // Expected defaults: required period 3, overdue period 7, profiles 1 and 1,
            // inconsistency flag true, port 4447.
            var defaults = admin.Read<IllnessConfigView>("/Illness/GetConfig");
            Assert.Equal(new object[] { 3, 7, 1, 1, true, 4447 }, new object[] { defaults.AURequiredPeriod, defaults.AUOverduePeriod, defaults.MessageProfile, defaults.AUErrorProfile, defaults.AUInconsistent, defaults.EAUPort });
            Assert.Equal(0, admin.Send("/Illness/SetConfig", "AURequiredPeriod=5", "AUOverduePeriod=10", "MessageProfile=2", "AUErrorProfile=3", "AUInconsistent=false", "EAUPort=4448").Code);
            var saved = admin.Read<IllnessConfigView>("/Illness/GetConfig");
            Assert.Equal(new object[] { 5, 10, 2, 3, false, 4448 }, new object[] { saved.AURequiredPeriod, saved.AUOverduePeriod, saved.MessageProfile, saved.AUErrorProfile, saved.AUInconsistent, saved.EAUPort });
            Assert.Contains("Antrag genehmigt", admin.Get("/Illness/Config").Text);

            // Without a DomainName setting, the manager page reports that none is set.
            Assert.Contains("kein Domänenname", admin.Get("/Illness/EAUManager").Text);
            app.Execute("INSERT INTO tblSETTINGS (Key, StringValue) VALUES ('DomainName', 'https://zeit.example.org')");
            // The manager link uses http with the saved port 4448, though the setting starts with
            // https. Opening the page also stores one Secret in the eAU configuration.
            Assert.Contains("http://zeit.example.org:4448?key=", admin.Get("/Illness/EAUManager").Text);
            Assert.Single(EauRows("SELECT StringValue FROM tblCONFIGURATION WHERE Key = 'Secret'"));
        }
    }
}
