/*
 * Handles a posted person-details form inside one database transaction. It first checks the
 * caller's rights and the submitted login names, then loads the existing person row or creates a
 * new one. It then rewrites the person's identity fields, per-person settings, department and
 * group memberships, employee data with licence counts, and time-recording profiles. After that
 * come the access-control role, the login account, the e-mail and calendar addresses, the access
 * key, free fields, the application group and the message profiles. Failed checks set a numeric
 * code and text on an ErrorResultView and return it as JSON; parse and stored-procedure failures
 * rethrow instead. The client's list of changed field ids decides which date-based membership and
 * profile blocks run, and the transaction commits only after the final save and the
 * working-profile check succeed.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Globalization;
using System.Linq;
using System.Web.Mvc;
using System.Web.WebPages;
using Newtonsoft.Json;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Messaging.Core;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Helper;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using TcCore.ExchangeSync;
using WebClient;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class PersonsController : TcDbController
    {
	    /// <summary>
	    /// Returns the outcome as a JSON-serialized ErrorResultView on every path that does not
	    /// throw; the caller reads Code, Text and, on success, Id. A negative personDetails.Id
	    /// creates a new person, while an Id of zero or more edits an existing one. Every write
	    /// shares the one transaction. Any new early return placed after the first write must call
	    /// transaction.Rollback before returning, as the returns from the personal number check
	    /// onward do.
	    /// </summary>
	    public ContentResult Change(PersonDetailsView personDetails)
	    {
		    // This one object collects the error code, the message and any notes appended along
		    // the way. Later blocks, the save helper and the outer catch all test Code against 0
		    // to decide whether something has already failed.
		    var result = new ErrorResultView();
		    // The context comes from the Webclient object kept in the session. Both the context
		    // and the transaction are disposed when the method leaves, and disposing an
		    // uncommitted EF transaction discards its work. The early returns before the first
		    // write therefore leave nothing behind without an explicit Rollback.
		    using var context = ((Webclient) Session["Webclient"]).CreateCtx();
		    using var transaction = context.Database.BeginTransaction();
		    try
        {
            var webclient = ((Webclient) Session["Webclient"]);
            // Rejects edits of persons outside the caller's visible set, which DbHelper computes
            // from the List and Read rights on person management. The Id > 0 term exempts new
            // persons: for Id -1 the whole condition is false whatever the list holds, so creation
            // is not blocked here. The rejection returns code 40.
            if (!DbHelper.GetAllowedPersons(context, webclient.IsFunctionAllowed(Function.PersonManagement, Operation.List), webclient.IsFunctionAllowed(Function.PersonManagement, Operation.Read), true).Contains(personDetails.Id) && personDetails.Id > 0)
	        {
		        result.Code = 40;
		        result.Text = "Sie haben keine Rechte die Stammdaten dieser Person zu ändern.";
		        return Content(JsonConvert.SerializeObject(result), "application/json");
	        }
	        
	        // These flags decide which of the later date-based blocks run: department change,
	        // group change, creating a time-recording profile, setting the default group or
	        // personal profile, and adding a further personal profile.
	        bool bNeedChangeDepartment = false;
	        bool bNeedChangeGroup = false;
	        bool bNeedCreateTrecProfile = false;
	        bool bNeedSetDefaultGroupTrec = false;
	        bool bNeedAdditionalTrecProfile = false;
	        // With no usable change list the client is treated as having changed everything, so
	        // four flags are set. IsEmpty from System.Web.WebPages is true for null or empty text,
	        // so a list holding one empty string counts as no list. The additional-profile flag
	        // stays false on this path; only an explicit change id can set it.
	        if (personDetails.changes == null || (!personDetails.changes.Any()) || (personDetails.changes.Count() == 1 && personDetails.changes.First().IsEmpty()))
	        {
		        // create or edit because changes can not be proper tracked with live connection ... because every entity
		        // list call for the same person will return the same object
		        bNeedChangeDepartment = true;
		        bNeedChangeGroup = true;
		        bNeedCreateTrecProfile = true;
		        bNeedSetDefaultGroupTrec = true;
	        }
	        else if (personDetails.changes.Count > 0)
	        {
		        // Maps each changed field id sent by the client onto the flags. Ids that only
		        // break, and unknown ids, have no effect here. Their values are still written
		        // below, because the plain fields are copied on every save whatever this list
		        // holds. A flag set by several ids simply stays set.
		        for (int i = 0; i < personDetails.changes.Count; i++)
		        {
			        var change = personDetails.changes[i];
			        // Null and empty entries are skipped rather than matched against the cases.
			        if (change == null || change == "" || change == null)
			        {
				        continue;
			        }
			        switch (change)
			        {
				        case "person-title":
					        break;
				        case "person-email":
					        break;
				        case "person-firstname":
					        break;
				        case "person-useau-lic":
					        break;
				        case "person-nameprefix":
					        break;
				        case "person-emailusage":
					        break;
				        case "person-department":
					        bNeedChangeDepartment = true;
					        break;
				        case "person-lastname":
					        break;
				        case "person-sex":
					        break;
				        case "person-uselohn-lic":
					        break;
				        case "person-exsync-lic":
					        break;
				        case "person-auto-responder-lic":
					        break;
				        case "person-email-local-part":
					        break;
				        case "person-number":
					        break;
				        case "person-cardid":
					        break;
				        case "person-details-birthday":
					        break;
				        // Changing the group-profile choice, the time-recording settings or the
				        // profile date all lead to the same profile handling further down.
				        case "person-group-profile":
					        bNeedCreateTrecProfile = true;
					        break;
				        case "person-useau-topic-lic":
					        break;
				        case "person-number-alpha":
					        break;
				        case "person-uselicence":
					        break;
				        case "person-default-group":
					        bNeedSetDefaultGroupTrec = true;
					        break;
				        case "person-change-group":
					        bNeedChangeGroup = true;
					        break;
				        case "person-timerecording":
					        bNeedCreateTrecProfile = true;
					        break;
				        case "person-department-new-date":
					        bNeedChangeDepartment = true;
					        break;
				        case "person-trec-profile-new-date":
					        bNeedCreateTrecProfile = true;
					        break;
				        case "button-groups":
					        bNeedChangeGroup = true;
					        break;
				        // This is the only place that enables the additional personal profile
				        // block, which runs later only while the person is in personal-profile
				        // mode.
				        case "additional-person-trec-profile":
					        bNeedAdditionalTrecProfile = true;
					        break;
				        default: break;
			        }
		        }
	        }

	        // Trimming comes before validation so that the name check and the later uniqueness and
	        // rename checks all compare the same trimmed text; a null name stays null.
	        personDetails.UserName = personDetails.UserName?.Trim();

	        // All three login names are checked together, and one invalid entry rejects the whole
	        // request with code 59.
	        if (!UsernameValidation.IsValid(new List<string> { personDetails.DomainUserName, personDetails.EntraUserName, personDetails.UserName }))
	        {
		        result.Code = 59;
		        result.Text = Brabenia.TimeCard.Persons.Persons.Usernameforbidden;
		        return Content(JsonConvert.SerializeObject(result), "application/json");
	        }

	        // Locked persons may not be edited at all. The check uses the submitted Id, runs
	        // before the row is loaded, and returns code 88.
	        if (DbHelper.IsUserLocked(context, personDetails.Id))
	        {
		        result.Code = 88;
		        result.Text = "Die Stammdaten dieser Person können nicht verändert werden.";
		        return Content(JsonConvert.SerializeObject(result), "application/json");
	        }

	        // The placeholder text 'Auswählen...' is what the form sends when no domain account is
	        // picked, so it is excluded from the uniqueness test. Any tblUSER row with the same
	        // domain name that belongs to a different person rejects the request with code 29. A
	        // row belonging to this same person is allowed.
	        if (personDetails.DomainUserName != null &&  personDetails.DomainUserName!= "Auswählen...")
	        {
		        if (context.tblUSER.Count(a => a.DomainUserName == personDetails.DomainUserName && a.refPerson != personDetails.Id) != 0)
		        {
			        result.Code = 29;
			        result.Text = "Der Domain username " + personDetails.DomainUserName +
			                      " ist bereits einer anderen Person zugeordnet";
			        return Content(JsonConvert.SerializeObject(result), "application/json");
		        }
	        }

	        // Applies the same uniqueness rule to the Entra name, also reported with code 29.
	        if (personDetails.EntraUserName != null &&  personDetails.EntraUserName!= "Auswählen...")
	        {
		        if (context.tblUSER.Count(a => a.EntraUserName == personDetails.EntraUserName && a.refPerson != personDetails.Id) != 0)
		        {
			        result.Code = 29;
			        result.Text = "Der Entra ID username " + personDetails.EntraUserName +
			                      "ist bereits einer anderen Person zugeordnet";
			        return Content(JsonConvert.SerializeObject(result), "application/json");
		        }
	        }
	        // Ticking the Entra or domain account option while leaving the placeholder selected is
	        // rejected, with code 30 or 31 respectively.
	        if (personDetails.IsEntraUser && personDetails.EntraUserName == "Auswählen...")
	        {
		        result.Code = 30;
		        result.Text = "Der EntraID Username '" + personDetails.EntraUserName +
		                      "' ist nicht zulässig";
		        return Content(JsonConvert.SerializeObject(result), "application/json");
	        }
	        if (personDetails.IsDomainUser && personDetails.DomainUserName == "Auswählen...")
	        {
		        result.Code = 31;
		        result.Text = "Der LDAP Username '" + personDetails.DomainUserName +
		                      "' ist nicht zulässig";
		        return Content(JsonConvert.SerializeObject(result), "application/json");
	        }
	        
	        // Calendar sync needs at least one of the four address lists, and only null is tested
	        // here. An empty list passes this check and later deletes the stored addresses of its
	        // kind. A list whose first entry is empty passes too and leaves them untouched.
	        if (personDetails.UseExchSyncCalendar && personDetails.ExchSyncCalAltEmails == null &&
	            personDetails.ExchSyncCalFullEmails == null && personDetails.ExchSyncCalAltCalendars == null &&
	            personDetails.ExchSyncCalFullCalendars == null)
	        {
		        result.Code = 22;
		        result.Text = "E-Mail-/Kalender-Adresse für " + Brabenia.TimeCard.ExchSync.ExchSync.CalendarTitle + " fehlt.";
		        return Content(JsonConvert.SerializeObject(result), "application/json");
	        }

	        // The auto responder needs its address. Only null is rejected here, with code 23; an
	        // empty string passes and later deletes any stored auto-reply address.
	        if (personDetails.UseExchSyncAutoResponder && personDetails.ExchSyncAutoEmail == null)
	        {
		        result.Code = 23;
		        result.Text = "E-Mail-Adresse für " + Brabenia.TimeCard.ExchSync.ExchSync.AutoResponderTitle + " fehlt.";
		        return Content(JsonConvert.SerializeObject(result), "application/json");
	        }
	        
	        // person is the tracked row that every later step writes to, and bInsert marks
	        // creation. bIsContactPerson is set only for existing persons and later forbids a
	        // termination date and removing the personal e-mail.
	        tblPERSON person = null;
	        bool bInsert = false;
	        bool bIsContactPerson = false;
	        if (personDetails.Id >= 0)
	        {
		        // person exists - edit
		        person = context.tblPERSON.Find(personDetails.Id);
		        // Find returns null when the row was deleted in the meantime. That case is
		        // reported with code 12 rather than editing nothing.
		        if (person == null)
		        {
			        // person deleted
			        result.Code = 12;
			        result.Text = "Datensatz zu dieser Person nicht mehr gefunden";
			        return Content(JsonConvert.SerializeObject(result), "application/json");
		        }

		        // The contact person is stored as an integer setting whose key name is read from
		        // viewSettingsKeyname. When that setting holds this person's Id, for example
		        // IntValue 17 and person.Id 17, bIsContactPerson becomes true. A null IntValue
		        // leaves it false.
		        var idSetting_contact_person = context.viewSettingsKeyname.Select(t => t.KeyContactPersonId).First();
		        var settings_contact_person = context
			        .tblSETTINGS.Where(t => t.Key == idSetting_contact_person).First();
		        if (settings_contact_person != null)
		        {
			        if (settings_contact_person.IntValue != null)
			        {
				        int nPersonId = (int)settings_contact_person.IntValue;

				        if (person.Id == nPersonId)
				        {
					        bIsContactPerson = true;
				        }
			        }
		        }
	        }
	        else
	        {
		        // create new
		        bInsert = true;

		        // A new row needs a region before it can be saved, so the lowest existing region
		        // Id is used for now; FirstOrDefault gives the type's default when there are no
		        // regions. The names 'init' are placeholders that the validated values overwrite
		        // below.
		        var min_id_region = context
			        .tblREGION.OrderBy(t => t.Id).Select(t => t.Id).FirstOrDefault();
		        person = new tblPERSON()
		        {
			        Firstname = "init", Surname = "init", refRegion = min_id_region
		        };
		        context.tblPERSON.Add(person);
		        // The new row is saved at once so that the database assigns person.Id, which the
		        // settings, memberships, profiles and addresses created below take as refPerson.
		        // DbHelper records any failure in result, as the check after the final save shows.
		        // The save runs inside the open transaction, so a later rollback removes the new
		        // row as well.
		        DbHelper.SaveChanges(context, result, "Fehler beim Einfügen oder Ändern der Stammdaten");
		        result.Text = "Die neue Person wurde hinzugefügt";
		        // A new person gets the same placeholder date string for all five time-recording
		        // dates. The profile handling below may replace them with the recording begin or a
		        // profile change date when it creates a personal profile.
		        personDetails.TimeRecording.DateOfCalculationTemplate =
			        personDetails.TimeRecording.DateOfHolidayProfile =
				        personDetails.TimeRecording.DateOfWorkingProfile =
					        personDetails.TimeRecording.DateFirstDayOfMonth = personDetails.TimeRecording.DateOfHoliday =
						        "2000/01/01";
	        }

	        // Alpha or numerical of personal no

	        var keyEmployeeIdAlpha = context.viewSettingsKeyname.FirstOrDefault().KeyEmployeeIdAlpha;
	        var settings =
		        context.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyEmployeeIdAlpha));
	        if (settings == null || settings.BooleanValue != true)
	        {
		        // no alpha personal no
		        if (string.IsNullOrEmpty(personDetails.PersonalNoAlpha))
		        {
			        person.PersonalNo = personDetails.PersonalNo;
			        person.PersonalNoAlpha = null;
		        }
		        else if (Int32.TryParse(personDetails.PersonalNoAlpha, out var nPersonalNo))
		        {
			        person.PersonalNo = nPersonalNo;
			        person.PersonalNoAlpha = null;
		        }
		        else
		        {
			        person.PersonalNo = null;
			        person.PersonalNoAlpha = null;
		        }

		        // check for personalno
		        if (context.tblPERSON.Where(a => a.PersonalNo.HasValue && a.PersonalNo.Value >= 0 && 
		             a.PersonalNo.HasValue && a.PersonalNo.Value == person.PersonalNo && a.Id != personDetails.Id).Any())
		        {
			        result.Code = 11;
			        result.Text = "Die Personalnummer ist bereits vergeben.";
			        transaction.Rollback();
			        return Content(JsonConvert.SerializeObject(result), "application/json");
		        }
	        }
	        else
	        {
		        // alphastyle personnalno

		        if (personDetails.PersonalNo != null && string.IsNullOrEmpty(personDetails.PersonalNoAlpha))
		        {
			        person.PersonalNo = null;
			        person.PersonalNoAlpha = personDetails.PersonalNo.Value + "";
		        }
		        else
		        {
			        person.PersonalNo = null;
			        if (string.IsNullOrEmpty(personDetails.PersonalNoAlpha))
			        {
				        person.PersonalNoAlpha = null;
			        }
			        else
			        {
				        person.PersonalNoAlpha = personDetails.PersonalNoAlpha.Trim();
				        if (person.PersonalNoAlpha.Length > 20)
				        {
					        result.Code = 39;
					        result.Text = "Die Personalnummer darf höchstens 20 Stellen lang sein.";
					        transaction.Rollback();
					        return Content(JsonConvert.SerializeObject(result), "application/json");
				        }
			        }
		        }

		        // check for personalno
		        if (!string.IsNullOrEmpty(person.PersonalNoAlpha))
		        {
			        if (context.tblPERSON.Where(a => a.PersonalNoAlpha == person.PersonalNoAlpha && a.Id != personDetails.Id)
				        .Any())
			        {
				        result.Code = 38;
				        result.Text = "Die Personalnummer ist bereits vergeben.";
				        transaction.Rollback();
				        return Content(JsonConvert.SerializeObject(result), "application/json");
			        }
		        }
		        // Text that also reads as an integer is checked against the numeric column too, so
		        // text '42' clashes with another person whose numeric number is 42 (code 37). The
		        // untrimmed input is parsed here, and int.TryParse accepts surrounding spaces by
		        // default.
		        if (Int32.TryParse(personDetails.PersonalNoAlpha,out var p))
		        {
			        // check for personalno
			        if (context.tblPERSON.Where(a => a.PersonalNo.HasValue && a.PersonalNo.Value >= 0 && 
				         a.PersonalNo.HasValue && a.PersonalNo.Value == p && a.Id != personDetails.Id).Any())
			        {
				        result.Code = 37;
				        result.Text = "Die Personalnummer ist bereits vergeben.";
				        transaction.Rollback();
				        return Content(JsonConvert.SerializeObject(result), "application/json");
			        }
		        }
	        }

	        // An empty PersonalFile value keeps what is stored instead of clearing it.
	        if (!string.IsNullOrEmpty(personDetails.PersonalFile))
	        {
		        person.PersonalFile = personDetails.PersonalFile;
	        }
	        // Both names are required and limited to 100 characters: codes 13 and 14 cover the
	        // first name, 15 and 16 the last name. Each name is assigned only after its own checks
	        // pass, and any later failure still rolls everything back.
	        if (string.IsNullOrEmpty(personDetails.Firstname))
	        {
		        result.Code = 13;
		        result.Text = "Der Vorname fehlt.";
		        transaction.Rollback();
		        return Content(JsonConvert.SerializeObject(result), "application/json");
	        }
	        else if (personDetails.Firstname.Length > 100)
	        {
		        result.Code = 14;
		        result.Text = "Der Vorname darf höchstens 100 Zeichen lang sein.";
		        transaction.Rollback();
		        return Content(JsonConvert.SerializeObject(result), "application/json");
	        }
	        person.Firstname = personDetails.Firstname;
	        if (string.IsNullOrEmpty(personDetails.Lastname))
	        {
		        result.Code = 15;
		        result.Text = "Der Nachname fehlt.";
		        transaction.Rollback();
		        return Content(JsonConvert.SerializeObject(result), "application/json");
	        }
	        else if (personDetails.Lastname.Length > 100)
	        {
		        result.Code = 16;
		        result.Text = "Der Nachname darf höchstens 100 Zeichen lang sein.";
		        transaction.Rollback();
		        return Content(JsonConvert.SerializeObject(result), "application/json");
	        }
	        person.Surname = personDetails.Lastname;
			// Translates the form's codes into stored values: 1 stays 1, 2 becomes 0 and 3 becomes
			// 2. Any other value, including 0, stores null.
			switch (personDetails.Sex)
			{
				case 1:
					person.Sex = 1;
					break;
				case 2:
					person.Sex = 0;
					break;
				case 3:
					person.Sex = 2;
					break;
				default:
					person.Sex = null;
					break;
			}

			// Title and name prefix are copied as sent, so a null clears them.
			person.Title = personDetails.Title;
			person.NamePrefix = personDetails.NamePrefix;
	        // The birth name is reset to an empty string on every save, whatever was stored
	        // before.
	        person.Birthname = string.Empty;
	        // An empty birthday clears the stored one. Otherwise the text is parsed with the
	        // invariant culture and treated as local time.
	        if (string.IsNullOrEmpty(personDetails.Birthday))
	        {
		        person.Birthday = null;
	        }
	        else
	        {
		        // A parse failure sets code 71, rolls back and rethrows. The outer catch keeps
		        // that code because it is no longer 0, logs it and rethrows again, so the client
		        // gets an error instead of the JSON result. The other date fields below follow the
		        // same pattern with their own codes.
		        try
		        {
			        person.Birthday = DateTime.Parse(personDetails.Birthday,
				        CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
		        }
		        catch (Exception)
		        {
			        log.Debug("Fehler beim lesen des Datums: " + personDetails.Birthday);
			        result.Code = 71;
			        result.Text = Brabenia.TimeCard.Persons.Persons.InvalidBirthday;
			        transaction.Rollback();
			        throw;
		        }

		        // Accepted birthdays lie between 100 and 10 years before today: adding 100 years
		        // must not land before today, and adding 10 years must not pass it. A birthday
		        // nine years ago plus ten years lies in the future, so it is rejected with code
		        // 71.
		        if (person.Birthday.Value.AddYears(100) < DateTime.Today ||
		            person.Birthday.Value.AddYears(10) > DateTime.Today)
		        {
			        result.Code = 71;
			        result.Text =Brabenia.TimeCard.Persons.Persons.InvalidBirthday;
			        transaction.Rollback();
			        return Content(JsonConvert.SerializeObject(result), "application/json");
		        }
	        }

	        // The region must exist, else code 70; this also replaces the provisional region given
	        // to a new person.
	        if (!context.tblREGION.Where(t => t.Id == personDetails.Region).Any())
	        {
		        result.Code = 70;
		        result.Text = Brabenia.TimeCard.Persons.Persons.InvalidRegion;
		        transaction.Rollback();
		        return Content(JsonConvert.SerializeObject(result), "application/json");
	        }
	        person.refRegion = personDetails.Region;
	        // Booking-image and GPS settings are per-person rows keyed by a constant, and each
	        // save updates the existing row or adds one. person.Id is already set here, even for a
	        // new person, thanks to the early save.
	        var userSettingsUseBookingImages = context.tblUSERSETTINGS.FirstOrDefault(x =>
		        x.refPerson == person.Id && x.Key == tblUSERSETTINGS.USER_DOES_NOT_USE_BOOKING_IMAGES);
	        if (userSettingsUseBookingImages == null)
	        {
		        context.tblUSERSETTINGS.Add(new tblUSERSETTINGS
		        {
			        refPerson = person.Id,
			        BooleanValue = personDetails.NoBookingImagesAllowed,
			        Key = tblUSERSETTINGS.USER_DOES_NOT_USE_BOOKING_IMAGES
		        });
	        }
	        else
	        {
		        userSettingsUseBookingImages.BooleanValue = personDetails.NoBookingImagesAllowed;
	        }

	        // gpstrackingrequired
	        var userSettingsGpsTrackingRequired = context.tblUSERSETTINGS.FirstOrDefault(x =>
		        x.refPerson == person.Id &&
		        x.Key == tblUSERSETTINGS.USER_HAS_TO_SEND_GPS_DATA_WITH_APP_BOOKING);
	        if (userSettingsGpsTrackingRequired == null)
	        {
		        context.tblUSERSETTINGS.Add(new tblUSERSETTINGS
		        {
			        refPerson = person.Id,
			        BooleanValue = personDetails.GpsTrackingRequired,
			        Key = tblUSERSETTINGS.USER_HAS_TO_SEND_GPS_DATA_WITH_APP_BOOKING
		        });
	        }
	        else
	        {
		        userSettingsGpsTrackingRequired.BooleanValue = personDetails.GpsTrackingRequired;
	        }

	        // The AU period row is kept only for values of zero or more: a row is added if missing
	        // and the value written, so 5 stores 5. A negative value such as -1 marks an existing
	        // row for deletion and adds nothing.
	        var userSettingsAUperiod = context.tblUSERSETTINGS.FirstOrDefault(x =>
		        x.refPerson == person.Id &&
		        x.Key == tblUSERSETTINGS.USER_AU_PERIOD);
	        if (personDetails.AUPeriodPerson >= 0)
	        {
		        if (userSettingsAUperiod == null)
		        {
			        userSettingsAUperiod = new tblUSERSETTINGS
			        {
				        refPerson = person.Id,
				        Key = tblUSERSETTINGS.USER_AU_PERIOD,
				        IntValue = personDetails.AUPeriodPerson
			        };
			        context.tblUSERSETTINGS.Add(userSettingsAUperiod);
		        }


		        // This assignment covers both the new row and an existing one.
		        userSettingsAUperiod.IntValue = personDetails.AUPeriodPerson;
	        }
	        else
	        {
		        if (userSettingsAUperiod != null)
		        {
			        context.Entry(userSettingsAUperiod)
				        .State = System.Data.Entity.EntityState.Deleted;
		        }
	        }


	        // The department block runs only when the client flagged a department change and also
	        // sent a department and a change date. Otherwise the current department memberships
	        // stay as they are.
	        if (personDetails.Department != null && bNeedChangeDepartment && personDetails.DepartmentChangeDate != null)
	        {
		        // change department
		        DateTime? departmentChangeDate = null;

		        try
		        {
			        // The change date is cut to its day. It must lie within five years before or
			        // after today, else the request fails with code 72.
			        departmentChangeDate = DateTime.Parse(personDetails.DepartmentChangeDate,
				        CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal).Date;
		        }
		        catch (Exception)
		        {
			        log.Debug("Fehler beim lesen des Datums DepartmentChangeDate: " + personDetails.DepartmentChangeDate);
			        result.Code = 72;
			        result.Text = Brabenia.TimeCard.Persons.Persons.InvalidDepartmentChangeDate;
			        transaction.Rollback();
			        throw;
		        }

		        if (departmentChangeDate.Value.AddYears(5) < DateTime.Today ||
		            departmentChangeDate.Value.AddYears(-5) > DateTime.Today)
		        {
			        result.Code = 72;
			        result.Text = Brabenia.TimeCard.Persons.Persons.InvalidDepartmentChangeDate;
			        transaction.Rollback();
			        return Content(JsonConvert.SerializeObject(result), "application/json");
		        }

		        // delete department planned change
		        // this must be handled before new department change - otherwise intersection
		        foreach (var group in context.ltblPERSON_GROUPS.Where(t =>
			                 t.refPerson == person.Id && t.IsDefault == false && t.Leader == false &&
			                 !t.tblGROUP.Generated && t.ValidFrom >= departmentChangeDate
			                 && t.tblGROUP.Department
		                 ).ToList())
		        {
			        context.Entry(group).State = System.Data.Entity.EntityState.Deleted;
			        result.Text += "<br/><br/>Es gibt bereits einen Abteilungswechsel zum " +
			                       group.ValidFrom.ToString("dd.MM.yyyy") + ". Dieser Wechsel wird durch den nun definierten Abteilungswechsel überschrieben.";
		        }

		        // delete department planned changes with valid to only
		        foreach (var group in context.ltblPERSON_GROUPS.Where(t =>
			                 t.refPerson == person.Id && t.IsDefault == false && t.Leader == false &&
			                 !t.tblGROUP.Generated && t.ValidTo >= departmentChangeDate
			                 && t.tblGROUP.Department).ToList())
		        {
			        group.ValidTo = departmentChangeDate.Value.AddDays(-1);
		        }

		        // set old departments valid to an change
		        tblGROUP department = context.tblGROUP.Where(t => t.Department && t.Id == personDetails.Department.Value)
			        .FirstOrDefault();

		        // A department that is found must be active, else code 61. Every open or
		        // later-ending non-generated department membership in the loaded collection is
		        // then closed on the day before the change. A new open-ended membership from the
		        // change date is added when the Id is positive.
		        if (department != null)
		        {
			        // neue abteilung muss aktiv sein
			        if (!department.Active)
			        {
				        result.Code = 61;
				        result.Text = Brabenia.TimeCard.Persons.Persons.ErrorDepartmentNotActive;
				        transaction.Rollback();
				        return Content(JsonConvert.SerializeObject(result), "application/json");
			        }

			        foreach (var groupPersonSpecific in person.ltblPERSON_GROUPS.Where(t =>
				                 !t.tblGROUP.Generated && t.tblGROUP.Department &&
				                 (t.ValidTo == null || t.ValidTo >= departmentChangeDate)))
			        {
				        groupPersonSpecific.ValidTo = departmentChangeDate.Value.AddDays(-1);
			        }

			        
			            if (personDetails.Department.Value > 0)
			            {
				            var newGroupPerson = new ltblPERSON_GROUPS()
				            {
					            refPerson = person.Id,
					            refGroup = personDetails.Department.Value,
					            tblGROUP = department,
					            IsDefault = false,
					            Leader = false,
					            ValidFrom = departmentChangeDate.Value,
					            ValidTo = null
				            };

				            // The membership is added through the person's collection, so it is
				            // saved with the person at the final save.
				            person.ltblPERSON_GROUPS.Add(newGroupPerson);
			            }


		        }
		        else
		        {
			        // When the submitted Id matches no department group, only generated department
			        // memberships that are open, or end on or after the date, are closed the day
			        // before. No new membership is added.
			        foreach (var groupPersonSpecific in person.ltblPERSON_GROUPS.Where(t =>
				                 t.tblGROUP.Department && t.tblGROUP.Generated &&
				                 (t.ValidTo == null || t.ValidTo >= departmentChangeDate)))
			        {
				        groupPersonSpecific.ValidTo = departmentChangeDate.Value.AddDays(-1);
			        }
		        }
	        }

	        // The group block needs both the change flag and a change date. A parse failure here
	        // uses code 78, and the five-year range check uses code 79.
	        if (bNeedChangeGroup && personDetails.GroupChangeDate != null)
	        {
		        DateTime? groupChangeDate = null;
				
		        try
		        {
			        groupChangeDate = DateTime.Parse(personDetails.GroupChangeDate,
				        CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal).Date;
		        }
		        catch (Exception)
		        {
			        log.Debug("Fehler beim lesen des Datums GroupChangeDate: " + personDetails.GroupChangeDate);
			        result.Code = 78;
			        result.Text = Brabenia.TimeCard.Persons.Persons.InvalidGroupChangeDate;
			        transaction.Rollback();
			        throw;
		        }
				
		        if (groupChangeDate.Value.AddYears(5) < DateTime.Today ||
		            groupChangeDate.Value.AddYears(-5) > DateTime.Today)
		        {
			        result.Code = 79;
			        result.Text = Brabenia.TimeCard.Persons.Persons.InvalidGroupChangeDate;
			        transaction.Rollback();
			        return Content(JsonConvert.SerializeObject(result), "application/json");
		        }

		        // delete group planned changes
		        var groupChanges = context.ltblPERSON_GROUPS.Where(s =>
			        s.refPerson == personDetails.Id && !s.tblGROUP.Department
			                                        && !s.Leader && !s.ValidTo.HasValue && !s.IsDefault &&
			                                        !s.tblGROUP.Generated).ToList();
		        bool showEdipHintToChangeGroup = false;
		        // Each such membership that starts on or after the change date is deleted and the
		        // hint flag set. An earlier one stays open while its group is still selected, and
		        // otherwise ends the day before. For a change on the 15th, a deselected membership
		        // from the 1st now ends on the 14th.
		        foreach (var groupChange in groupChanges)
		        {
			        if (groupChange.ValidFrom >= groupChangeDate.Value)
			        {
				        context.Entry(groupChange).State = System.Data.Entity.EntityState.Deleted;
				        showEdipHintToChangeGroup = true;
			        }
			        else if (personDetails.Groups == null ||
			                 !personDetails.Groups.Contains(groupChange.refGroup))
			        {
				        groupChange.ValidTo = groupChangeDate.Value.AddDays(-1);
			        }
		        }

		        // The hint is appended once, however many memberships were deleted.
		        if (showEdipHintToChangeGroup)
		        {
			        result.Text += "<br/><br/>Es gibt bereits einen Gruppenwechsel nach oder zum hier definierten Wechseldatum. Dieser Wechsel wird durch den nun vorgenommenen Gruppenwechsel überschrieben.";
		        }

		        // add new group person connections
		        if (personDetails.Groups != null)
		        {
			        // For each selected group with no row at all in the loaded collection, an
			        // open-ended membership from the change date is added. Any existing row for
			        // that group, whatever its period, prevents a new one.
			        foreach (var g in personDetails.Groups)
			        {
				        if (!person.ltblPERSON_GROUPS.Where(x => x.refGroup == g).Any())
				        {
					        // add
					        var newGroupPerson = new ltblPERSON_GROUPS()
					        {
						        refGroup = g,
						        tblGROUP = context.tblGROUP.Find(g),
						        refPerson = person.Id,
						        IsDefault = false,
						        Leader = false,
						        ValidFrom = groupChangeDate.Value,
						        ValidTo = null
					        };
					        context.ltblPERSON_GROUPS.Add(newGroupPerson);
				        }
			        }
		        }

	        }

	        // bEmployeeExists records whether an employee row existed before this request; the
	        // profile block later uses it to detect a newly granted employee role.
	        var employee = person.tblEMPLOYEE.FirstOrDefault();
	        bool bEmployeeExists = employee != null;
	        var employeeRole = personDetails.IsEmployee;
	        // Id 1 is the database administrator account, according to the message. It cannot get
	        // the employee role (code 24), and IsTimecardUser is forced true. The delete-user
	        // branch needs that flag false, so it never removes this account, while the add and
	        // change branches skip Id 1 explicitly.
	        if (personDetails.Id == 1)
	        {
		        if (employeeRole)
		        {
			        result.Code = 24;
			        result.Text = "Dem Datenbankadministrator kann nicht die Rolle Zeiterfassung zugewiesen werden.";
			        transaction.Rollback();
			        return Content(JsonConvert.SerializeObject(result), "application/json");
		        }

		        employeeRole = false;
				personDetails.IsTimecardUser = true;

	        }
	        // Granting the employee role creates the employee row. First each requested licence
	        // kind is checked with uspGetFreeLics, which writes the free count into the output
	        // parameter. A count of zero or less blocks the save with code 33, and a failing query
	        // sets code 30 and rethrows.
	        if (employee == null && employeeRole)
	        {
		        if (personDetails.UseLicence)
		        {
			        var countLicences = new ObjectParameter("count", typeof (Int32));
			        try
			        {
				        var licenceType = new eLicenceType();
				        context.uspGetFreeLics("Timerecording", countLicences);
			        }
			        catch (Exception e)
			        {
				        result.Code = 30;
				        result.Text = "Die Anzahl der noch vorhandenen Lizenzen kann nicht abgefragt werden: " + e.Message;
				        transaction.Rollback();
				        throw;
			        }

			        if ((int) countLicences.Value <= 0)
			        {
				        result.Code = 33;
				        result.Text = "Es ist keine freie Mitarbeiterlizenz verfügbar.";
				        transaction.Rollback();
				        return Content(JsonConvert.SerializeObject(result), "application/json");
			        }
		        }
		        if (personDetails.UseLohn)
		        {
			        var countLicences = new ObjectParameter("count", typeof (Int32));
			        try
			        {
				        var licenceType = new eLicenceType();
				        context.uspGetFreeLics("Lohn", countLicences);
			        }
			        catch (Exception e)
			        {
				        result.Code = 30;
				        result.Text = "Die Anzahl der noch vorhandenen Lohn Lizenzen kann nicht abgefragt werden: " + e.Message;
				        transaction.Rollback();
				        throw;
			        }

			        if ((int) countLicences.Value <= 0)
			        {
				        result.Code = 33;
				        result.Text = "Es ist keine freie Lohn Lizenz verfügbar.";
				        transaction.Rollback();
				        return Content(JsonConvert.SerializeObject(result), "application/json");
			        }
		        }
		        // The new employee takes all five licence flags from the request; the block below
		        // checks and rewrites them again for every employee.
		        var newemployee = new tblEMPLOYEE()
		        {
			        UseEmployeeLicense = personDetails.UseLicence,
			        UseEAULicense = personDetails.UseAU,
			        UseWageLicence = personDetails.UseLohn,
			        UseESCalendarLicense = personDetails.UseExchSyncCalendar,
			        UseESARLicense = personDetails.UseExchSyncAutoResponder
		        };
		        person.tblEMPLOYEE.Add(newemployee);
	        }
	        else if (employee != null && employeeRole == false)
	        {
		        // delete employee
		        if (context.tblBOOKING.Where(t => t.refPerson == person.Id).Any() == false)
		        {
			        context.Entry(person.tblEMPLOYEE.First()).State = System.Data.Entity.EntityState.Deleted;
		        }
	        }
			            
	        // For every employee, new or existing, the licence flags are checked against free
	        // counts, and the procedure's count does not include this request. A licence the
	        // employee does not hold yet costs one: with 0 free and none held, the count becomes
	        // -1 and fails with code 33. An employee who already holds it passes with 0 free.
	        if (employeeRole)
	        {
		        // First returns the row added above for a new employee, or the existing row; when
		        // employeeRole is true one of the two branches above guarantees a row.
		        employee = person.tblEMPLOYEE.First();
		        if (personDetails.UseLicence)
		        {
			        var countLicences = new ObjectParameter("count", typeof (Int32));
			        try
			        {
				        var licenceType = new eLicenceType();
				        context.uspGetFreeLics("Timerecording", countLicences);
			        }
			        catch (Exception e)
			        {
				        result.Code = 30;
				        result.Text = "Die Anzahl der noch vorhandenen Lizenzen kann nicht abgefragt werden: " + e.Message;
				        transaction.Rollback();
				        throw;
			        }

			        int freeLics = (int) countLicences.Value;
			        if (!employee.UseEmployeeLicense && personDetails.UseLicence)
			        {
				        freeLics -= 1;
			        }
			        if (employee.UseEmployeeLicense && !personDetails.UseLicence)
			        {
				        freeLics += 1;
			        }

			        if (freeLics < 0)
			        {
				        result.Code = 33;
				        result.Text = "Es ist keine freie Mitarbeiterlizenz verfügbar.";
				        transaction.Rollback();
				        return Content(JsonConvert.SerializeObject(result), "application/json");
			        }
		        }
		        employee.UseEmployeeLicense = personDetails.UseLicence;
		        // Without the employee licence none of the other licences can be kept. Their
		        // request flags are cleared before their checks, so those checks are skipped and
		        // the flags are stored as false.
		        if (employee.UseEmployeeLicense == false)
		        {
			        personDetails.UseAU = false;
			        personDetails.UseLohn = false;
			        personDetails.UseExchSyncCalendar = false;
			        personDetails.UseExchSyncAutoResponder = false;
		        }
		        // The AU, wage, calendar and auto responder checks repeat the same counting, each
		        // with its own licence kind name and message.
		        if (personDetails.UseAU)
		        {
			        var countLicences = new ObjectParameter("count", typeof (Int32));
			        try
			        {
				        var licenceType = new eLicenceType();
				        context.uspGetFreeLics("eAU", countLicences);
			        }
			        catch (Exception e)
			        {
				        result.Code = 30;
				        result.Text = "Die Anzahl der noch vorhandenen AU Lizenzen kann nicht abgefragt werden: " + e.Message;
				        transaction.Rollback();
				        throw;
			        }

			        int freeLics = (int) countLicences.Value;
			        if (!employee.UseEAULicense && personDetails.UseAU)
			        {
				        freeLics -= 1;
			        }

			        if (employee.UseEAULicense && !personDetails.UseAU)
			        {
				        freeLics += 1;
			        }

			        if (freeLics < 0)
			        {
				        result.Code = 33;
				        result.Text = "Es ist keine freie AU Lizenz verfügbar.";
				        transaction.Rollback();
				        return Content(JsonConvert.SerializeObject(result), "application/json");
			        }
		        }
		        if (personDetails.UseLohn)
		        {
			        var countLicences = new ObjectParameter("count", typeof (Int32));
			        try
			        {
				        var licenceType = new eLicenceType();
				        context.uspGetFreeLics("Lohn", countLicences);
			        }
			        catch (Exception e)
			        {
				        result.Code = 30;
				        result.Text = "Die Anzahl der noch vorhandenen Lohn Lizenzen kann nicht abgefragt werden: " + e.Message;
				        transaction.Rollback();
				        throw;
			        }

			        int freeLics = (int) countLicences.Value;
			        if (!employee.UseWageLicence && personDetails.UseLohn)
			        {
				        freeLics -= 1;
			        }

			        if (employee.UseWageLicence && !personDetails.UseLohn)
			        {
				        freeLics += 1;
			        }

			        if (freeLics < 0)
			        {
				        result.Code = 33;
				        result.Text = "Es ist keine freie Lohn Lizenz verfügbar.";
				        transaction.Rollback();
				        return Content(JsonConvert.SerializeObject(result), "application/json");
			        }
		        }
		        // Before the calendar sync licences are counted, the total is imported through
		        // ExchangeSyncLicence; the free count is then read as for the other kinds.
		        if (personDetails.UseExchSyncCalendar)
		        {
			        var countLicences = new ObjectParameter("count", typeof (Int32));
			        try
			        {
				        var licenceType = new eLicenceType();
				        ExchangeSyncLicence.ImportAndGetTotalExchCalLicenses(context);
				        context.uspGetFreeLics("ExchangeSync", countLicences);
			        }
			        catch (Exception e)
			        {
				        result.Code = 30;
				        result.Text = "Die Anzahl der noch vorhandenen ExchangeSync Calendar Lizenzen kann nicht abgefragt werden: " + e.Message;
				        transaction.Rollback();
				        throw;
			        }

			        int freeLics = (int) countLicences.Value;
			        if (!employee.UseESCalendarLicense && personDetails.UseExchSyncCalendar)
			        {
				        freeLics -= 1;
			        }

			        if (employee.UseESCalendarLicense && !personDetails.UseExchSyncCalendar)
			        {
				        freeLics += 1;
			        }

			        if (freeLics < 0)
			        {
				        result.Code = 33;
				        result.Text = "Es ist keine freie ExchangeSync Calendar Lizenz verfügbar.";
				        transaction.Rollback();
				        return Content(JsonConvert.SerializeObject(result), "application/json");
			        }

			        // check if event change feature is disabled or enabled
			        int idFreeFieldEvents = context.tblFREE_FIELD
				        .Where(t => t.Name == "Mitarbeiterereignisse nicht synchronisieren" &&
				                    t.eType == 1)
				        .Select(t => t.Id).DefaultIfEmpty(0).FirstOrDefault();
			        if (idFreeFieldEvents <= 0)
			        {
				        result.Code = 54;
				        result.Text =
					        "Die Felddefintion für das Exchange Sync Feld 'Mitarbeiterereignisse nicht synchronisieren' fehlt.";
				        transaction.Rollback();
				        return Content(JsonConvert.SerializeObject(result), "application/json");
			        }


			        // switch off / on syncing events
			        tblFREEFIELD_PERSON free =
				        context.tblFREEFIELD_PERSON.Where(t =>
					        t.refPerson == personDetails.Id && t.refFreeField == idFreeFieldEvents).FirstOrDefault();
			        if (free == null)
			        {
				        free = new tblFREEFIELD_PERSON()
				        {
					        refFreeField = idFreeFieldEvents,
					        refPerson = person.Id,
					        Value = String.Empty
				        };
				        context.tblFREEFIELD_PERSON.Add(free);
			        }

			        // The value is the inverse of the checkbox because the field names the
			        // opposite: enabled events store '0', disabled ones '1'. The lookup above uses
			        // the submitted Id, so for a new person it finds nothing and a row is created.
			        free.Value = personDetails.ExchSyncEnableEvents ? "0" : "1";
		        }

		        if (personDetails.UseExchSyncAutoResponder)
		        {
			        var countLicences = new ObjectParameter("count", typeof (Int32));
			        try
			        {
				        var licenceType = new eLicenceType();
				        context.uspGetFreeLics("AutoResponder", countLicences);
			        }
			        catch (Exception e)
			        {
				        result.Code = 30;
				        result.Text = "Die Anzahl der noch vorhandenen ExchangeSync Autoresponder Lizenzen kann nicht abgefragt werden: " + e.Message;
				        transaction.Rollback();
				        throw;
			        }

			        int freeLics = (int) countLicences.Value;
			        if (!employee.UseESARLicense && personDetails.UseExchSyncAutoResponder)
			        {
				        freeLics -= 1;
			        }

			        if (employee.UseESARLicense && !personDetails.UseExchSyncAutoResponder)
			        {
				        freeLics += 1;
			        }

			        if (freeLics < 0)
			        {
				        result.Code = 33;
				        result.Text = "Es ist keine freie ExchangeSync Autoresponder Lizenz verfügbar.";
				        transaction.Rollback();
				        return Content(JsonConvert.SerializeObject(result), "application/json");
			        }
		        }

		        // licences already checked before
		        employee.UseEAULicense = personDetails.UseAU;
		        employee.UseWageLicence = personDetails.UseLohn;
		        employee.UseESCalendarLicense = personDetails.UseExchSyncCalendar;
		        employee.UseESARLicense = personDetails.UseExchSyncAutoResponder;
		        try
		        {
			        // The entry date is required here: a null or unparsable value makes
			        // DateTime.Parse throw, which sets code 73 and rethrows.
			        employee.DateOfEntry = DateTime.Parse(personDetails.DateOfEntry,
				        CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
		        }
		        catch (Exception)
		        {
			        log.Debug("Fehler beim lesen des Datums DateOfEntry: " + personDetails.DateOfEntry);
			        result.Code = 73;
			        result.Text = Brabenia.TimeCard.Persons.Persons.InvalidDateOfEntry;
			        transaction.Rollback();
			        throw;
		        }

		        // The entry date may not lie before the fixed lower bound in the code, nor more
		        // than five years ahead; either case returns code 74.
		        if (employee.DateOfEntry < new DateTime(1950, 1, 1) ||
		            employee.DateOfEntry.AddYears(-5) > DateTime.Today)
		        {
			        result.Code = 74;
			        result.Text = Brabenia.TimeCard.Persons.Persons.InvalidDateOfEntry;
			        transaction.Rollback();
			        return Content(JsonConvert.SerializeObject(result), "application/json");
		        }

		        // A missing recording begin defaults to today. Otherwise it is parsed, failing
		        // with code 75. It must not precede the entry date nor lie more than five years
		        // ahead, else code 76.
		        if (personDetails.RecordingBegin == null)
		        {
			        employee.RecordingBegin = DateTime.Today;
		        }
		        else
		        {
			        try
			        {
				        employee.RecordingBegin = DateTime.Parse(personDetails.RecordingBegin,
					        CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
			        }
			        catch (Exception)
			        {
				        log.Debug("Fehler beim lesen des Datums personDetails.RecordingBegin: " + personDetails.RecordingBegin);
				        result.Code = 75;
				        result.Text = "Error, RecordingBegin is invalid!";
				        transaction.Rollback();
				        throw;
			        }
		        }

		        if (employee.RecordingBegin < employee.DateOfEntry ||
		            employee.RecordingBegin.AddYears(-5) > DateTime.Today)
		        {
			        result.Code = 76;
			        result.Text = "Der Erfassungsbeginn darf nicht vor dem Eintrittsdatum liegen und nicht mehr als 5 Jahre in der Zukunft.";
			        transaction.Rollback();
			        return Content(JsonConvert.SerializeObject(result), "application/json");
		        }

		        DateTime? oldDoT = null;
		        // No termination date clears it. A submitted date is refused for the contact
		        // person with code 77, even when unchanged. It is then parsed (code 86) and
		        // checked to fall no earlier than the recording begin and at most five years ahead
		        // (code 87).
		        if (personDetails.DateOfTermination == null)
		        {
			        employee.DateOfTermination = null;
		        }
		        else
		        {
			        if (bIsContactPerson)
			        {
				        result.Code = 77;
				        result.Text = "Das Austrittsdatum darf für die Kontaktperson nicht geändert werden. Bitte wählen Sie zunächst in den Registrierungsdaten eine andere Person als Kontaktperson aus oder wenden Sie sich an den Systemadministrator.";
				        transaction.Rollback();
				        return Content(JsonConvert.SerializeObject(result), "application/json");
			        }

			        oldDoT = employee.DateOfTermination;
			        try
			        {
				        employee.DateOfTermination = DateTime.Parse(personDetails.DateOfTermination,
					        CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
			        }
			        catch (Exception)
			        {
				        log.Debug("Fehler beim lesen des Datums DateOfTermination: " + personDetails.DateOfTermination);
				        result.Code = 86;
				        result.Text = "Error, invalid termination date";
				        transaction.Rollback();
				        throw;
			        }

			        if ((employee.DateOfTermination < employee.RecordingBegin) ||
			            (employee.DateOfTermination.Value.AddYears(-5) > DateTime.Today))
			        {
				        result.Code = 87;
				        result.Text = "Das Austrittsdatum darf nicht vor dem Erfassungsbeginn liegen und nicht mehr als 5 Jahre in der Zukunft.";
				        transaction.Rollback();
				        return Content(JsonConvert.SerializeObject(result), "application/json");
			        }

			        // Only a new or changed termination date triggers the follow-up, which needs
			        // the employee licence (code 26). uspDeleteDailyBalance then removes daily
			        // balances from the day after termination up to a far-future end date. A
			        // failure there sets code 27, rolls back and rethrows.
			        if (oldDoT == null || oldDoT.Value != employee.DateOfTermination.Value)
			        {
				        if (!employee.UseEmployeeLicense)
				        {
					        result.Code = 26;
					        result.Text = "Das Austrittsdatum kann nur gesetzt werden wenn eine Mitarbeiterlizenz vorhanden ist.";
					        transaction.Rollback();
					        return Content(JsonConvert.SerializeObject(result), "application/json");
				        }

				        try
				        {
					        context.uspDeleteDailyBalance(person.Id, employee.DateOfTermination.Value.Date.AddDays(1),
						        new DateTime(2199, 12, 31), false);
				        }
				        catch
				        {
					        result.Code = 27;
					        result.Text =
						        "Das Austrittsdatum kann nur gesetzt werden wenn eine Mitarbeiterlizenz vorhanden ist. Bitte weisen Sie dieser Person zunächst eine Mitarbeiterlizenz zu und klicken Sie auf Übernehmen. Im zweiten Schritt können Sie das Austrittsdatum ändern.";
					        transaction.Rollback();
					        throw;
				        }
			        }
		        }

		        // A new person without a profile change date starts the profile on the recording
		        // begin, written as yyyy-MM-dd so that the parse below reads it back.
		        if (bInsert && personDetails.TRecProfileChangeDate == null)
		        {
			        personDetails.TRecProfileChangeDate = employee.RecordingBegin.ToString("yyyy-MM-dd");
		        }

		        tblTREC_PROFILE trecProfile = null;

		        if (bNeedCreateTrecProfile && personDetails.TRecProfileChangeDate != null)
		        {
			        // The newest default membership by Id shows whether the person currently uses
			        // a group profile; any such row makes oldgroupisprofile true.
			        var oldgroupProfile = context.ltblPERSON_GROUPS.Where(lg => lg.IsDefault && lg.refPerson == person.Id)
				        .OrderByDescending(lg => lg.Id).FirstOrDefault();
			        bool oldgroupisprofile = false;
			        if (oldgroupProfile != null)
			        {
				        oldgroupisprofile = true;
				        var oldGroupTrecProfile = context.tblTREC_PROFILE
					        .Where(tp => tp.refGroup == oldgroupProfile.refGroup).OrderByDescending(tp => tp.Id)
					        .FirstOrDefault();
			        }

			        // The default profile must be rewritten for a new person, for a newly granted
			        // employee role, or when the mode switches between group and personal profile.
			        // && binds tighter than ||, so the middle term needs both of its parts.
			        if (bInsert || !bEmployeeExists && employeeRole || oldgroupisprofile != personDetails.IsGroupProfile)
			        {
				        bNeedSetDefaultGroupTrec = true;
			        }

			        DateTime? trecProfileChangeDate = null;
			        try
			        {
				        trecProfileChangeDate = DateTime.Parse(personDetails.TRecProfileChangeDate,
					        CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal).Date;
			        }
			        catch (Exception)
			        {
				        log.Debug("Fehler beim lesen des Datums TRecProfileChangeDate: " + personDetails.TRecProfileChangeDate);
				        result.Code = 77;
				        result.Text = "Error, invalid TRecProfileChangeDate";
				        transaction.Rollback();
				        throw;
			        }

			        if (!bNeedSetDefaultGroupTrec)
			        {
				        // If still unset, the flag is also raised when the default text form of
				        // the parsed date, which includes a time of day, differs from the
				        // submitted string.
				        if (trecProfileChangeDate.ToString() != personDetails.TRecProfileChangeDate.ToString())
					        bNeedSetDefaultGroupTrec = true;
			        }

			        // A profile may not start before recording begins, so an earlier date is moved
			        // up to the recording begin.
			        if (trecProfileChangeDate < employee.RecordingBegin)
			        {
				        trecProfileChangeDate = employee.RecordingBegin;
			        }

			        if (bNeedSetDefaultGroupTrec)
			        {
				        // A group profile needs a group with exactly one time-recording profile,
				        // else code 21. AsNoTracking keeps this check from attaching the group to
				        // the context.
				        if (personDetails.IsGroupProfile)
				        {
					        // check if group is valid
					        if (!context.tblGROUP.AsNoTracking().Where(t => t.Id == personDetails.GroupId && t.tblTREC_PROFILE.Count == 1)
						            .Any())
					        {
						        result.Code = 21;
						        result.Text = "Es wurde keine Abteilung bzw. Gruppe mit gültigem Zeiterfassungsprofil gewählt.";
						        transaction.Rollback();
						        return Content(JsonConvert.SerializeObject(result), "application/json");
					        }
				        }

				        // delete groups valid to starting from trec date
				        foreach (var grpV in person.ltblPERSON_GROUPS.Where(t =>
					                 !t.tblGROUP.Generated && t.ValidTo >= trecProfileChangeDate))
				        {
					        grpV.ValidTo = trecProfileChangeDate.Value.AddDays(-1);
				        }

				        // delete trec personal profile change - starting at trec date
				        foreach (var trecV in context.tblTREC_PROFILE.Where(t =>
					                 t.refPerson == person.Id && t.refGroup == null && t.ValidTo == null))
				        {
					        trecV.ValidTo = trecProfileChangeDate.Value.AddDays(-1);
				        }

				        // Group mode adds a default membership for the chosen group from the
				        // profile date. Personal mode adds an empty personal profile and points
				        // the five time-recording dates at the recording begin, so the settings
				        // written below apply from then.
				        if (personDetails.IsGroupProfile)
				        {
					        var newTRecGroup = new ltblPERSON_GROUPS()
					        {
						        refPerson = person.Id,
						        refGroup = personDetails.GroupId,
						        IsDefault = true,
						        ValidFrom = trecProfileChangeDate.Value,
					        };
					        person.ltblPERSON_GROUPS.Add(newTRecGroup);
				        }
				        else
				        {
					        trecProfile = new tblTREC_PROFILE()
					        {
						        refPerson = person.Id,
						        refGroup = null,
						        ValidFrom = trecProfileChangeDate.Value,
					        };
					        person.tblTREC_PROFILE.Add(trecProfile);

					        personDetails.TimeRecording.DateOfHoliday =
						        personDetails.TimeRecording.DateOfWorkingProfile =
							        personDetails.TimeRecording.DateOfCalculationTemplate =
								        personDetails.TimeRecording.DateFirstDayOfMonth =
									        personDetails.TimeRecording.DateOfHolidayProfile =
										        employee.RecordingBegin.ToString("yyyy-MM-dd");
				        }
			        }

			        // An additional personal profile repeats the closing steps, then adds another
			        // personal profile from the change date with the five dates set to that date.
			        // It is skipped in group mode.
			        if (bNeedAdditionalTrecProfile && !personDetails.IsGroupProfile)
			        {
				        // delete groups valid to starting from grp date
				        foreach (var grpV in person.ltblPERSON_GROUPS.Where(t =>
					                 !t.tblGROUP.Generated && t.ValidTo >= trecProfileChangeDate))
				        {
					        grpV.ValidTo = trecProfileChangeDate.Value.AddDays(-1);
				        }
				        
				        // delete trec personal profile change - starting at trec date
				        foreach (var trecV in context.tblTREC_PROFILE.Where(t => t.refPerson == person.Id && t.refGroup == null && t.ValidTo == null))
				        {
					        trecV.ValidTo = trecProfileChangeDate.Value.AddDays(-1);
				        }

				        trecProfile = new tblTREC_PROFILE()
				        {
					        refPerson = person.Id,
					        refGroup = null,
					        ValidFrom = trecProfileChangeDate.Value,
				        };
				        person.tblTREC_PROFILE.Add(trecProfile);

				        // create dummy info for non configured calculation views
				        var dummy = trecProfileChangeDate.Value.ToString("yyyy-MM-dd");
				        personDetails.TimeRecording.DateOfHoliday =
					        personDetails.TimeRecording.DateOfWorkingProfile =
						        personDetails.TimeRecording.DateOfCalculationTemplate =
							        personDetails.TimeRecording.DateFirstDayOfMonth =
								        personDetails.TimeRecording.DateOfHolidayProfile = dummy;
			        }

		        }

		        // In personal mode the submitted time-recording settings are written into a
		        // profile: the one created above, or else an existing one. If recording begins
		        // after today, a future personal profile is preferred, with today's profile as
		        // fallback. Otherwise the profile valid today is used. With no matching profile
		        // nothing is written.
		        if (!personDetails.IsGroupProfile)
		        {
			        if (trecProfile == null)
			        {
				        // overwrite values in a sepcific case
				        DateTime dayCalc = DateTime.Today;
				        if (employee.RecordingBegin > DateTime.Today)
				        {
					        dayCalc = employee.RecordingBegin;
					        trecProfile = context.GetPersonalTrecProfileForFutureFirstOrDefault(person);
					        if (trecProfile == null)
					        {
						        trecProfile = context.GetPersonalTrecProfileFirstOrDefault(person, DateTime.Today);
					        }
				        }
				        else
				        {
					        trecProfile = context.GetPersonalTrecProfileFirstOrDefault(person, dayCalc);
				        }
			        }

			        if (trecProfile != null)
			        {
				        try
				        {
					        // SetTimeRecordingProfile copies the request's settings into the
					        // profile. If it throws, its message becomes the result text with code
					        // 95 before the rethrow.
					        TimerecordingController.SetTimeRecordingProfile(context, trecProfile,
						        personDetails.TimeRecording);
				        }
				        catch (Exception e)
				        {
					        result.Code = 95;
					        result.Text = e.Message;
					        transaction.Rollback();
					        throw;
				        }
			        }
		        }

		        // Only for a new person: each calculation of type 2 with a 'U' absence in the
		        // chosen output format gets an account and a manual opening balance dated at the
		        // recording begin. HolidayTypeFirstYear 2 selects format 2 and anything else
		        // format 1. The balance is the negated first-year amount, so 20 becomes -20, and
		        // the reason text tells days from hours.
		        if (bInsert)
		        {
			        // Arbeitszeitkonto anlegen || hier Urlaub im ersten Jahr in Stunden einbuchen
			        foreach (tblCALCULATION elm in context.tblCALCULATION.Where(t => t.eType == 2))
			        {
				        var outputFormat = 0;
				        if (personDetails.TimeRecording.HolidayTypeFirstYear == 2)
				        {
					        outputFormat = 2;
				        }
				        else
				        {
					        outputFormat = 1;
				        }

				        if (elm.ltblCALC_EXT_ABSENCE.FirstOrDefault(t => t.refCode == "U" && t.eOutputFormat == outputFormat) != null)
				        {
					        tblCALC_ACCOUNT acc = new tblCALC_ACCOUNT()
					        {
						        refCalculation = elm.Id,
						        CalculateDate = DateTime.Today
					        };
					        person.tblCALC_ACCOUNT.Add(acc);
					        tblCALC_ACC_BALANCE acc_balance = new tblCALC_ACC_BALANCE()
					        {
						        BalanceDate = employee.RecordingBegin,
						        Value = -personDetails.TimeRecording.NumberHolidaysFirstYear,
						        ManualChange = true,
						        AddToTotal = true,
						        Created = DateTime.Now,
						        refCreator = DbHelper.GetCurrentPersonId(context)
					        };
					        if (personDetails.TimeRecording.HolidayTypeFirstYear == 2)
					        {
						        acc_balance.Reason = "Urlaubstage im 1.Jahr nach Eintritt";
					        }
					        else
					        {
						        acc_balance.Reason = "Urlaubsstunden im 1.Jahr nach Eintritt";
					        }

					        acc.tblCALC_ACC_BALANCE.Add(acc_balance);
				        }
			        }
		        }
	        }


	        // Access control follows the employee-role pattern: Id 1 cannot get it (code 24) and
	        // is forced off.
	        var empACKeyContactPerson = person.tblAC_PERSON.Any();
	        var empACRole = personDetails.IsACPerson;
	        if (personDetails.Id == 1)
	        {
		        if (empACRole)
		        {
			        result.Code = 24;
			        result.Text = "Dem Datenbankadministrator kann nicht die Rolle Zutrittsperson zugewiesen werden.";
			        transaction.Rollback();
			        return Content(JsonConvert.SerializeObject(result), "application/json");
		        }

		        empACRole = false;
	        }

	        // Granting the role needs a free access control licence: code 34 if the count cannot
	        // be read, 35 if none is free. The new row is valid from now, has no end and uses a
	        // licence.
	        if (!empACKeyContactPerson && empACRole)
	        {
		        var countLicences = new ObjectParameter("count", typeof (Int32));
		        try
		        {
			        var licenceType = new eLicenceType();
			        context.uspGetFreeLics("Accesscontrol", countLicences);
		        }
		        catch (Exception e)
		        {
			        result.Code = 34;
			        result.Text = "Die Anzahl der noch vorhandenen Lizenzen kann nicht abgefragt werden: " + e.Message;
			        transaction.Rollback();
			        throw;
		        }

		        if ((int) countLicences.Value <= 0)
		        {
			        result.Code = 35;
			        result.Text = "Es ist keine freie Lizenz für die Zutrittskontrolle verfügbar.";
			        transaction.Rollback();
			        return Content(JsonConvert.SerializeObject(result), "application/json");
		        }

		        var acperson = new tblAC_PERSON()
		        {
			        refPerson = person.Id,
			        ValidFrom = DateTime.Now,
			        ValidTo = null,
			        Level = 1, // not used in this webclient
			        UseACLicense = true
		        };
		        context.tblAC_PERSON.Add(acperson);
	        }
	        else if (empACKeyContactPerson && empACRole == false)
	        {
		        // remove
		        context.Entry(person.tblAC_PERSON.First()).State = System.Data.Entity.EntityState.Deleted;
	        }
	        else if (empACKeyContactPerson && empACRole)
	        {
		        // Keeping the role checks licences only when the row does not already use one,
		        // with codes 32 and 36. The row is then valid from the current moment with no end,
		        // so every save restarts its validity.
		        var acperson = person.tblAC_PERSON.FirstOrDefault();
		        // check if license is free
		        var countLicences = new ObjectParameter("count", typeof (Int32));
		        try
		        {
			        var licenceType = new eLicenceType();
			        context.uspGetFreeLics("Accesscontrol", countLicences);
		        }
		        catch (Exception e)
		        {
			        result.Code = 32;
			        result.Text = "Die Anzahl der noch vorhandenen Lizenzen kann nicht abgefragt werden: " + e.Message;
			        transaction.Rollback();
			        throw;
		        }

		        if ((int) countLicences.Value <= 0 && !acperson.UseACLicense)
		        {
			        result.Code = 36;
			        result.Text = "Es ist keine freie Lizenz für die Zutrittskontrolle verfügbar.";
			        transaction.Rollback();
			        return Content(JsonConvert.SerializeObject(result), "application/json");
		        }

		        // change
		        acperson.ValidFrom = DateTime.Now;
		        acperson.ValidTo = null;
		        acperson.UseACLicense = true;
	        }

	        // A timecard user needs an existing user profile, else code 18; Id 1 is exempt.
	        if (personDetails.IsTimecardUser && personDetails.Id != 1)
	        {
		        // check if userprofile is valid        
		        if (context.tblUSERPROFILE.Where(t => t.Id == personDetails.UserProfile).Any() == false)
		        {
			        result.Code = 18;
			        result.Text = "Der Person ist kein verfügbares Benutzerprofil zugeordnet.";
			        transaction.Rollback();
			        return Content(JsonConvert.SerializeObject(result), "application/json");
		        }
	        }
	        // add_or_change_user shows whether a login account already exists, which selects
	        // adding, changing or deleting it. bNeedUserRights is passed to the add procedure and
	        // is cleared when a password is generated.
	        bool add_or_change_user = person.tblUSER.Any();
	        bool bNeedUserRights = true;
	        if (!add_or_change_user && personDetails.IsTimecardUser && personDetails.Id != 1)
	        {
		        // add user

		        int? userprofile = personDetails.UserProfile;

		        // A new account needs a timecard user name or a real domain or Entra name, else
		        // code 19. A password is required only when a timecard user name was given, else
		        // code 20.
		        if (string.IsNullOrEmpty(personDetails.UserName))
		        {
			        if (string.IsNullOrEmpty(personDetails.DomainUserName) || personDetails.DomainUserName == "Auswählen...")
			        {
				        if (string.IsNullOrEmpty(personDetails.EntraUserName) || personDetails.EntraUserName == "Auswählen...")
				        {
					        result.Code = 19;
					        result.Text =
						        "Der timeCard Benutzername fehlt. Es muss Benutzername oder Domainuser eingetragen sein.";
					        transaction.Rollback();
					        return Content(JsonConvert.SerializeObject(result), "application/json");
				        }
			        }
		        }

		        if (string.IsNullOrEmpty(personDetails.Password) && !string.IsNullOrEmpty(personDetails.UserName))
		        {
			        result.Code = 20;
			        result.Text = "Das timeCard Kennwort fehlt.";
			        transaction.Rollback();
			        return Content(JsonConvert.SerializeObject(result), "application/json");
		        }


		        // Without a timecard user name the account takes the domain name, or failing that
		        // the Entra name. If no password was sent, a random 16-character password is
		        // generated and bNeedUserRights becomes false.
		        if (string.IsNullOrEmpty(personDetails.UserName))
		        {
			        if (!string.IsNullOrEmpty(personDetails.DomainUserName) && personDetails.DomainUserName != "Auswählen..." || !string.IsNullOrEmpty(personDetails.EntraUserName) && personDetails.EntraUserName != "Auswählen...")
			        {
					    if (!string.IsNullOrEmpty(personDetails.DomainUserName) && personDetails.DomainUserName != "Auswählen...")
						{
							personDetails.UserName = personDetails.DomainUserName;
						}
				        else if (!string.IsNullOrEmpty(personDetails.EntraUserName))
				        {
					        personDetails.UserName = personDetails.EntraUserName;
				        }
						if (string.IsNullOrEmpty(personDetails.Password))
						{
							var applicationProperties = new ApplicationProperties();
							
							personDetails.Password = TcCore.utils.RandomDomainsavePasswordGenerator.GetSavePassword(16);
							bNeedUserRights = false;
						}	
						
			        }
		        }

		        // The resulting user name must not belong to another person, else code 29.
		        if (context.tblUSER.Where(t => t.UserName == personDetails.UserName && t.refPerson != personDetails.Id).Any())
		        {
			        result.Code = 29;
			        result.Text = "Der timeCard Benutzername wurde bereits vergeben.";
			        transaction.Rollback();
			        return Content(JsonConvert.SerializeObject(result), "application/json");
		        }
		        
		        try
		        {
			        // uspAddOrUpdateUser creates the account with the chosen profile, valid from
			        // now, plus the employee role flag and both directory names. Errors are sorted
			        // by the inner exception's message when there is one: 'already in database'
			        // gives code 41 and 'username reserved' code 60. Anything else gives code 25
			        // with the message appended, and every case rolls back and rethrows.
			        context.uspAddOrUpdateUser(person.Id, personDetails.UserName, personDetails.Password, userprofile,
				        DateTime.Now, null, true, employeeRole, false, personDetails.DomainUserName, personDetails.EntraUserName, bNeedUserRights);

		        }
		        catch (Exception e)
		        {
			        result.Code = 25;
			        var exceptionMessage = e.Message;
			        if (e.InnerException != null)
			        {
				        exceptionMessage = e.InnerException.Message;
			        }
			        if (exceptionMessage.Contains("already in database"))
			        {
				        result.Code = 41;
				        result.Text = Brabenia.TimeCard.Persons.Persons.UserAlredayInDatabase;
				        transaction.Rollback();
				        throw;
			        }
			        if (exceptionMessage.Contains("username reserved"))
			        {
				        result.Code = 60;
				        result.Text = Brabenia.TimeCard.Persons.Persons.Usernameforbidden;
				        transaction.Rollback();
				        throw;
			        }
			        result.Text = Brabenia.TimeCard.Persons.Persons.CannotCreateUser+": " + exceptionMessage;
			        transaction.Rollback();
			        throw;
		        }
	        }
	        else if (add_or_change_user && personDetails.IsTimecardUser && personDetails.Id != 1)
	        {
		        // change user

		        var tblUSER_person = person.tblUSER.FirstOrDefault();
		        DateTime? validFrom = tblUSER_person.ValidFrom;
		        DateTime? validTo = tblUSER_person.ValidTo;
		        // An existing account keeps its validity period, while uspChangeUserData updates
		        // its profile and its domain and Entra names.
		        context.uspChangeUserData(person.Id, personDetails.UserProfile, validFrom, validTo, personDetails.DomainUserName, personDetails.EntraUserName);

		        var userPerson = person.tblUSER.FirstOrDefault();
		        // A rename is tried only when both names are non-empty and the lower-cased
		        // submitted name differs from the stored one, so 'ABC' against a stored 'abc' is
		        // no rename. An account already holding the submitted name, without leading or
		        // trailing spaces, gives code 42. Procedure errors map to 41, 60 or 25 as when
		        // adding.
		        if (userPerson != null && !String.IsNullOrEmpty(userPerson.UserName) && !String.IsNullOrEmpty(personDetails.UserName)
		            && userPerson.UserName != personDetails.UserName.ToLower()) // lower for Id compatibility
		        {
			        // Usernamen überprüfen
			        if (context.tblUSER.Any(t => t.UserName == personDetails.UserName && !t.UserName.StartsWith(" ") && !t.UserName.EndsWith(" ")))
			        {
				        result.Code = 42;
				        result.Text = Brabenia.TimeCard.Persons.Persons.UserAlredayInDatabase;
				        transaction.Rollback();
				        return Content(JsonConvert.SerializeObject(result), "application/json");
			        }
			        try
			        {
				        context.uspChangeUserName(person.Id, personDetails.UserName);
			        }
			        catch (Exception e)
			        {
				        result.Code = 25;
				        var exceptionMessage = e.Message;
				        if (e.InnerException != null)
				        {
					        exceptionMessage = e.InnerException.Message;
				        }
				        if (exceptionMessage.Contains("already in database"))
				        {
					        result.Code = 41;
					        result.Text = Brabenia.TimeCard.Persons.Persons.UserAlredayInDatabase;
					        transaction.Rollback();
					        throw;
				        }

				        if (exceptionMessage.Contains("username reserved"))
				        {
					        result.Code = 60;
					        result.Text = Brabenia.TimeCard.Persons.Persons.Usernameforbidden;
					        transaction.Rollback();
					        throw;
				        }

				        result.Text = Brabenia.TimeCard.Persons.Persons.CannotCreateUser+": " + exceptionMessage;
				        
				        transaction.Rollback();
				        throw;
			        }
		        }
	        }
	        else if (add_or_change_user && !personDetails.IsTimecardUser)
	        {
		        // delete user
		        context.uspDeleteUser(person.tblUSER.Select(t => t.Id).FirstOrDefault());
	        }

	        // For an existing account a non-empty password field sets a new password, and an empty
	        // field leaves it as it is. A newly added account already got its password from the
	        // add procedure.
	        if (add_or_change_user && personDetails.IsTimecardUser && !string.IsNullOrEmpty(personDetails.Password))
	        {
		        // change password only if the field has been filled
		        context.uspChangeUserPwd(person.Id, personDetails.Password);
	        }

	        // email
	        if (personDetails.Email != null && personDetails.Email.Length > 0)
	        {
		        // The personal address is one row per person: it is added when missing, then set
		        // to the trimmed input.
		        if (person.tblEMAIL.Where(t => t.eMailAddressType == (int) tblEMAIL.eType.eeMailAddressType_personal).FirstOrDefault() == null)
		        {
			        person.tblEMAIL.Add(new tblEMAIL()
				        {Name = String.Empty, eMailAddressType = (int) tblEMAIL.eType.eeMailAddressType_personal});
		        }

		        person.tblEMAIL.Where(t => t.eMailAddressType == (int) tblEMAIL.eType.eeMailAddressType_personal).First()
			        .Email = personDetails.Email.Trim();
		        // For the contact person, both consent settings of the person named in the contact
		        // setting are removed whenever an address is saved. The existence check guards the
		        // cast of IntValue.
		        if (bIsContactPerson)
		        {
			        // change settings too
			        var idSetting_contact_person = context.viewSettingsKeyname
				        .Select(t => t.KeyContactPersonId).First();
			        var settings_contact_person = context
				        .tblSETTINGS.Where(t => t.Key == idSetting_contact_person).First();
			        if (settings_contact_person != null)
			        {
				        if (context.tblPERSON.Any(p => p.Id == settings_contact_person.IntValue))
				        {
					        int contactpersonId = (int)settings_contact_person.IntValue;
					        {
						        var useronly =
							        context.tblUSERSETTINGS.SingleOrDefault(x =>
								        x.refPerson == contactpersonId &&
								        x.Key == tblUSERSETTINGS.USER_HAS_GIVEN_CONSENT_FOR_IMPORTANT_INFORMATION);
						        if (useronly != null)
						        {
							        context.tblUSERSETTINGS.Remove(useronly);
						        }

						        var useronly2 = context.tblUSERSETTINGS.SingleOrDefault(x =>
							        x.refPerson == contactpersonId &&
							        x.Key == tblUSERSETTINGS.USER_HAS_GIVEN_CONSENT_FOR_GENERAL_INFORMATION);
						        if (useronly2 != null)
						        {
							        context.tblUSERSETTINGS.Remove(useronly2);
						        }


					        }

				        }
			        }
		        }
	        }
	        else
	        {
		        // remove email if any, but not if contact person
		        if (!bIsContactPerson)
		        {
			        // Without an address the personal row is deleted. The exception is the contact
			        // person, whose request fails with code 122.
			        if (person.tblEMAIL.Where(t => t.eMailAddressType == (int) tblEMAIL.eType.eeMailAddressType_personal)
				            .FirstOrDefault() != null)
			        {
				        context.Entry(person.tblEMAIL.Where(t =>
					        t.eMailAddressType == (int) tblEMAIL.eType.eeMailAddressType_personal).First()).State =
					        EntityState.Deleted;
			        }
		        }
		        else
		        {
			        transaction.Rollback();
			        result.Code = 122;
			        result.Text= "Die Email-Adresse darf für eine Kontaktperson nicht entfernt werden. Bitte wählen Sie zunächst in den Registrierungsdaten eine andere Person als Kontaktperson aus oder wenden Sie sich an den Systemadministrator.";
			        return Content(JsonConvert.SerializeObject(result), "application/json");
		        }
	        }

	        // eme_full
	        if (personDetails.ExchSyncCalFullEmails != null && personDetails.ExchSyncCalFullEmails.Count > 0)
	        {
		        // A list whose first entry is empty leaves the stored addresses untouched, while a
		        // null or empty list deletes them all.
		        if (!personDetails.ExchSyncCalFullEmails[0].Equals(""))
		        {
			        var person_exchSyncCalFullEmails = person.tblEMAIL.Where(t =>
				        t.eMailAddressType == ((int) tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarFullAccessEmail)).ToList();
			        if (person_exchSyncCalFullEmails.Count == 0)
			        {
				        for (int i = 0; i < personDetails.ExchSyncCalFullEmails.Count; i++)
				        {
					        person.tblEMAIL.Add(new tblEMAIL()
					        {
						        Name = String.Empty, Email = personDetails.ExchSyncCalFullEmails[i].Trim(),
						        eMailAddressType = (int) tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarFullAccessEmail
					        });
				        }
			        }
			        else
			        {
				        foreach (var a in personDetails.ExchSyncCalFullEmails.Where(t =>
					                 !person_exchSyncCalFullEmails.Select(m => m.Email).Contains(t)).ToList())
				        {
					        person.tblEMAIL.Add(new tblEMAIL()
						        {Name = String.Empty, Email = a.Trim(),
						        eMailAddressType = (int) tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarFullAccessEmail});
				        }

				        foreach (var email in person_exchSyncCalFullEmails.Where(t =>
					                 !personDetails.ExchSyncCalFullEmails.Contains(t.Email)).ToList())
				        {
					        context.Entry(email).State = EntityState.Deleted;
				        }

			        }
		        }

	        }
	        else
	        {
		        foreach (var email in person.tblEMAIL.Where(t => t.eMailAddressType ==
			                       (int) tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarFullAccessEmail)
			                       .ToList())
		        {
			        context.Entry(email).State = EntityState.Deleted;
		        }
	        }

	        // eme_full_marked
	        if (personDetails.ExchSyncCalFullEmailMarked != null && personDetails.ExchSyncCalFullEmailMarked.Length > 0)
	        {
		        // Marked addresses are single rows like the personal one: set when given, deleted
		        // when empty.
		        if (person.tblEMAIL.Where(t =>
			            t.eMailAddressType == (int) tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarFullAccessEmailMarked)
		                .FirstOrDefault() == null)
		        {
			        person.tblEMAIL.Add(new tblEMAIL()
				        { Name = String.Empty, eMailAddressType = (int)tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarFullAccessEmailMarked });
		        }

		        person.tblEMAIL.Where(t =>
		            t.eMailAddressType == (int)tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarFullAccessEmailMarked).First()
			        .Email = personDetails.ExchSyncCalFullEmailMarked.Trim();
	        }
	        else
	        {
		        if (person.tblEMAIL.Where(t =>
					        t.eMailAddressType == (int) tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarFullAccessEmailMarked)
				        .FirstOrDefault() != null)
		        {
			        context.Entry(person.tblEMAIL.Where(t =>
					        t.eMailAddressType == (int) tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarFullAccessEmailMarked)
				        .First()).State = EntityState.Deleted;
		        }    
	        }

	        // eme_alt
	        if (personDetails.ExchSyncCalAltEmails != null && personDetails.ExchSyncCalAltEmails.Count > 0)
	        {
		        // The alternate list uses the same reconciliation as the full-access list,
		        // including the rule for an empty first entry.
		        if (!personDetails.ExchSyncCalAltEmails[0].Equals(""))
		        {
			        var person_exchSyncCalAltEmails = person.tblEMAIL.Where(t =>
				        t.eMailAddressType == ((int) tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarAlternateEmail)).ToList();
			        if (person_exchSyncCalAltEmails.Count == 0)
			        {
				        for (int i = 0; i < personDetails.ExchSyncCalAltEmails.Count; i++)
				        {
					        person.tblEMAIL.Add(new tblEMAIL()
					        {
						        Name = String.Empty, Email = personDetails.ExchSyncCalAltEmails[i].Trim(),
						        eMailAddressType = (int) tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarAlternateEmail
					        });
				        }
			        }
			        else
			        {
				        foreach (var a in personDetails.ExchSyncCalAltEmails.Where(t =>
					                 !person_exchSyncCalAltEmails.Select(m => m.Email).Contains(t)).ToList())
				        {
					        person.tblEMAIL.Add(new tblEMAIL()
						        {Name = String.Empty, Email = a.Trim(),
						        eMailAddressType = (int) tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarAlternateEmail});
				        }

				        foreach (var email in person_exchSyncCalAltEmails.Where(t =>
					                 !personDetails.ExchSyncCalAltEmails.Contains(t.Email)).ToList())
				        {
					        context.Entry(email).State = EntityState.Deleted;
				        }

			        }
		        }

	        }
	        else
	        {

		        foreach (var email in person.tblEMAIL.Where(t => t.eMailAddressType ==
			                 (int) tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarAlternateEmail).ToList())
		        {
			        context.Entry(email).State = EntityState.Deleted;
		        }
	        }

	        // eme_alt_marked
	        if (personDetails.ExchSyncCalAltEmailMarked != null && personDetails.ExchSyncCalAltEmailMarked.Length > 0)
	        {
		        if (person.tblEMAIL.Where(t =>
					        t.eMailAddressType == (int) tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarAlternateEmailMarked)
				        .FirstOrDefault() == null)
		        {
			        person.tblEMAIL.Add(new tblEMAIL()
				        { Name = String.Empty, eMailAddressType = (int)tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarAlternateEmailMarked });
		        }

		        person.tblEMAIL.Where(t =>
					        t.eMailAddressType == (int) tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarAlternateEmailMarked)
			        .First().Email = personDetails.ExchSyncCalAltEmailMarked.Trim();
	        }
	        else
	        {
		        if (person.tblEMAIL.Where(t =>
					        t.eMailAddressType == (int) tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarAlternateEmailMarked)
				        .FirstOrDefault() != null)
		        {
			        context.Entry(person.tblEMAIL.Where(t =>
					        t.eMailAddressType == (int) tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarAlternateEmailMarked)
				        .First()).State = EntityState.Deleted;
		        }
	        }

	        // eme_bok_full
	        if (personDetails.ExchSyncCalBookingFullEmails != null && personDetails.ExchSyncCalBookingFullEmails.Count > 0)
	        {
		        // Booking full-access addresses are reconciled the same way.
		        if (!personDetails.ExchSyncCalBookingFullEmails[0].Equals(""))
		        {
			        var person_exchSyncCalBookingFullEmails = person.tblEMAIL.Where(t =>
				        t.eMailAddressType == ((int) tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarBookingFullAccessEmail))
				        .ToList();
			        if (person_exchSyncCalBookingFullEmails.Count == 0)
			        {
				        for (int i = 0; i < personDetails.ExchSyncCalBookingFullEmails.Count; i++)
				        {
					        person.tblEMAIL.Add(new tblEMAIL()
					        {
						        Name = String.Empty, Email = personDetails.ExchSyncCalBookingFullEmails[i].Trim(),
						        eMailAddressType = (int) tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarBookingFullAccessEmail
					        });
				        }
			        }
			        else
			        {
				        foreach (var a in personDetails.ExchSyncCalBookingFullEmails.Where(t =>
					                 !person_exchSyncCalBookingFullEmails.Select(m => m.Email).Contains(t)).ToList())
				        {
					        person.tblEMAIL.Add(new tblEMAIL()
						    {
							    Name = String.Empty, Email = a.Trim(),
							    eMailAddressType = (int) tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarBookingFullAccessEmail
						    });
				        }

				        foreach (var email in person_exchSyncCalBookingFullEmails.Where(t =>
					                 !personDetails.ExchSyncCalBookingFullEmails.Contains(t.Email)).ToList())
				        {
					        context.Entry(email).State = EntityState.Deleted;
				        }
			        }
		        }
	        }
	        else
	        {
		        foreach (var email in person.tblEMAIL.Where(t => t.eMailAddressType ==
			                 (int) tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarBookingFullAccessEmail).ToList())
		        {
			        context.Entry(email).State = EntityState.Deleted;
		        }
	        }

	        // eme_bok_alt
	        if (personDetails.ExchSyncCalBookingAltEmails != null && personDetails.ExchSyncCalBookingAltEmails.Count > 0)
	        {
		        // Booking alternate addresses are reconciled the same way.
		        if (!personDetails.ExchSyncCalBookingAltEmails[0].Equals(""))
		        {
			        var person_exchSyncCalBookingAltEmails = person.tblEMAIL.Where(t =>
				        t.eMailAddressType ==
				        ((int) tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarBookingAlternateEmail)).ToList();
			        if (person_exchSyncCalBookingAltEmails.Count == 0)
			        {
				        for (int i = 0; i < personDetails.ExchSyncCalBookingAltEmails.Count; i++)
				        {
					        person.tblEMAIL.Add(new tblEMAIL()
					        {
						        Name = String.Empty, Email = personDetails.ExchSyncCalBookingAltEmails[i].Trim(),
						        eMailAddressType =
							        (int) tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarBookingAlternateEmail
					        });
				        }
			        }
			        else
			        {
				        foreach (var a in personDetails.ExchSyncCalBookingAltEmails.Where(t =>
					                 !person_exchSyncCalBookingAltEmails.Select(m => m.Email).Contains(t)).ToList())
				        {
					        person.tblEMAIL.Add(new tblEMAIL()
						    {
							    Name = String.Empty, Email = a.Trim(),
							    eMailAddressType = (int) tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarBookingAlternateEmail
						    });
				        }

				        foreach (var email in person_exchSyncCalBookingAltEmails.Where(t =>
					                 !personDetails.ExchSyncCalBookingAltEmails.Contains(t.Email)).ToList())
				        {
					        context.Entry(email).State = EntityState.Deleted;
				        }
			        }


		        }

	        }
	        else
	        {
		        foreach (var email in person.tblEMAIL.Where(t => t.eMailAddressType ==
			                 (int) tblEMAIL.eType.eeMailAddressType_ExchangeSyncCalendarBookingAlternateEmail).ToList())
		        {
			        context.Entry(email).State = EntityState.Deleted;
		        }
	        }

	        // eme_auto
	        if (personDetails.ExchSyncAutoEmail != null && personDetails.ExchSyncAutoEmail.Length > 0)
	        {
		        // The auto-reply address is another single row: set when given, deleted when empty
		        // or null.
		        if (person.tblEMAIL.Where(t => t.eMailAddressType == (int)tblEMAIL.eType.eeMailAddressType_ExchangeSyncAutoReplyEmail)
		            .FirstOrDefault() == null)
		        {
			        person.tblEMAIL.Add(new tblEMAIL()
					        { Name = String.Empty, eMailAddressType = (int)tblEMAIL.eType.eeMailAddressType_ExchangeSyncAutoReplyEmail });
		        }
		        
		        person.tblEMAIL.Where(t => t.eMailAddressType == (int)tblEMAIL.eType.eeMailAddressType_ExchangeSyncAutoReplyEmail)
			        .First().Email = personDetails.ExchSyncAutoEmail.Trim();

	        }
	        else
			{
				if (person.tblEMAIL.Where(t => t.eMailAddressType == (int)tblEMAIL.eType.eeMailAddressType_ExchangeSyncAutoReplyEmail)
		            .FirstOrDefault() != null)
				{
					context.Entry(person.tblEMAIL.Where(t => t.eMailAddressType == (int)tblEMAIL.eType.eeMailAddressType_ExchangeSyncAutoReplyEmail).First()).State = EntityState.Deleted;
				}
	        }

	        // addrbook_full
	        if (personDetails.ExchSyncCalFullCalendars != null && personDetails.ExchSyncCalFullCalendars.Count > 0)
	        {
		        // Calendar addresses use the same reconciliation on tblCALENDAR_ADDRESS, matched
		        // by CalendarAddress within each address type.
		        if (!personDetails.ExchSyncCalFullCalendars[0].Equals(""))
		        {
			        var person_exchSyncCalAltEmails = person.tblCALENDAR_ADDRESS.Where(x =>
				        x.eCalendarAddressType ==
				        ((int) tblCALENDAR_ADDRESS.eType.eCalendarAddressType_ExchangeSyncCalendar_FullAccess_Emailaddress))
				        .ToList();
			        if (person_exchSyncCalAltEmails.Count == 0)
			        {
				        for (int i = 0; i < personDetails.ExchSyncCalFullCalendars.Count; i++)
				        {
					        person.tblCALENDAR_ADDRESS.Add(new tblCALENDAR_ADDRESS()
					        {
						        CalendarAddress = personDetails.ExchSyncCalFullCalendars[i].Trim(),
						        eCalendarAddressType = (int) tblCALENDAR_ADDRESS.eType
							        .eCalendarAddressType_ExchangeSyncCalendar_FullAccess_Emailaddress
					        });
				        }
			        }
			        else
			        {
				        foreach (var a in personDetails.ExchSyncCalFullCalendars.Where(t =>
					                 !person_exchSyncCalAltEmails.Select(m => m.CalendarAddress).Contains(t)).ToList())
				        {
					        person.tblCALENDAR_ADDRESS.Add(new tblCALENDAR_ADDRESS()
					        {
						        CalendarAddress = a.Trim(),
						        eCalendarAddressType = (int) tblCALENDAR_ADDRESS.eType
							        .eCalendarAddressType_ExchangeSyncCalendar_FullAccess_Emailaddress
					        });
				        }

				        foreach (var email in person_exchSyncCalAltEmails.Where(x =>
					                 !personDetails.ExchSyncCalFullCalendars.Contains(x.CalendarAddress)).ToList())
				        {
					        context.Entry(email).State = EntityState.Deleted;
				        }

			        }
		        }

	        }
	        else
	        {
		        foreach (var email in person.tblCALENDAR_ADDRESS.Where(x =>
			                 x.eCalendarAddressType ==
			                 (int) tblCALENDAR_ADDRESS.eType.eCalendarAddressType_ExchangeSyncCalendar_FullAccess_Emailaddress)
			                 .ToList())
		        {
			        context.Entry(email).State = EntityState.Deleted;
		        }
	        }

	        //alt
	        if (personDetails.ExchSyncCalAltCalendars != null && personDetails.ExchSyncCalAltCalendars.Count > 0)
	        {
		        // The alternate calendar list follows the same reconciliation.
		        if (!personDetails.ExchSyncCalAltCalendars[0].Equals(""))
		        {
			        var person_exchSyncCalAltEmails = person.tblCALENDAR_ADDRESS.Where(x =>
				        x.eCalendarAddressType == ((int) tblCALENDAR_ADDRESS.eType
					        .eCalendarAddressType_ExchangeSyncCalendar_AlternateAccess_Emailaddress)).ToList();
			        if (person_exchSyncCalAltEmails.Count == 0)
			        {
				        for (int i = 0; i < personDetails.ExchSyncCalAltCalendars.Count; i++)
				        {
					        person.tblCALENDAR_ADDRESS.Add(new tblCALENDAR_ADDRESS()
					        {
						        CalendarAddress = personDetails.ExchSyncCalAltCalendars[i].Trim(),
						        eCalendarAddressType = (int) tblCALENDAR_ADDRESS.eType
							        .eCalendarAddressType_ExchangeSyncCalendar_AlternateAccess_Emailaddress
					        });
				        }
			        }
			        else
			        {
				        foreach (var a in personDetails.ExchSyncCalAltCalendars.Where(t =>
					                 !person_exchSyncCalAltEmails.Select(m => m.CalendarAddress).Contains(t)).ToList())
				        {
					        person.tblCALENDAR_ADDRESS.Add(new tblCALENDAR_ADDRESS()
					        {
						        CalendarAddress = a.Trim(),
						        eCalendarAddressType = (int) tblCALENDAR_ADDRESS.eType
							        .eCalendarAddressType_ExchangeSyncCalendar_AlternateAccess_Emailaddress
					        });
				        }

				        foreach (var email in person_exchSyncCalAltEmails.Where(x =>
					                 !personDetails.ExchSyncCalAltCalendars.Contains(x.CalendarAddress)).ToList())
				        {
					        context.Entry(email).State = EntityState.Deleted;
				        }

			        }
		        }

	        }
	        else
	        {
		        foreach (var email in person.tblCALENDAR_ADDRESS.Where(x =>
			                 x.eCalendarAddressType ==
			                 (int) tblCALENDAR_ADDRESS.eType.eCalendarAddressType_ExchangeSyncCalendar_AlternateAccess_Emailaddress)
			                 .ToList())
		        {
			        context.Entry(email).State = EntityState.Deleted;
		        }
	        }

	        //book_full
	        if (personDetails.ExchSyncCalBookingFullCalendars != null &&
	            personDetails.ExchSyncCalBookingFullCalendars.Count > 0)
	        {
		        // The booking full-access calendar list follows the same reconciliation.
		        if (!personDetails.ExchSyncCalBookingFullCalendars[0].Equals(""))
		        {
			        var person_exchSyncCalAltEmails = person.tblCALENDAR_ADDRESS.Where(x =>
				        x.eCalendarAddressType == ((int) tblCALENDAR_ADDRESS.eType
					        .eCalendarAddressType_ExchangeSyncCalendar_BookingFullAccess_Emailaddress)).ToList();
			        if (person_exchSyncCalAltEmails.Count == 0)
			        {
				        for (int i = 0; i < personDetails.ExchSyncCalBookingFullCalendars.Count; i++)
				        {
					        person.tblCALENDAR_ADDRESS.Add(new tblCALENDAR_ADDRESS()
					        {
						        CalendarAddress = personDetails.ExchSyncCalBookingFullCalendars[i].Trim(),
						        eCalendarAddressType = (int) tblCALENDAR_ADDRESS.eType
							        .eCalendarAddressType_ExchangeSyncCalendar_BookingFullAccess_Emailaddress
					        });
				        }
			        }
			        else
			        {
				        foreach (var a in
				                 personDetails.ExchSyncCalBookingFullCalendars.Where(t =>
					                 !person_exchSyncCalAltEmails.Select(m => m.CalendarAddress).Contains(t)).ToList())
				        {
					        person.tblCALENDAR_ADDRESS.Add(new tblCALENDAR_ADDRESS()
					        {
						        CalendarAddress = a.Trim(),
						        eCalendarAddressType = (int) tblCALENDAR_ADDRESS.eType
							        .eCalendarAddressType_ExchangeSyncCalendar_BookingFullAccess_Emailaddress
					        });
				        }

				        foreach (var email in person_exchSyncCalAltEmails.Where(x =>
					                 !personDetails.ExchSyncCalBookingFullCalendars.Contains(x.CalendarAddress)).ToList())
				        {
					        context.Entry(email).State = EntityState.Deleted;
				        }

			        }
		        }

	        }
	        else
	        {
		        foreach (var email in person.tblCALENDAR_ADDRESS.Where(x =>
			                 x.eCalendarAddressType == (int) tblCALENDAR_ADDRESS.eType
				                 .eCalendarAddressType_ExchangeSyncCalendar_BookingFullAccess_Emailaddress)
			                 .ToList())
		        {
			        context.Entry(email).State = EntityState.Deleted;
		        }
	        }

	        //book_alt
	        if (personDetails.ExchSyncCalBookingAltCalendars != null &&
	            personDetails.ExchSyncCalBookingAltCalendars.Count > 0)
	        {
		        // The booking alternate calendar list follows the same reconciliation.
		        if (!personDetails.ExchSyncCalBookingAltCalendars[0].Equals(""))
		        {
			        var person_exchSyncCalAltEmails = person.tblCALENDAR_ADDRESS.Where(x =>
				        x.eCalendarAddressType == ((int) tblCALENDAR_ADDRESS.eType
					        .eCalendarAddressType_ExchangeSyncCalendar_BookingAlternateAccess_Emailaddress)).ToList();
			        if (person_exchSyncCalAltEmails.Count == 0)
			        {
				        for (int i = 0; i < personDetails.ExchSyncCalBookingAltCalendars.Count; i++)
				        {
					        person.tblCALENDAR_ADDRESS.Add(new tblCALENDAR_ADDRESS()
					        {
						        CalendarAddress = personDetails.ExchSyncCalBookingAltCalendars[i].Trim(),
						        eCalendarAddressType = (int) tblCALENDAR_ADDRESS.eType
							        .eCalendarAddressType_ExchangeSyncCalendar_BookingAlternateAccess_Emailaddress
					        });
				        }
			        }
			        else
			        {
				        foreach (var a in
				                 personDetails.ExchSyncCalBookingAltCalendars.Where(t =>
					                 !person_exchSyncCalAltEmails.Select(m => m.CalendarAddress).Contains(t)).ToList())
				        {
					        person.tblCALENDAR_ADDRESS.Add(new tblCALENDAR_ADDRESS()
					        {
						        CalendarAddress = a.Trim(),
						        eCalendarAddressType = (int) tblCALENDAR_ADDRESS.eType
							        .eCalendarAddressType_ExchangeSyncCalendar_BookingAlternateAccess_Emailaddress
					        });
				        }

				        foreach (var email in person_exchSyncCalAltEmails.Where(x =>
					                 !personDetails.ExchSyncCalBookingAltCalendars.Contains(x.CalendarAddress)).ToList())
				        {
					        context.Entry(email).State = EntityState.Deleted;
				        }

			        }
		        }

	        }
	        else
	        {
		        foreach (var email in person.tblCALENDAR_ADDRESS.Where(x =>
			                 x.eCalendarAddressType == (int) tblCALENDAR_ADDRESS.eType
				                 .eCalendarAddressType_ExchangeSyncCalendar_BookingAlternateAccess_Emailaddress).ToList())
		        {
			        context.Entry(email).State = EntityState.Deleted;
		        }
	        }

	        // access_key
	        var acckey =
		        person.tblACCESS_KEY.Where(x => x.eType == 1).LastOrDefault();
	        // acckey is the last type 1 key in the loaded collection; a non-empty input updates or
	        // adds it, and an empty input deletes it.
	        if (!String.IsNullOrEmpty(personDetails.AccessKey))
	        {
		        // add
		        int nAccessKey = 0;
		        // The input is normalised through int, so ' 0815 ' becomes '815'. A value that
		        // does not parse leaves nAccessKey at 0 and is stored as '0'.
		        Int32.TryParse(personDetails.AccessKey.Trim(), out nAccessKey);
		        var strKey = "" + nAccessKey;
		        // The same type 1 key on another person fails with code 17. An existing row is
		        // overwritten, and a missing one is added as valid from now.
		        if (context.tblACCESS_KEY.Any(a =>
			            a.AccessKey == strKey && a.refPerson != personDetails.Id && a.eType == 1))
		        {
			        result.Code = 17;
			        result.Text = "Die Ausweisnummer wird schon bei einer anderen Person verwendet.";
			        transaction.Rollback();
			        return Content(JsonConvert.SerializeObject(result), "application/json");
		        }

		        if (acckey == null)
		        {
			        acckey = new tblACCESS_KEY()
			        {
				        eType = 1, ValidFrom = DateTime.Now
			        };
			        person.tblACCESS_KEY.Add(acckey);
		        }

		        acckey.AccessKey = strKey;
	        }
	        else
	        {
		        if (acckey != null)
		        {
			        context.Entry(acckey)
				        .State = EntityState.Deleted;
		        }
	        }

	        // freefield person
	        if (personDetails.FreeFields != null)
	        {
		        // Each submitted free field updates the person's row for that field or adds one,
		        // and a null value is stored as an empty string. Fields missing from the array are
		        // left alone.
		        for (int i = 0; i < personDetails.FreeFields.Length; i++)
		        {
			        var fp = person.tblFREEFIELD_PERSON.Where(x =>
				        x.refFreeField == personDetails.FreeFields[i].FreeFieldId).FirstOrDefault();
			        if (fp != null)
			        {
				        fp.Value = ((personDetails.FreeFields[i].Value != null)
					        ? personDetails.FreeFields[i].Value
					        : String.Empty);
			        }
			        else
			        {
				        fp = new tblFREEFIELD_PERSON()
				        {
					        refFreeField = personDetails.FreeFields[i].FreeFieldId,
					        Value = ((personDetails.FreeFields[i].Value != null)
						        ? personDetails.FreeFields[i].Value
						        : String.Empty)
				        };
				        person.tblFREEFIELD_PERSON.Add(fp);
			        }
		        }
	        }
	        
	        // application group
	        foreach (var entity in context.ltblPERSON_APPLICATIONGROUPS.Where(t => t.refPerson == person.Id).ToList())
		        context.Entry(entity).State = EntityState.Deleted;

	        // All application group links were just marked for deletion, so the person keeps at
	        // most the one submitted here, and only if that group exists. An Id of 0 or an unknown
	        // Id leaves none.
	        if (personDetails.ApplicationGroup > 0)
	        {
		        // add application group to person
		        if (context.tblGROUP.Where(t => t.Id == personDetails.ApplicationGroup).Any())
		        {
			        var newApplicationGroupPerson = new ltblPERSON_APPLICATIONGROUPS()
			        {
				        refGroup = personDetails.ApplicationGroup,
				        refPerson = person.Id
			        };
			        context.ltblPERSON_APPLICATIONGROUPS.Add(newApplicationGroupPerson);
		        }
	        }

	        // messaging
	        try
	        {
		        // Eight message profile templates are set per person. Group-profile mode passes 0
		        // for each, and personal mode passes the chosen profile Id, or 0 when none was
		        // chosen.
		        changeMessageProfile(context, personDetails.IsGroupProfile ? 0 : personDetails.TimeRecording.MessageProfileIdAbsAppCreate.GetValueOrDefault(), 
			        person.Id, (int) MessageProfileTemplate.tpTemplateAllowsVacation);
		        changeMessageProfile(context, personDetails.IsGroupProfile ? 0 : personDetails.TimeRecording.MessageProfileIdAbsAppCreateReminder.GetValueOrDefault(), 
			        person.Id, (int) MessageProfileTemplate.tpTemplateAllowsVacationReminder);
		        changeMessageProfile(context, personDetails.IsGroupProfile ? 0 : personDetails.TimeRecording.MessageProfileIdAbsAppApprove.GetValueOrDefault(), 
			        person.Id, (int) MessageProfileTemplate.tpTemplateAllowsAccepted);
		        changeMessageProfile(context, personDetails.IsGroupProfile ? 0 : personDetails.TimeRecording.MessageProfileIdAbsAppReject.GetValueOrDefault(), 
			        person.Id, (int) MessageProfileTemplate.tpTemplateAllowsRejected);
		        changeMessageProfile(context, personDetails.IsGroupProfile ? 0 : personDetails.TimeRecording.MessageProfileIdInconsistent.GetValueOrDefault(), 
			        person.Id, (int) MessageProfileTemplate.tpTemplateAllowsInconsistent);
		        changeMessageProfile(context, personDetails.IsGroupProfile ? 0 : personDetails.TimeRecording.MessageProfileIdAbsAppNextSupervisor.GetValueOrDefault(), 
			        person.Id, (int) MessageProfileTemplate.tpTemplateAllowsWaiting);
		        changeMessageProfile(context, personDetails.IsGroupProfile ? 0 : personDetails.TimeRecording.MessageProfileIdAbsAppNextSupervisorReminder.GetValueOrDefault(), 
			        person.Id, (int) MessageProfileTemplate.tpTemplateAllowsWaitingReminder);
		        changeMessageProfile(context, personDetails.IsGroupProfile ? 0 : personDetails.TimeRecording.MessageProfileIdNotifications.GetValueOrDefault(), 
			        person.Id, (int) MessageProfileTemplate.tpTemplateAllowsTimenotification);
	        }
	        catch (Exception e)
	        {
		        // An exception from the message profile updates sets code 13 with its message,
		        // rolls back and rethrows when no code had been set before.
		        if (result.Code == 0)
		        {
			        result.Code = 13;
			        result.Text = e.Message;
			        transaction.Rollback();
			        throw;
		        }
	        }

	        // Everything tracked so far is written in one save. DbHelper records a failure in
	        // result, which is then rolled back and returned as JSON.
	        DbHelper.SaveChanges(context, result, "Fehler beim Einfügen oder Ändern der Stammdaten");
	        if (result.Code != 0)
	        {
		        // roll back failure
		        transaction.Rollback();
		        return Content(JsonConvert.SerializeObject(result), "application/json");
	        }

	        // The elevated profile is set by a procedure after the save, inside the same
	        // transaction, so person.Id refers to a stored row when it is handed back to the
	        // client.
	        context.uspSetElevatedUserProfile(person.Id, personDetails.UserProfileElevated);
	        
	        // deliver person id back to webclient
	        result.Id = person.Id;

	        // einbuchen des fehlenden Kalkulationszeitraums
	        if (result.Code == 0)
	        {
		        // CheckDaysWithoutWorkingProfile can still fail after the save, and a non-zero
		        // code rolls back the whole change.
		        CheckDaysWithoutWorkingProfile(context, person, result);
		        if (result.Code != 0)
		        {
			        // roll back failure
			        transaction.Rollback();
			        return Content(JsonConvert.SerializeObject(result), "application/json");
		        }
	        }

	        // The success code and text are set and the transaction committed; this is the only
	        // path that commits.
	        result.Code = 0;
	        result.Text = "Die Stammdaten dieser Person wurden geändert.";
	        transaction.Commit();
	        return Content(JsonConvert.SerializeObject(result), "application/json");
        }
        catch (Exception e)
        {
            // Every exception ends here. It is logged as fatal; one without a specific code gets
            // code 43 and a rollback, and all are rethrown to the framework. Codes set at the
            // throw site are kept, and those sites have already rolled back.
            log.Fatal("Fehler beim Anlegen oder Ändern der Person aufgetreten. " + e.Message);
            if (result.Code == 0)
		     {
			     result.Code = 43;
			     result.Text = e.Message;
			     transaction.Rollback();
		     }
            throw;
        }
	    }
    }
}
