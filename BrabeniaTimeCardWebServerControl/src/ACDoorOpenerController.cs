/*
 * Lets a logged-in person open an access-control door with a PIN, using a challenge-response
 * exchange over JSON. Index preselects a door and GetManualAccesses lists the doors that can be
 * opened this way. Each opening takes two calls in order: RequestToken stores a random challenge
 * and its time on the person's PIN row, then RequestOpenDoor checks the AES answer within 30
 * seconds, clears the challenge, checks access rights and queues a command for the door's device
 * in tblDEVICE_COMMAND. GenerateKey creates or replaces that PIN row, which is the state the other
 * actions share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using DevExtreme.AspNet.Mvc;
using DevExtreme.AspNet.Data;
using System.Text;
using System.Security.Cryptography;
using System.Data.Entity.Core.Objects;
using Newtonsoft.Json;

using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Controllers;

namespace Brabenia.TimeCard.WebServer.Controllers {

    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class ACDoorOpenerController : TcDbController {

        /// <summary>
        /// Key of the user setting that holds the door a person last asked to open; RequestOpenDoor
        /// writes it and Index reads it to preselect the door.
        /// </summary>
        const string doorOpenerKey = "timecard.door.opener";

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.AC_DOOR_OPENER, Operations = Operation.FUNCTION_READ)]
        public ActionResult Index() {
            ViewBag.PageName = "Türöffner";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

            int personId = DbHelper.GetCurrentPersonId(timecardDB);
            // When there is no setting row or its IntValue is null, -1 is used, so the existence
            // check below decides whether to fall back to another door.
            int doorId = timecardDB.tblUSERSETTINGS
                .Where(t => t.Key == doorOpenerKey && t.refPerson == personId)
                .Select(t => t.IntValue)
                .FirstOrDefault() ?? -1;
            if (!timecardDB.tblAC_ACCESS.Where(t => t.Id == doorId).Any()) {
                // Falls back to the first door whose device passes the same type filter as
                // GetManualAccesses; when no door qualifies, FirstOrDefault yields 0 and the door
                // name below comes back null.
                doorId = timecardDB.tblAC_ACCESS.Where(t => (t.tblDEVICE.eType == 1
                    || t.tblDEVICE.eType == 2 || t.tblDEVICE.eType == 3
                    || (t.tblDEVICE.eType == 6 && t.tblDEVICE.Version == "3" && t.tblDEVICE.tblSUBDEVICE.Any()))).Select(t => t.Id).FirstOrDefault();
            }
            string doorName = timecardDB.tblAC_ACCESS.Where(t => t.Id == doorId).Select(t => t.Name).FirstOrDefault();
            ViewBag.DoorId   = doorId;
            ViewBag.DoorName = doorName;

            return View();
        }


        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.AC_DOOR_OPENER, Operations = Operation.FUNCTION_CREATE)]
        public ActionResult CreatePIN() {
            ViewBag.PageName = "PIN erstellen";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            return View();
        }


        [TcUserAuthorizationFilter(Function = Function.AC_DOOR_OPENER, Operations = Operation.FUNCTION_READ, Order = 0)]
        public ActionResult GetManualAccesses(DataSourceLoadOptions loadOptions) {
            // Doors qualify when their device eType is 1, 2 or 3, or is 6 with Version "3" and at
            // least one subdevice. The list is fully loaded with ToList, so DataSourceLoader
            // pages, sorts and filters it in memory.
            List<ACAccessView> viewAccesses = timecardDB.tblAC_ACCESS.AsNoTracking()
                   .Where(t => (t.tblDEVICE.eType == 1 || t.tblDEVICE.eType == 2 || t.tblDEVICE.eType == 3
                          || (t.tblDEVICE.eType == 6 && t.tblDEVICE.Version == "3" && t.tblDEVICE.tblSUBDEVICE.Any())))
                   .Select(t => new ACAccessView() {
                       Id = t.Id,
                       Name = t.Name,
                       Device = t.refDevice,
                       Description = t.Description,
                       OpenSignalInSec = t.OpenSignalInSec,
                   })
                   .ToList();
            return Content(
                   Newtonsoft.Json.JsonConvert.SerializeObject(
                   DataSourceLoader.Load(viewAccesses, loadOptions)), "application/json");

        }


        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.AC_DOOR_OPENER, Operations = Operation.FUNCTION_READ)]
        public ActionResult RequestToken() {
            // Code 0 marks success; on success Text is replaced by the key and challenge. Codes 10
            // and 11 tell apart a missing PIN key and a key without a PIN row.
            ErrorResultView result = new ErrorResultView() { Code = 0, Text = "Der Challenge Token wurde nicht gesendet." };

            int personId = DbHelper.GetCurrentPersonId(timecardDB);
            // eType 3 marks PIN keys, the type GenerateKey creates; only the first such key of the
            // person is used, here and in RequestOpenDoor.
            tblACCESS_KEY key = timecardDB.tblACCESS_KEY.Where(t => t.refPerson == personId && t.eType == 3).FirstOrDefault();
            if (key == null) {
                result.Code = 10;
                result.Text = "Sie haben keine PIN zum Öffnen von Türen.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }
            ltblACCESS_PIN pin = key.ltblACCESS_PIN.FirstOrDefault();
            if (pin == null) {
                result.Code = 11;
                result.Text = "Sie haben keine PIN zum Öffnen von Türen.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }
            // Sixteen random bytes form exactly one AES block; hex-encoded they give the 32
            // uppercase characters that RequestOpenDoor parses back into bytes.
            byte[] buf = new byte[16];
            using (RandomNumberGenerator rnd = RandomNumberGenerator.Create()) {
                rnd.GetBytes(buf);
            }
            string challenge = ByteArrayToHexString(buf);

            // Issuing a new token overwrites any earlier challenge and restarts the 30-second
            // window checked in RequestOpenDoor.
            pin.Challenge = challenge;
            pin.ChallengeTime = DateTime.Now;
            // The client gets the stored KeyEncrypted value and the challenge in one string,
            // separated by a comma.
            result.Text = pin.KeyEncrypted + "," + challenge;
            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Erstellen des Challenge Tokens.", true);

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }


        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.AC_DOOR_OPENER, Operations = Operation.FUNCTION_READ)]
        public ActionResult RequestOpenDoor(int doorId, string response) {

            ErrorResultView error = new ErrorResultView() { Code = 0, Text = "Türe wurde geöffnet." };

            int personId = DbHelper.GetCurrentPersonId(timecardDB);
            // The chosen door is remembered before any PIN or rights check, so even rejected
            // attempts change the door Index preselects.
            tblUSERSETTINGS s = timecardDB.tblUSERSETTINGS.Where(t => t.Key == doorOpenerKey && t.refPerson == personId).FirstOrDefault();
            if (s == null) {
                s = new tblUSERSETTINGS() {
                    Key = doorOpenerKey,
                    refPerson = personId,
                };
                timecardDB.tblUSERSETTINGS.Add(s);
            }
            s.IntValue = doorId;
            DbHelper.SaveChanges(timecardDB, error, "Fehler beim Öffnen der Türe", true);

            tblACCESS_KEY key = timecardDB.tblACCESS_KEY.Where(t => t.refPerson == personId && t.eType == 3).FirstOrDefault();
            if (key == null) {
                error.Code = 10;
                error.Text = "Sie haben keine PIN zum Öffnen von Türen.";
                return Content(JsonConvert.SerializeObject(error), "application/json");
            }
            // A key counts as blocked when State is not 0, ValidFrom lies in the future or ValidTo
            // has passed. The booking is saved first, then the INVALIDPIN alarm is raised and code
            // 15 returned.
            if (key.State != 0 || key.ValidFrom > DateTime.Now || (key.ValidTo.HasValue && key.ValidTo.Value < DateTime.Now)) {
                tblAC_BOOKING b1 = new tblAC_BOOKING() {
                    BookingTime = DateTime.Now,
                    refAcAccess = doorId,
                    refPerson = personId,
                    AccessKey = "PIN",
                    eReason = (byte)AC_BOOKING_eReason.PIN
                };
                timecardDB.tblAC_BOOKING.Add(b1);
                DbHelper.SaveChanges(timecardDB, error, "Fehler beim Öffnen der Türe.", true);
                timecardDB.uspGenerateACAlaram(doorId, personId, "PIN", DateTime.Now, (int)tblAC_ALARM_eReason.INVALIDPIN, (int)eAlarmChannel.OMNIA);
                error.Code = 15;
                error.Text = "Der PIN Schlüssel ist ungültig (gesperrt).";
                return Content(JsonConvert.SerializeObject(error), "application/json");
            }

            ltblACCESS_PIN pin = key.ltblACCESS_PIN.FirstOrDefault();
            if (pin == null) {
                error.Code = 11;
                error.Text = "Sie haben keine PIN zum Öffnen von Türen.";
                return Content(JsonConvert.SerializeObject(error), "application/json");
            }
            // The challenge is accepted for 30 seconds after RequestToken: a token issued at
            // 10:00:00 and answered at 10:00:31 gets code 12. A missing ChallengeTime, meaning
            // never requested or already used, is rejected the same way.
            if (!pin.ChallengeTime.HasValue || pin.ChallengeTime < DateTime.Now.AddSeconds(-30)) {
                error.Code = 12;
                error.Text = "Türtoken ist nicht gültig.";
                return Content(JsonConvert.SerializeObject(error), "application/json");
            }

            // Turns the 32 hex characters of the challenge back into 16 bytes, two characters per
            // byte; a shorter stored string makes Substring throw.
            string buf = pin.Challenge;
            byte[] challenge = new byte[16];
            for (int i = 0; i < 16; ++i) {
                string tbuf = buf.Substring(2 * i, 2);
                challenge[i] = (byte)int.Parse(tbuf, System.Globalization.NumberStyles.HexNumber);
            }
            // The stored PIN key must likewise hold 32 hex characters, giving a 16-byte AES-128
            // key.
            buf = pin.Key;
            byte[] aesKey = new byte[16];
            for (int i = 0; i < 16; ++i) {
                string tbuf = buf.Substring(2 * i, 2);
                aesKey[i] = (byte)int.Parse(tbuf, System.Globalization.NumberStyles.HexNumber);
            }
            // The expected answer is the challenge encrypted under the PIN key, hex-encoded in
            // uppercase; the client's response is compared ignoring case.
            byte[] encrypted = AES_encrypt_block(challenge, aesKey);
            string keyEncrypted = ByteArrayToHexString(encrypted);

            // The challenge is cleared before the comparison and saved in both branches, so each
            // token allows exactly one attempt, right or wrong.
            pin.Challenge = String.Empty;
            pin.ChallengeTime = null;
            if (!keyEncrypted.Equals(response, StringComparison.InvariantCultureIgnoreCase)) {
                error.Code = 13;
                // The remaining count is built before the increment: with FailedPins 0 the text
                // says 4 attempts and the counter becomes 1. The fifth wrong answer brings it to
                // 5, which replaces the message with code 14, sets State to 1 and raises the
                // PINREFUSED alarm; later calls then stop at the blocked-key check with code 15.
                error.Text = "PIN ist falsch, Türe wurde nicht geöffnet. Sie haben noch " + (4 - pin.FailedPins).ToString() + " Versuche.";
                pin.FailedPins++;
                if (pin.FailedPins >= 5) {
                    error.Code = 14;
                    error.Text = "PIN ist falsch. Wegen zuvieler Fehlversuche wird die PIN gesperrt.";
                    key.State = 1; //invalid because of failed challenges;
                    timecardDB.uspGenerateACAlaram(doorId, personId, "PIN", DateTime.Now, (int)tblAC_ALARM_eReason.PINREFUSED, (int)eAlarmChannel.OMNIA);
                }
                DbHelper.SaveChanges(timecardDB, error, "Fehler beim Öffnen der Türe", true);
                return Content(JsonConvert.SerializeObject(error), "application/json");
            } else {
                // A correct answer resets the failure counter, even if the rights check below then
                // refuses the door.
                pin.FailedPins = 0;
                DbHelper.SaveChanges(timecardDB, error, "Fehler beim Öffnen der Türe", true);
            }

            // The stored procedure returns its verdict in the accessAllowed output parameter; any
            // value other than 1 denies opening.
            ObjectParameter accessAllowed = new ObjectParameter("accessAllowed", typeof(int));
            timecardDB.uspHasAccessForPerson(doorId, personId, DateTime.Now, true, accessAllowed);
            if ((int)accessAllowed.Value != 1) {
                error.Code = 1;
                error.Text = "Sie haben nicht das Recht diese Türe derzeit zu öffnen.";
                return Content(JsonConvert.SerializeObject(error), "application/json");
            }

            tblAC_ACCESS access = timecardDB.tblAC_ACCESS.Where(t => t.Id == doorId).FirstOrDefault();
            // Code 17 covers a missing door or one without a device; code 16 covers a device id
            // that has no device row.
            if (access == null || access.refDevice == null) {
                error.Code = 17;
                error.Text = "Die angeforderte Türe existiert nicht.";
                return Content(JsonConvert.SerializeObject(error), "application/json");
            }
            tblDEVICE device = timecardDB.tblDEVICE.Where(t => t.Id == access.refDevice).FirstOrDefault();
            if (device == null) {
                error.Code = 16;
                error.Text = "Die angeforderte Türe existiert nicht.";
                return Content(JsonConvert.SerializeObject(error), "application/json");
            }
            // Device types not handled below keep command 0 with no relay, duration or arguments.
            int commandOpenDoor = 0;
            int? Param_2 = null;
            int? relaiseNo = null;
            byte[] arguments = null;

            // Only the time of day 30 seconds ahead is stored and the date is dropped, so a
            // request at 23:59:50 carries 00:00:20.
            DateTime valid = DateTime.Now.AddSeconds(30);
            TimeSpan? validation = valid.TimeOfDay;

            int deviceId = access.refDevice.Value;

            error.Text = "Türe wird geöffnet.";
            // Multi-relay and embedded 3.7 devices get command 2 on relay 1; the duration Relais1
            // in seconds is also sent as milliseconds in a 4-byte integer, e.g. Relais1 = 3 gives
            // 3000. Without AC settings the duration, relay and arguments stay null.
            if (device.eType == (int)Brabenia.TimeCard.Types.eDeviceType.MULTIRELAY || device.eType == (int)Brabenia.TimeCard.Types.eDeviceType.EMBEDDED_3_7) {
                commandOpenDoor = 2; //Schaltausgang
                tblDEVICE_AC_SETTINGS acs = device.tblDEVICE_AC_SETTINGS.FirstOrDefault();
                if (acs != null) {
                    Param_2 = (int)acs.Relais1; // Dauer in Sekunden
                    relaiseNo = 1;
                    arguments = BitConverter.GetBytes(1000 * Param_2.Value);
                }
            } else if (device.eType == (int)Brabenia.TimeCard.Types.eDeviceType.IO_UNIT) {
                // For an IO unit the command goes to the subdevice's host device, with the relay
                // number read from the hex Address; if parsing fails, TryParse leaves address as
                // 0. The duration is fixed at 60 seconds.
                tblSUBDEVICE subDevice = timecardDB.tblSUBDEVICE.Where(t => t.refDevice == deviceId).FirstOrDefault();
                if (subDevice != null) {
                    deviceId = subDevice.refHostDevice.Value;
                    int.TryParse(subDevice.Address, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int address);
                    relaiseNo = address;
                    commandOpenDoor = 2; //Schaltausgang, IO-Unit
                    Param_2 = 60; //Dauer in Sekunden
                }
                // Without a subdevice row the command, relay and duration keep their defaults,
                // though this message is still set.
                error.Text = "Türe wird in einigen Sekunden geöffnet.";
            } else if (device.eType == (int)Brabenia.TimeCard.Types.eDeviceType.EMBEDDED_3_2) {
                // Embedded 3.2 devices get command 1 with the duration in milliseconds as
                // arguments, taken from Relais1 or defaulting to 5000.
                commandOpenDoor = 1; //Tür öffnen
                tblDEVICE_AC_SETTINGS acs = device.tblDEVICE_AC_SETTINGS.FirstOrDefault();
                if (acs != null) {
                    arguments = BitConverter.GetBytes(1000 * acs.Relais1);
                } else {
                    arguments = BitConverter.GetBytes(5000);
                }
            }
            // Pending commands of the same kind for the same device and a set Param_1 equal to
            // relaiseNo are deleted first, so a repeated request does not pile up open commands.
            foreach (tblDEVICE_COMMAND c in timecardDB.tblDEVICE_COMMAND.Where(t => t.refDevice == deviceId && t.Command == commandOpenDoor
                    && t.Param_1.HasValue && t.Param_1.Value == relaiseNo).ToList()) {
                timecardDB.Entry(c).State = System.Data.Entity.EntityState.Deleted;
            }
            DbHelper.SaveChanges(timecardDB, error, "Fehler beim Eintragen der Öffnungsanforderung", true);
            // The new command is added only if error.Code is still 0 after the deletion save.
            if (error.Code == 0) {
                tblDEVICE_COMMAND command = new tblDEVICE_COMMAND() {
                    refDevice = deviceId,
                    ExecuteTime = DateTime.Now,
                    Validation = validation,
                    Command = commandOpenDoor,
                    Param_1 = relaiseNo,
                    Param_2 = Param_2,
                    Arguments = arguments, 
                };
                timecardDB.tblDEVICE_COMMAND.Add(command);
                DbHelper.SaveChanges(timecardDB, error, "Fehler beim Eintragen der Öffnungsanforderung", true);
            }
            return Content(JsonConvert.SerializeObject(error), "application/json");
        }


        /// <summary>
        /// Reads the string two characters at a time as hex bytes; an odd trailing character is
        /// dropped by the integer division, so "0A1" gives one byte, 0x0A.
        /// </summary>
        private byte[] HexStringToByteArry(string hexString) {
            int len = hexString.Length / 2;
            byte[] HexBytes = new byte[len];
            for (int i = 0; i < len; ++i) {
                string buf = hexString.Substring(2 * i, 2);
                HexBytes[i] = Convert.ToByte(buf, 16);
            }
            return HexBytes;
        }


        /// <summary>
        /// Writes each byte as two uppercase hex digits, e.g. {0x0A, 0xFF} gives "0AFF"; an empty
        /// array gives an empty string.
        /// </summary>
        private string ByteArrayToHexString(byte[] buffer) {
            string result = string.Empty;
            for (int i = 0; i < buffer.Length; ++i) {
                result += string.Format("{0:X02}", buffer[i]);
            }
            return result;
        }


        /// <summary>
        /// Encrypts the input as raw AES-128 blocks in ECB mode without padding, so the IV plays no
        /// part and the input length must be a multiple of 16 bytes; both callers pass one 16-byte
        /// block and a 16-byte key.
        /// </summary>
        private byte[] AES_encrypt_block(byte[] plainText, byte[] Key) {
            byte[] encryptedTextBytes = new byte[plainText.Length];
            using (AesManaged aesManaged = new AesManaged()) {
                aesManaged.Mode = CipherMode.ECB;
                aesManaged.BlockSize = 128;
                aesManaged.KeySize = 128;
                aesManaged.Padding = PaddingMode.None;
                aesManaged.Key = Key;
                ICryptoTransform encryptor = aesManaged.CreateEncryptor(aesManaged.Key, aesManaged.IV);
                encryptor.TransformBlock(plainText, 0, plainText.Length, encryptedTextBytes, 0);
            }
            return encryptedTextBytes;
        }


        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.AC_DOOR_OPENER, Operations = Operation.FUNCTION_CREATE)]
        public ActionResult GenerateKey(int personid, string key, string key_encr) {
            ErrorResultView error = new ErrorResultView() { Code = 0, Text = "Die PIN wurde erfolgreich erstellt." };

            // The session's Webclient rights SPECIAL_2 and SPECIAL_4 widen the set of persons this
            // user may create a PIN for; the person must be in that set before anything else is
            // checked.
            Webclient webClient = Session["Webclient"] as Webclient;
            bool allowAllPersons = webClient.IsFunctionAllowed(Function.AC_DOOR_OPENER, Operation.FUNCTION_SPECIAL_2);
            bool allowAllEmployees = webClient.IsFunctionAllowed(Function.AC_DOOR_OPENER, Operation.FUNCTION_SPECIAL_4);
            List<int> allowedPersons = DbHelper.GetAllowedPersons(timecardDB, allowAllPersons, allowAllEmployees, false);
            if (!allowedPersons.Contains(personid)) {
                error.Code = 11;
                error.Text = "Sie haben nicht das Recht eine PIN für diese Person zu erstellen.";
                return Content(JsonConvert.SerializeObject(error), "application/json");
            }

            tblPERSON person = timecardDB.tblPERSON.Where(t => t.Id == personid).FirstOrDefault();
            if (person == null) {
                error.Code = 10;
                error.Text = "Diese Person existiert nicht.";
                return Content(JsonConvert.SerializeObject(error), "application/json");
            }
            tblACCESS_KEY ak = timecardDB.tblACCESS_KEY.Where(t => t.refPerson == personid && t.eType == 3).FirstOrDefault();
            if (ak == null) {
                // The key name "PIN", surname and first name is cut to 25 characters and then made
                // unique among PIN keys by appending " 1", " 2" and so on, e.g. a second "PIN X Y"
                // becomes "PIN X Y 1".
                String keyName = "PIN " + person.Surname + " " + person.Firstname;
                if (keyName.Length > 25) {
                    keyName = keyName.Substring(0, 25);
                }
                String keyNameFull = keyName;
                int i = 0;
                while (timecardDB.tblACCESS_KEY.Where(t => t.AccessKey == keyNameFull && t.eType == 3).Any()) {
                    ++i;
                    keyNameFull = keyName + " " + i;
                }
                ak = new tblACCESS_KEY() {
                    refPerson = personid,
                    eType = 3,
                    AccessKey = keyNameFull,
                    Name = null,
                    State = 0,
                    ValidFrom = DateTime.Now,
                    ValidTo = null,
                };
                timecardDB.tblACCESS_KEY.Add(ak);
            }
            // Existing PIN rows of the key are deleted, so the key keeps a single PIN holding the
            // plain and encrypted values exactly as the client sent them. An existing key keeps
            // its State and validity dates.
            foreach (ltblACCESS_PIN c in ak.ltblACCESS_PIN.ToList()) {
                timecardDB.Entry(c).State = System.Data.Entity.EntityState.Deleted;
            }
            ltblACCESS_PIN pin = new ltblACCESS_PIN() {
                refAccessKey = ak.Id,
                Key = key,
                KeyEncrypted = key_encr,
                Created = DateTime.Now,
                Challenge = null,
                ChallengeTime = null,
                FailedPins = 0,
            };
            timecardDB.ltblACCESS_PIN.Add(pin);
            DbHelper.SaveChanges(timecardDB, error, "Fehler beim Eintragen der PIN.", true);

            return Content(JsonConvert.SerializeObject(error), "application/json");
        }
    }
}
