/*
 * Imports one person's master data from a posted ImportView row and answers with an
 * ErrorResultView serialized as JSON. It finds the target person by Id or personnel number,
 * creates a new tblPERSON when none matches, validates the row, and then writes only the field
 * blocks selected by importData.Changes. Inside each block a column is written only when
 * ActiveColumns marks it as present. Most failures set a numeric Code, append a German message and
 * return at once. DbHelper.SaveChanges runs at several points, so data saved before a later
 * failure stays saved, and the user and settings steps run only after the person is stored.
 */
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.WebPages;
using System.Data.Entity.Core.Objects;
using TcCore.ExchangeSync;
using Common.Logging;
using Newtonsoft.Json;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class ImportController : TcDbController
    {
        /// <summary>
        /// Only POST requests reach this action, and the filter requires the execute right on the
        /// person master-data import function before the body runs.
        /// </summary>
        [HttpPost()]
        [TcUserAuthorizationFilter(Function = Function.Personen_Stammdatenimport, Operations = Operation.Ausführen)]
        public ActionResult UpdatePerson(ImportView importData)
        {
            // The session client is read only for its user name, which is compared further down to
            // stop the caller from changing their own login data through the import.
            var webclient = HttpContext.Session["Webclient"] as Webclient;
            // The text starts with the person's first and last name, so every message appended
            // with += names the row. A few branches assign with = instead and replace this prefix,
            // for example codes 45, 44, 48, 47, 59 and 58.
            var result = new ErrorResultView { Code = 0, Text = "Person " + importData.Firstname + " " + importData.Lastname + ": "};
            var isNewPerson = false;
            // ValidFrom from the row is used only when its column is active and a value was sent,
            // and its time part is dropped, so 14:30 on a day becomes midnight of that day. In
            // every other case the key date is today.
            if (importData.ActiveColumns.TryGetValue("ValidFrom", out var colValidFrom) && colValidFrom && importData.ValidFrom != null)
            {
                importData.ValidFrom = importData.ValidFrom.Value.Date;
            }
            else importData.ValidFrom = DateTime.Today;
            // showGroupsFrom is the key date for department, group and carry-over changes. The
            // employment block below can move it forward to RecordingBegin, and it must be final
            // before those blocks run.
            var showGroupsFrom = importData.ValidFrom.Value;
            tblPERSON person = null;

            // Admin may not be changed
            if (importData.Id == 1)
            {
                // Id 1 is refused before any lookup. The person queries below also exclude Id 1,
                // so a row can never resolve to that account through its personnel number either.
                result.Code = 42;
                result.Text += "Der Administrator TcAdmin darf nicht geändert werden).";
                return Content(JsonConvert.SerializeObject(result), "application/json");

            }

            // Check if person is locked.
            if (DbHelper.IsUserLocked(timecardDB, importData.Id))
            {
                // A locked person is refused with code 88 before any setting or person row is
                // read, so nothing about that person is touched.
                result.Code = 88;
                result.Text += "Die Stammdaten dieser Person können nicht verändert werden.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // employeeIdAlpha selects textual personnel numbers (PersonalNoAlpha) over numeric
            // ones (PersonalNo). The setting's key name comes from the first row of
            // viewSettingsKeyname. A missing setting row or a null BooleanValue keeps the numeric
            // mode.
            var employeeIdAlpha = false;
            var keyEmployeeIdAlpha = timecardDB.viewSettingsKeyname.FirstOrDefault().KeyEmployeeIdAlpha;
            var employeeIdAlphaSetting = timecardDB.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyEmployeeIdAlpha));
            if (employeeIdAlphaSetting != null && employeeIdAlphaSetting.BooleanValue != null) employeeIdAlpha = employeeIdAlphaSetting.BooleanValue.Value;

            // isExistingPerson becomes true only when an Id was sent. A person found through the
            // personnel number keeps it false, so that person is neither created again nor has its
            // personnel number rewritten by the update branch.
            var isExistingPerson = false;
            if (importData.Id > 0)
            {
                // existing Person
                person = (from t in timecardDB.tblPERSON 
                          where t.Id == (importData.Id) && t.Id != 1 
                          select t).FirstOrDefault();
                // The flag is set even when no row matches the Id. person then stays null and the
                // creation branch below runs instead, so an unknown Id produces a new person.
                isExistingPerson = true;
            }
            else if (!string.IsNullOrEmpty(importData.PersonalNo))
            {
                // Search PersonalNo
                if (employeeIdAlpha)
                {
                    // In alpha mode the exact text is tried first. The numeric fallback below
                    // still runs when nothing matches. For example, "007" with no alpha match
                    // parses to 7 and can find PersonalNo 7.
                    person = (from t in timecardDB.tblPERSON where t.PersonalNoAlpha == importData.PersonalNo && t.Id != 1 select t).FirstOrDefault();
                }   
                if (person == null)
                {
                    int pn;
                    // Text that is not an integer and has no alpha match leaves person null, which
                    // leads to creating a new person.
                    if (int.TryParse(importData.PersonalNo, out pn))
                        person = (from t in timecardDB.tblPERSON where t.PersonalNo == pn && t.Id != 1 select t).FirstOrDefault();
                }
            }

            if (person == null)
            {
                // neue Person anlegen
                isNewPerson = true;

                // A new person is attached to the region with the lowest Id. With an empty region
                // table FirstOrDefault yields 0.
                var firstregion = (from t in timecardDB.tblREGION orderby t.Id select t.Id).FirstOrDefault();
                person = new tblPERSON { refRegion = firstregion };

                if (!string.IsNullOrEmpty(importData.PersonalNo))
                {
                    // A failed parse leaves pn at 0, and only numbers above 1 are checked against
                    // numeric duplicates. For example, "A12" is checked only as text, while "12"
                    // is checked both as text and as number 12.
                    int.TryParse(importData.PersonalNo, out var pn);
                    if (employeeIdAlpha)
                    {
                        // In alpha mode the text must not exist as PersonalNoAlpha on any person.
                        // This query has no Id exclusion, which is safe here because the new
                        // person is not stored yet.
                        if (timecardDB.tblPERSON.Any(a => a.PersonalNoAlpha == importData.PersonalNo))
                        {
                            result.Code = 45;
                            result.Text = "Die Personalnummer ist bereits vergeben.";
                            return Content(JsonConvert.SerializeObject(result), "application/json");
                        }
                        // The same number must also be free as a numeric PersonalNo, so an alpha
                        // "12" cannot coexist with a numeric 12 on another person.
                        if (pn > 1)
                        {
                            if (timecardDB.tblPERSON.Any(a => a.PersonalNo == pn))
                            {
                                result.Code = 44;
                                result.Text = "Die Personalnummer ist bereits vergeben.";
                                return Content(JsonConvert.SerializeObject(result), "application/json");
                            }
                        }
                        // Alpha mode stores only the text and clears the numeric column.
                        person.PersonalNo = null;
                        person.PersonalNoAlpha = importData.PersonalNo;
                    }
                    else
                    {
                        if (pn > 1)
                        {
                            // person.Id is still 0 for the unsaved new person, so the Id exclusion
                            // removes no stored row and any match is a real duplicate.
                            if (timecardDB.tblPERSON.Any(t => t.PersonalNo == pn && t.Id != person.Id))
                            {
                                result.Code = 46;
                                result.Text += "Die Personalnummer wurde bereits vergeben (geänderte Person).";
                                return Content(JsonConvert.SerializeObject(result), "application/json");
                            }

                            // Numeric mode stores only numbers above 1. "1", "0" and non-numeric
                            // text all end up as null, and the alpha column is always cleared.
                            person.PersonalNo = pn;
                        }
                        else
                            person.PersonalNo = null;
                        person.PersonalNoAlpha = null;
                    }
                }
                // Adding the entity to the set makes it part of the next SaveChanges. Everything
                // attached later through its navigation collections is inserted together with it.
                timecardDB.tblPERSON.Add(person);
            }
            else if (isExistingPerson)
            {
                // update person
                var pn = 0;
                // For an existing person a failed parse also yields pn 0, which skips the numeric
                // duplicate check below.
                int.TryParse(importData.PersonalNo, out pn);

                if (employeeIdAlpha)
                {
                    // The duplicate check excludes the person's own row, so re-importing an
                    // unchanged number is accepted.
                    if (!string.IsNullOrEmpty(importData.PersonalNo) && timecardDB.tblPERSON.Any(a => a.PersonalNoAlpha == importData.PersonalNo && a.Id != person.Id))
                    {
                        result.Code = 48;
                        result.Text = "Die Personalnummer ist bereits vergeben.";
                        return Content(JsonConvert.SerializeObject(result), "application/json");
                    }
                    if (pn > 1)
                    {
                        // Only numbers above 1 are compared against other persons' numeric
                        // PersonalNo, which keeps alpha and numeric values from colliding.
                        if (timecardDB.tblPERSON.Any(a => a.PersonalNo.HasValue && a.PersonalNo.Value >= 0 && a.PersonalNo.HasValue && a.PersonalNo.Value == pn && a.Id != person.Id))
                        {
                            result.Code = 47;
                            result.Text = "Die Personalnummer ist bereits vergeben.";
                            return Content(JsonConvert.SerializeObject(result), "application/json");
                        }
                    }
                    // An empty PersonalNo leaves both stored columns unchanged. A value is stored
                    // only as text in this mode, and the numeric column is cleared.
                    if (!string.IsNullOrEmpty(importData.PersonalNo))
                    {
                        person.PersonalNo = null;
                        person.PersonalNoAlpha = importData.PersonalNo;
                    }
                }
                else
                {
                    if (pn > 1)
                    {
                        if (timecardDB.tblPERSON.Any(t => t.PersonalNo == pn && t.Id != person.Id))
                        {
                            result.Code = 49;
                            result.Text += "Die Personalnummer wurde bereits vergeben (geänderte Person).";
                            return Content(JsonConvert.SerializeObject(result), "application/json");
                        }
                    }
                    if (!string.IsNullOrEmpty(importData.PersonalNo))
                    {
                        // Numeric mode stores the parsed number, with 0 mapped to null. For
                        // example, "abc" and "0" both clear PersonalNo, and "1" is stored as 1
                        // because only numbers above 1 go through the duplicate check.
                        person.PersonalNo = pn==0?null :(int?) pn;
                        person.PersonalNoAlpha = null;
                    }
                }
            }
           
            // The name checks run after the lookup. For a new person the entity is already added
            // to the context but nothing is saved yet, so these early returns store nothing. First
            // and last name must have 1 to 100 characters.
            if (string.IsNullOrEmpty(importData.Firstname) || importData.Firstname.Length > 100)
            {
                result.Code = 53;
                result.Text += "Der Vorname darf nicht leer sein und höchstens 100 Zeichen lang sein.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }
            if (string.IsNullOrEmpty(importData.Lastname) || importData.Lastname.Length > 100)
            {
                result.Code = 54;
                result.Text += "Der Nachname darf nicht leer sein und höchstens 100 Zeichen lang sein.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }
            // The optional text fields are checked only for length. Empty values pass, and the
            // limits are 100 for birth name and profile recognition, 20 for title and prefix, and
            // 30 for application group.
            if (!string.IsNullOrEmpty(importData.Birthname) && importData.Birthname.Length > 100)
            {
                result.Code = 55;
                result.Text += "Der Geburtsname darf höchstens 100 Zeichen lang sein.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }
            if (!string.IsNullOrEmpty(importData.Title) && importData.Title.Length > 20)
            {
                result.Code = 56;
                result.Text += "Der Titel darf höchstens 20 Zeichen lang sein.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }
            if (!string.IsNullOrEmpty(importData.NamePrefix) && importData.NamePrefix.Length > 20)
            {
                result.Code = 57;
                result.Text += "Das Vorsatzwort darf höchstens 20 Zeichen lang sein.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }
            if (!string.IsNullOrEmpty(importData.ProfileRecognition) && importData.ProfileRecognition.Length > 100)
            {
                result.Code = 58;
                result.Text += "Die Profileerkennungsregel darf höchstens 100 Zeichen lang sein.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }
            if (!string.IsNullOrEmpty(importData.ApplicationGroup) && importData.ApplicationGroup.Length > 30)
            {
                result.Code = 59;
                result.Text += "Die Antragsgruppe darf höchstens 30 Zeichen lang sein.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // The notification address is validated only when its column is active and a value is
            // present. It passes null as the domain list, unlike the ExchangeSync addresses below.
            if (importData.ActiveColumns.TryGetValue("Email", out var colEmail) && colEmail)
            {
                if (!string.IsNullOrEmpty(importData.Email) && !IsEmailValid(importData.Email, null))
                {
                    result.Code = 60;
                    result.Text += "Die E-Mail-Adresse für Benachrichtigungen ist ungültig.";
                    return Content(JsonConvert.SerializeObject(result), "application/json");
                }
            }

            // Exchange Domain Names
            string keyExchSyncDomainNames = timecardDB.viewSettingsKeyname.FirstOrDefault().KeyExchangeSyncDomainNames;
            // The allowed domains come from a semicolon-separated setting. "x;y" becomes
            // ["x","y"], a value without a semicolon becomes a one-element list, and a missing or
            // empty setting leaves the list empty. The parts are not trimmed.
            var setExchSyncDomainNames = timecardDB.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyExchSyncDomainNames));
            var exchSyncDomainNames = new List<string>();
            if (setExchSyncDomainNames != null && setExchSyncDomainNames.StringValue != null &&
                !setExchSyncDomainNames.StringValue.Equals(""))
            {
                if (setExchSyncDomainNames.StringValue.Contains(';'))
                {
                    exchSyncDomainNames = setExchSyncDomainNames.StringValue.Split(';').ToList();
                }
                else
                {
                    exchSyncDomainNames.Add(setExchSyncDomainNames.StringValue);
                }
            }
            if (importData.ActiveColumns.TryGetValue("ESCalEmailAddressesFull", out var colcalesfull) && colcalesfull)
            {
                if (!string.IsNullOrEmpty(importData.ESCalEmailAddressesFull))
                {
                    // With no configured domains the code is set to 68 and the message appended,
                    // but the method does not return here. The address check below still runs and
                    // decides whether to stop with 61.
                    if (exchSyncDomainNames.Count == 0)
                    {
                        result.Code = 68;
                        result.Text += "Es ist kein ExchangeSync Domänenname in den erweiterten Einstellungen hinterlegt.";
                    }
                    // Each ExchangeSync address column is checked against the configured domain
                    // list, but only when its column is active and its value is not empty. Each
                    // column has its own error code, from 61 up to 67.
                    if (!IsEmailValid(importData.ESCalEmailAddressesFull, exchSyncDomainNames))
                    {
                        result.Code = 61;
                        result.Text += "Die ExchangeSync Calendar E-Mail-Adresse (voll) ist ungültig.";
                        return Content(JsonConvert.SerializeObject(result), "application/json");
                    }
                }
            }
            if (importData.ActiveColumns.TryGetValue("ESCalEmailAddressesFullMarked", out var colcalesfullm) && colcalesfullm)
            {
                if (!string.IsNullOrEmpty(importData.ESCalEmailAddressesFullMarked) && !IsEmailValid(importData.ESCalEmailAddressesFullMarked, exchSyncDomainNames))
                {
                    result.Code = 62;
                    result.Text += "Die ExchangeSync Calendar E-Mail-Adresse (voll + als persönlich markiert) ist ungültig.";
                    return Content(JsonConvert.SerializeObject(result), "application/json");
                }
            }
            if (importData.ActiveColumns.TryGetValue("ESCalEmailAddressesAlt", out var colcalesalt) && colcalesalt)
            {
                if (!string.IsNullOrEmpty(importData.ESCalEmailAddressesAlt) && !IsEmailValid(importData.ESCalEmailAddressesAlt, exchSyncDomainNames))
                {
                    result.Code = 63;
                    result.Text += "Die ExchangeSync Calendar E-Mail-Adresse (alternativ) ist ungültig.";
                    return Content(JsonConvert.SerializeObject(result), "application/json");
                }
            }
            if (importData.ActiveColumns.TryGetValue("ESCalEmailAddressesAltMarked", out var colcalesaltm) && colcalesaltm)
            {
                if (!string.IsNullOrEmpty(importData.ESCalEmailAddressesAltMarked) && !IsEmailValid(importData.ESCalEmailAddressesAltMarked, exchSyncDomainNames))
                {
                    result.Code = 64;
                    result.Text += "Die ExchangeSync Calendar E-Mail-Adresse (alternativ + als persönlich markiert) ist ungültig.";
                    return Content(JsonConvert.SerializeObject(result), "application/json");
                }
            }
            if (importData.ActiveColumns.TryGetValue("ESCalBookingEmailAddressesFull", out var colbookingesfull) && colbookingesfull)
            {
                if (!string.IsNullOrEmpty(importData.ESCalBookingEmailAddressesFull) && !IsEmailValid(importData.ESCalBookingEmailAddressesFull, exchSyncDomainNames))
                {
                    result.Code = 65;
                    result.Text += "Die ExchangeSync Calendar E-Mail-Adresse für Zeitbuchungen (voll) ist ungültig.";
                    return Content(JsonConvert.SerializeObject(result), "application/json");
                }
            }
            if (importData.ActiveColumns.TryGetValue("ESCalBookingEmailAddressesAlt", out var colbookingesalt) && colbookingesalt)
            {
                if (!string.IsNullOrEmpty(importData.ESCalBookingEmailAddressesAlt) && !IsEmailValid(importData.ESCalBookingEmailAddressesAlt, exchSyncDomainNames))
                {
                    result.Code = 66;
                    result.Text += "Die ExchangeSync Calendar E-Mail-Adresse (alternativ) ist ungültig.";
                    return Content(JsonConvert.SerializeObject(result), "application/json");
                }
            }
            if (importData.ActiveColumns.TryGetValue("ESAutoEmailAddress", out var colautoaddr) && colautoaddr)
            {
                if (!string.IsNullOrEmpty(importData.ESAutoEmailAddress) && !IsEmailValid(importData.ESAutoEmailAddress, exchSyncDomainNames))
                {
                    result.Code = 67;
                    result.Text += "Die E-Mail-Adresse für ExchangeSync Autoresponder ist ungültig.";
                    return Content(JsonConvert.SerializeObject(result), "application/json");
                }
            }

            // One flag per field block. The flags decide which of the write blocks below run for
            // this row.
            var isGeneralUpd = false;
            var isProfilingUpd = false;
            var isCarryOverHolidaysUpd = false;
            var isAccessKeyUpd = false;
            var isFirstAndPrimaryUpd = false;
            var isGroupsUpd = false; 
            var isProfilePreferencesUpd = false;
            var isDepartmentUpd = false;
            var isRecordPauseUpd = false;
            var isGpsRequiredUpd = false;
            var isUserRightsUpd = false;
            var isFreeFieldsUpd = false;
            var isApplGroupUpd = false;
            // update fields
            if (isNewPerson || importData.Changes == null || !importData.Changes.Any() || importData.Changes.Count() == 1 && importData.Changes.First().IsEmpty())
            {
                isGeneralUpd = true;
                isProfilingUpd = true;
                isCarryOverHolidaysUpd = true;
                isAccessKeyUpd = true;
                isFirstAndPrimaryUpd = true;
                isGroupsUpd = true;
                isProfilePreferencesUpd = true;
                isDepartmentUpd = true;
                isRecordPauseUpd = true;
                isGpsRequiredUpd = true;
                isUserRightsUpd = true;
                isFreeFieldsUpd = true;
                isApplGroupUpd = true;
            }
            else if (importData.Changes.Count > 0)
            {
                // Otherwise each changed column name switches on the block that writes it, and
                // unknown names are ignored. PersonalNo belongs to the employment block, but the
                // personnel number itself was already written above regardless of these flags.
                for (var i = 0; i < importData.Changes.Count; i++)
                {
                    var changedField = importData.Changes[i];
                    if (changedField == null || changedField == "" || changedField == null) continue;
                    switch (changedField)
                    {
                        case "Email":
                        case "Title":
                        case "Firstname":
                        case "Lastname":
                        case "Birthday":
                        case "NamePrefix":
                        case "Sex":
                        {
                            isGeneralUpd = true;
                            break;
                        }
                        case "PersonalNo":
                        case "DateOfEntry":
                        case "RecordingBegin":
                        case "DateOfTermination":
                        case "HasLicenseEmployee":
                        case "HasLicenseAU":
                        case "HasLicenseExchSyncCal":
                        case "HasLicenseExchSyncAuto":
                        case "HasLicenseAccessControl":
                        {
                            isFirstAndPrimaryUpd = true;
                            break;
                        }
                        case "CarryOverFlexitime":
                        {
                            isProfilingUpd = true;
                            break;
                        }
                        case "CarryOverHolidays":
                        {
                            isCarryOverHolidaysUpd = true;
                            break;
                        }
                        case "Department":
                        {
                            isDepartmentUpd = true;
                            break;
                        }
                        case "Groups":
                        {
                            isGroupsUpd = true;
                            break;
                        }
                        case "AccessKey":
                        {
                            isAccessKeyUpd = true;
                            break;
                        }
                        case "LeaveType":
                        case "HolidayProfile":
                        case "WorkingtimeProfile":
                        case "MonthlyTargetHours":
                        case "ProfileRecognition":
                        case "NumberOfHolidays":
                        case "CalculationTemplates":
                        case "FirstAt":
                        case "FirstDayOfMonth":
                        {
                            isProfilePreferencesUpd = true;
                            break;
                        }
                        case "ExchSyncEvents":
                        case "ESAutoEmailAddress":
                        case "ESCalEmailAddressesFull":
                        case "ESCalEmailAddressesFullMarked":
                        case "ESCalEmailAddressesAlt":
                        case "ESCalEmailAddressesAltMarked":
                        case "ESCalCalendarAddressesFull":
                        case "ESCalCalendarAddressesAlt":
                        case "ESCalBookingEmailAddressesFull":
                        case "ESCalBookingEmailAddressesAlt":
                        case "ESCalBookingCalendarAddressesFull":
                        case "ESCalBookingCalendarAddressesAlt":
                        {
                            isFreeFieldsUpd = true;
                            break;
                        }
                        case "LoginName":
                        case "Password":
                        case "UserProfile":
                        case "UserProfileElevated":
                        case "TimecardUser":
                        {
                            isUserRightsUpd = true;
                            break;
                        }
                        case "NoBookingImage":
                        {
                            isRecordPauseUpd = true;
                            break;
                        }
                        case "GPSRequired":
                        {
                            isGpsRequiredUpd = true;
                            break;
                        }
                        case "ApplicationGroup":
                        {
                            isApplGroupUpd = true;
                            break;
                        }
                        default:
                        {
                            break;
                        }
                    }
                }
            }

            if (isGeneralUpd)
            {
                // First and last name are always written in this block, because they were
                // validated as required above. The remaining general fields also need their column
                // to be active.
                person.Firstname = importData.Firstname;

                person.Surname = importData.Lastname;

                if (importData.ActiveColumns.TryGetValue("NamePrefix", out var colNamePrefix) && colNamePrefix)
                {
                    person.NamePrefix = importData.NamePrefix;
                }
                if (importData.ActiveColumns.TryGetValue("Title", out var colTitle) && colTitle)
                {
                    person.Title = importData.Title;
                }
                if (importData.ActiveColumns.TryGetValue("Sex", out var colSex) && colSex)
                {
                    // Only the values 0, 1 and 2 are stored. Any other input clears Sex to null.
                    switch (importData.Sex)
                    {
                        case 0:
                            person.Sex = 0;
                            break;
                        case 1:
                            person.Sex = 1;
                            break;
                        case 2:
                            person.Sex = 2;
                            break;
                        default:
                            person.Sex = null;
                            break;
                    }
                }

                if (importData.ActiveColumns.TryGetValue("Birthday", out var colBirthday) && colBirthday)
                {
                    // A birthday is kept only if it lies less than 100 years back. An older or
                    // missing value clears the stored birthday, as long as the column is active.
                    if (importData.Birthday != null && importData.Birthday.Value.AddYears(100) > DateTime.Now)
                    {
                        person.Birthday = importData.Birthday.Value;
                    }
                    else person.Birthday = null;
                }

                if (importData.ActiveColumns.TryGetValue("Email", out var colmail) && colmail)
                {
                    // An empty address deletes the person's type-1 e-mail row. A non-empty address
                    // updates that row or creates it with an empty Name.
                    if (string.IsNullOrEmpty(importData.Email))
                    {
                        var email = person.tblEMAIL.Where(t => t.eMailAddressType == 1)
                            .FirstOrDefault();
                        if (email != null)
                        {
                            timecardDB.Entry(email).State = EntityState.Deleted;
                        }
                    }
                    else
                    {
                        var email = person.tblEMAIL.Where(t => t.eMailAddressType == 1)
                            .FirstOrDefault();
                        if (email == null)
                        {
                            email = new tblEMAIL { Name = string.Empty, eMailAddressType = 1 };
                            person.tblEMAIL.Add(email);
                        }

                        // The template is lowercased first so placeholders match in any case. %v%
                        // and %n% insert initials, %vorname% and %nachname% the full names. The
                        // result is lowercased again, umlauts and ß are transliterated and spaces
                        // removed. For example, "%v%.%nachname%" for Anna Groß gives "a.gross".
                        // Substring(0,1) depends on the non-empty names checked above.
                        var emailValue = importData.Email.ToLower()
                            .Replace("%v%", person.Firstname.Substring(0, 1))
                            .Replace("%vorname%", person.Firstname)
                            .Replace("%n%", person.Surname.Substring(0, 1))
                            .Replace("%nachname%", person.Surname)
                            .ToLower()
                            .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss").Replace(" ", "");

                        email.Email = emailValue.Trim();

                    // The notification address is marked as the default whether it was just
                    // created or updated.
                    email.Default = true;
                    }
                }
            }

            if (isFirstAndPrimaryUpd)
            {          
                // The employment record changes only when entry date and recording begin are both
                // present, both less than 65 years back, and the entry, recording-begin and
                // employee-license columns are all active. Otherwise the whole license and date
                // part below is skipped.
                if (importData.DateOfEntry != null && importData.RecordingBegin != null &&
                    importData.DateOfEntry.Value.AddYears(65) > DateTime.Now &&
                    importData.RecordingBegin.Value.AddYears(65) > DateTime.Now &&
                    importData.ActiveColumns.TryGetValue("DateOfEntry", out var colDateOfEntry) && colDateOfEntry
                    && importData.ActiveColumns.TryGetValue("RecordingBegin", out var colRecordingBegin) && colRecordingBegin
                    && importData.ActiveColumns.TryGetValue("HasLicenseEmployee", out var colHasLicenseEmployee) && colHasLicenseEmployee)
                {
                    // The first tblEMPLOYEE row is reused. A new one is attached only when the
                    // person has none.
                    var emplLicense = person.tblEMPLOYEE.FirstOrDefault();
                    if (emplLicense == null)
                    {
                        emplLicense = new tblEMPLOYEE();
                        person.tblEMPLOYEE.Add(emplLicense);
                    }

                    // The free license count comes back through the stored procedure's output
                    // parameter. Any exception from the call aborts the row with code 30 and the
                    // exception message.
                    var freeCount = new ObjectParameter("count", typeof(int));
                    try
                    {
                        var lt = new eLicenceType();
                        timecardDB.uspGetFreeLics("Timerecording", freeCount);
                    }
                    catch (Exception e)
                    {
                        result.Code = 30;
                        result.Text = result.Text + "Die Anzahl der noch vorhandenen Lizenzen kann nicht abgefragt werden: " + e.Message;
                        return Content(JsonConvert.SerializeObject(result), "application/json");
                    }
                    // The license flag changes only while free licenses remain, and a new person
                    // always gets it. With 0 free licenses an existing flag stays as it is, and a
                    // new record keeps its default.
                    if ((int)freeCount.Value > 0)
                    {
                        emplLicense.UseEmployeeLicense = importData.HasLicenseEmployee || isNewPerson;
                    }

                    // Without the employee license, the dependent license requests are cleared on
                    // importData itself. The AU and ExchangeSync blocks below therefore read false
                    // for them.
                    if (!emplLicense.UseEmployeeLicense)
                    {
                        // only those licenses which require eEmployee are limited
                        importData.HasLicenseAU = false;
                        importData.HasLicenseExchSyncCal = false;
                        importData.HasLicenseExchSyncAuto = false;
                    }
                    // eAU
                    if (importData.ActiveColumns.TryGetValue("HasLicenseAU", out var colHasLicenseAU) && colHasLicenseAU)
                    {
                        var eAUfreeCount = new ObjectParameter("count", typeof(int));
                        try
                        {
                            var lt = new eLicenceType();
                            // The AU license follows the same pattern as the employee license: it
                            // is queried, then set only while licenses are free, with code 30 on
                            // failure.
                            timecardDB.uspGetFreeLics("eAU", eAUfreeCount);
                        }
                        catch (Exception e)
                        {
                            result.Code = 30;
                            result.Text = result.Text + "Die Anzahl der noch vorhandenen AU Lizenzen kann nicht abgefragt werden: " + e.Message;
                            return Content(JsonConvert.SerializeObject(result), "application/json");
                        }
                        if ((int)eAUfreeCount.Value > 0)
                        {
                            emplLicense.UseEAULicense = importData.HasLicenseAU || isNewPerson;
                        }

                        // A stored PersonalNo of 0 is turned into null here, but only when the AU
                        // column is active.
                        if (person.PersonalNo != null && person.PersonalNo == 0) person.PersonalNo = null;
                    }
                    // eSCalendar
                    if (importData.ActiveColumns.TryGetValue("HasLicenseExchSyncCal", out var colHasLicenseExchSyncCal) && colHasLicenseExchSyncCal)
                    {
                        var exchSyncfreeCount = new ObjectParameter("count", typeof(int));
                        try
                        {
                            var lt = new eLicenceType();
                            // The calendar license import runs inside the same try as the count
                            // query, so an exception from either one is reported as code 30.
                            var exchSyncCalFreeFields = ExchangeSyncLicence.ImportAndGetTotalExchCalLicenses(timecardDB);

                            timecardDB.uspGetFreeLics("ExchangeSync", exchSyncfreeCount);
                        }
                        catch (Exception e)
                        {
                            result.Code = 30;
                            result.Text = result.Text + "Die Anzahl der noch vorhandenen ExchangeSync Calendar Lizenzen kann nicht abgefragt werden: " + e.Message;
                            return Content(JsonConvert.SerializeObject(result), "application/json");
                        }
                        if ((int)exchSyncfreeCount.Value > 0)
                        {
                            emplLicense.UseESCalendarLicense = importData.HasLicenseExchSyncCal || isNewPerson;
                        }
                    }
                    // eSAutoresponder
                    if (importData.ActiveColumns.TryGetValue("HasLicenseExchSyncAuto", out var colHasLicenseExchSyncAuto) && colHasLicenseExchSyncAuto)
                    {
                        ObjectParameter exchAutofreeCount = new ObjectParameter("count", typeof(int));
                        try
                        {
                            var lt = new eLicenceType();
                            // The autoresponder license uses the same query-then-set pattern under
                            // the "AutoResponder" type.
                            timecardDB.uspGetFreeLics("AutoResponder", exchAutofreeCount);
                        }
                        catch (Exception e)
                        {
                            result.Code = 30;
                            result.Text = result.Text + "Die Anzahl der noch vorhandenen ExchangeSync Autoresponder Lizenzen kann nicht abgefragt werden: " + e.Message;
                            return Content(JsonConvert.SerializeObject(result), "application/json");
                        }
                        if ((int)exchAutofreeCount.Value > 0)
                        {
                            emplLicense.UseESARLicense = importData.HasLicenseExchSyncAuto || isNewPerson;
                        }
                    }

                    // The dates are copied before they are compared, so a failure with code 34
                    // leaves modified but unsaved values in the context. For example, entry on the
                    // 10th and recording begin on the 5th is refused.
                    emplLicense.DateOfEntry = importData.DateOfEntry.Value;
                    emplLicense.RecordingBegin = importData.RecordingBegin.Value;
                    if (emplLicense.DateOfEntry != null && emplLicense.DateOfEntry > emplLicense.RecordingBegin)
                    {
                        result.Code = 34;
                        result.Text += "Der Erfassungsbeginn darf nicht vor dem Eintrittsdatum liegen.";
                        return Content(JsonConvert.SerializeObject(result), "application/json");
                    }
                    if (importData.ActiveColumns.TryGetValue("DateOfTermination", out var colDateOfTermination) && colDateOfTermination)
                    {
                        // The termination date is set only when a value is given. An empty cell
                        // never clears an existing date.
                        if (importData.DateOfTermination != null) emplLicense.DateOfTermination = importData.DateOfTermination;
                    }
                    // If recording begins after the key date, group and carry-over changes are
                    // dated from the recording begin. For example, a key date of today and a
                    // recording begin in one month moves showGroupsFrom to that later day.
                    if (showGroupsFrom < emplLicense.RecordingBegin)
                    {
                        showGroupsFrom = emplLicense.RecordingBegin;
                    }
                }

                // eAccessControl
                if (importData.ActiveColumns.TryGetValue("HasLicenseAccessControl", out var colHasLicenseAccessControl) && colHasLicenseAccessControl)
                {
                    // Access control has its own license count, and a query failure returns code
                    // 31.
                    var freecountHACC = new ObjectParameter("count", typeof(int));
                    try
                    {
                        var lt = new eLicenceType();
                        timecardDB.uspGetFreeLics("Accesscontrol", freecountHACC);
                    }
                    catch (Exception e)
                    {
                        result.Code = 31;
                        result.Text = result.Text + "Die Anzahl der noch vorhandenen Lizenzen kann nicht abgefragt werden: " + e.Message;
                        return Content(JsonConvert.SerializeObject(result), "application/json");
                    }
                    // The license is granted only while licenses are free and the row requests it.
                    // A new access record starts at Level 1, valid from now, with no end. A
                    // request made while none are free changes nothing.
                    if ((int)freecountHACC.Value > 0 && importData.HasLicenseAccessControl)
                    {
                        var acPerson = person.tblAC_PERSON.FirstOrDefault();
                        if (acPerson == null)
                        {
                            acPerson = new tblAC_PERSON { Level = 1, ValidFrom = DateTime.Now, ValidTo = null, UseACLicense = true };
                            person.tblAC_PERSON.Add(acPerson);
                        }

                        acPerson.UseACLicense = true;
                    }
                    else if (!importData.HasLicenseAccessControl)
                    {
                        // Revoking only clears UseACLicense. The access control row itself stays
                        // in place.
                        var acPerson = person.tblAC_PERSON.FirstOrDefault();
                        if (acPerson != null)
                        {
                            acPerson.UseACLicense = false;
                        }
                    }
                }
            }

            // This is read after the employment block, so it includes a record created there. When
            // it stays null, the flexitime and holiday carry-overs below do nothing.
            var empl = person.tblEMPLOYEE.FirstOrDefault();

            // Carry Over Flexitime: (only works with license)
            if (isProfilingUpd && importData.ActiveColumns.TryGetValue("CarryOverFlexitime", out var colCarryOverFlexitime) && colCarryOverFlexitime)
            {
                // The flexitime carry-over is given in hours and stored in seconds, so 2.5 becomes
                // 9000. Null or 0 leaves the balances untouched.
                if (importData.CarryOverFlexitime != null && importData.CarryOverFlexitime != 0f && empl != null)
                {
                    int id = 1; // FLEX
                    if (isNewPerson)
                    {
                        // A new person gets a fresh account for calculation 1, with one manual
                        // balance dated at the recording begin.
                        var calc = new tblCALC_ACCOUNT { refCalculation = id, CalculateDate = DateTime.Today };
                        person.tblCALC_ACCOUNT.Add(calc);
                        var acc = new tblCALC_ACC_BALANCE
                        {
                            BalanceDate = empl.RecordingBegin,
                            Value = 3600f * importData.CarryOverFlexitime.Value,
                            Reason = "Übertrag Gleitzeit",
                            ManualChange = true,
                            AddToTotal = true,
                            Created = DateTime.Now,
                            refCreator = DbHelper.GetCurrentPersonId(timecardDB)
                        };
                        calc.tblCALC_ACC_BALANCE.Add(acc);
                    }
                    else if (empl.RecordingBegin == showGroupsFrom)
                    {
                        var calc = person.tblCALC_ACCOUNT.Where(t => t.refCalculation == id).FirstOrDefault();
                        if (calc != null)
                        {
                            // An existing manual balance on the recording-begin date that adds to
                            // the total is overwritten. Otherwise a new balance is added, so
                            // repeated imports do not stack carry-overs.
                            var acc = calc.tblCALC_ACC_BALANCE.Where(t => t.BalanceDate == empl.RecordingBegin && t.ManualChange && t.AddToTotal).FirstOrDefault();
                            if (acc != null)
                            {
                                acc.Value = 3600f * importData.CarryOverFlexitime.Value;
                            }
                            else
                            {
                                acc = new tblCALC_ACC_BALANCE
                                {
                                    BalanceDate = empl.RecordingBegin,
                                    Value = 3600f * importData.CarryOverFlexitime.Value,
                                    Reason = "Übertrag Gleitzeit",
                                    ManualChange = true,
                                    AddToTotal = true,
                                    Created = DateTime.Now,
                                    refCreator = DbHelper.GetCurrentPersonId(timecardDB)
                                };
                                calc.tblCALC_ACC_BALANCE.Add(acc);
                            }
                        }
                    }
                }
            }
            
            // Department
            if (isDepartmentUpd && importData.ActiveColumns.TryGetValue("Department", out var colDepartment) && colDepartment
                && !string.IsNullOrEmpty(importData.Department)
                && importData.Department != "-")
            {
                // Abteilungszuordnung löschen falls nötig
                var found = false;
                // Only open, non-leader, non-default and non-generated department memberships are
                // considered. An empty Department or "-" skips this block and leaves the
                // memberships unchanged.
                var dptList = (from s in person.ltblPERSON_GROUPS 
                                where s.tblGROUP.Department && !s.Leader && !s.ValidTo.HasValue && !s.IsDefault && !s.tblGROUP.Generated select s).ToList();
                foreach (var pg in dptList)
                {
                    // ein (!) Datensatz gefunden --> wird gleich ggf. geändert
                    // bzw. gelöscht falls in der Zukunft ValidFrom liegt
                    if (pg.ValidFrom >=  showGroupsFrom)
                    {
                        // Datensatz kommt in der Zukunft --> löschen
                        timecardDB.Entry(pg).State = EntityState.Deleted;
                    }
                    else
                    {
                        // Memberships starting on or after the key date are deleted. Older ones
                        // stay open if they already point to the target department, otherwise they
                        // are closed the day before the key date. For example, a key date on the
                        // 1st gives ValidTo on the last day of the previous month.
                        var g = (from t in timecardDB.tblGROUP where t.Id.Equals(pg.refGroup) select t).FirstOrDefault();
                        if (g != null && g.Name.Equals(importData.Department))
                        {
                            found = true;
                        }
                    
                        // found is never reset inside the loop. Once a membership to the target
                        // department is seen, later memberships in the list are left open.
                        if (!found)
                        {
                            // Datensatz auf einen Tag vor dem neuen Eintrittsdatum setzen (nicht wenn die angeklickte Abteilung bereits als Abteilung zugeordnet ist)
                            pg.ValidTo = showGroupsFrom.Date.AddDays(-1);
                        } 
                    }
                }

                // wenn die zugewiesene Abteilung nicht übernommen wird: diese Abteilung anlegen oder von der existierenden Untergruppe eine Abteilung machen
                if (!found)
                {
                    // When no kept membership matches, a non-generated department with that name
                    // is reused, or created when none exists. A name already used by a plain group
                    // is refused with 33. "-" cannot reach this point because the block condition
                    // excludes it, so the 59 check matters only for "init".
                    var newg = timecardDB.tblGROUP.Where(t => t.Name == importData.Department && t.Department && !t.Generated).FirstOrDefault();
                    if (newg == null)
                    {
                        if (timecardDB.tblGROUP.Any(t => t.Name == importData.Department && !t.Department))
                        {
                            result.Code = 33;
                            result.Text += "Die Bezeichnung der Abteilung wurde bereits für eine Gruppe vergeben.";
                            return Content(JsonConvert.SerializeObject(result), "application/json");
                        }
                        else if (string.IsNullOrEmpty(importData.Department) || importData.Department.Length > 30)
                        {
                            result.Code = 52;
                            result.Text += "Die Bezeichnung der Abteilung darf nicht leer sein und höchstens 30 Zeichen lang sein.";
                            return Content(JsonConvert.SerializeObject(result), "application/json");
                        }
                        else if (importData.Department == "-" || importData.Department.ToLowerInvariant() == "init")
                        {
                            result.Code = 59;
                            result.Text = "Die Bezeichnung der Abteilung ist unzulässig.";
                            return Content(JsonConvert.SerializeObject(result), "application/json");
                        }
                        else
                        {
                            newg = new tblGROUP
                            {
                                Name = importData.Department,
                                Department = true,
                                Level = 0,
                                Active = true,
                                Deleted = false,
                                Generated = false
                            };
                            timecardDB.tblGROUP.Add(newg);
                        
                            // The save is needed so the new group gets its Id before refGroup uses
                            // it. It also stores everything pending so far, including a new
                            // person. Failures come back through result, which the next line
                            // checks.
                            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Speichern der Stammdaten (1)",
                                true);
                            if (result.Code != 0) return Content(JsonConvert.SerializeObject(result), "application/json");
                        }
                    }
                    // The new membership starts at the key date, has no end and is neither default
                    // nor leader.
                    var pg = new ltblPERSON_GROUPS
                        { refGroup = newg.Id, IsDefault = false, Leader = false, ValidFrom = showGroupsFrom, ValidTo = null };

                    person.ltblPERSON_GROUPS.Add(pg);
                }
            }


            // Groups
            if (isGroupsUpd && importData.ActiveColumns.TryGetValue("Groups", out var colGroups) && colGroups
                && !string.IsNullOrEmpty(importData.Groups))
            {
                // Abteilungszuordnung ändern falls nötig
                // logik wie oben
                var groups = Parse(importData.Groups);
                // Parse returns the imported group names. The open non-department memberships are
                // read from the database, not from the navigation collection, but apart from that
                // they follow the department rules: future ones are deleted, older ones missing
                // from the list are closed the day before the key date.
                var ginList = (from s in timecardDB.ltblPERSON_GROUPS
                                where s.refPerson == person.Id && !s.tblGROUP.Department && !s.Leader && !s.ValidTo.HasValue && !s.IsDefault && !s.tblGROUP.Generated
                                select s).ToList();
                foreach (var pg in ginList)
                {

                    // ein (!) Datensatz gefunden --> wird gleich ggf. geändert
                    // bzw. gelöscht falls in der Zukunft ValidFrom liegt
                    if (pg.ValidFrom >= showGroupsFrom)
                    {
                        // Datensatz kommt in der Zukunft --> löschen
                        timecardDB.Entry(pg).State = EntityState.Deleted;
                    }
                    else
                    {
                        var name = pg.tblGROUP.Name;
                        if (!groups.Contains(name))
                        {
                            // Datensatz auf einen Tag vor dem neuen Eintrittsdatum setzen (nicht wenn die angeklickte Abteilung bereits zugeordnet ist)
                            pg.ValidTo = showGroupsFrom.Date.AddDays(-1);                           
                        }
                    }
                }

                // wenn die zugewiesene Gruppe nicht übernommen wird: diese Gruppe anlegen
                for (var k = 0; k < groups.Length; k++)
                {
                    var name = groups[k];
                    var found = false;

                    // For each imported name, every saved open membership of the person is
                    // scanned, skipping rows already marked Deleted in this request. A match on
                    // the group's name counts as found.
                    using (var enumerator = timecardDB.ltblPERSON_GROUPS.Where(t => t.refPerson == person.Id && !t.Leader && !t.ValidTo.HasValue && !t.IsDefault).GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            ltblPERSON_GROUPS g = enumerator.Current;

                            if (timecardDB.Entry(g).State != EntityState.Deleted)
                            {
                                var newg = timecardDB.tblGROUP.Where(t => t.Id.Equals(g.refGroup)).FirstOrDefault();
                                if (newg != null && newg.Name == name)
                                {
                                    found = true;
                                }
                            }
                        }
                    }

                    if (!found)
                    {
                        // Datensatz erzeugen
                        var newg = timecardDB.tblGROUP.Where(t => t.Name == name && !t.Department).FirstOrDefault();
                        if (newg == null)
                        {
                            if (timecardDB.tblGROUP.Any(t => t.Name == name && t.Department))
                            {
                                result.Code = 32;
                                result.Text += "Die Bezeichnung einer Gruppe wurde bereits für eine Abteilung vergeben.";
                                return Content(JsonConvert.SerializeObject(result), "application/json");
                            } else if (string.IsNullOrEmpty(name) || name.Length > 30)
                            {
                                result.Code = 51;
                                result.Text += "Die Bezeichnung einer Gruppe darf nicht leer sein und höchstens 30 Zeichen lang sein.";
                                return Content(JsonConvert.SerializeObject(result), "application/json");
                            }
                            else if (name == "-" || name.ToLowerInvariant() == "init")
                            {
                                result.Code = 58;
                                result.Text = "Die Bezeichnung der Gruppe ist unzulässig.";
                                return Content(JsonConvert.SerializeObject(result), "application/json");
                            }
                            else
                            {
                                newg = new tblGROUP { Name = name, Department = false, Level = 0, Active = true, Deleted = false, Generated = false };
                                timecardDB.tblGROUP.Add(newg);

                                // As with departments, the save gives the new group its Id before
                                // the link is built and also stores all pending changes.
                                DbHelper.SaveChanges(timecardDB, result, "Fehler beim Speichern der Stammdaten (2)",
                                    true);
                                if (result.Code != 0) return Content(JsonConvert.SerializeObject(result), "application/json");
                            }
                        }

                        var pg = new ltblPERSON_GROUPS
                            {refGroup = newg.Id, IsDefault = false, Leader = false, ValidFrom = showGroupsFrom, ValidTo = null};
                        person.ltblPERSON_GROUPS.Add(pg);
                    }
                }              
            }

            // AccessKey
            if (isAccessKeyUpd && importData.ActiveColumns.TryGetValue("AccessKey", out var colAccessKey) && colAccessKey)
            {
                if (!string.IsNullOrEmpty(importData.AccessKey))
                {
                    // Keys are split on commas only. int.TryParse tolerates surrounding spaces,
                    // and storing key.ToString() normalizes the text, so "0123" is stored as
                    // "123". Zero, negative and non-numeric entries are refused with code 16.
                    var keys = importData.AccessKey.Split(new[] { ',' }).ToList<string>();

                    var index = 0;

                    foreach (var nk in keys)
                    {
                        var key = 0;
                        int.TryParse(nk, out key);

                        if (key <= 0)
                        {
                            result.Code = 16;
                            result.Text += "Die Ausweisnummer muss numerisch sein, größer als Null und nicht mit einer führenden Null beginnen.";
                            return Content(JsonConvert.SerializeObject(result), "application/json");
                        }

                        var keyText = key.ToString();
                        // gibt es ggf. einen kollidierenden Tag?
                        if (timecardDB.tblACCESS_KEY.Any(t => t.AccessKey == keyText && t.refPerson != person.Id))
                        {
                            result.Code = 12;
                            result.Text += "Es existiert bereits ein Mitarbeiter mit dieser Ausweisnummer: " + nk;
                            return Content(JsonConvert.SerializeObject(result), "application/json");
                        }

                        // Only keys not stored anywhere are written, into the person's type-1 key
                        // at position index, which is created if missing. index advances for every
                        // entry. For example, with stored keys [A,B] and import "B,C", B is
                        // skipped, C replaces B, and the result is [A,C].
                        if(timecardDB.tblACCESS_KEY.Any(t => t.AccessKey == keyText) == false)
                        { 
                            var accessKey = person.tblACCESS_KEY.Where(t => t.eType == 1).Skip(index).FirstOrDefault();
                            if (accessKey == null)
                            {
                                accessKey = new tblACCESS_KEY { eType = 1 };
                                person.tblACCESS_KEY.Add(accessKey);
                            }

                            // ValidFrom is reset only when the slot's text actually changes, so
                            // re-importing the same key keeps its original start.
                            if (accessKey.AccessKey == null || !accessKey.AccessKey.Equals(keyText))
                            {
                                accessKey.ValidFrom = DateTime.Now;
                                accessKey.AccessKey = keyText;
                            }
                        }
                        index++;
                    }
                }
                else // count < 1
                {
                    // An empty AccessKey cell deletes every key of the person, whatever its eType.
                    foreach (var accKey in person.tblACCESS_KEY.ToList())
                    {
                        timecardDB.Entry(accKey).State = EntityState.Deleted;
                    }
                }
            }

            // Resturlaub
            if (isCarryOverHolidaysUpd && importData.ActiveColumns.TryGetValue("CarryOverHolidays", out var colCarryOverHolidays) && colCarryOverHolidays)
            {
                // The holiday carry-over is stored negated, so 5 days becomes -5. Null or 0 leaves
                // balances untouched, and nothing happens without an employment record.
                if (importData.CarryOverHolidays != null && importData.CarryOverHolidays != 0f)
                {
                    if (empl != null)
                    {
                        if (isNewPerson)
                        {
                            // Each calculation of eType 2 that has a matching extension-absence
                            // row receives the balance. A new person gets a fresh account and
                            // balance per such calculation.
                            var calcs = timecardDB.tblCALCULATION.Where(t => t.eType == 2);
                            foreach (var calc in calcs)
                            {
                                var abs = calc.ltblCALC_EXT_ABSENCE.Where(t => t.eOutputFormat == 2 && t.tblABSENCE.Id < 13 && t.tblABSENCE.eType == 10).FirstOrDefault();
                                if (abs != null)
                                {
                                    var calc_acc = new tblCALC_ACCOUNT { refCalculation = calc.Id, CalculateDate = DateTime.Today };
                                    person.tblCALC_ACCOUNT.Add(calc_acc);
                                    var acc = new tblCALC_ACC_BALANCE()
                                    {
                                        BalanceDate = empl.RecordingBegin,
                                        Value = -importData.CarryOverHolidays.Value,
                                        Reason = "Urlaubstage im 1.Jahr nach Eintritt",
                                        ManualChange = true,
                                        AddToTotal = true,
                                        Created = DateTime.Now,
                                        refCreator = DbHelper.GetCurrentPersonId(timecardDB)
                                    };
                                    calc_acc.tblCALC_ACC_BALANCE.Add(acc);
                                }
                            }
                        }
                        else if (empl.RecordingBegin == showGroupsFrom)
                        {
                            // For an existing person this applies only when the recording begin
                            // equals the key date, and only to accounts that already exist. A
                            // matching manual balance is overwritten, otherwise one is added.
                            var calcs = timecardDB.tblCALCULATION.Where(t => t.eType == 2);
                            foreach (var calc in calcs)
                            { 
                                var abs = calc.ltblCALC_EXT_ABSENCE.Where(t => t.eOutputFormat == 2 && t.tblABSENCE.Id < 13 && t.tblABSENCE.eType == 10).FirstOrDefault();
                                if (abs != null)
                                {
                                    var calc_acc = person.tblCALC_ACCOUNT.Where(t => t.refCalculation == calc.Id).FirstOrDefault();
                                    if (calc_acc != null)
                                    {
                                        var acc = calc_acc.tblCALC_ACC_BALANCE.Where(t => t.BalanceDate == empl.RecordingBegin && t.ManualChange && t.AddToTotal).FirstOrDefault();
                                        if (acc != null)
                                        {
                                            acc.Value = -importData.CarryOverHolidays.Value;
                                        }
                                        else
                                        {
                                            acc = new tblCALC_ACC_BALANCE()
                                            {
                                                BalanceDate = empl.RecordingBegin,
                                                Value = -importData.CarryOverHolidays.Value,
                                                Reason = "Urlaubstage im 1.Jahr nach Eintritt",
                                                ManualChange = true,
                                                AddToTotal = true,
                                                Created = DateTime.Now,
                                                refCreator = DbHelper.GetCurrentPersonId(timecardDB)
                                            };
                                            calc_acc.tblCALC_ACC_BALANCE.Add(acc);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // profiles and profile settings
            if (isProfilePreferencesUpd)
            {
                // Null inputs are replaced by fixed defaults before the call: -1 holidays, leave
                // type 2, FirstAt 3 and first day of month 1. The profile dates use the key date
                // without its time part.
                UpdatePersonProfile(person, isNewPerson,  
                    showGroupsFrom.Date,
                    importData.NumberOfHolidays??-1f,
                    importData.LeaveType??2,
                    importData.FirstAt??3,
                    importData.WorkingtimeProfile,
                    importData.MonthlyTargetHours, 
                    importData.CalculationTemplates, 
                    importData.HolidayProfile,
                    importData.FirstDayOfMonth??1,
                    importData.ProfileRecognition,
                    importData.ActiveColumns);
            }

            // Only a new person is linked to the message profiles with Ids 1 to 5, each under a
            // fixed category. A link is skipped when that profile Id does not exist.
            if (isNewPerson)
            {
                // Message-Gesteuert: MessageProfiles
                if (timecardDB.tblMESSAGEPROFILE.Any(t => t.Id == 1))
                {
                    person.ltblPERSON_MESSAGEPROFILE.Add(new ltblPERSON_MESSAGEPROFILE()
                    {
                        Category = 1,
                        refMessageProfile = 1
                    });
                }

                if (timecardDB.tblMESSAGEPROFILE.Any(t => t.Id == 2))
                {
                    person.ltblPERSON_MESSAGEPROFILE.Add(new ltblPERSON_MESSAGEPROFILE()
                    {
                        Category = 3,
                        refMessageProfile = 2
                    });
                }

                if (timecardDB.tblMESSAGEPROFILE.Any(t => t.Id == 4))
                {
                    person.ltblPERSON_MESSAGEPROFILE.Add(new ltblPERSON_MESSAGEPROFILE()
                    {
                        Category = 5,
                        refMessageProfile = 4
                    });
                }

                if (timecardDB.tblMESSAGEPROFILE.Any(t => t.Id == 3))
                {
                    person.ltblPERSON_MESSAGEPROFILE.Add(new ltblPERSON_MESSAGEPROFILE()
                    {
                        Category = 2,
                        refMessageProfile = 3
                    });
                }

                if (timecardDB.tblMESSAGEPROFILE.Any(t => t.Id == 5))
                {
                    person.ltblPERSON_MESSAGEPROFILE.Add(new ltblPERSON_MESSAGEPROFILE()
                    {
                        Category = 4,
                        refMessageProfile = 5
                    });
                }
            }
            
            // Free Fields for ExchangeSync events and addresses
            if (isFreeFieldsUpd)
            {
                if (importData.ActiveColumns.TryGetValue("ExchSyncEvents", out var colExchSyncEvents) && colExchSyncEvents)
                {
                    // Only active free fields of eType 1 are scanned, and only the field with
                    // exactly this name is written. Its value is the inverse of ExchSyncEvents:
                    // "0" when events are synchronized, "1" otherwise. It is updated in place or
                    // created.
                    foreach (var fld in timecardDB.tblFREE_FIELD.Where(t => t.Active && t.eType == 1))
                    {
                        bool colChanged = false;
                        string val = String.Empty;
                        if (fld.Name == "Mitarbeiterereignisse nicht synchronisieren")
                        {
                            val = importData.ExchSyncEvents ? "0" : "1";
                            colChanged = true;
                        }
                        if (colChanged)
                        {
                            var freeFieldPerson = person.tblFREEFIELD_PERSON.Where(t => t.refFreeField == fld.Id)
                                .FirstOrDefault();

                            if (freeFieldPerson == null)
                            {
                                freeFieldPerson = new tblFREEFIELD_PERSON { refFreeField = fld.Id, Value = val };
                                person.tblFREEFIELD_PERSON.Add(freeFieldPerson);
                            }
                            else
                            {
                                freeFieldPerson.Value = val;
                            }
                        }
                    }
                }
                // Each ExchangeSync address column is written through the helper with a fixed type
                // number, but only when its column is active. The e-mail and calendar helpers use
                // separate numbering.
                if (importData.ActiveColumns.TryGetValue("ESCalEmailAddressesFull", out var colcalesfullUpd) && colcalesfullUpd)
                {
                    UpdateESEmailAddresses(importData.ESCalEmailAddressesFull, person, 2);
                }
                if (importData.ActiveColumns.TryGetValue("ESCalEmailAddressesFullMarked", out var colcalesfullmUpd) && colcalesfullmUpd)
                {
                    UpdateESEmailAddresses(importData.ESCalEmailAddressesFullMarked, person, 3);
                }
                if (importData.ActiveColumns.TryGetValue("ESCalCalendarAddressesFull", out var colcalesfullcal) && colcalesfullcal)
                {
                    UpdateESCalendarAddresses(importData.ESCalCalendarAddressesFull, person, 1);
                }
                if (importData.ActiveColumns.TryGetValue("ESCalEmailAddressesAlt", out var colcalesaltUpd) && colcalesaltUpd)
                {
                    UpdateESEmailAddresses(importData.ESCalEmailAddressesAlt, person, 4);
                }
                if (importData.ActiveColumns.TryGetValue("ESCalEmailAddressesAltMarked", out var colcalesaltmUpd) && colcalesaltmUpd)
                {
                    UpdateESEmailAddresses(importData.ESCalEmailAddressesAltMarked, person, 5);
                }
                if (importData.ActiveColumns.TryGetValue("ESCalCalendarAddressesAlt", out var colcalesaltcal) && colcalesaltcal)
                {
                    UpdateESCalendarAddresses(importData.ESCalCalendarAddressesAlt, person, 2);
                }

                if (importData.ActiveColumns.TryGetValue("ESCalBookingEmailAddressesFull", out var colbookingesfullUpd) && colbookingesfullUpd)
                {
                    UpdateESEmailAddresses(importData.ESCalBookingEmailAddressesFull, person, 8);
                }

                if (importData.ActiveColumns.TryGetValue("ESCalBookingCalendarAddressesFull", out var colbookingesfullcal) && colbookingesfullcal)
                {
                    UpdateESCalendarAddresses(importData.ESCalBookingCalendarAddressesFull, person, 4);
                }

                if (importData.ActiveColumns.TryGetValue("ESCalBookingEmailAddressesAlt", out var colbookingesaltUpd) && colbookingesaltUpd)
                {
                    UpdateESEmailAddresses(importData.ESCalBookingEmailAddressesAlt, person, 9);
                }

                if (importData.ActiveColumns.TryGetValue("ESCalBookingCalendarAddressesAlt", out var colbookingesaltcal) && colbookingesaltcal)
                {
                    UpdateESCalendarAddresses(importData.ESCalBookingCalendarAddressesAlt, person, 5);
                }
                
                // The autoresponder address is stored as e-mail type 7 with an empty Name. An
                // empty value deletes it.
                if (importData.ActiveColumns.TryGetValue("ESAutoEmailAddress", out var colautoaddrUpd) && colautoaddrUpd)
                {
                    // store Exchange AR email address in eMail table without name (DisplayName)
                    if (string.IsNullOrEmpty(importData.ESAutoEmailAddress))
                    {
                        var autoesemail = person.tblEMAIL.FirstOrDefault(t => t.eMailAddressType == 7);
                        if (autoesemail != null)
                        {
                            timecardDB.Entry(autoesemail).State = EntityState.Deleted;
                        }
                    }
                    else
                    {
                        var autoesemail = person.tblEMAIL.FirstOrDefault(t => t.eMailAddressType == 7);
                        if (autoesemail == null)
                        {
                            autoesemail = new tblEMAIL { Name = string.Empty, eMailAddressType = 7 };
                            person.tblEMAIL.Add(autoesemail);
                        }

                        // The autoresponder address uses the same placeholder expansion and
                        // transliteration as the notification address, but it is never marked as
                        // default.
                        var emailValue = importData.ESAutoEmailAddress.ToLower()
                            .Replace("%v%", person.Firstname.Substring(0, 1))
                            .Replace("%vorname%", person.Firstname)
                            .Replace("%n%", person.Surname.Substring(0, 1))
                            .Replace("%nachname%", person.Surname)
                            .ToLower()
                            .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss").Replace(" ", "");

                        autoesemail.Email = emailValue.Trim();

                        autoesemail.Default = false;
                    }
                }
            }

            // This save stores all master data written so far and assigns a new person's Id. The
            // user stored procedures and settings queries below need that Id.
            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Speichern der Stammdaten (3)", true);
            if (result.Code != 0) return Content(JsonConvert.SerializeObject(result), "application/json");

            // LogOn UpdateUser Section
            var usr = person.tblUSER.FirstOrDefault();
            // The own-account check runs after the save. Code 16 therefore comes back with the
            // person's master data already stored, and only the user, settings and application
            // group steps are skipped.
            bool userExists = usr != null;
            // the own user's data may not be changed
            if (usr != null && usr.UserName != null && usr.UserName.Equals(webclient._timeCardUsername))
            {
                result.Code = 16;
                result.Text += "Die eigenen Anmeldedaten darf durch die Stammdatenverwaltung nicht geändert werden.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            if (isUserRightsUpd)
            {
                int intProfile, intProfileElevated;
                // The user part needs both the TimecardUser and the LoginName columns. -1 is the
                // default for both profile values when nothing else applies.
                if (importData.ActiveColumns.TryGetValue("TimecardUser", out var colTimecardUser) && colTimecardUser &&
                    importData.ActiveColumns.TryGetValue("LoginName", out var colLoginName) && colLoginName)
                {
                    intProfile = -1;
                    intProfileElevated = -1;

                    // A new user is created only when the person has no user and the row asks for
                    // one. An unknown or missing profile name resolves to 0, which falls back to
                    // the profile with the lowest Id.
                    if (!userExists && importData.TimecardUser)
                    {
                        // new user
                        intProfile = 0;
                        if (importData.ActiveColumns.TryGetValue("UserProfile", out var colUserProfile) && colUserProfile)
                        {
                            intProfile = (from t in timecardDB.tblUSERPROFILE where t.Name == importData.UserProfile select t.Id).DefaultIfEmpty(0).FirstOrDefault();
                        }

                        if (intProfile == 0)
                        { // guest as user profile is not whitelisted
                            intProfile = (from t in timecardDB.tblUSERPROFILE orderby t.Id select t.Id).FirstOrDefault();
                        }

                        int intProfile3Elevated = 0;

                        if (importData.ActiveColumns.TryGetValue("UserProfileElevated", out var colUserProfileElevated) && colUserProfileElevated)
                        {
                            intProfile3Elevated =  (from t in timecardDB.tblUSERPROFILE where t.Name == importData.UserProfileElevated select t.Id).DefaultIfEmpty(0).FirstOrDefault();
                        }

                        // The elevated profile is passed only when its name resolves to an Id
                        // above 0. Otherwise -1 goes to uspSetElevatedUserProfile.
                        if (intProfile3Elevated > 0)
                        {
                            intProfileElevated = intProfile3Elevated;
                        }

                        // A fixed default password applies unless the Password column is active
                        // and holds a value.
                        var pass = "1234";

                        if (importData.ActiveColumns.TryGetValue("Password", out var colPassword) && colPassword &&
                            !string.IsNullOrEmpty(importData.Password))
                        {
                            pass = importData.Password;
                        }

                        try
                        {
                            if (string.IsNullOrEmpty(importData.LoginName))
                            {
                                result.Code = 14;
                                result.Text += "Der Benutzername darf nicht leer sein wenn die Person ein timeCard Benutzer ist.";
                                return Content(JsonConvert.SerializeObject(result), "application/json");
                            }

                            // The login name is expanded exactly like the e-mail templates. For
                            // example, "%v%%nachname%" for Anna Groß gives "agross". It must not
                            // match any existing user name, or the row ends with 15.
                            var login = importData.LoginName.ToLower().Replace("%v%", person.Firstname.Substring(0, 1))
                                    .Replace("%vorname%", person.Firstname)
                                    .Replace("%n%", person.Surname.Substring(0, 1))
                                    .Replace("%nachname%", person.Surname)
                                    .ToLower()
                                    .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss").Replace(" ", "");

                            if (timecardDB.tblUSER.Any(t => t.UserName == login))
                            {
                                result.Code = 15;
                                result.Text += "Der Benutzername wurde bereits für eine andere Person vergeben.";
                                return Content(JsonConvert.SerializeObject(result), "application/json");
                            }
                            timecardDB.uspAddOrUpdateUser(person.Id, login, pass,
                                intProfile, DateTime.Now, null, true, true, true, null, null,
                                true);

                            // elevated user profile status as defined in the user management
                            timecardDB.uspSetElevatedUserProfile(person.Id, intProfileElevated);
                        }
                        catch (System.Exception ex)
                        {
                            var strMessage = "Fehler beim Hinzufügen des timeCard Benutzers " + importData.LoginName + ": ";
                            // The innermost exception message is used because stored procedure
                            // errors arrive wrapped. It is logged at Info level and returned with
                            // code 13.
                            Exception innerMostException = ex;
                            while (innerMostException.InnerException != null)
                            {
                                innerMostException = innerMostException.InnerException;
                            }
                            strMessage += innerMostException.Message;
                            log.Info(m => m(strMessage));

                            result.Code = 13;
                            result.Text += strMessage;
                            return Content(JsonConvert.SerializeObject(result), "application/json");
                        }
                    }

                    if (userExists && importData.TimecardUser)
                    {
                        // variant A: just to change
                        var user = person.tblUSER.FirstOrDefault();
                        if (user != null)
                        {
                            if (importData.ActiveColumns.TryGetValue("UserProfile", out var colUserProfile) &&
                                colUserProfile)
                            {
                                intProfile = (from t in timecardDB.tblUSERPROFILE where t.Name == importData.UserProfile select t.Id).DefaultIfEmpty(0).FirstOrDefault();
                                // After the fallback, intProfile stays 0 only when no user profile
                                // exists at all, and in that case uspChangeUserData is not called.
                                if (intProfile == 0)
                                { // guest as userprofile is not whitelisted
                                    intProfile = (from t in timecardDB.tblUSERPROFILE orderby t.Id select t.Id).FirstOrDefault();
                                }

                                // no overhead
                                if (intProfile != 0)
                                    timecardDB.uspChangeUserData(person.Id, intProfile, user.ValidFrom, user.ValidTo,
                                        user.DomainUserName, user.EntraUserName);

                            }

                            int intProfile3Elevated = 0;

                            if (importData.ActiveColumns.TryGetValue("UserProfileElevated", out var colUserProfileElevated) && colUserProfileElevated)
                            {
                                intProfile3Elevated =  (from t in timecardDB.tblUSERPROFILE where t.Name == importData.UserProfileElevated select t.Id).DefaultIfEmpty(0).FirstOrDefault();
                            }

                            if (intProfile3Elevated > 0)
                            {
                                intProfileElevated = intProfile3Elevated;
                            }

                            if (string.IsNullOrEmpty(importData.LoginName))
                            {
                                result.Code = 14;
                                result.Text +=
                                    "Der Benutzername darf nicht leer sein wenn die Person ein timeCard Benutzer ist.";
                                return Content(JsonConvert.SerializeObject(result), "application/json");
                            }

                            var login = importData.LoginName.ToLower()
                                .Replace("%v%", person.Firstname.Substring(0, 1))
                                .Replace("%vorname%", person.Firstname)
                                .Replace("%n%", person.Surname.Substring(0, 1))
                                .Replace("%nachname%", person.Surname)
                                .ToLower()
                                .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss")
                                .Replace(" ", "");
                            // A rename happens only when both names are non-empty and differ, and
                            // only after a uniqueness check.
                            if (!string.IsNullOrEmpty(user.UserName) && !string.IsNullOrEmpty(login) &&
                                user.UserName != login)
                            {
                                if (timecardDB.tblUSER.Any(t => t.UserName == login))
                                {
                                    result.Code = 15;
                                    result.Text += "Der Benutzername wurde bereits für eine andere Person vergeben.";
                                    return Content(JsonConvert.SerializeObject(result), "application/json");
                                }

                                timecardDB.uspChangeUserName(person.Id, login);
                            }
                            // The password changes whenever a value was sent, without checking the
                            // Password column.
                            if (!string.IsNullOrEmpty(importData.Password))
                            {
                                timecardDB.uspChangeUserPwd(person.Id, importData.Password);
                            }

                            // The elevated profile is set only when its column is active. An
                            // unknown name then passes -1.
                            if (colUserProfileElevated)
                            {
                                timecardDB.uspSetElevatedUserProfile(person.Id, intProfileElevated);
                            }
                        }
                    }
                    else if (userExists && !importData.TimecardUser)
                    {
                        // When the person has a user but the row says not a user, the first user
                        // row is deleted through the stored procedure.
                        timecardDB.uspDeleteUser(user2Delete: person.tblUSER.Select(t => t.Id).FirstOrDefault());
                    }
                }
            }

            if (isRecordPauseUpd)
            {
                // Each flag is kept as a per-person row in tblUSERSETTINGS under a fixed key. The
                // row is created on first import and updated afterwards.
                var noBookingImageSetting = timecardDB.tblUSERSETTINGS.FirstOrDefault(x => x.refPerson == person.Id && x.Key == tblUSERSETTINGS.USER_DOES_NOT_USE_BOOKING_IMAGES);
                if (importData.ActiveColumns.TryGetValue("NoBookingImage", out var colNoBookingImage) && colNoBookingImage)
                {
                    if (noBookingImageSetting == null)
                    {
                        timecardDB.tblUSERSETTINGS.Add(new tblUSERSETTINGS { refPerson = person.Id, BooleanValue = importData.NoBookingImage, Key = tblUSERSETTINGS.USER_DOES_NOT_USE_BOOKING_IMAGES });
                    }
                    else
                    {
                        noBookingImageSetting.BooleanValue = importData.NoBookingImage;
                    }
                }
            }

            if (isGpsRequiredUpd && importData.ActiveColumns.TryGetValue("GPSRequired", out var colGpsRequired) && colGpsRequired)
            {
                // The GPS flag uses the same create-or-update scheme under its own key, and it
                // needs both its change flag and its active column.
                var gpsRequiredSetting = timecardDB.tblUSERSETTINGS.FirstOrDefault(x => x.refPerson == person.Id && x.Key == tblUSERSETTINGS.USER_HAS_TO_SEND_GPS_DATA_WITH_APP_BOOKING);
                if (gpsRequiredSetting == null)
                {
                    timecardDB.tblUSERSETTINGS.Add(new tblUSERSETTINGS { refPerson = person.Id, BooleanValue = importData.GPSRequired, Key = tblUSERSETTINGS.USER_HAS_TO_SEND_GPS_DATA_WITH_APP_BOOKING });
                }
                else
                {
                    gpsRequiredSetting.BooleanValue = importData.GPSRequired;
                }
            }

            if (isApplGroupUpd)
            {
                tblGROUP appGroup = null;
                if (importData.ActiveColumns.TryGetValue("ApplicationGroup", out var colApplicationGroup) && colApplicationGroup)
                {
                    // With the column active, all application group links of the person are
                    // deleted first. An empty ApplicationGroup therefore only removes the existing
                    // assignment.
                    foreach (var pag in timecardDB.ltblPERSON_APPLICATIONGROUPS.Where(t => t.refPerson == person.Id).ToList())
                    {
                        timecardDB.Entry(pag).State = EntityState.Deleted;
                    }


                    if (!string.IsNullOrEmpty(importData.ApplicationGroup))
                    {
                        // The group is looked up by name with no Department filter, so any group
                        // with that name is reused. A missing one is created with the description
                        // "Antragsgruppe".
                        appGroup = timecardDB.tblGROUP.Where(t => t.Name == importData.ApplicationGroup).FirstOrDefault();
                        if (appGroup == null)
                        {
                            appGroup = new tblGROUP
                            {
                                Name = importData.ApplicationGroup,
                                Description = "Antragsgruppe",
                                Department = false,
                                Level = 0,
                                Deleted = false,
                                Generated = false,
                                Active = true
                            };
                            timecardDB.tblGROUP.Add(appGroup);
                        }
                        var pag = new ltblPERSON_APPLICATIONGROUPS { refPerson = person.Id };
                        appGroup.ltblPERSON_APPLICATIONGROUPS.Add(pag);

                        // Message profiles are picked by SystemDefaultProfile value. Several
                        // variables read the same value, for example profile1 and profile1App both
                        // use 1, and profile2App and profile5 both use 3. Each SetMessageProfile
                        // call binds one to a fixed slot number of the group.
                        var profile1 = (from m in timecardDB.tblMESSAGEPROFILE where m.SystemDefaultProfile.Equals(1) select m.Id).FirstOrDefault();
                        var profile1App = (from m in timecardDB.tblMESSAGEPROFILE where m.SystemDefaultProfile.Equals(1) select m.Id).FirstOrDefault();
                        var profile2 = (from m in timecardDB.tblMESSAGEPROFILE where m.SystemDefaultProfile.Equals(2) select m.Id).FirstOrDefault();
                        var profile2App = (from m in timecardDB.tblMESSAGEPROFILE where m.SystemDefaultProfile.Equals(3) select m.Id).FirstOrDefault();
                        var profile3App = (from m in timecardDB.tblMESSAGEPROFILE where m.SystemDefaultProfile.Equals(5) select m.Id).FirstOrDefault();
                        var profile4 = (from m in timecardDB.tblMESSAGEPROFILE where m.SystemDefaultProfile.Equals(4) select m.Id).FirstOrDefault();
                        var profile4App = (from m in timecardDB.tblMESSAGEPROFILE where m.SystemDefaultProfile.Equals(4) select m.Id).FirstOrDefault();
                        var profile5 = (from m in timecardDB.tblMESSAGEPROFILE where m.SystemDefaultProfile.Equals(3) select m.Id).FirstOrDefault();

                        SetMessageProfile(appGroup, 1, profile1);
                        SetMessageProfile(appGroup, 2, profile2App);
                        SetMessageProfile(appGroup, 3, profile2);
                        SetMessageProfile(appGroup, 4, profile3App);
                        SetMessageProfile(appGroup, 5, profile4);
                        SetMessageProfile(appGroup, 6, profile1);
                        SetMessageProfile(appGroup, 7, profile2);
                        SetMessageProfile(appGroup, 8, profile2App);
                        SetMessageProfile(appGroup, 9, profile4);
                        SetMessageProfile(appGroup, 10, profile5);
                        SetMessageProfile(appGroup, 15, profile1App);
                        SetMessageProfile(appGroup, 16, profile4App);
                        SetMessageProfile(appGroup, 17, profile1App);
                        SetMessageProfile(appGroup, 18, profile4App);
                    }
                    // The save gives a newly created application group its Id, which the
                    // supervisor rows below need.
                    DbHelper.SaveChanges(timecardDB, result, "Fehler beim Speichern der Stammdaten (5)", true);
                    if (result.Code != 0) return Content(JsonConvert.SerializeObject(result), "application/json");
                    // insert supervisor for group
                    
                    if (colApplicationGroup && appGroup != null)
                    {
                        // Default supervisor entries for validation queues 0 and 3 are added only
                        // when the group has none yet, so re-importing does not duplicate them.
                        if (!timecardDB.tblSUPERVISOR.Any(t => t.refApplGroup == appGroup.Id && t.ValidationQueueNo == 0))
                        {
                            var sup0 = new tblSUPERVISOR() { 
                                refTrecProfile = null, 
                                eType = 1, 
                                refGroup = null,
                                refPerson = null,
                                ValidationQueueNo = 0,
                                refApplGroup = appGroup.Id
                            };
                            timecardDB.tblSUPERVISOR.Add(sup0);
                        }
                        if (!timecardDB.tblSUPERVISOR.Any(t => t.refApplGroup == appGroup.Id && t.ValidationQueueNo == 3))
                        {
                            var sup3 = new tblSUPERVISOR() {
                                refTrecProfile = null,
                                eType = 1,
                                refGroup = null,
                                refPerson = null,
                                ValidationQueueNo = 3,
                                refApplGroup = appGroup.Id
                            };
                            timecardDB.tblSUPERVISOR.Add(sup3);
                        }
                    }
                }
            }
            // The final save stores user settings, supervisors and anything else still pending.
            // The response carries whatever Code result holds at this point, which is 0 when no
            // step set one.
            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Speichern der Stammdaten (4)", true);
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }
    }
}
