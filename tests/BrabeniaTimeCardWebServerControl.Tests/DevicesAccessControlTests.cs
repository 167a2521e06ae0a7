/*
 * Tests of the device, terminal update, offline import, card reader and access control pages, run
 * as a signed-in admin through Browser against the single WebApplication instance. Because xUnit
 * builds a new instance of the class for each test, the constructor's NewInstallation and seed
 * rows come before every test. Tests prepare state with app.Execute, call pages with the admin's
 * Send, Read, Get, Post and Upload helpers, and check both the answers and the stored rows read
 * with app.Rows. Access and Check build and query an access-control chain for person 3. Hex and
 * Aes reproduce the door opener's PIN challenge on the client side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Brabenia.TimeCard.WebServer.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrabeniaTimeCardWebServerControl.Tests
{
    /// <summary>
    /// Devices, Terminal 3 updates, the offline import, the card reader and the access control, for
    /// an employee (person 3, user "erika") with card 4711 who uses the access control, and a
    /// Terminal 3 (device 50) as it registers itself. The licences behind which the employee
    /// records times and uses the access control are set directly.
    /// </summary>
    public class DevicesAccessControlTests
    {
        /// <summary>
        /// Every Browser sends through this same instance, so rows written with Execute are the
        /// ones the pages read.
        /// </summary>
        private readonly WebApplication app = WebApplication.Instance;
        private readonly Browser admin = new Browser();
        /// <summary>
        /// Every time in the tests is built from this Monday by adding days and hours. For example,
        /// monday.AddDays(1).AddHours(10) is the Tuesday at 10:00.
        /// </summary>
        private static readonly DateTime monday = new DateTime(2030, 1, 7);

        public DevicesAccessControlTests()
        {
            // The rows below refer to person 3 through refPerson, so tblPERSON is filled first.
            app.NewInstallation();
            admin.SignIn("admin", "admin");
            app.Execute("INSERT INTO tblPERSON (Id, Firstname, Surname, PersonalNo, refRegion) VALUES (3, 'Erika', 'Muster', 101, 1)");
            app.Execute("INSERT INTO tblEMPLOYEE (refPerson, RecordingBegin, DateOfEntry, UseEmployeeLicense) VALUES (3, '2020-01-01', '2020-01-01', 1)");
            app.Execute("INSERT INTO tblACCESS_KEY (refPerson, AccessKey, eType, ValidFrom) VALUES (3, '4711', 1, '2020-01-01 00:00:00')");
            app.Execute("INSERT INTO tblAC_PERSON (refPerson, ValidFrom, UseACLicense) VALUES (3, '2020-01-01 00:00:00', 1)");
            // The password is stored through UserPassword.Hash so that SignIn("erika", "geheim")
            // in the door test matches it.
            app.Execute("INSERT INTO tblUSER (UserName, refPerson, PasswordHash, refUserProfile) VALUES ('erika', 3, @p0, 1)", Brabenia.TimeCard.EntityFramework.UserPassword.Hash("geheim"));
            // Version 5.0.6 puts device 50 below the 5.1.2 firmware of the update test and below
            // 5.0.7, so its scheduled update gets CloudUpdate 0.
            app.Execute("INSERT INTO tblDEVICE (Id, Name, eType, Active, MaxInterruptionTimeInSec, Version, LastOnlineTimeStamp) VALUES (50, 'Empfang', 1, 1, 300, '5.0.6', @p0)", DateTime.Now);
            app.Execute("INSERT INTO tblDEVICE_TSERVER (refDevice, SerialNumber, Ip, Initialized) VALUES (50, 'T3-1', '10.0.0.50', 1)");
        }

        /// <summary>
        /// The commands are sorted as text, so the asserted arrays, such as { "5", "9" }, are in
        /// that order.
        /// </summary>
        private string[] Commands(int device) => app.Rows("SELECT Command FROM tblDEVICE_COMMAND WHERE refDevice = @p0 ORDER BY Command", device);

        /// <summary>
        /// Entrance 1 at device 50 in entrance group 1; permission 1 (columns as given) in permission
        /// group 1; profile 1 gives them to group 7, of which the person is a member as given.
        /// </summary>
        private void Access(string permission, string membership = "0, '2020-01-01 00:00:00', NULL")
        {
            // Entrance 2 belongs to no entrance group, so Check with access 2 is refused.
            app.Execute("INSERT INTO tblAC_ACCESS (Id, Name, refDevice) VALUES (1, 'Haupteingang', 50), (2, 'Lager', NULL)");
            app.Execute("INSERT INTO tblAC_ACCESSGROUP (Id, Name) VALUES (1, 'Gebäude'); INSERT INTO ltblAC_ACCESSGROUP_ACCESS VALUES (1, 1)");
            // The permission string is put into the VALUES list as it stands. Callers therefore
            // pass SQL literals for Begin, End, Iteration, WeekDayMask, From, To and
            // refHolidayProfile, in that order.
            app.Execute("INSERT INTO tblAC_PERMISSION (Id, Name, \"Begin\", \"End\", Iteration, WeekDayMask, \"From\", \"To\", refHolidayProfile) VALUES (1, 'Zeit', " + permission + ")");
            app.Execute("INSERT INTO tblAC_PERMISSIONGROUP (Id, Name) VALUES (1, 'Büro'); INSERT INTO ltblAC_PERMISSIONGROUP_PERMISSION VALUES (1, 1)");
            app.Execute("INSERT INTO tblGROUP (Id, Name) VALUES (7, 'Verwaltung'); INSERT INTO ltblPERSON_GROUPS (refGroup, refPerson, Leader, ValidFrom, ValidTo) VALUES (7, 3, " + membership + ")");
            // This link closes the chain from the person's membership in group 7 to entrance group
            // 1 and permission group 1.
            app.Execute("INSERT INTO tblAC_PROFILENAME (Id, Name) VALUES (1, 'Büro-Zutritt'); INSERT INTO ltblAC_PROFILE (refGroup, refACProfileName, refAcAccessGroup, refAcPermissionGroup) VALUES (7, 1, 1, 1)");
        }

        /// <summary>
        /// The "s" format gives a sortable timestamp such as 2030-01-08T10:00:00. The answer's Text
        /// is the verdict, for example "Zutritt erlaubt".
        /// </summary>
        private string Check(DateTime time, int access = 1) => admin.Read<ErrorResultView>("/ACLogging/CheckAccess?person=3&access=" + access + "&date=" + time.ToString("s")).Text;

        [Fact]
        public void DeviceIsAddedChangedAndDeletedCommandsAreQueuedAndTheAccessKeyIsCreatedExportedAndImported()
        {
            Assert.Contains("Terminals", admin.Get("/Device").Text);
            // DeviceId -1 creates a device, and the answer's Id carries the new device's id.
            var added = admin.Send("/Device/SaveDeviceSettings", "DeviceId=-1", "DeviceType=2", "DeviceName=Lager", "Active=true", "Ip=10.0.0.5", "Port=3001", "TerminalTextLeft=Hallo");
            // Saving again with that id changes the name, the left text and Relais1 on the same
            // device.
            Assert.Equal(0, admin.Send("/Device/SaveDeviceSettings", "DeviceId=" + added.Id, "DeviceType=2", "DeviceName=Lager 2", "Active=true", "Ip=10.0.0.5", "TerminalTextLeft=Guten Tag", "Relais1=3").Code);
            var details = admin.Read<DeviceSettingsView>("/Device/GetDeviceDetails?deviceId=" + added.Id);
            Assert.Equal(new object[] { "Lager 2", "Guten Tag", "10.0.0.5", 3 }, new object[] { details.Device.Name, details.DisplayLine.TextLeft, details.Bonobox.Ip, details.ACSettings.Relais1 });
            Assert.Equal(new[] { "Empfang", "Lager 2" }, admin.Read<List<DeviceView>>("/Device/GetDevices").Select(d => d.Name));
            // Creating the device queued one command for it.
            Assert.Equal(new[] { "0" }, Commands(added.Id));
            Assert.Equal(0, admin.Read<ErrorResultView>("/Device/DeleteDevice?key=" + added.Id).Code);
            // Deleting an id that is already gone answers code 1.
            Assert.Equal(1, admin.Read<ErrorResultView>("/Device/DeleteDevice?key=" + added.Id).Code);

            admin.Get("/Device/SavePin?terminalID=50&terminalPIN=4711", true);
            Assert.Equal(0, admin.Read<ErrorResultView>("/Device/ResetTerminal3?deviceId=50").Code);
            Assert.Equal(0, admin.Read<ErrorResultView>("/Device/GetLogfiles?deviceId=50").Code);
            Assert.Equal(new[] { "5", "9" }, Commands(50));
            // After SavePin, the terminal row holds PIN 4711 and Initialized is back to 0.
            Assert.Equal("4711|0", app.Rows("SELECT PIN, CAST(Initialized AS INTEGER) FROM tblDEVICE_TSERVER").Single());

            // Before any key exists, an ajax export answers code 1 as JSON. After CreateZuKoKey, a
            // plain export returns the key XML as the body.
            Assert.Equal(1, admin.Json<ErrorResultView>(admin.Post("/Device/Export", new { }, true)).Code);
            Assert.Equal(0, admin.Read<ErrorResultView>("/Device/CreateZuKoKey").Code);
            string exported = admin.Post("/Device/Export", new { }).Body;
            Assert.StartsWith("<RSAKeyValue><Modulus>", exported);
            // The key settings are removed so that the import below must write them again.
            app.Execute("DELETE FROM tblSETTINGS WHERE Key LIKE 'timecard.zuko.%'");
            Assert.Equal(200, admin.Upload("/Device/ImportKey", new KeyValuePair<string, string>[0], "file", "zuko10.xml", exported).Status);
            string publicKey;
            using (var rsa = new RSACryptoServiceProvider()) { rsa.FromXmlString(exported); publicKey = rsa.ToXmlString(false); }
            // In key order the stored values are the imported private XML and then its public
            // part, which is derived above with ToXmlString(false).
            Assert.Equal(new[] { exported, publicKey }, app.Rows("SELECT StringValue FROM tblSETTINGS WHERE Key LIKE 'timecard.zuko.%' ORDER BY Key"));

            // A TC6 key file: PKCS#8 in hexadecimal, spread over lines 1, 2, 4 and 5.
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                // BouncyCastle turns the .NET key into a PKCS#8 PrivateKeyInfo, whose DER bytes
                // are written as uppercase hex.
                var info = Org.BouncyCastle.Pkcs.PrivateKeyInfoFactory.CreatePrivateKeyInfo(Org.BouncyCastle.Security.DotNetUtilities.GetRsaKeyPair(rsa).Private);
                string hex = BitConverter.ToString(info.GetDerEncoded()).Replace("-", "");
                // Dividing by 8 and then doubling keeps each piece an even number of hex digits,
                // so no byte is split. For 1268 digits, quarter is 158 * 2 = 316: A, B and C get
                // 316 each and D gets the remaining 320. The K line sits between B and C.
                int quarter = hex.Length / 8 * 2;
                string file = string.Join("\n", "V=1", "A=" + hex.Substring(0, quarter), "B=" + hex.Substring(quarter, quarter), "K=01", "C=" + hex.Substring(2 * quarter, quarter), "D=" + hex.Substring(3 * quarter));
                Assert.Equal(200, admin.Upload("/Device/ImportKey", new KeyValuePair<string, string>[0], "file", "tc6.key", file).Status);
                // The import stores a public key equal to that of the generated key.
                Assert.Equal(rsa.ToXmlString(false), app.Rows("SELECT StringValue FROM tblSETTINGS WHERE Key = 'timecard.zuko.publickey'").Single());
            }
            // Text that is no key makes the import fail with status 500.
            Assert.Equal(500, admin.Upload("/Device/ImportKey", new KeyValuePair<string, string>[0], "file", "tc6.key", "kein Schlüssel").Status);
        }

        /// <summary>
        /// The fields of the device page's form, filled from the device's details as its script
        /// fills them; a type that the page's type list does not offer goes as none.
        /// </summary>
        private List<KeyValuePair<string, string>> DeviceForm(int id, string name, string value)
        {
            // The GetTerminals URL is taken from the page's script up to the next quote. Its IDs
            // are the types the page offers, compared as long.
            string page = admin.Get("/Device").Body;
            var types = admin.Read<PagedData<TerminalItem>>(Regex.Match(page, "/Device/GetTerminals[^']*").Value).data.Select(t => (long)t.ID);
            var details = JObject.Parse(admin.Get("/Device/GetDeviceDetails?deviceId=" + id, true).Body);
            // These form names differ from the JSON paths of the details. Any other name is looked
            // up under Device., Bonobox. and ACSettings. and then at top level, and the first
            // non-null token wins.
            var paths = new Dictionary<string, string> { ["DeviceId"] = "Id", ["DeviceType"] = "Device.Type", ["DeviceName"] = "Device.Name",
                ["RestartTimeAsString"] = "NewDevice.RestartTime", ["TerminalTextLeft"] = "DisplayLine.TextLeft", ["TerminalTextRight"] = "DisplayLine.TextRight" };
            // Only names inside the device form are collected, each name once.
            page = page.Substring(page.IndexOf("<form id=\"device\""));
            var form = new List<KeyValuePair<string, string>>();
            foreach (string field in Regex.Matches(page.Substring(0, page.IndexOf("</form>")), "name=\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).Distinct())
            {
                JToken v = paths.ContainsKey(field) ? details.SelectToken(paths[field]) : new[] { "Device.", "Bonobox.", "ACSettings.", "" }.Select(p => details.SelectToken(p + field)).FirstOrDefault(t => t != null);
                // && binds tighter than ||, so a value is replaced when the type is not offered or
                // the field is the one named. DeviceForm(50, "TerminalTextLeft", "Willkommen")
                // replaces only that text. The regex needs at least one character in a name, so
                // DeviceForm(1, "", "") changes nothing.
                if (field == "DeviceType" && !types.Contains((long)v) || field == name)
                    v = field == name ? value : "";
                // An array becomes one field per element, as for groups, and null values are left
                // out.
                foreach (JToken one in (v as JArray ?? new JArray(v)).Where(t => t.Type != JTokenType.Null))
                    form.Add(new KeyValuePair<string, string>(field, Convert.ToString(((JValue)one).Value, System.Globalization.CultureInfo.InvariantCulture)));
            }
            return form;
        }

        [Fact]
        public void DeviceSavedFromThePageKeepsItsProjectDoorSettingsAndGroupsAndATerminal3ItsTypeAndNewText()
        {
            app.Execute("INSERT INTO tblPROJECT (Id, Number, Name, \"Create\") VALUES (1, 1, 'Bau', '2020-01-01'); INSERT INTO tblGROUP (Id, Name, Department) VALUES (4, 'Lager', 0), (5, 'Technik', 1)");
            app.Execute("INSERT INTO tblDEVICE (Id, Name, eType, Active, MaxInterruptionTimeInSec) VALUES (1, 'Tor', 2, 1, 300); INSERT INTO tblDEVICE_TCBONO (refDevice, Ip, Port) VALUES (1, '10.0.0.5', 3001)");
            app.Execute("INSERT INTO ltblDEVICE_PROJECT VALUES (1, 1); INSERT INTO ltblDEVICE_GROUP VALUES (1, 4), (1, 5); INSERT INTO tblDEVICE_AC_SETTINGS (refDevice, DoorSensorOpenTime, Relais1, Relais2, VCCGND, "
                + "Relais2BlockingTime, Relais2OpenCase, Relais2OpenDoor, AlarmOpenCase, AlarmOpenDoor) VALUES (1, 7, 2, 3, 1, 0, 1, 1, 1, 1)");
            app.Execute("UPDATE tblDEVICE_TSERVER SET Restart = '04:30:00'");
            // Each stored setting becomes one string. The door settings are joined digit by digit:
            // 7, 2 and 3 followed by the flags 1, 0, 1, 1, 1 and 1 give "723101111". A device row
            // reads as type|name|left text.
            string[] Stored() => app.Rows("SELECT 'P' || refProject FROM ltblDEVICE_PROJECT UNION ALL SELECT 'G' || refGroup FROM ltblDEVICE_GROUP UNION ALL SELECT DoorSensorOpenTime || Relais1 || Relais2 || "
                + "CAST(VCCGND AS INTEGER) || CAST(Relais2BlockingTime AS INTEGER) || CAST(Relais2OpenCase AS INTEGER) || CAST(Relais2OpenDoor AS INTEGER) || CAST(AlarmOpenCase AS INTEGER) || CAST(AlarmOpenDoor AS INTEGER) "
                + "FROM tblDEVICE_AC_SETTINGS WHERE refDevice = 1 UNION ALL SELECT eType || '|' || Name || '|' || ifnull(TextLeft, '') FROM tblDEVICE LEFT JOIN tblDEVICE_DISPLAYLINE ON refDevice = tblDEVICE.Id UNION ALL SELECT Restart FROM tblDEVICE_TSERVER");
            Assert.Equal(new[] { "P1", "G4", "G5", "723101111", "2|Tor|", "1|Empfang|", "04:30:00" }, Stored());

            // Device 1 is saved from its own details, so all seven values must come back
            // unchanged.
            Assert.Equal(0, admin.Json<ErrorResultView>(admin.Post("/Device/SaveDeviceSettings", DeviceForm(1, "", ""), true)).Code);
            // Only device 50's left text changes. Its type and restart time survive because the
            // form was filled from its details.
            Assert.Equal(0, admin.Json<ErrorResultView>(admin.Post("/Device/SaveDeviceSettings", DeviceForm(50, "TerminalTextLeft", "Willkommen"), true)).Code);
            Assert.Equal(new[] { "P1", "G4", "G5", "723101111", "2|Tor|", "1|Empfang|Willkommen", "04:30:00" }, Stored());
        }

        [Fact]
        public void DevicePageListsAHubsLocksAndRemovesOne()
        {
            app.Execute("INSERT INTO tblDEVICE (Id, Name, eType, Active, Version) VALUES (60, 'Hub', 6, 1, '3'), (61, 'Tür 1', 6, 1, '3'), (62, 'Tür 2', 6, 1, '3')");
            // Device 60 is the host, and 61 and 62 are its sub-devices at addresses 01 and 02.
            app.Execute("INSERT INTO tblDEVICE_TCBONO (refDevice, Ip, eCommuType) VALUES (60, '10.0.0.60', 4); INSERT INTO tblSUBDEVICE (refDevice, refHostDevice, Name, Address) VALUES (61, 60, 'Tür 1', '01'), (62, 60, 'Tür 2', '02')");
            string page = admin.Get("/Device").Body;
            Assert.Contains("fetch('/Device/GetSubDevices?parentDeviceId=' + id", page);
            Assert.Contains("tcPost('/Device/DeleteSubDevice', { parentDeviceId: id, childDeviceId: d.Id }", page);
            // GetDevices lists only the top-level devices, so the doors do not appear.
            Assert.Equal(new[] { "Empfang", "Hub" }, admin.Read<List<DeviceView>>("/Device/GetDevices").Select(d => d.Name));
            Assert.Equal(new[] { "Tür 1", "Tür 2" }, admin.Read<List<DeviceView>>("/Device/GetSubDevices?parentDeviceId=60").Select(d => d.Name));
            Assert.Equal(0, admin.Send("/Device/DeleteSubDevice", "parentDeviceId=60", "childDeviceId=61").Code);
            Assert.Equal(new[] { "Tür 2" }, admin.Read<List<DeviceView>>("/Device/GetSubDevices?parentDeviceId=60").Select(d => d.Name));
            // Removing the sub-device also removed device row 61.
            Assert.Equal(new[] { "50", "60", "62" }, app.Rows("SELECT Id FROM tblDEVICE ORDER BY Id"));
        }

        [Fact]
        public void TerminalUpdateIsScheduledForTerminalsOlderThanTheFirmwareAndDeleted()
        {
            Directory.CreateDirectory(Path.Combine(app.DataFolder, "TerminalUpdate"));
            // The version in the file name, 5.1.2, is the firmware version the page reports.
            File.WriteAllText(Path.Combine(app.DataFolder, "TerminalUpdate", "T3_Update_5.1.2.tar"), "firmware");
            app.Execute("INSERT INTO tblDEVICE (Id, Name, eType, Active, Version) VALUES (51, 'Mini', 8, 1, '5.0.8'), (52, 'Neu', 1, 1, '5.1.2')");
            app.Execute("INSERT INTO tblDEVICE_TSERVER (refDevice, SerialNumber, Ip) VALUES (51, 'T3-2', '10.0.0.51'), (52, 'T3-3', '10.0.0.52')");

            Assert.Contains("Verfügbare Version: 5.1.2", admin.Get("/Terminal3Update").Text);
            // Device 52 already runs 5.1.2, so only the older devices are listed, each as name and
            // serial number.
            Assert.Equal(new[] { "Empfang (T3-1)", "Mini (T3-2)" }, admin.Read<PagedData<DeviceViewT3Update>>("/Terminal3Update/GetDevices").data.Select(d => d.Name));
            Assert.False(admin.Read<bool>("/Terminal3Update/IsUpdateInProgress"));
            Assert.Equal(0, admin.Send("/Terminal3Update/UpdateDevices", "pList[0]=50", "pList[1]=51", "useCloudUpdate=true").Code);
            // Only devices from version 5.0.7 on fetch the update themselves, through a command.
            Assert.Equal(new[] { "50|10.0.0.50|0", "51|10.0.0.51|1" }, app.Rows("SELECT refDevice, IPAddress, CAST(CloudUpdate AS INTEGER) FROM tblSCHEDULEDUPDATES ORDER BY refDevice"));
            // Only device 51, at 5.0.8, gets a command.
            Assert.Equal(new[] { "11" }, Commands(51));
            Assert.True(admin.Read<bool>("/Terminal3Update/IsUpdateInProgress"));
            // Deleting the scheduled updates ends the update in progress.
            Assert.Equal(0, admin.Send("/Terminal3Update/DeleteScheduledUpdates").Code);
            Assert.False(admin.Read<bool>("/Terminal3Update/IsUpdateInProgress"));
        }

        [Fact]
        public void OfflineFileIsReadAssignedTakenOverAsBookingsOfThePersonAndTheRestDeleted()
        {
            // Person 4 has a card but no employee row.
            app.Execute("INSERT INTO tblPERSON (Id, Firstname, Surname, refRegion) VALUES (4, 'Max', 'Ohne', 1)");
            app.Execute("INSERT INTO tblACCESS_KEY (refPerson, AccessKey, eType, ValidFrom) VALUES (4, '4712', 1, '2020-01-01 00:00:00')");
            // The semicolon lines take the date as dd.MM.yyyy. The JSON lines use ISO times.
            string day = monday.ToString("dd.MM.yyyy");
            Assert.Contains("Datei einlesen", admin.Get("/TerminalImport").Text);
            admin.Upload("/TerminalImport/MultiSelectionUpload", new KeyValuePair<string, string>[0], "ucMultiSelection", "Halle.txt",
                "4711;" + day + ";07:58:00;1\n4711;" + day + ";16:30;2\n{\"AccessKey\":\"4712\",\"BookingTime\":\"2030-01-07T08:05:00\",\"BookingType\":1}\n{\"AccessKey\":\"9999\",\"BookingTime\":\"2030-01-07T12:00:00\",\"BookingType\":2}");
            var shadows = admin.Read<PagedData<Brabenia.TimeCard.EntityFramework.viewSHADOW_BOOKING_VIEW>>("/TerminalImport/LoadShadowBookings").data;
            // Card 9999 belongs to nobody, so its person name is empty.
            Assert.Equal(new[] { "9999:", "4712:Ohne, Max", "4711:Muster, Erika", "4711:Muster, Erika" }, shadows.Select(s => s.AccessKey + ":" + s.PersonName));
            // Only person 3, who has an employee row, can be chosen for an assignment.
            Assert.Equal(new[] { 3 }, admin.Read<List<PersonView>>("/TerminalImport/GetPersonList").Select(p => p.Id));

            // The unassigned 12:00 booking of card 9999 is given to person 3.
            admin.Post("/TerminalImport/AddPersonToBookings", new[] { new KeyValuePair<string, string>("ids", shadows[0].Id.ToString()), new KeyValuePair<string, string>("refPerson", "3") }, true);
            var committed = admin.Json<List<int>>(admin.Post("/TerminalImport/Commit", shadows.Select(s => new KeyValuePair<string, string>("ids", s.Id.ToString())), true));
            // Max records no times (no licence), so his booking waits.
            Assert.Equal(3, committed.Count);
            // The reassigned 12:00 booking now sits among person 3's own bookings.
            Assert.Equal(new[] { "07:58|1", "12:00|2", "16:30|2" }, admin.Read<PagedData<BookingView>>("/Bookings/GetBookings?employeeID=3&date=2030/01/07").data.Select(b => b.BookingTime.ToString("HH:mm") + "|" + b.Type));
            // Each booking's extension holds the file name without its extension as the terminal
            // name.
            Assert.Equal(new[] { "Halle|7", "Halle|7", "Halle|7" }, app.Rows("SELECT x.TerminalName, b.eSubSystem FROM tblBOOKING b JOIN tblBOOKING_EXT x ON x.refBooking = b.Id"));
            // Person 4's booking is still waiting, so CommitAll answers code 1.
            Assert.Equal(1, admin.Send("/TerminalImport/CommitAll").Code);
            admin.Post("/TerminalImport/DeleteAllSelectedShadowBookings", new[] { new KeyValuePair<string, string>("ids", shadows[1].Id.ToString()) }, true);
            // Deleting that last one empties the shadow table.
            Assert.Empty(app.Rows("SELECT Id FROM tblSHADOW_BOOKING"));
        }

        [Fact]
        public void OfflineLinesAreReadOnceEachAndOnlyBookingsAProgramSentAreTakenOverByItsCommit()
        {
            // Unreadable lines and lines of other kinds are skipped; a file read twice adds nothing.
            for (int i = 0; i < 2; i++)
                admin.Upload("/TerminalImport/MultiSelectionUpload", new KeyValuePair<string, string>[0], "ucMultiSelection", "Tor.csv",
                    "4711;07.01.2030;08:00;1\n\n4711;07.01.2030;25:00;2\n4711;07.01.2030;09:00;3\n;07.01.2030;09:00;1\n{\"AccessKey\":\"4711\"\n{\"AccessKey\":\"4711\",\"BookingTime\":\"2030-01-07T10:00:00\",\"BookingType\":2}");
            // Of the seven lines, only the 08:00 line and the complete JSON line are stored. The
            // two rows after two uploads show that the second read added nothing.
            Assert.Equal(new[] { "Tor|4711|2030-01-07 08:00:00|1|0", "Tor|4711|2030-01-07 10:00:00|2|0" }, app.Rows("SELECT TerminalName, AccessKey, CAST(BookingTime AS TEXT), eType, CAST(AutomatedImport AS INTEGER) FROM tblSHADOW_BOOKING ORDER BY BookingTime"));

            // One line goes in as text and one as a terminal JSON booking, both under terminal
            // "Tor".
            admin.Get("/TerminalImport/InsertBookingIntoDatabase?terminalname=Tor&line=" + Uri.EscapeDataString("4711;07.01.2030;12:00:00;2"), true);
            admin.Post("/TerminalImport/InsertT3BookingIntoDatabase", new { terminalname = "Tor", booking = "{\"AccessKey\":\"4711\",\"BookingTime\":\"2030-01-07T13:00:00\",\"BookingType\":1}" }, true);
            Assert.Equal(200, admin.Get("/TerminalImport/Commit", true).Status);
            // The commit took over only these two. The uploaded 08:00 and 10:00 bookings are still
            // shadow bookings.
            Assert.Equal(new[] { "2030-01-07 12:00:00", "2030-01-07 13:00:00" }, app.Rows("SELECT CAST(BookingTime AS TEXT) FROM tblBOOKING ORDER BY BookingTime"));
            Assert.Equal(2, app.Rows("SELECT Id FROM tblSHADOW_BOOKING").Length);
        }

        [Fact]
        public void CardReaderFindsThePersonAndTheCardStateOrAnswersThatTheCardIsUnknown()
        {
            Assert.Contains("Ausweis initialisieren", admin.Get("/CardReader/Index").Text);
            var found = admin.Read<CardReaderPersonInformationView>("/CardReader/GetPersonByCardId?id=4711");
            Assert.Equal(new[] { "Erika, Muster", "101", "Der Ausweis ist zugewiesen und aktiv." }, new[] { found.FullName, found.PersonalNumber, found.CardState });
            // Changing the card's state changes only the state text the reader reports.
            app.Execute("UPDATE tblACCESS_KEY SET State = 2");
            Assert.Equal("Der Ausweis wurde als verloren gemeldet.", admin.Read<CardReaderPersonInformationView>("/CardReader/GetPersonByCardId?id=4711").CardState);
            // Card 4712 exists in no row in this test, so the answer carries Error instead of
            // person data.
            Assert.Equal("Der Auseis wurde keiner Person zugeordnet", admin.Read<CardReaderPersonInformationView>("/CardReader/GetPersonByCardId?id=4712").Error);
        }

        [Fact]
        public void EntrancesGroupsPermissionsAndProfilesAreCreatedChangedDeletedAndThePermittedDaysShown()
        {
            Assert.Contains("Empfang", admin.Get("/AC/ACAccess").Text);
            // A permission without a name is refused with code 11.
            Assert.Equal(11, admin.Send("/AC/UpdateACPermission", "Id=-1", "Name=").Code);
            // A permission from 22:00 to 06:00 with no iteration or weekdays is refused with code
            // 15.
            Assert.Equal(15, admin.Send("/AC/UpdateACPermission", "Id=-1", "Name=Nacht", "BeginDate=2030-01-01", "EndDate=2030-12-31", "FromTime=22:00", "ToTime=06:00").Code);
            int weekdays = admin.Send("/AC/UpdateACPermission", "Id=-1", "Name=Werktags", "BeginDate=2030-01-01", "EndDate=2030-12-31", "Iteration=2", "IsMonday=true", "IsTuesday=true",
                "IsWednesday=true", "IsThursday=true", "IsFriday=true", "FromTime=06:00", "ToTime=24:00").Id;
            // A ToTime of 24:00 is stored and shown as 23:59:59.
            Assert.Equal("Mo,Di,Mi,Do,Fr|06:00:00|23:59:59", admin.Read<PagedData<ACPermissionView>>("/AC/GetACPermissions").data.Select(p => p.WeekDaysString + "|" + p.FromTime + "|" + p.ToTime).Single());
            int permissions = admin.Send("/AC/UpdateACPermissionGroup", "Id=-1", "Name=Büro", "PermissionIDs=" + weekdays).Id;
            int entrance = admin.Send("/AC/UpdateACAccess", "Id=-1", "Name=Haupteingang", "Device=50", "OpenSignalInSec=5").Id;
            // A second entrance on device 50 is refused with code 12.
            Assert.Equal(12, admin.Send("/AC/UpdateACAccess", "Id=-1", "Name=Zweiter", "Device=50").Code);
            int entrances = admin.Send("/AC/UpdateACAccessGroup", "Id=-1", "Name=Gebäude", "AccessIDs=" + entrance).Id;
            // Saving without AccessIDs empties the group's entrances. The next save puts the
            // entrance back.
            Assert.Equal(0, admin.Send("/AC/UpdateACAccessGroup", "Id=" + entrances, "Name=Gebäude", "Description=alle").Code);
            Assert.Empty(admin.Read<ACAccessGroupView>("/AC/GetACAccessGroup?AccessGroupId=" + entrances).AccessIDs);
            admin.Send("/AC/UpdateACAccessGroup", "Id=" + entrances, "Name=Gebäude", "AccessIDs=" + entrance);

            // Single persons are put into a hidden generated group; a change makes the profile anew.
            int profile = admin.Send("/AC/UpdateACProfile", "Id=-1", "Name=Büro-Zutritt", "Persons=3", "AccessGroups=" + entrances, "PermissionGroups=" + permissions).Id;
            // The hidden group's name starts with GZ_.
            Assert.Equal("GZ_", app.Rows("SELECT substr(Name, 1, 3) FROM tblGROUP WHERE Generated = 1").Single());
            // The Tuesday at 10:00 is a weekday within 06:00 to 23:59:59.
            Assert.Equal("Zutritt erlaubt", Check(monday.AddDays(1).AddHours(10)));
            // A change with neither persons nor person groups is refused with code 10 and returns
            // the profile's Id. The access stays as it was.
            var refused = admin.Send("/AC/UpdateACProfile", "Id=" + profile, "Name=Büro-Zutritt", "AccessGroups=" + entrances);
            Assert.Equal(10, refused.Code);
            Assert.Equal(profile, refused.Id);
            Assert.Equal("Zutritt erlaubt", Check(monday.AddDays(1).AddHours(10)));
            app.Execute("INSERT INTO tblGROUP (Id, Name) VALUES (7, 'Verwaltung')");
            // With single entrances, single permissions and group 7, the generated person group is
            // removed and a generated entrance group holds the entrance. There is still one
            // profile name and one permission in the permission group.
            profile = admin.Send("/AC/UpdateACProfile", "Id=" + refused.Id, "Name=Büro-Zutritt", "Accesses=" + entrance, "Permissions=" + weekdays, "PersonGroups=7").Id;
            Assert.Equal(new[] { "Büro-Zutritt" }, app.Rows("SELECT Name FROM tblAC_PROFILENAME"));
            Assert.Equal(new[] { "7" }, app.Rows("SELECT Id FROM tblGROUP"));
            Assert.Single(app.Rows("SELECT Id FROM tblAC_ACCESSGROUP WHERE Generated = 1"));
            Assert.Single(admin.Read<ACPermissionGroupView>("/AC/GetACPermissionGroup?PermissionGroupId=" + permissions).PermissionIDs);

            // January and February 2030 have 43 working days.
            Assert.Equal(43, admin.Read<List<TcUICore.Helpers.DayWithInfo>>("/ACProfileVisualization/GetPermissionDays?SelectedMonth=2030/1/1&PermissionGroups=" + permissions).Count);
            // Deleting the profile also removes its generated groups and its link rows.
            Assert.Equal(0, admin.Read<ErrorResultView>("/AC/DeleteACProfile?Id=" + profile).Code);
            Assert.Empty(app.Rows("SELECT Id FROM tblAC_ACCESSGROUP WHERE Generated = 1 UNION ALL SELECT Id FROM tblAC_PERMISSIONGROUP WHERE Generated = 1 UNION ALL SELECT Id FROM ltblAC_PROFILE"));
            Assert.Equal(0, admin.Read<ErrorResultView>("/AC/DeleteACPermissionGroup?Id=" + permissions).Code);
            Assert.Equal(0, admin.Read<ErrorResultView>("/AC/DeleteACAccessGroup?Id=" + entrances).Code);
            Assert.Equal(0, admin.Read<ErrorResultView>("/AC/DeleteACAccess?AccessId=" + entrance).Code);
            Assert.Equal(0, admin.Read<ErrorResultView>("/AC/DeleteACPermission?isAlarmTime=false&PermissionId=" + weekdays).Code);
            // The permission is already deleted, so a second delete answers code 1.
            Assert.Equal(1, admin.Read<ErrorResultView>("/AC/DeleteACPermission?isAlarmTime=false&PermissionId=" + weekdays).Code);
        }

        [Fact]
        public void AccessIsGrantedOnlyByAProfileOfACurrentMembershipOnThePermissionsDaysAndTimesAndNotOnItsHolidays()
        {
            // The permission runs all year from 06:00 to 18:00 with iteration 2, a weekday mask
            // and holiday profile 1.
            Access("'2030-01-01 00:00:00', '2030-12-31 23:59:59', 2, 2 | 32, '06:00:00', '18:00:00', 1");
            app.Execute("INSERT INTO tblHOLIDAY (refHolidayProfile, Name, CalendarDate, Percent, eDenominationType, eType) VALUES (1, 'Feiertag', '2030-01-14 00:00:00', 100, 1, 1)");
            // Both ends are included: the Monday at 06:00 and the Friday at 18:00 pass, while
            // 18:01 is refused.
            Assert.Equal("Zutritt erlaubt", Check(monday.AddHours(6)));
            Assert.Equal("Zutritt erlaubt", Check(monday.AddDays(4).AddHours(18)));
            Assert.Equal("Zutritt verboten", Check(monday.AddHours(18).AddMinutes(1)));
            // The Tuesday is not among the permitted days.
            Assert.Equal("Zutritt verboten", Check(monday.AddDays(1).AddHours(10)));
            // The holiday added above falls one week after the Monday.
            Assert.Equal("Zutritt verboten", Check(monday.AddDays(7).AddHours(10)));
            Assert.Equal("Zutritt verboten", Check(monday.AddHours(10), 2));
            // The time lies after the permission's End.
            Assert.Equal("Zutritt verboten", Check(new DateTime(2031, 1, 6, 10, 0, 0)));

            // Monthly and yearly permissions fall on Begin's day; a membership that ended, or one as
            // leader, grants nothing.
            app.Execute("UPDATE tblAC_PERMISSION SET Iteration = 3, refHolidayProfile = NULL");
            // Begin's day is the 1st, so 1 March passes and 2 March is refused.
            Assert.Equal(new[] { "Zutritt erlaubt", "Zutritt verboten" }, new[] { Check(new DateTime(2030, 3, 1, 10, 0, 0)), Check(new DateTime(2030, 3, 2, 10, 0, 0)) });
            app.Execute("UPDATE tblAC_PERMISSION SET Iteration = 4");
            // Yearly, only 1 January matches Begin.
            Assert.Equal(new[] { "Zutritt erlaubt", "Zutritt verboten" }, new[] { Check(new DateTime(2030, 1, 1, 10, 0, 0)), Check(new DateTime(2030, 3, 1, 10, 0, 0)) });
            app.Execute("UPDATE ltblPERSON_GROUPS SET ValidTo = '2029-12-31 00:00:00'");
            Assert.Equal("Zutritt verboten", Check(new DateTime(2030, 1, 1, 10, 0, 0)));
            app.Execute("UPDATE ltblPERSON_GROUPS SET ValidTo = NULL, Leader = 1");
            Assert.Equal("Zutritt verboten", Check(new DateTime(2030, 1, 1, 10, 0, 0)));

            app.Execute("UPDATE tblAC_PERSON SET UseACLicense = 0");
            Assert.Equal("Person hat keine gültige Lizenz für Zutrittskontrolle", Check(new DateTime(2030, 1, 1, 10, 0, 0)));
            // With both the licence off and the key locked, the answer names the key.
            app.Execute("UPDATE tblACCESS_KEY SET State = 1");
            Assert.Equal("Der Zugangsschlüssel der Person ist nicht gültig (der Schlüssel ist gesperrt, verloren oder abgelaufen)", Check(new DateTime(2030, 1, 1, 10, 0, 0)));
        }

        /// <summary>
        /// The result is uppercase hex without separators.
        /// </summary>
        private static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");

        /// <summary>
        /// Exactly one 16-byte block is transformed in ECB without padding, so the hex string must
        /// hold at least 32 digits and the key must be a valid AES key length.
        /// </summary>
        private static byte[] Aes(byte[] key, string hex, bool decrypt = false)
        {
            using (var aes = new AesManaged { Mode = CipherMode.ECB, Padding = PaddingMode.None, Key = key })
            {
                byte[] block = Enumerable.Range(0, 16).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
                return (decrypt ? aes.CreateDecryptor() : aes.CreateEncryptor()).TransformFinalBlock(block, 0, 16);
            }
        }

        [Fact]
        public void DoorOpensWithTheAnswerOfTheRightPinAndRefusesAWrongOneAndAUsedToken()
        {
            Access("'2020-01-01 00:00:00', NULL, 1, 0, '00:00:00', '23:59:59', NULL");
            // The admin's token request is refused with code 10.
            Assert.Equal(10, admin.Read<ErrorResultView>("/ACDoorOpener/RequestToken").Code);
            // The first 16 bytes of the PIN's SHA-256 hash form an AES-128 key.
            byte[] pinKey(string pin) => SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(pin)).Take(16).ToArray();
            string key = "00112233445566778899AABBCCDDEEFF";
            // The server receives the door key both in plain form and encrypted under the PIN key
            // for "1234".
            Assert.Equal(0, admin.Send("/ACDoorOpener/GenerateKey", "personid=3", "key=" + key, "key_encr=" + Hex(Aes(pinKey("1234"), key))).Code);

            // A separate Browser keeps person 3's session apart from the admin's cookies.
            var erika = new Browser();
            erika.SignIn("erika", "geheim");
            Assert.Contains("Haupteingang", erika.Get("/ACDoorOpener").Text);
            ErrorResultView Open(string pin)
            {
                // The token has two hex parts. Decrypting the first with the PIN key gives the key
                // that encrypts the second into the response, so a wrong PIN gives a wrong
                // response.
                string[] token = erika.Read<ErrorResultView>("/ACDoorOpener/RequestToken").Text.Split(',');
                return erika.Read<ErrorResultView>("/ACDoorOpener/RequestOpenDoor?doorId=1&response=" + Hex(Aes(Aes(pinKey(pin), token[0], true), token[1])));
            }
            Assert.Equal("Türe wird geöffnet.", Open("1234").Text);
            // The right PIN queues exactly one command for device 50 and writes one access booking
            // for person 3.
            Assert.Equal("50|1|88130000", app.Rows("SELECT refDevice, Command, hex(Arguments) FROM tblDEVICE_COMMAND").Single());
            Assert.Equal(new[] { "1|3|0" }, app.Rows("SELECT refAcAccess, refPerson, eReason FROM tblAC_BOOKING"));
            Assert.Equal("PIN ist falsch, Türe wurde nicht geöffnet. Sie haben noch 4 Versuche.", Open("9999").Text);
            // No new token was requested after the last one was used, so even this request is
            // refused, with code 12.
            Assert.Equal(12, erika.Read<ErrorResultView>("/ACDoorOpener/RequestOpenDoor?doorId=1&response=00").Code);
        }

        [Fact]
        public void AccessLogTestReportsAlarmSettingsAndTheUpdateOfTheTerminalsWork()
        {
            Access("'2020-01-01 00:00:00', NULL, 1, 0, '06:00:00', '18:00:00', NULL");
            // The second booking has no person and reason 20. It is listed as a status message,
            // not as a person's access.
            app.Execute("INSERT INTO tblAC_BOOKING (BookingTime, refAcAccess, refPerson, AccessKey, eReason) VALUES ('2030-01-07 08:00:00', 1, 3, '4711', 0), ('2030-01-07 09:00:00', 1, NULL, '', 20)");
            Assert.Equal(new[] { "Erika Muster|Haupteingang|Zutritt erlaubt", "Zustandsmeldung|Haupteingang|Gehäuse geöffnet" },
                admin.Read<PagedData<ACBookingView>>("/ACLogging/GetACBookings?date=2030-01-07").data.Select(b => b.Person + "|" + b.Access + "|" + b.ReasonText));
            Assert.Contains("Zutrittstest", admin.Get("/ACLogging/ACTest").Text);
            Assert.Equal(new[] { 3 }, admin.Read<PagedData<PersonView>>("/ACLogging/GetZuKoPersons").data.Select(p => p.Id));
            Assert.Equal("Zutritt erlaubt", Check(monday.AddHours(8)));

            var rows = admin.Read<PagedData<ACPersonAccessView>>("/ACReport/GetACPersonAccess").data;
            // The permission's 06:00 to 18:00 daily time is shown as "Täglich: 6:00 - 18:00".
            Assert.Equal("Muster, Erika|Verwaltung|Büro-Zutritt|Haupteingang|Täglich: 6:00 - 18:00", rows.Select(r => string.Join("|", r.Name, r.Group, r.ACProfile, r.Access, r.PermissionTime)).Single());
            Assert.Contains("Zutritte Eingang->Person", admin.Get("/ACReport/ACAccessPerson").Text);

            // An UpdateTime of "2561" is refused with code 10.
            Assert.Equal(10, admin.Send("/ACSettings/SetAlarmSettings", "UpdateTime=2561", "MessageProfile=-1").Code);
            Assert.Equal(0, admin.Send("/ACSettings/SetAlarmSettings", "UpdateTime=05:30", "LockedKey=true", "InvalidAccess=3", "NotTransmitted=true", "MessageProfile=1").Code);
            var settings = admin.Read<ZuKoSettingsView>("/ACSettings/GetAlarmSettings");
            // The time is stored as "0530" without a colon and shown on the page as 05:30.
            Assert.Equal(new object[] { "0530", true, 3, true, 1 }, new object[] { settings.UpdateTime, settings.LockedKey, settings.InvalidAccess, settings.NotTransmitted, settings.MessageProfile });
            Assert.Contains("05:30", admin.Get("/ACSettings/UpdateTerminals").Text);
            // Updating the terminals puts device 50 in state 1 and queues a command for it.
            Assert.Equal("50|1", admin.Read<List<ACUpdateStateView>>("/ACSettings/UpdateFiles").Select(d => d.DeviceId + "|" + d.State).Single());
            Assert.Equal(new[] { "0" }, Commands(50));
            app.Execute("DELETE FROM tblDEVICE_COMMAND");
            // Once the queued command is gone, RefreshInfo reports state 2.
            Assert.Equal(2, admin.Read<List<ACUpdateStateView>>("/ACSettings/RefreshInfo?ids=[50]").Single().State);
        }
    }
}
