/*
 * Imports master data records posted as JSON, creating everything inside one database transaction.
 * For each person it adds a person row, plus optional department membership, access key,
 * time-recording employee role with carryover balances, a time-recording profile and a login
 * account. ImportPersons saves each person twice: first to obtain its database Id, then after
 * UpdatePersonProfile and the other steps have attached related rows. Logins are queued in a
 * dictionary keyed by person Id and created through a stored procedure only after every person is
 * saved. Any failure rolls back the whole batch and returns an ErrorResultView serialized as JSON;
 * success commits and lists the generated passwords in the result text.
 */
using Newtonsoft.Json;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Objects;
using System.Globalization;
using System.Linq;
using System.Web.Http;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// Requests must pass BrabeniaAuthorize; both methods work through the inherited timecardDB
    /// context and log.
    /// </summary>
    [BrabeniaAuthorize]
    public class ImportPersonsApiController : TcDbController
    {
        /// <summary>
        /// Importiert Stammdaten aus einer anderen Software.
        /// </summary>
        /// <returns>Code 0, wenn Datenimport erfolgreich</returns>
        [TcUserAuthorizationFilter(Function = Function.personnelData, Operations = Operation.New)]
        [System.Web.Mvc.HttpPost]
        public ActionResult ImportPersons([FromBody] List<ImportPersonView> persons)
        {
            // The result starts as success (Code 0) and is the single object returned on every
            // path. DbHelper.SaveChanges writes into it, and after each save the method treats a
            // Code greater than zero as a failed save.
            ErrorResultView result = new ErrorResultView { Code = 0, Text = "Die Stammdaten wurden importiert." };

            log.Fatal("Stammdatenimport gestartet.");

            // Erstellen Sie ein Wörterbuch, um die tblPERSON.Id und den Benutzernamen für die zu erstellenden Benutzeraccounts zu speichern.
            Dictionary<int, string> userToCreate = new Dictionary<int, string>();

            // starte transaction
            using (var dbTransaction = timecardDB.Database.BeginTransaction())
            {
                // Every early return inside this block calls Rollback first. Any exception not
                // handled locally, including a FormatException from parsing a carryover value,
                // ends in the catch below with Code 99, so nothing from a partly imported batch is
                // committed.
                try
                {
                    // Stammdaten importieren
                    int counter = 0;
                    // A null list makes the foreach throw a NullReferenceException, which the
                    // outer catch reports as Code 99; an empty list commits nothing and reports 0
                    // persons.
                    foreach (var personData in persons)
                    {
                        // Wenn es eine Personalnummer und einen Vornamen und einen Nachnamen gibt, 
                        // können die Stammdaten importiert werden.
                        if (personData.PersonNo != null && !string.IsNullOrEmpty(personData.Firstname) && !string.IsNullOrEmpty(personData.Lastname))
                        {
                            // counter only counts accepted entries and is used solely for the
                            // success message.
                            counter = counter + 1;
                            // prüfen, ob Personalnummer schon existiert.
                            var person = (timecardDB.tblPERSON.Where(p => p.PersonalNo == personData.PersonNo)).FirstOrDefault();

                            // A duplicate personnel number aborts the entire batch, not just this
                            // entry, so persons already saved earlier in the loop are rolled back
                            // as well.
                            if (person != null)
                            {
                                // abbrechen, wenn Person mit der Personalnummer schon existiert
                                string err = "Eine Person mit der Personalnummer: " + personData.PersonNo.ToString() + " ist schon vorhanden, die Person wird nicht importiert.";
                                log.Fatal(err);
                                result.Text = err;
                                result.Code = (int)ErrorEnum.savePersonDatDublicate;
                                // Id is reset to 0 so the response does not carry the Id of a
                                // person saved earlier in this request, whose row is being rolled
                                // back.
                                result.Id = 0;
                                dbTransaction.Rollback();
                                return Content(JsonConvert.SerializeObject(result), "application/json");
                            }

                            // die Person ist nicht vorhanden, neue tblPerson anlegen
                            log.Fatal("Der Mitarbeiter mit der Personalnummer: " + personData.PersonNo.ToString() + " wird neu angelegt.");
                            person = new tblPERSON();

                            person.PersonalNo = personData.PersonNo == null ? (long?)null : personData.PersonNo.Value;

                            person.Firstname = personData.Firstname;
                            person.Surname = personData.Lastname;
                            // Optional fields are copied only when supplied; otherwise the entity
                            // keeps its default values.
                            if (personData.Sex != null)
                            {
                                person.Sex = personData.Sex;
                            }
                            if (personData.Title != null)
                            {
                                person.Title = personData.Title;
                            }
                            if (personData.Birthname != null)
                            {
                                person.Birthname = personData.Birthname;
                            }
                            if (personData.NamePrefix != null)
                            {
                                person.NamePrefix = personData.NamePrefix;
                            }
                            if (personData.Birthday != null)
                            {
                                person.Birthday = personData.Birthday;
                            }

                            timecardDB.tblPERSON.Add(person);
                            // This first save makes the database assign person.Id, which result.Id
                            // and the userToCreate queue need further down. Rows attached to the
                            // person after this point are written by the second SaveChanges.
                            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Speichern der Personendaten: " + person.Firstname + ", " + person.Surname, true);
                            if (result.Code > 0)
                            {
                                log.Fatal(result.Text);
                                dbTransaction.Rollback();
                                return Content(JsonConvert.SerializeObject(result), "application/json");
                            }
                            // person.Id is valid here because of the save above; result.Id is
                            // overwritten for every person, so on success it holds the Id of the
                            // last imported person.
                            result.Id = person.Id;

                            // Abteilungsmitgliedschaft
                            // Bei Abteilungsdaten verfahren wir lt. Konzept wie folgt, wenn eine Gruppe mit entsprechendem Namen nicht vorhanden ist,
                            // passiert auch gar nichts mit den Abteilungsdaten, die können im Admintool nachtraglich gepflegt werden.
                            var tblGROUP = (timecardDB.tblGROUP.Where(t => t.Name == personData.Department && t.Department)).FirstOrDefault();
                            // A membership is created only for a group flagged as department whose
                            // name equals Department. It is attached through the navigation
                            // collection, valid from today, and stored by the second save.
                            if (tblGROUP != null)
                            {
                                // Gruppenmitgliedschaft anlegen
                                ltblPERSON_GROUPS member = new ltblPERSON_GROUPS
                                {
                                    refGroup = tblGROUP.Id,
                                    IsDefault = false,
                                    Leader = false,
                                    ValidFrom = DateTime.Today
                                };
                                person.ltblPERSON_GROUPS.Add(member);
                            }

                            // check if Ausweisnumer exits
                            var keyExists = timecardDB.tblACCESS_KEY.Where(t => t.AccessKey == personData.AccessKey).Any();
                            // A matching key in tblACCESS_KEY stops the entire batch with
                            // accessKeyError and rolls back every person of this request. A new
                            // key is created only when no match exists and AccessKey is supplied.
                            if (keyExists)
                            {
                                string err = "Es existiert bereits ein Mitarbeiter mit dieser Ausweisnummer: " + personData.AccessKey.ToString() + ". Die Ausweisnummer wird nicht übernommen.";
                                log.Fatal(err);
                                result.Code = (int)ErrorEnum.accessKeyError;
                                result.Text = err;
                                dbTransaction.Rollback();
                                return Content(JsonConvert.SerializeObject(result), "application/json");
                            }
                            else if (personData.AccessKey != null)
                            {
                                // make a new accesskey with ValidFrom=today
                                tblACCESS_KEY key = new tblACCESS_KEY
                                {
                                    eType = (short)KeyType.access,

                                    ValidFrom = DateTime.Now,
                                    AccessKey = personData.AccessKey
                                };

                                // The key is stored as access type with ValidFrom set to the
                                // current time including the clock time, and is written by the
                                // second save.
                                person.tblACCESS_KEY.Add(key);
                            }

                            // Es wird nur dann eine Zeiterfassungsrolle angelegt, wenn ein Eintrittsdatum übergeben wird.
                            if (personData.RecordingBegin != null)
                            {
                                // Inside this branch RecordingBegin is never null, so its
                                // DateTime.Now fallback is not reached; DateOfEntry falls back to
                                // now when no EntryDate is passed. The employee object is attached
                                // to the person only after the licence check below succeeds.
                                var tblEMPLOYEE = new tblEMPLOYEE
                                {
                                    // lizenzrelevante Aktion, nur Mitarbeiter mit UseEmployeeLicense =true (ZE/ZEZA) erhalten eine Lizenz
                                    UseEmployeeLicense = true,

                                    DateOfEntry = personData.EntryDate != null ? personData.EntryDate.Value : DateTime.Now,
                                    RecordingBegin = personData.RecordingBegin != null ? personData.RecordingBegin.Value : DateTime.Now
                                };

                                // Erstellen Sie einen Datensatz für das Gleitzeitsaldo
                                int accountCalculationFlex = (int)eCalculation.flexiTime;
                                // A flexitime account is attached whenever a recording begin is
                                // given, even without a carryover value. The account is dated
                                // today, while its balance rows are dated at RecordingBegin.
                                tblCALC_ACCOUNT accountCarryOverFlex = new tblCALC_ACCOUNT
                                {
                                    // Gleitzeitsaldo Berechnungstyp
                                    refCalculation = accountCalculationFlex,
                                    // gleicher Tag wie Importdatum
                                    CalculateDate = DateTime.Today
                                };
                                person.tblCALC_ACCOUNT.Add(accountCarryOverFlex);

                                // ÜbertagGleitzeit
                                if (personData.FlexitimeCarryover != null)
                                {
                                    // Get value of Flextime in seconds
                                    tblCALC_ACC_BALANCE accountCarryOverValueFlex = new tblCALC_ACC_BALANCE
                                    {
                                        // Mitarbeiterbeginn als Startdatum für Gleitzeitsaldo
                                        BalanceDate = tblEMPLOYEE.RecordingBegin,
                                        Value = 3600 * (float.Parse(personData.FlexitimeCarryover, CultureInfo.InvariantCulture)),
                                        Reason = "Übertrag Gleitzeit",
                                        ManualChange = true,
                                        AddToTotal = true,
                                        Created = DateTime.Now,
                                        refCreator = DbHelper.GetCurrentPersonId(timecardDB)
                                    };
                                    // The carryover string is read as hours in invariant culture
                                    // and stored in seconds: "1.5" gives 3600 * 1.5 = 5400. A
                                    // string that is not a number throws, and the outer catch
                                    // rolls back the batch. refCreator is the person behind the
                                    // current login.
                                    accountCarryOverFlex.tblCALC_ACC_BALANCE.Add(accountCarryOverValueFlex);
                                }

                                // ÜbertagUrlaub
                                if (personData.HolidayCarryover != null)
                                {
                                    // Erstellen Sie einen Datensatz für das Urlaubssaldo
                                    int accountCalculation = (int)eCalculation.holiday;
                                    // Unlike the flexitime account, the holiday account exists
                                    // only when a holiday carryover is sent.
                                    tblCALC_ACCOUNT accountCarryOver = new tblCALC_ACCOUNT
                                    {
                                        // Urlaubssaldo Berechnungstyp
                                        refCalculation = accountCalculation,
                                        // gleicher Tag wie Importdatum
                                        CalculateDate = DateTime.Today
                                    };
                                    person.tblCALC_ACCOUNT.Add(accountCarryOver);

                                    // get value of ÜbertagUrlaub in days
                                    tblCALC_ACC_BALANCE accountCarryOverValue = new tblCALC_ACC_BALANCE
                                    {
                                        // Mitarbeiterbeginn als Startdatum für Urlaubssaldo
                                        BalanceDate = tblEMPLOYEE.RecordingBegin,
                                        Value = -float.Parse(personData.HolidayCarryover, CultureInfo.InvariantCulture),
                                        Reason = "Übertrag Urlaubstage",
                                        ManualChange = true,
                                        AddToTotal = true,
                                        Created = DateTime.Now,
                                        refCreator = DbHelper.GetCurrentPersonId(timecardDB)
                                    };
                                    // The holiday carryover is given in days and stored negated,
                                    // so "10" becomes a balance value of -10. Like the flexitime
                                    // value, it is dated at RecordingBegin and flagged as a manual
                                    // change added to the total.
                                    accountCarryOver.tblCALC_ACC_BALANCE.Add(accountCarryOverValue);
                                }

                                // The stored procedure returns the number of free Timerecording
                                // licences through this output parameter. It is queried once for
                                // each person that is to get an employee role.
                                var freeEmployeeLic = new ObjectParameter("count", typeof(int));
                                try
                                {
                                    timecardDB.uspGetFreeLics("Timerecording", freeEmployeeLic);
                                    // With at least one free licence the role is attached and
                                    // written by the second save. With none, the person cannot get
                                    // a role and the whole batch is rolled back with
                                    // noFreeLicences.
                                    if ((int)freeEmployeeLic.Value > 0)
                                    {
                                        // Zeiterfassungsrolle anlegen
                                        person.tblEMPLOYEE.Add(tblEMPLOYEE);
                                    }
                                    else
                                    {
                                        string err = "Für die Person mit der Personalnummer: " + personData.PersonNo + "kann keine Zeiterfassungsrolle angelegt werden, da keine Lizenz verfügbar ist.";
                                        log.Fatal(err);
                                        result.Code = (int)ErrorEnum.noFreeLicences;
                                        result.Text = err;
                                        dbTransaction.Rollback();
                                        return Content(JsonConvert.SerializeObject(result), "application/json");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure of the licence query itself is reported with its
                                    // own code, distinct from an exhausted licence count, and
                                    // again undoes the whole import.
                                    result.Code = (int)ErrorEnum.erroCheckingfLicences;
                                    result.Text = "Die Anzahl der noch vorhandenen Lizenzen kann nicht abgefragt werden: " + ex.Message;
                                    log.Fatal("Für die Person mit der Personalnummer: " + personData.PersonNo + "kann keine Zeiterfassungsrolle angelegt werden, da die Lizenzen nicht geprüft werden können: " + ex.Message);
                                    dbTransaction.Rollback();
                                    return Content(JsonConvert.SerializeObject(result), "application/json");
                                }
                            }
                            else
                            {
                                // Without a recording begin the person is still imported, and only
                                // the employee role and the carryover accounts are skipped. This
                                // is logged, not reported as an error.
                                log.Fatal("Für die Person mit der Personalnummer: " + personData.PersonNo + " wurde keine Zeiterfassungsrolle angelegt, da kein Eintrittsdatum übergeben wurde.");
                            }

                            // Profil anlegen
                            int holidays = personData.Holidays ?? 0;
                            // Missing profile names become empty strings. A missing holiday count
                            // becomes 0, which is then the leave entitlement of a newly created
                            // holiday schedule.
                            string trProfile = personData.TimeRecordingProfile ?? string.Empty;
                            string holidayProfile = personData.HolidayProfile ?? string.Empty;

                            // UpdatePersonProfile only attaches entities. They are written by the
                            // SaveChanges below, so the call must come before that save.
                            UpdatePersonProfile(timecardDB, person, holidays, trProfile, holidayProfile);

                            // A login is optional. When one is given, it must not already exist in
                            // tblUSER; otherwise the whole import is undone with
                            // selectedUserExists.
                            if (!string.IsNullOrEmpty(personData.LoginName))
                            {
                                // Benutzername darf nicht schon existieren
                                bool loginNameExists = timecardDB.tblUSER.Where(u => u.UserName == personData.LoginName).Any();
                                // No account is created yet. The person Id saved earlier is queued
                                // with the login name and processed after the loop, once every
                                // person and profile is stored.
                                if (!loginNameExists)
                                {
                                    // Benutzer im TIMECARD anlegen
                                    userToCreate.Add(person.Id, personData.LoginName);
                                }
                                else
                                {
                                    string err = "Für die Person: " + personData.Firstname + ", " + personData.Lastname + " kann kein Benutzer anlgelegt werden, da der Benutzername " + personData.LoginName + " schon vergeben ist. Keine Daten werden übernommen, alle Änderungen werden rückgängig gemacht.";
                                    log.Fatal(err);
                                    result.Code = (int)ErrorEnum.selectedUserExists;
                                    result.Text = err;
                                    dbTransaction.Rollback();
                                    return Content(JsonConvert.SerializeObject(result), "application/json");
                                }
                            }

                            // The second save writes everything attached since the first one:
                            // membership, access key, employee role, accounts and balances, and
                            // profile schedules. A failure here undoes the whole batch.
                            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Speichern des Zeiterfassungsprofils: " + person.Firstname + " " + person.Surname + ". Keine Daten werden übernommen, alle Änderungen werden rückgängig gemacht.", true);
                            if (result.Code > 0)
                            {
                                log.Fatal(result.Text);
                                dbTransaction.Rollback();
                                return Content(JsonConvert.SerializeObject(result), "application/json");
                            }

                        }
                    }

                    // Benutzeraccounts im TIMECARD anlegen
                    string passwords = string.Empty;
                    // This loop runs only after every person was saved, so each entry.Key refers
                    // to a person row that exists inside the still open transaction.
                    foreach (KeyValuePair<int, string> entry in userToCreate)
                    {
                        try
                        {
                            // A fresh 12-character password is generated for each account and
                            // passed to the stored procedure along with the person Id and login
                            // name.
                            string password = TcCore.utils.RandomDomainsavePasswordGenerator.GetSavePassword(12);
                            timecardDB.uspAddOrUpdateUser(entry.Key, entry.Value, password, null, DateTime.Now, null, false, true, false, null, null, true);
                            // Each successful account appends " login: password" to the string
                            // that is later added to the success text.
                            passwords += " " + entry.Value + ": " + password;
                        }
                        catch (Exception exUser)
                        {
                            string err = "Fehler beim Hinzufügen des timeCard Benutzers " + entry.Value + ": ";
                            var innerEx = exUser;
                            // The loop walks to the innermost exception, and that message is what
                            // gets logged and returned.
                            while (innerEx.InnerException != null)
                            {
                                innerEx = innerEx.InnerException;
                            }
                            err += innerEx.Message;
                            log.Fatal(err);
                            result.Code = (int)ErrorEnum.userCreationError;
                            result.Text = err;
                            dbTransaction.Rollback();
                            return Content(JsonConvert.SerializeObject(result), "application/json");
                        }
                    }

                    // Erfolgsmeldung erstellen
                    if (counter == 1)
                    {
                        // Exactly one person gets the singular text. Any other count, including 0,
                        // uses the plural form; for example, 3 gives "Die Stammdaten von 3
                        // Personen wurden importiert."
                        result.Text = "Die Stammdaten von einer Person wurden importiert.";
                    }
                    else
                    {
                        result.Text = "Die Stammdaten von " + counter.ToString() + " Personen wurden importiert.";
                    }
                    if (userToCreate.Any())
                    {
                        // The generated passwords are returned only in this response text,
                        // appended after the count message.
                        result.Text += " Die Kennwörter zum ersten Anmelden der timeCard Benutzer:" + passwords;
                    }
                    // The commit happens only after all persons and all accounts succeeded; every
                    // error path before it has already rolled back.
                    dbTransaction.Commit();
                }
                catch (Exception ex)
                {
                    // This catches anything not handled above, such as a failing query or an
                    // unparsable carryover, and reports the fixed code 99 with the exception
                    // message.
                    log.Fatal("Fehler bei dem Import von Personen ist aufgetreten. " + ex.Message);
                    dbTransaction.Rollback();
                    result.Code = 99;
                    result.Text = "Fehler bei dem Import von Personen ist aufgetreten. " + ex.Message;
                }
            }
            // Success and the generic failure both reach this return; the specific failures
            // returned earlier with their own codes.
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Legt das Zeiterfassungsprofil an oder aktualisiert es.
        /// </summary>
        /// <param name="ctx">Datenbankcontext</param>
        /// <param name="person">Person, für die Zeiterfassungsprofil angelegt oder aktualisiert wird</param>
        /// <param name="numberOfHolidays">Anzahl der Urlaubstage laut Urlaubsprofil</param>
        /// <param name="trProfile">Name des Zeiterfassungsprofils, dessen Einstellungen übernommen werden</param>
        /// <param name="holidayProfile">Name des Urlaubsprofils, dessen Einstellungen übernommen werden</param>
        private void UpdatePersonProfile(ContextTIMECARD ctx, tblPERSON person, int numberOfHolidays, string trProfile, string holidayProfile)
        {
            // Zeiterfassungsprofil anlegen falls notwendig
            var trProf = DbHelper.GetTRecProfile((TIMECARDEntities)ctx, person, DateTime.Today);

            // GetTRecProfile is asked for the profile valid today. When it finds none, a new
            // profile is attached to the person, and the checks below add each missing schedule to
            // it.
            if (trProf == null)
            {
                trProf = new tblTREC_PROFILE();
                person.tblTREC_PROFILE.Add(trProf);
            }

            // Profilname
            var nameScheduleTR = (from s in trProf.tblSCHEDULE
                                  where s.eScheduleTask == (short)eScheduleTask.nameProfile
                                  select s).LastOrDefault();
            // Each schedule type is looked up by task and created only when absent, so an existing
            // profile keeps its schedules and their assignments. New schedules all get the same
            // fixed ValidFrom date.
            if (nameScheduleTR == null)
            {
                nameScheduleTR = new tblSCHEDULE
                {
                    Created = DateTime.Now,
                    ValidFrom = new DateTime(2018, 1, 1),
                    eScheduleTask = (short)eScheduleTask.nameProfile
                };
                trProf.tblSCHEDULE.Add(nameScheduleTR);

                // Urlaubsprofil zuordnen
                var holidayProf = timecardDB.tblHOLIDAY_PROFILE.Where(t => t.Name == holidayProfile).FirstOrDefault();
                // A holiday profile is assigned only when the name schedule is new. A name without
                // a match falls back to the id from GetDefaultHolidayProfile, and if that id
                // matches no row either, no holiday profile is linked. These lookups use
                // timecardDB rather than ctx.
                if (holidayProf != null)
                {
                    nameScheduleTR.tblHOLIDAY_PROFILE.Add(holidayProf);
                }
                else // Standard Urlaubsprofil zuordnen
                {
                    int defaultHolProfId = DbHelper.GetDefaultHolidayProfile((TIMECARDEntities)timecardDB);
                    var defaultHolProf = timecardDB.tblHOLIDAY_PROFILE.Where(t => t.Id == defaultHolProfId).FirstOrDefault();
                    if (defaultHolProf != null)
                    {
                        nameScheduleTR.tblHOLIDAY_PROFILE.Add(defaultHolProf);
                    }
                }
            }

            // Zeiterfassungsprofil
            var profileScheduleTR = (from s in trProf.tblSCHEDULE
                                     where s.eScheduleTask == (short)eScheduleTask.workingProfile
                                     select s).LastOrDefault();
            if (profileScheduleTR == null)
            {
                profileScheduleTR = new tblSCHEDULE
                {
                    Created = DateTime.Now,
                    ValidFrom = new DateTime(2018, 1, 1),
                    eScheduleTask = (short)eScheduleTask.workingProfile
                };
                trProf.tblSCHEDULE.Add(profileScheduleTR);

                tblWORKING_PROFILE profile = null;

                // Wenn ein mögliches Zeiterfassungsprofil definiert wurde, wird dieses bei den Personenprofilformularen verwendet.
                if (!string.IsNullOrEmpty(trProfile))
                {
                    profile = timecardDB.tblWORKING_PROFILE.Where(t => t.Name == trProfile).FirstOrDefault();
                }
                // Wenn kein Zeiterfassungsprofil definiert wurde, oder das definierte nicht gefunden wurde, wird das erste vorhandene Zeiterfassungsprofil verwendet.
                if (profile == null)
                {
                    // The lookup order is the named working profile, then whichever row
                    // FirstOrDefault returns from the unordered table. If the table is empty, the
                    // schedule stays without a working profile.
                    profile = timecardDB.tblWORKING_PROFILE.FirstOrDefault();
                }

                if (profile != null)
                {
                    profileScheduleTR.tblWORKING_PROFILE.Add(profile);
                }
            }

            // Abwesenheitsanspruch Rufbereitschaft
            var standbyRecordsRight = (from s in trProf.tblSCHEDULE
                                       where s.eScheduleTask == (short)eScheduleTask.standBy
                                       select s).LastOrDefault();
            if (standbyRecordsRight == null)
            {
                standbyRecordsRight = new tblSCHEDULE()
                {
                    Created = DateTime.Now,
                    ValidFrom = new DateTime(2018, 1, 1),
                    eScheduleTask = (short)eScheduleTask.standBy
                };
                // A newly created standby schedule always grants the right; an existing standby
                // schedule is left untouched.
                trProf.tblSCHEDULE.Add(standbyRecordsRight);

                // Anspruch = 1 (JA)
                standbyRecordsRight.ltblSCHEDULE_INT.Add(new ltblSCHEDULE_INT { Value = 1 });
            }

            // Urlaub
            var holidayScheduleTR = (from s in trProf.tblSCHEDULE
                                     where s.eScheduleTask == (short)eScheduleTask.holiday
                                     select s).LastOrDefault();
            if (holidayScheduleTR == null)
            {
                holidayScheduleTR = new tblSCHEDULE
                {
                    Created = DateTime.Now,
                    ValidFrom = new DateTime(2018, 1, 1),
                    eScheduleTask = (short)eScheduleTask.holiday
                };
                trProf.tblSCHEDULE.Add(holidayScheduleTR);

                // The entitlement is numberOfHolidays as current-year leave, with the first-at
                // type set to year. When the import passed no value, it is 0 days.
                holidayScheduleTR.ltblSCHEDULE_LEAVE.Add(new ltblSCHEDULE_LEAVE
                {
                    Leave = numberOfHolidays,
                    eType = (short)eHolidayTimeType.currentYear,
                    eFirstAt = (short)eFirstAt.year
                }
                );
            }

            // Berechnungen SP10
            var calculationScheduleTR = (from s in trProf.tblSCHEDULE
                                         where s.eScheduleTask == (short)eScheduleTask.calculations
                                         select s).LastOrDefault();
            if (calculationScheduleTR == null)
            {
                calculationScheduleTR = new tblSCHEDULE
                {
                    Created = DateTime.Now,
                    ValidFrom = new DateTime(2018, 1, 1),
                    eScheduleTask = (short)eScheduleTask.calculations
                };
                trProf.tblSCHEDULE.Add(calculationScheduleTR);

                // One multiple record groups the calculation links shown for this profile.
                tblSCHEDULE_MULTIPLE multi = new tblSCHEDULE_MULTIPLE();
                calculationScheduleTR.tblSCHEDULE_MULTIPLE.Add(multi);

                // A calculation is linked only when both its name and its id match, so a row whose
                // name differs is not linked. At most two links are added: flexitime and holiday.
                var calcFlex = timecardDB.tblCALCULATION.Where(s => s.Name == "Gleitzeit" && s.Id == (short)eCalculation.flexiTime).FirstOrDefault();
                var calcHoliday = timecardDB.tblCALCULATION.Where(s => s.Name == "Urlaub" && s.Id == (short)eCalculation.holiday).FirstOrDefault();
                if (calcFlex != null)
                {
                    multi.ltblSCHEDULE_CALCULATION.Add(new ltblSCHEDULE_CALCULATION
                    {
                        refCalculation = calcFlex.Id,
                        Show = true
                    });
                }
                if (calcHoliday != null)
                {
                    multi.ltblSCHEDULE_CALCULATION.Add(new ltblSCHEDULE_CALCULATION
                    {
                        refCalculation = calcHoliday.Id,
                        Show = true
                    });
                }

            }

        }

    }
}
