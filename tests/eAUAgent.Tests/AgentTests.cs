/*
 * Tests for the eAU agent, run against a new temporary folder for each test that holds the
 * database, the dakota folder and the master-data file, all set up through App.Load. Helpers add
 * sick leaves through the Entity Framework context and write reply files into the dakota "Eingang"
 * folder. Each test then runs every task with Program.RunOnce(Program.Tasks()), or only the
 * request task, and checks the database rows and the files in the dakota subfolders. Dispose
 * deletes the folder with everything in it.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using eAU_Agent;
using eAU_Entity.EntityFramework;
using Xunit;

namespace eAUAgent.Tests
{
    /// <summary>
    /// The agent's tasks as the program runs them, on a fresh eAU database and dakota folder.
    /// </summary>
    public class AgentTests : IDisposable
    {
        /// <summary>
        /// A GUID in "N" form (32 hex digits) gives each test instance its own folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "eAUAgentTests_" + Guid.NewGuid().ToString("N"));

        public AgentTests()
        {
            App.Load(new NameValueCollection
            {
                { "DatabaseFile", Path.Combine(folder, "eAU.db") },
                { "DakotaFolder", Path.Combine(folder, "dakota") },
                { "MasterDataFile", Path.Combine(folder, "Beitragssatzdatei.txt") },
            });
        }

        public void Dispose()
        {
            // Deletes recursively, taking the database and every dakota file with it.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Creates the subfolder if needed and returns a file path in it; with no name,
        /// Path.Combine returns the subfolder's own path.
        /// </summary>
        private static string Dakota(string subfolder, string name = "")
        {
            Directory.CreateDirectory(Path.Combine(App.DakotaFolder, subfolder));
            return Path.Combine(App.DakotaFolder, subfolder, name);
        }

        /// <summary>
        /// Adds a person and a sick leave linked by the personal number "P" + idOriginal, with a
        /// range from four days ago through today.
        /// </summary>
        private static void AddSickLeave(int idOriginal)
        {
            using (var ctx = new eAU_TIMECARDEntities(App.ConnectionString))
            {
                string personalNo = "P" + idOriginal;
                ctx.tblPERSONs.Add(new tblPERSON { PersonalNoAlpha = personalNo, Surname = "Muster", HealthInsuranceBN = "12345678" });
                var sickLeave = new tblSICKLEAVE { IdOriginal = idOriginal, PersonalNoAlpha = personalNo, AURequiredPeriod = 3 };
                sickLeave.ltblSICKLEAVE_RANGE.Add(new ltblSICKLEAVE_RANGE { From = DateTime.Today.AddDays(-4), To = DateTime.Today });
                ctx.tblSICKLEAVEs.Add(sickLeave);
                ctx.SaveChanges();
            }
        }

        /// <summary>
        /// Writes the reply for request number request as Antwort_&lt;request&gt;.xml, with the
        /// given code and a certificate from 2026-01-05 to 2026-01-09.
        /// </summary>
        private static void PlaceReply(int request, int code)
        {
            File.WriteAllText(Dakota("Eingang", "Antwort_" + request + ".xml"), "<eAUResponse Request=\"" + request + "\" Code=\"" + code + "\"><Certificate From=\"2026-01-05\" To=\"2026-01-09\" /></eAUResponse>");
        }

        [Fact]
        public void SickLeaveIsSentAndALaterRunReadsTheReplies()
        {
            AddSickLeave(41);
            AddSickLeave(42);

            Program.RunOnce(Program.Tasks());
            // Requests are numbered from 1 in the order they are created; the names are sorted
            // because GetFiles returns them in no set order.
            Assert.Equal(new[] { "eAU_1.xml", "eAU_2.xml" }, Directory.GetFiles(Dakota("Gesendet")).Select(Path.GetFileName).OrderBy(f => f));

            // Code 0 is expected to read as no error and code 17 as an error.
            PlaceReply(1, 0);
            PlaceReply(2, 17);
            Program.RunOnce(Program.Tasks());

            using (var ctx = new eAU_TIMECARDEntities(App.ConnectionString))
            {
                var requests = ctx.tblREQUESTs.Include("tblRESPONSE").OrderBy(r => r.Id).ToList();
                Assert.All(requests, r => Assert.NotNull(r.Sent));
                Assert.Equal(new[] { false, true }, requests.Select(r => r.Error));
                Assert.Equal(new[] { 0, 17 }, requests.Select(r => r.tblRESPONSE.Single().Code));
                Assert.Equal(new DateTime(2026, 1, 9), requests[0].tblRESPONSE.Single().To);
            }
            // Every reply file that was read is removed from "Eingang".
            Assert.Empty(Directory.GetFiles(Dakota("Eingang")));
        }

        [Fact]
        public void MasterDataFileUpdatesTheInsurersTable()
        {
            using (var ctx = new eAU_TIMECARDEntities(App.ConnectionString))
            {
                ctx.tblHEALTHINSURANCEs.Add(new tblHEALTHINSURANCE { BN = "11111111", Name = "Alter Name" });
                ctx.tblHEALTHINSURANCEs.Add(new tblHEALTHINSURANCE { BN = "22222222", Name = "Aufgelöst" });
                ctx.SaveChanges();
            }
            // The first line starts with '#'; after the run, 11111111 is renamed, 33333333 is
            // added and 22222222, which the file doesn't list, is gone.
            File.WriteAllLines(App.MasterDataFile, new[] { "# Stand 01.01.2026", "11111111;Neuer Name", "33333333;Neue Kasse" });

            Program.RunOnce(Program.Tasks());

            using (var ctx = new eAU_TIMECARDEntities(App.ConnectionString))
            {
                Assert.Equal(new[] { "11111111 Neuer Name", "33333333 Neue Kasse" }, ctx.tblHEALTHINSURANCEs.OrderBy(h => h.BN).ToList().Select(h => h.BN + " " + h.Name));
            }
        }

        [Fact]
        public void FailedRequestCreationSendsNothingAndReadsNoReplies()
        {
            // A file at the request folder's path blocks creating requests there; the task must
            // then leave the pending outgoing request and its reply in place.
            File.WriteAllText(App.RequestFolder, "blocks the request folder");
            File.WriteAllText(Dakota("Ausgang", "eAU_7.xml"), "<eAURequest Id=\"7\" />");
            PlaceReply(7, 0);

            new GenerateNeweAURequest().ExecuteTask();

            Assert.True(File.Exists(Dakota("Ausgang", "eAU_7.xml")));
            Assert.True(File.Exists(Dakota("Eingang", "Antwort_7.xml")));
        }

        [Fact]
        public void RepliesAreNotReadInARunThatSentRequests()
        {
            AddSickLeave(41);
            PlaceReply(1, 0);

            // A run that sends requests leaves replies that are already there for a later run.
            new GenerateNeweAURequest().ExecuteTask();

            Assert.True(File.Exists(Dakota("Gesendet", "eAU_1.xml")));
            Assert.True(File.Exists(Dakota("Eingang", "Antwort_1.xml")));
        }

        [Fact]
        public void ReplyCarriesTheCertificatesDataAndAHospitalStay()
        {
            AddSickLeave(41);
            Program.RunOnce(Program.Tasks());
            File.WriteAllText(Dakota("Eingang", "Antwort_1.xml"), "<eAUResponse Request=\"1\" Code=\"0\"><Certificate From=\"2026-01-05\" To=\"2026-01-09\" Diagnosed=\"2026-01-04\" "
                + "FollowUp=\"true\" WorkAccident=\"true\" Storno=\"2026-01-07\" /><Hospital From=\"2026-01-06\" /></eAUResponse>");
            Program.RunOnce(Program.Tasks());

            using (var ctx = new eAU_TIMECARDEntities(App.ConnectionString))
            {
                var reply = ctx.tblRESPONSEs.Single();
                // Attributes the reply leaves out read as null, and Transferred stays false.
                Assert.Equal(new object[] { new DateTime(2026, 1, 4), true, null, true, new DateTime(2026, 1, 7), new DateTime(2026, 1, 6), null, false },
                    new object[] { reply.DiagnoseDate, reply.FollowUp, reply.Accident, reply.WorkAccident, reply.StornoDate, reply.KHFrom, reply.KHTo, reply.Transferred });
            }
        }

        /// <summary>
        /// Status 101 loads the master-data file from "Eingang", 200 makes a backup, and 202 does
        /// neither.
        /// </summary>
        [Theory]
        [InlineData(101, true, false)]
        [InlineData(200, false, true)]
        [InlineData(202, false, false)]
        public void StatusNewsStartsMasterDataUpdateOrBackup(int status, bool update, bool backup)
        {
            File.WriteAllText(Dakota("Eingang", "Beitragssatzdatei.txt"), "12345678;Kasse");
            File.WriteAllText(Path.Combine(App.DakotaFolder, "Status.txt"), status.ToString());

            new GenerateNeweAURequest().ExecuteTask();

            using (var ctx = new eAU_TIMECARDEntities(App.ConnectionString))
            {
                Assert.Equal(update, ctx.tblHEALTHINSURANCEs.Any(h => h.BN == "12345678"));
            }
            Assert.Equal(backup, Directory.Exists(App.BackupFolder) && Directory.GetFiles(App.BackupFolder).Any());
            // The status request that acknowledges the news has been sent.
            Assert.Single(Directory.GetFiles(Dakota("Gesendet"), "Status*"));
        }
    }
}
