/*
 * Builds the JSON detail record for one person, as one part of the persons controller.
 * GetPersonDetailsIntern first fills a time-recording view and a person view with default values.
 * It returns them unchanged when no id is given. Otherwise it checks the session agent's rights
 * against the person and reads free licence counts for several licence kinds. It then copies
 * stored person, employee, user, e-mail, calendar, access-key, time-recording profile and
 * per-person setting data into the view, adds free fields, the Exchange sync domain names and
 * message profile ids last, and serializes the result with Newtonsoft.Json. All reads go through
 * the controller's timecardDB context, except the domain-name setting, which is read through a
 * context the agent creates.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Objects;
using System.Globalization;
using System.Linq;
using System.Web.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    ///   Controller implementation for all the tasks associated with person maintenance.
    /// </summary>
    public partial class PersonsController :
        TcDbController
    {
        /// <summary>
        /// Get details of a person
        /// </summary>
        /// <param name="Id">Person Id</param>
        /// <returns>person details</returns>
        private ActionResult GetPersonDetailsIntern(int? Id)
        {
            // Default time-recording part: -1 marks ids with no selection, every Changed flag
            // starts true, and CalculationTemplateId starts as an empty array. These values reach
            // the client unchanged when no id is given, and the profile defaults further down
            // replace some of them for persons without a profile.
            TimeRecordingView trec = new()
            {
                Id = -1,
                WorkingProfileId = -1,
                WorkingProfileRecognitionId = -1,
                DateOfWorkingProfile = null,
                DateOfCalculationTemplate = null,
                CalculationTemplateCurrent = null,
                NumberHolidays = 0,
                DateOfHoliday = null,
                HolidayFirstAt = 3,
                FirstDayOfMonth = 0,
                DateFirstDayOfMonth = null,
                HolidayProfile = "-",
                DateOfHolidayProfile = null,
                TargetHours = -1,
                HolidayProfileChanged = true,
                WorkingProfileChanged = true,
                NumberHolidaysChanged = true,
                FirstDayOfMonthChanged = true,
                CalculationTemplateChanged = true,
                DateOfTRecProfile = null,
                CalculationTemplateId = [],
                HolidayTypeFirstYear = 0,
                HolidayType = 0
            };

            // Calculation templates are offered only as a pair: the rows with Id 1 and Id 2 must
            // both be active and not deleted. If either fails the test, CalculationTemplateId
            // stays an empty array and CalculationTemplateCurrent stays null.
            if (timecardDB.tblCALCULATION.Where(t => t.Id == 1 && t.Active && !t.Deleted).Any())
            {
                if (timecardDB.tblCALCULATION.Where(t => t.Id == 2 && t.Active && !t.Deleted).Any())
                {
                    trec.CalculationTemplateId = new int[] { 1, 2 };
                    // The names are looked up by Id alone, because the activity checks above have
                    // already passed for both ids; the name order matches the id order 1, 2.
                    trec.CalculationTemplateCurrent = new string[]
                    {
                        timecardDB.tblCALCULATION.Where(t => t.Id == 1).Select(t => t.Name).FirstOrDefault(),
                        timecardDB.tblCALCULATION.Where(t => t.Id == 2).Select(t => t.Name).FirstOrDefault()
                    };
                }
            }

            // Default person view, used for a missing id and for ids with no person row. Ids and
            // user profiles use -1 for none and free licence counts start at 0. The Exchange sync
            // lists start empty so the e-mail and calendar loops below can add to them.
            // AUPeriodDefault starts from the illness controller's constant until a stored setting
            // replaces it near the end.
            PersonDetailsView view = new()
            {
                HasNoSupervisor = false,
                Department = null,
                DepartmentChangeDate = null,
                Groups = null,
                GroupChangeDate = null,
                GroupsText = string.Empty,
                HasBirthday = true,
                Birthday = string.Empty,
                Image = null,
                IsDeleted = false,
                IsEmployee = false,
                HasBookings = false,
                IsPersonalNoAlpha = false,
                PersonalNoAlpha = null,
                PersonalNo = null,
                PersonalFile = null,
                IsTimecardUser = false,
                IsACPerson = false,
                IsGroupProfile = false,
                HasTrProfile = false,
                UserProfile = -1,
                UserProfileElevated = -1,
                UseLicence = false,
                UseAU = false,
                UseLohn = false,
                UseExchSyncCalendar = false,
                UseExchSyncAutoResponder = false,
                FreeEmployeeLicences = 0,
                FreeACPersonLicences = 0,
                FreeAULicences = 0,
                FreeLohnLicences = 0,
                FreeExchSyncCalLicences = 0,
                FreeExchSyncAutoLicences = 0,
                HasExchSyncCalLicence = false,
                HasExchSyncAutoLicence = false,
                Id = -1,
                GroupId = -1,
                Region = 1,
                FreeFields = null,
                IsAccountLocked = false,
                Password = string.Empty,
                TimeRecording = trec,
                GpsTrackingRequired = false,
                NoBookingImagesAllowed = false,
                AUPeriodDefault = IllnessController.DefaultRequiredPeriodAU,
                AUPeriodPerson = -1,
                ApplicationGroup = -1,
                EnableAttachmentButton = false,
                IsEntraUser = false,
                IsDomainUser = false,

                ExchSyncCalAltEmailMarked = string.Empty,
                ExchSyncCalAltEmails = [],
                ExchSyncCalAltCalendars = [],
                ExchSyncCalFullEmailMarked = string.Empty,
                ExchSyncCalFullEmails = [],
                ExchSyncCalFullCalendars = [],
                ExchSyncCalBookingAltEmails = [],
                ExchSyncCalBookingAltCalendars = [],
                ExchSyncCalBookingFullEmails = [],
                ExchSyncCalBookingFullCalendars = [],
                ExchSyncAutoEmail = string.Empty,
                ExchSyncDomainNames = string.Empty,
                ExchSyncEnableEvents = true,
            };

            // Without an id the default view is returned before the session agent is read and
            // before any rights, licence or database check.
            if (!Id.HasValue)
            {
                // return empty view
                return this.Content(JsonConvert.SerializeObject(view), "application/json");
            }

            // get current agent from session data
            Webclient agent = this.HttpContext.Session["Webclient"] as Webclient;

            // check for read and update rights for persons data
            bool readPersons = agent.IsFunctionAllowed(Brabenia.TimeCard.WebServer.Security.Function.Person_Data, Operation.Read);
            // Together with the read right above, this update right is passed to
            // DbHelper.GetAllowedPersons, and the set it returns decides whether the requested
            // person may be shown at all.
            bool updatePersons = agent.IsFunctionAllowed(Brabenia.TimeCard.WebServer.Security.Function.Person_Data, Operation.Update);

            // check for authorization
            if (!DbHelper.GetAllowedPersons(timecardDB, readPersons, updatePersons, true).Contains(Id.Value) && Id.Value > 0)
            {
                // The rights check applies only to positive ids, so an id of 0 or below passes
                // without it and, when no person row matches, ends in the default view. A positive
                // id outside the allowed set ends the request with a generic exception carrying a
                // German message instead of a JSON result.
                throw new Exception("Sie haben keine Rechte die Stammdaten dieser Person anzusehen.");
            }

            // check for additional read and update rights for persons data
            bool readAttachment = agent.IsFunctionAllowed(Brabenia.TimeCard.WebServer.Security.Function.Attachment, Operation.Read);
            bool updateAttachment = agent.IsFunctionAllowed(Brabenia.TimeCard.WebServer.Security.Function.Attachment, Operation.Update);
            bool noDelete = agent.IsFunctionAllowed(Brabenia.TimeCard.WebServer.Security.Function.Attachment, Operation.Delete);

            // The attachment button is enabled only when three conditions hold: the person is in
            // the set allowed by the attachment read and update rights (queried with false as last
            // argument, unlike the check above), the id is positive, and noDelete, the result of
            // the attachment Delete-right check, is true.
            if (DbHelper.GetAllowedPersons(timecardDB, readAttachment, updateAttachment, false).Contains(Id.Value) && Id.Value > 0 && noDelete)
            {
                view.EnableAttachmentButton = true;
            }

            // Each licence procedure writes its result into an output parameter named count. A
            // fresh ObjectParameter per call keeps each count separate from the previous one.
            ObjectParameter countParam = new("count", typeof(int));
            eLicenceType licenseType = new(); // not actually used in the called procedure

            // get number of free Timerecording licences
            timecardDB.uspGetFreeLics("Timerecording", countParam);
            try
            {
                // A null or non-integer output value makes the cast throw, and the catch turns
                // that into 0 free licences. This employee count is taken as returned otherwise:
                // unlike the kinds below, it is neither raised to zero nor compared with a total.
                view.FreeEmployeeLicences = (int)countParam.Value;
            }
            catch
            {
                view.FreeEmployeeLicences = 0;
            }

            // get number of free Accesscontrol licences
            countParam = new ObjectParameter("count", typeof(int));
            licenseType = new(); // not actually used in the called procedure
            timecardDB.uspGetFreeLics("Accesscontrol", countParam);
            try
            {
                // Access control sets the pattern used for every later licence kind: the free
                // count is read, any negative value is raised to 0, and a failed cast gives 0.
                view.FreeACPersonLicences = (int)countParam.Value;

                // acp licenses can not be below zero
                if (view.FreeACPersonLicences < 0)
                {
                    view.FreeACPersonLicences = 0;
                }
            }
            catch
            {
                view.FreeACPersonLicences = 0;
            }

            // A 0 is then split into two cases using the total number of valid licences. If
            // licences exist but all are assigned, the value stays 0; if none exist at all, it
            // becomes -1. Example: 5 valid and 5 assigned gives 0, while 0 valid gives -1, so the
            // view tells the two cases apart.
            if (view.FreeACPersonLicences == 0)
            {
                //get number of all Accesscontrol licences
                ObjectParameter timerecordingParam = new("count", typeof(int));
                timecardDB.uspGetValidLicenseCount("Accesscontrol", timerecordingParam);
                if ((int)timerecordingParam.Value == 0)
                {
                    view.FreeACPersonLicences = -1;
                }
            }

            // get number of free eAU licences
            ObjectParameter countParamAU = new("count", typeof(int));
            licenseType = new(); // not actually used in the called procedure
            timecardDB.uspGetFreeLics("eAU", countParamAU);
            try
            {
                view.FreeAULicences = (int)countParamAU.Value;

                // au licenses can not be below zero
                if (view.FreeAULicences < 0)
                {
                    view.FreeAULicences = 0;
                }
            }
            catch
            {
                view.FreeAULicences = 0;
            }

            // Same split into 0 (all assigned) and -1 (none valid) for the eAU kind, using the
            // clamped free count from just above.
            if (view.FreeAULicences == 0)
            {
                //get number of all eAU licences
                ObjectParameter timerecordingParam = new("count", typeof(int));
                timecardDB.uspGetValidLicenseCount("eAU", timerecordingParam);
                if ((int)timerecordingParam.Value == 0)
                {
                    view.FreeAULicences = -1;
                }
            }

            // get number of free Lohn licences
            ObjectParameter countParamLohn = new("count", typeof(int));
            licenseType = new(); // not actually used in the called procedure
            timecardDB.uspGetFreeLics("Lohn", countParamLohn);
            try
            {
                // The wage licence kind follows the same steps: a negative count is raised to 0, a
                // failed cast gives 0, and the total check below turns 0 into -1 when no valid
                // licence exists.
                view.FreeLohnLicences = (int)countParamLohn.Value;
                if (view.FreeLohnLicences < 0)
                {
                    view.FreeLohnLicences = 0;
                }
            }
            catch
            {
                view.FreeLohnLicences = 0;
            }

            // if no licence is free, then check if any licences are available
            if (view.FreeLohnLicences == 0)
            {
                //get number of all Lohn licences
                ObjectParameter timerecordingParam = new("count", typeof(int));
                timecardDB.uspGetValidLicenseCount("Lohn", timerecordingParam);
                if ((int)timerecordingParam.Value == 0)
                {
                    view.FreeLohnLicences = -1;
                }
            }

            // import and get total exch cal licences
            ObjectParameter countParamExch = new("count", typeof(int));
            licenseType = new(); // not actually used in the called procedure
            try
            {
                // The Exchange sync licences are imported before the free count is read, inside
                // the same try block. An exception from the import, from the procedure or from the
                // cast therefore leaves FreeExchSyncCalLicences at 0, and the total check below
                // still runs.
                TcCore.ExchangeSync.ExchangeSyncLicence.ImportAndGetTotalExchCalLicenses(timecardDB);

                timecardDB.uspGetFreeLics("ExchangeSync", countParamExch);
                view.FreeExchSyncCalLicences = (int)countParamExch.Value;
                if (view.FreeExchSyncCalLicences < 0)
                {
                    view.FreeExchSyncCalLicences = 0;
                }
            }
            catch
            {
                view.FreeExchSyncCalLicences = 0;
            }

            // The total check runs outside the try block, so it also runs after an import failure
            // and can turn the 0 into -1.
            if (view.FreeExchSyncCalLicences == 0)
            {
                //get number of all ExchangeSync licences
                ObjectParameter timerecordingParam = new("count", typeof(int));
                timecardDB.uspGetValidLicenseCount("ExchangeSync", timerecordingParam);
                if ((int)timerecordingParam.Value == 0)
                {
                    view.FreeExchSyncCalLicences = -1;
                }
            }

            // get free AutoResponder licences
            ObjectParameter countParamARes = new("count", typeof(int));
            licenseType = new(); // not actually used in the called procedure
            timecardDB.uspGetFreeLics("AutoResponder", countParamARes);
            try
            {
                // The auto-responder kind repeats the steps: clamp below zero, 0 on a failed cast,
                // then -1 when the total of valid licences is 0.
                view.FreeExchSyncAutoLicences = (int)countParamARes.Value;
                if (view.FreeExchSyncAutoLicences < 0)
                {
                    view.FreeExchSyncAutoLicences = 0;
                }
            }
            catch
            {
                view.FreeExchSyncAutoLicences = 0;
            }

            // Here too 0 means all licences are assigned and -1 means no valid auto-responder
            // licence exists at all.
            if (view.FreeExchSyncAutoLicences == 0)
            {
                //get number of all AutoResponder licences
                ObjectParameter autoResponderParam = new("count", typeof(int));
                timecardDB.uspGetValidLicenseCount("AutoResponder", autoResponderParam);
                if ((int)autoResponderParam.Value == 0)
                {
                    view.FreeExchSyncAutoLicences = -1;
                }
            }

            // GetLicenseState receives whether a valid calendar licence exists and returns a flag
            // set. Each flag is tested on its own, so either, both or neither of the two
            // Has...Licence values can become true.
            var licenseState = timecardDB.GetLicenseState(TcCore.ExchangeSync.ExchangeSyncLicence.HasValidCalLicence());
            if (licenseState.HasFlag(TIMECARDEntities.LicenseState.ExchCal))
            {
                view.HasExchSyncCalLicence = true;
            }
            if (licenseState.HasFlag(TIMECARDEntities.LicenseState.ExchAutoResp))
            {
                view.HasExchSyncAutoLicence = true;
            }

            // An access-control row alone does not make the person an access-control person; its
            // UseACLicense must also be set. Without a row, IsACPerson stays false.
            var acp = timecardDB.tblAC_PERSON.Where(acp => acp.refPerson == Id.Value).FirstOrDefault();
            view.IsACPerson = false;
            if (acp != null)
            {
                if (acp.UseACLicense)
                {
                    view.IsACPerson = true;
                }
            }

            // The settings view supplies the key name, which is then looked up in tblSETTINGS.
            // IsPersonalNoAlpha is true only when that setting exists and its BooleanValue is
            // true; a missing row or a null value gives false.
            string keyEmployeeIdAlpha = timecardDB.viewSettingsKeyname.FirstOrDefault().KeyEmployeeIdAlpha;
            var setting = timecardDB.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyEmployeeIdAlpha));
            if (setting != null && setting.BooleanValue != null)
            {
                if (setting.BooleanValue != null && (bool)setting.BooleanValue)
                {
                    view.IsPersonalNoAlpha = true;
                }
                else
                {
                    view.IsPersonalNoAlpha = false;
                }
            }
            else
            {
                view.IsPersonalNoAlpha = false;
            }

            // Find looks the person up by primary key. With no match, every person-specific step
            // is skipped and the else branch below fills only the time-recording defaults.
            tblPERSON person = timecardDB.tblPERSON.Find(Id.Value);
            if (person != null)
            {
                view.Id = person.Id;
                view.IsDeleted = person.Deleted;

                // The stored sex code is mapped to a different numbering for the view: 0 becomes
                // 2, 1 stays 1, 2 becomes 3 and null becomes 0. Any other stored value matches no
                // case and leaves view.Sex unset.
                switch (person.Sex)
                {
                    case 0:
                        view.Sex = 2;
                        break;

                    case 1:
                        view.Sex = 1;
                        break;

                    case 2:
                        view.Sex = 3;
                        break;

                    case null:
                        view.Sex = 0;
                        break;
                }

                // Exactly one of the two personal number fields is filled, chosen by the setting
                // read above. The alphanumeric form comes from DbHelper.GetPersonalNoString, the
                // numeric form from the person row, and the other field is null.
                if (view.IsPersonalNoAlpha)
                {
                    view.PersonalNo = null;
                    view.PersonalNoAlpha = DbHelper.GetPersonalNoString(timecardDB, person.Id);
                }
                else
                {
                    view.PersonalNo = person.PersonalNo;
                    view.PersonalNoAlpha = null;
                }

                // PersonalFile is copied only when it is non-empty, so an empty string in the
                // database reaches the view as null.
                if (!string.IsNullOrEmpty(person.PersonalFile))
                {
                    view.PersonalFile = person.PersonalFile;
                }

                view.Title = person.Title;
                view.Lastname = person.Surname;
                view.Firstname = person.Firstname;
                view.NamePrefix = person.NamePrefix;
                view.NameAffix = person.NameAffix;
                view.HasBirthday = !timecardDB.tblPERSON.Where(t => t.PersonalFile != null && t.PersonalFile.Length > 0).Any();
                // Birthday goes out as a "yyyy-MM-dd" string, or as an empty string when none is
                // stored; the employee dates below use the same pattern.
                view.Birthday = person.Birthday != null ? ((DateTime)person.Birthday).ToString("yyyy-MM-dd") : string.Empty;
                view.Region = person.refRegion;
                view.IsEmployee = false;

                string deptCostCenter;
                // The department is the one valid today. The cost centre returned through the out
                // parameter is not put into the view.
                view.Department = DbHelper.GetDepartment(timecardDB, Id.Value, DateTime.Today, out deptCostCenter);
                // Only explicit memberships are listed: groups that are neither generated nor
                // departments, rows where the person is not leader and that are not the default
                // group, and a validity range covering today, where a null ValidTo counts as
                // open-ended.
                view.Groups = person.ltblPERSON_GROUPS.Where(s => s.tblGROUP.Generated == false && s.refPerson == Id.Value && !s.tblGROUP.Department && !s.Leader && s.IsDefault == false && s.ValidFrom <= DateTime.Today && (s.ValidTo == null || s.ValidTo >= DateTime.Today)).Select(s => s.refGroup).ToArray();
                // The display text is built by putting ", " before each group name and then
                // trimming: for groups A and B it grows to ", A, B" and Trim(',') removes the
                // leading comma. With no groups it stays empty and is replaced by a German
                // placeholder prompt.
                for (int i = 0; i < view.Groups.Length; i++)
                {
                    int g = view.Groups[i];
                    string groupname = timecardDB.tblGROUP.Where(t => t.Id == g).FirstOrDefault().Name;
                    view.GroupsText += ", " + groupname;
                }
                view.GroupsText = view.GroupsText.Trim().Trim(',');
                if (string.IsNullOrEmpty(view.GroupsText))
                {
                    view.GroupsText = "Bitte auswählen ...";
                }

                // The person counts as an employee only when an employee row exists. All employee
                // dates and licence-use flags come from the first such row.
                tblEMPLOYEE employee = person.tblEMPLOYEE.FirstOrDefault();
                if (employee != null)
                {
                    view.IsEmployee = true;
                    view.HasBookings = timecardDB.tblBOOKING.Where(t => t.refPerson == person.Id).Any();
                    // RecordingBegin and DateOfEntry are formatted directly; DateOfTermination is
                    // nullable and becomes an empty string when not set. HasBookings is true if
                    // any booking row refers to the person.
                    view.RecordingBegin = employee.RecordingBegin.ToString("yyyy-MM-dd");
                    view.DateOfEntry = employee.DateOfEntry.ToString("yyyy-MM-dd");
                    view.DateOfTermination = employee.DateOfTermination != null ? ((DateTime)employee.DateOfTermination).ToString("yyyy-MM-dd") : string.Empty;
                    view.UseLicence = employee.UseEmployeeLicense;
                    view.UseAU = employee.UseEAULicense;
                    view.UseLohn = employee.UseWageLicence;
                    view.UseExchSyncCalendar = employee.UseESCalendarLicense;
                    view.UseExchSyncAutoResponder = employee.UseESARLicense;
                }

                // The login mode setting is read once here and used only for the user flags below.
                var settings = timecardDB.uspGetSettings(timecardDB.viewSettingsKeyname.FirstOrDefault().KeyLoginMode).FirstOrDefault();

                view.IsTimecardUser = false;
                tblUSER user = person.tblUSER.FirstOrDefault();
                if (user != null)
                {
                    view.IsTimecardUser = true;
                    view.UserName = user.UserName;
                    view.IsDomainUser = false;
                    view.IsEntraUser = false;

                    // Only login mode 2 or 3 can mark the user. Mode 2 sets IsDomainUser when a
                    // domain user name is stored, and mode 3 sets IsEntraUser when an Entra user
                    // name is stored. Any other mode, a missing setting or an empty name leaves
                    // both false.
                    if (settings != null && settings.IntValue != null)
                    {
                        switch (settings.IntValue)
                        {
                            case 2:
                                if (user.DomainUserName != null && user.DomainUserName.Length > 0)
                                {
                                    view.IsDomainUser = true;
                                    view.IsEntraUser = false;
                                }
                                break;

                            case 3:
                                if (user.EntraUserName != null && user.EntraUserName.Length > 0)
                                {
                                    view.IsEntraUser = true;
                                    view.IsDomainUser = false;
                                }
                                break;

                            default:
                                break;
                        }
                    }

                    // A stored domain name is shown as it is. Without one, the view gets the
                    // placeholder "Auswählen..." when GetDomainUsers returns more than one entry,
                    // and an empty string otherwise. The Entra name below follows the same rule
                    // using GetAzureUserlistFromDB.
                    if (user.DomainUserName != null && user.DomainUserName.Length > 0)
                    {
                        view.DomainUserName = user.DomainUserName;
                    }
                    else
                    {
                        if (GetDomainUsers().Count() > 1)
                        {
                            view.DomainUserName = "Auswählen...";
                        }
                        else
                        {
                            view.DomainUserName = "";
                        }
                    }

                    if (user.EntraUserName != null && user.EntraUserName.Length > 0)
                    {
                        view.EntraUserName = user.EntraUserName;
                    }
                    else
                    {
                        if (GetAzureUserlistFromDB().Count() > 1)
                        {
                            view.EntraUserName = "Auswählen...";
                        }
                        else
                        {
                            view.EntraUserName = "";
                        }
                    }


                    // Nullable profile references become -1 when unset, matching the defaults in
                    // the view initializer.
                    if (user.refUserProfile != null)
                    {
                        view.UserProfile = (int)user.refUserProfile;
                    }
                    else
                    {
                        view.UserProfile = -1;
                    }

                    if (user.refUserProfileElevated != null)
                    {
                        view.UserProfileElevated = (int)user.refUserProfileElevated;
                    }
                    else
                    {
                        view.UserProfileElevated = -1;
                    }

                    // The account shows as locked from 10 failed logins on: 9 gives false, 10 or
                    // more gives true.
                    view.IsAccountLocked = (user.FailedLogins >= 10);
                }

                var emails = person.tblEMAIL.ToList();
                if (emails != null)
                {
                    foreach (var email in emails)
                    {
                        if (email.eMailAddressType == 1)
                        {
                            view.Email = email.Email;
                            var myEmail = email.Email;
                            view.PersonDomainName = !string.IsNullOrWhiteSpace(myEmail) && myEmail.Contains("@") ? myEmail.Split('@')[1] : null;
                        }
                        else if (email.eMailAddressType == 2)
                        {
                            view.ExchSyncCalFullEmails.Add(email.Email);

                        }
                        else if (email.eMailAddressType == 3)
                        {
                            view.ExchSyncCalFullEmailMarked = email.Email;
                        }
                        else if (email.eMailAddressType == 4)
                        {
                            view.ExchSyncCalAltEmails.Add(email.Email);
                        }
                        else if (email.eMailAddressType == 5)
                        {
                            view.ExchSyncCalAltEmailMarked = email.Email;
                        }
                        else if (email.eMailAddressType == 7)
                        {
                            view.ExchSyncAutoEmail = email.Email;
                        }
                        else if (email.eMailAddressType == 8)
                        {
                            view.ExchSyncCalBookingFullEmails.Add(email.Email);
                        }
                        else if (email.eMailAddressType == 9)
                        {
                            view.ExchSyncCalBookingAltEmails.Add(email.Email);
                        }
                    }
                }

                // Calendar addresses are sorted the same way into four lists by types 1, 2, 4 and
                // 5; rows of other types are ignored.
                var attendees = person.tblCALENDAR_ADDRESS.ToList();
                if (attendees != null)
                {
                    foreach (var attendee in attendees)
                    {
                        if (attendee.eCalendarAddressType == 1)
                        {
                            view.ExchSyncCalFullCalendars.Add(attendee.CalendarAddress);
                        }
                        else if (attendee.eCalendarAddressType == 2)
                        {
                            view.ExchSyncCalAltCalendars.Add(attendee.CalendarAddress);
                        }
                        else if (attendee.eCalendarAddressType == 4)
                        {
                            view.ExchSyncCalBookingFullCalendars.Add(attendee.CalendarAddress);
                        }
                        else if (attendee.eCalendarAddressType == 5)
                        {
                            view.ExchSyncCalBookingAltCalendars.Add(attendee.CalendarAddress);
                        }
                    }
                }

                // Only access keys of type 1 are considered, and the last one in the collection's
                // order is shown. Without one, AccessKey is an empty string.
                var accesskey = person.tblACCESS_KEY.Where(t => t.eType == 1).LastOrDefault();
                view.AccessKey = string.Empty;
                if (accesskey != null)
                {
                    view.AccessKey = accesskey.AccessKey;
                }

                // get tecording profile
                DateTime dtTrec = DateTime.Today;
                // The profile is looked up at today's date, or at the recording start when an
                // employee starts recording later. Example: with RecordingBegin after today,
                // dtTrec becomes RecordingBegin, so the profile valid on the first recorded day is
                // used.
                if (view.IsEmployee && employee.RecordingBegin > dtTrec)
                {
                    dtTrec = employee.RecordingBegin;
                }

                // A personal profile has priority. If none is valid at dtTrec, a group profile is
                // tried. It counts only when the person has a default group membership valid at
                // that date, whose id then sets GroupId and IsGroupProfile. With no such
                // membership, FirstOrDefault yields 0 and the personal profile for the future is
                // used instead, which may also be null.
                var trecord = timecardDB.GetPersonalTrecProfileFirstOrDefault(person, dtTrec);
                if (trecord == null)
                {
                    trecord = timecardDB.GetGroupTrecProfileFirstOrDefault(person, dtTrec);
                    if (trecord != null)
                    {
                        int refGroup = person.ltblPERSON_GROUPS.Where(t => t.IsDefault && t.ValidFrom <= dtTrec && (t.ValidTo == null || t.ValidTo >= dtTrec)).Select(s => s.refGroup).FirstOrDefault();
                        if (refGroup > 0)
                        {
                            view.IsGroupProfile = true;
                            view.GroupId = refGroup;
                        }
                        else
                        {
                            trecord = timecardDB.GetPersonalTrecProfileForFutureFirstOrDefault(person);
                        }
                    }
                }

                // Employees with a profile get the full profile and HasTrProfile.
                // DateOfTRecProfile is the profile's ValidFrom in the invariant short date format,
                // MM/dd/yyyy. Non-employees, and persons with no profile at all, get the same
                // defaults: the working profile with the lowest id (0 if none), FirstDayOfMonth 1,
                // and a holiday profile chosen as below.
                if (trecord != null)
                {
                    if (view.IsEmployee)
                    {
                        view.TimeRecording = TimerecordingController.GetTimeRecordingProfile(timecardDB, trecord, employee.RecordingBegin, person.Id);
                        view.HasTrProfile = true;
                        view.TimeRecording.DateOfTRecProfile = trecord.ValidFrom.ToString("d", DateTimeFormatInfo.InvariantInfo);
                    }
                    else
                    {
                        var wtId = timecardDB.tblWORKING_PROFILE.OrderBy(t => t.Id).Select(t => t.Id).FirstOrDefault();
                        var defaultHolidayProfileId = DbHelper.GetDefaultHolidayProfile(timecardDB);
                        var holType = string.Empty;
                        var holId = -1;
                        // When the default holiday profile id is 1, the holiday profile with the
                        // lowest id is taken, whatever that id is. Otherwise the profile with the
                        // default id is used, and holType is null if no such row exists.
                        if (defaultHolidayProfileId == 1)
                        {
                            holType = timecardDB.tblHOLIDAY_PROFILE.OrderBy(t => t.Id).Select(t => t.Name).FirstOrDefault();
                            holId = timecardDB.tblHOLIDAY_PROFILE.OrderBy(t => t.Id).Select(t => t.Id).FirstOrDefault();
                        }
                        else
                        {
                            holType = timecardDB.tblHOLIDAY_PROFILE.Where(t => t.Id == defaultHolidayProfileId).Select(t => t.Name).FirstOrDefault();
                            holId = defaultHolidayProfileId;
                        }
                        view.TimeRecording.WorkingProfileId = wtId;
                        view.TimeRecording.HolidayProfile = holType;
                        view.TimeRecording.HolidayProfileId = holId;
                        view.TimeRecording.FirstDayOfMonth = 1;
                    }
                }
                else
                {
                    // Same defaults as in the non-employee branch above, for a person with no
                    // personal, group or future profile.
                    var wtId = timecardDB.tblWORKING_PROFILE.OrderBy(t => t.Id).Select(t => t.Id).FirstOrDefault();
                    var defaultHolidayProfileId = DbHelper.GetDefaultHolidayProfile(timecardDB);
                    var holType = string.Empty;
                    var holId = -1;
                    if (defaultHolidayProfileId == 1)
                    {
                        holType = timecardDB.tblHOLIDAY_PROFILE.OrderBy(t => t.Id).Select(t => t.Name).FirstOrDefault();
                        holId = timecardDB.tblHOLIDAY_PROFILE.OrderBy(t => t.Id).Select(t => t.Id).FirstOrDefault();
                    }
                    else
                    {
                        holType = timecardDB.tblHOLIDAY_PROFILE.Where(t => t.Id == defaultHolidayProfileId).Select(t => t.Name).FirstOrDefault();
                        holId = defaultHolidayProfileId;
                    }
                    view.TimeRecording.WorkingProfileId = wtId;
                    view.TimeRecording.HolidayProfile = holType;
                    view.TimeRecording.HolidayProfileId = holId;
                    view.TimeRecording.FirstDayOfMonth = 1;
                }

                // get the supervisor
                if (HasNoSupervisorNowAndFuture(timecardDB, person))
                {
                    // HasNoSupervisor is only ever raised here, so it stays false unless the
                    // helper reports no supervisor now or in the future.
                    view.HasNoSupervisor = true;
                }

                // get know image personal data permission
                tblUSERSETTINGS us = timecardDB.tblUSERSETTINGS.SingleOrDefault(x => x.refPerson == person.Id && x.Key == tblUSERSETTINGS.USER_DOES_NOT_USE_BOOKING_IMAGES);
                // Each per-person setting is read with SingleOrDefault, which throws if more than
                // one row matches the person and key. A row with a null BooleanValue counts as
                // false, and a missing row keeps the default from the view initializer.
                if (us != null)
                {
                    view.NoBookingImagesAllowed = us.BooleanValue != null ? (bool)us.BooleanValue : false;
                }
                // get gps tracking setting
                us = timecardDB.tblUSERSETTINGS.SingleOrDefault(x => x.refPerson == person.Id && x.Key == tblUSERSETTINGS.USER_HAS_TO_SEND_GPS_DATA_WITH_APP_BOOKING);
                if (us != null)
                {
                    view.GpsTrackingRequired = us.BooleanValue != null ? (bool)us.BooleanValue : false;
                }
                // get aurequired period
                us = timecardDB.tblUSERSETTINGS.SingleOrDefault(x => x.refPerson == person.Id && x.Key == tblUSERSETTINGS.USER_AU_PERIOD);
                // AUPeriodPerson stays -1 unless the person has this setting with an integer
                // value.
                if (us != null)
                {
                    if (us.IntValue != null)
                    {
                        view.AUPeriodPerson = (int)us.IntValue;
                    }
                }
            }
            else
            {
                // With no matching person row, only these time-recording defaults are set, using
                // the same rules as above; the rest of the view keeps its initial values.
                var wtId = timecardDB.tblWORKING_PROFILE.OrderBy(t => t.Id).Select(t => t.Id).FirstOrDefault();
                var defaultHolidayProfileId = DbHelper.GetDefaultHolidayProfile(timecardDB);
                var holType = string.Empty;
                var holId = -1;
                if (defaultHolidayProfileId == 1)
                {
                    holType = timecardDB.tblHOLIDAY_PROFILE.OrderBy(t => t.Id).Select(t => t.Name).FirstOrDefault();
                    holId = timecardDB.tblHOLIDAY_PROFILE.OrderBy(t => t.Id).Select(t => t.Id).FirstOrDefault();
                }
                else
                {
                    holType = timecardDB.tblHOLIDAY_PROFILE.Where(t => t.Id == defaultHolidayProfileId).Select(t => t.Name).FirstOrDefault();
                    holId = defaultHolidayProfileId;
                }

                view.TimeRecording.WorkingProfileId = wtId;
                view.TimeRecording.HolidayProfile = holType;
                view.TimeRecording.HolidayProfileId = holId;
                view.TimeRecording.FirstDayOfMonth = 1;
            }

            // get the default aurequired value from settings
            var settAU = timecardDB.uspGetSettings(timecardDB.viewSettingsKeyname.FirstOrDefault().eAURequired).FirstOrDefault();
            // The stored eAU setting replaces the controller constant as default period only when
            // the row exists and has an integer value; this runs for new and existing persons
            // alike.
            if (settAU != null && settAU.IntValue != null)
            {
                view.AUPeriodDefault = (int)settAU.IntValue;
            }

            // free fields get
            List<FreeFieldEntryView> freeFieldEntries = new();
            // Active free fields of type 1 are listed in OrderNo order. Each field carries its
            // stored row id and value for this person, or Id -1 and an empty value when there is
            // no row or no person.
            foreach (tblFREE_FIELD freeField in timecardDB.tblFREE_FIELD.Where(t => t.eType == 1 && t.Active).OrderBy(t => t.OrderNo))
            {
                // One free field, matched by its exact name, is kept out of the list. Its stored
                // value sets ExchSyncEnableEvents instead, which becomes false only when the value
                // is exactly "1"; any other value or a missing row keeps true.
                if (freeField.Name == "Mitarbeiterereignisse nicht synchronisieren")
                {
                    if (person != null)
                    {
                        tblFREEFIELD_PERSON dbFF = timecardDB.tblFREEFIELD_PERSON.
                            Where(t => t.refFreeField == freeField.Id && t.refPerson == person.Id).FirstOrDefault();

                        if (dbFF != null)
                        {
                            view.ExchSyncEnableEvents = dbFF.Value != "1";
                        }
                    }
                }
                else
                {
                    FreeFieldEntryView freeFieldEntry = new()
                    {
                        Id = -1,
                        FreeFieldId = freeField.Id,
                        DataType = freeField.eDataType,
                        Name = freeField.Name,
                        Lookup = freeField.Lookup,
                        Value = string.Empty
                    };
                    if (person != null)
                    {
                        tblFREEFIELD_PERSON dbFF = timecardDB.tblFREEFIELD_PERSON.
                            Where(t => t.refFreeField == freeField.Id && t.refPerson == person.Id).FirstOrDefault();

                        if (dbFF != null)
                        {
                            freeFieldEntry.Id = dbFF.Id;
                            freeFieldEntry.Value = dbFF.Value;
                        }
                    }
                    freeFieldEntries.Add(freeFieldEntry);
                }
            }
            view.FreeFields = freeFieldEntries.ToArray();

            // get the exchange domain text w/o elevation
            using (Brabenia.TimeCard.DbMgr.ContextTIMECARD timecardDBAgent = agent.CreateAgentCtx())
            {
                // The domain names are read through a context created by the agent rather than
                // through timecardDB, and that context is disposed at the end of the using block.
                // A missing setting gives an empty string, and a row with a null StringValue
                // passes null on.
                string keyExchSyncDomainNames = timecardDBAgent.viewSettingsKeyname.FirstOrDefault().KeyExchangeSyncDomainNames;
                var settingDom = timecardDBAgent.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyExchSyncDomainNames));
                if (settingDom != null)
                {
                    view.ExchSyncDomainNames = settingDom.StringValue;
                }
                else
                {
                    view.ExchSyncDomainNames = string.Empty;
                }
            }

            // A person with no application group link gets -1 through DefaultIfEmpty; with several
            // links, the first one returned is used.
            view.ApplicationGroup = timecardDB.ltblPERSON_APPLICATIONGROUPS.
                Where(t => t.refPerson == Id.Value).Select(t => t.refGroup).DefaultIfEmpty(-1).FirstOrDefault();
            // Message profile ids are filled only when the person has no application group (a
            // value below 1) and no group profile; otherwise the TimeRecording values stay as set
            // above. For an existing person, each field reads the person's own link of one fixed
            // category number, and FirstOrDefault yields the type's default value when no link of
            // that category exists.
            if (person != null && view.ApplicationGroup < 1 && !view.IsGroupProfile)
            {
                view.TimeRecording.MessageProfileIdAbsAppCreate = timecardDB.ltblPERSON_MESSAGEPROFILE.
                    Where(m => m.Category.Equals(1) && m.refPerson == person.Id).Select(i => i.refMessageProfile).
                    FirstOrDefault();

                view.TimeRecording.MessageProfileIdAbsAppCreateReminder = timecardDB.ltblPERSON_MESSAGEPROFILE.
                    Where(m => m.Category.Equals(15) && m.refPerson == person.Id).Select(i => i.refMessageProfile).
                    FirstOrDefault();

                view.TimeRecording.MessageProfileIdAbsAppApprove = timecardDB.ltblPERSON_MESSAGEPROFILE.
                    Where(m => m.Category.Equals(3) && m.refPerson == person.Id).Select(i => i.refMessageProfile).
                    FirstOrDefault();

                view.TimeRecording.MessageProfileIdAbsAppReject = timecardDB.ltblPERSON_MESSAGEPROFILE.
                    Where(m => m.Category.Equals(2) && m.refPerson == person.Id).Select(i => i.refMessageProfile).
                    FirstOrDefault();

                view.TimeRecording.MessageProfileIdInconsistent = timecardDB.ltblPERSON_MESSAGEPROFILE.
                    Where(m => m.Category.Equals(4) && m.refPerson == person.Id).Select(i => i.refMessageProfile).
                    FirstOrDefault();

                view.TimeRecording.MessageProfileIdAbsAppNextSupervisor = timecardDB.ltblPERSON_MESSAGEPROFILE.
                    Where(m => m.Category.Equals(5) && m.refPerson == person.Id).Select(i => i.refMessageProfile).
                    FirstOrDefault();

                view.TimeRecording.MessageProfileIdAbsAppNextSupervisorReminder = timecardDB.ltblPERSON_MESSAGEPROFILE.
                    Where(m => m.Category.Equals(16) && m.refPerson == person.Id).Select(i => i.refMessageProfile).
                    FirstOrDefault();

                view.TimeRecording.MessageProfileIdNotifications = timecardDB.ltblPERSON_MESSAGEPROFILE.
                    Where(m => m.Category.Equals(10) && m.refPerson == person.Id).Select(i => i.refMessageProfile).
                    FirstOrDefault();
            }
            else if (view.ApplicationGroup < 1 && !view.IsGroupProfile)
            {
                // When no person row was found, including ids of 0 or below, each field takes the
                // system default profile with a fixed SystemDefaultProfile number. Some fields
                // share the same number.
                view.TimeRecording.MessageProfileIdAbsAppCreate = timecardDB.tblMESSAGEPROFILE.
                    Where(m => m.SystemDefaultProfile.Equals(1)).Select(i => i.Id).
                    FirstOrDefault();

                view.TimeRecording.MessageProfileIdAbsAppCreateReminder = timecardDB.tblMESSAGEPROFILE.
                    Where(m => m.SystemDefaultProfile.Equals(1)).Select(i => i.Id).
                    FirstOrDefault();

                view.TimeRecording.MessageProfileIdAbsAppApprove = timecardDB.tblMESSAGEPROFILE.
                    Where(m => m.SystemDefaultProfile.Equals(2)).Select(i => i.Id).
                    FirstOrDefault();

                view.TimeRecording.MessageProfileIdAbsAppReject = timecardDB.tblMESSAGEPROFILE.
                    Where(m => m.SystemDefaultProfile.Equals(3)).Select(i => i.Id).
                    FirstOrDefault();

                view.TimeRecording.MessageProfileIdInconsistent = timecardDB.tblMESSAGEPROFILE.
                    Where(m => m.SystemDefaultProfile.Equals(5)).Select(i => i.Id).
                    FirstOrDefault();

                view.TimeRecording.MessageProfileIdAbsAppNextSupervisor = timecardDB.tblMESSAGEPROFILE.
                    Where(m => m.SystemDefaultProfile.Equals(4)).Select(i => i.Id).
                    FirstOrDefault();

                view.TimeRecording.MessageProfileIdAbsAppNextSupervisorReminder = timecardDB.tblMESSAGEPROFILE.
                    Where(m => m.SystemDefaultProfile.Equals(4)).Select(i => i.Id).
                    FirstOrDefault();

                view.TimeRecording.MessageProfileIdNotifications = timecardDB.tblMESSAGEPROFILE.
                    Where(m => m.SystemDefaultProfile.Equals(3)).Select(i => i.Id).
                    FirstOrDefault();
            }


            // The completed view, including its nested TimeRecording part, is serialized with
            // JsonConvert and returned as content with type application/json.
            return this.Content(JsonConvert.SerializeObject(view), "application/json");
        }
    }
}
