/*
 * Serves the registration data page and its JSON endpoints for reading and saving the customer
 * registration, partner details and consent settings. Index builds its page model from the
 * controller's timecardDB. The JSON actions open an agent context from the session's Webclient and
 * read registration, partner, licence and settings data through it. GetRegistrationDataInternal is
 * the shared reader: GetRegistrationData returns its result as JSON, and UpdateConsents feeds its
 * fields back into RegistrationData.UpdateRegistrationDataInternal. Each outcome is reported as an
 * ErrorResultView with a numeric Code and a German Text, serialized with Newtonsoft.Json.
 */
using Brabenia.TimeCard.Core.Registration;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Web.Mvc;
using TcCore.Licence;

namespace Brabenia.TimeCard.WebServer.Controllers
{
  /// <summary>
  /// timecardDB is not declared in this class, so it is reached through the TcDbController base;
  /// the agent contexts are created separately per call and disposed at the end of their using
  /// blocks.
  /// </summary>
  public class RegistrationDataController : TcDbController
  {
    /// <summary>
    /// Read permission opens the page, and the three flags below tell the view whether insert,
    /// update and delete are offered.
    /// </summary>
    [TcUserAuthorizationFilter(Function = Function.tcRegistrationData, Operations = Operation.tcRead)]
    public ActionResult Index()
    {
      ViewBag.PageName = "Registrierungsdaten";

      // The session entry "Webclient" holds the logged-in client whose rights are checked here and
      // whose CreateAgentCtx is used by the JSON actions.
      Webclient webClient = HttpContext.Session["Webclient"] as Webclient;
      ViewBag.IsInsertAllowed = webClient.IsFunctionAllowed(Function.tcRegistrationData, Operation.tcInsert);
      ViewBag.IsUpdateAllowed = webClient.IsFunctionAllowed(Function.tcRegistrationData, Operation.tcUpdate);
      ViewBag.IsDeleteAllowed = webClient.IsFunctionAllowed(Function.tcRegistrationData, Operation.tcDelete);
      ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

      // BooleanValue is nullable, and FirstOrDefault yields null when no row has this key, so a
      // missing setting counts as not demo.
      var demoVersion = timecardDB.tblSETTINGS.Where(t => t.Key == "timecard.web.isdemo").Select(t => t.BooleanValue).FirstOrDefault();

      // Demo installations get the DemoVersion view and no person list is queried.
      if (demoVersion.HasValue && demoVersion.Value)
        return View("DemoVersion");

      var results = new RegistrationDataUIView();

      // Inner joins to the email and user rows drop any person lacking either, and a person with
      // several matching rows yields several candidate rows.
      results.Persons =
        (from p in timecardDB.tblPERSON.AsNoTracking()
         join e in timecardDB.tblEMAIL on p.Id equals e.refPerson

         select new
         {
           Id = p.Id
           ,
           Surname = p.Surname
           ,
           Firstname = p.Firstname
           ,
           Deleted = p.Deleted
           ,
           Hidden = p.Hidden
           ,
           Email = e.Email
           ,
           eMailAddressType = e.eMailAddressType
         }
         into pe

         join u in timecardDB.tblUSER on pe.Id equals u.refPerson

         select new
         {
           // ValidFrom from the user row is carried forward so the filter can compare it with
           // DateTime.Now. The filter keeps rows that are not deleted, not hidden, have email type
           // 1 and are already valid. It excludes a row only when Id is 1 and both names are
           // "Admin", so Id 1 with another first name still appears.
           Id = pe.Id
           ,
           Surname = pe.Surname
           ,
           Firstname = pe.Firstname
           ,
           Deleted = pe.Deleted
           ,
           Hidden = pe.Hidden
           ,
           Email = pe.Email
           ,
           eMailAddressType = pe.eMailAddressType
           ,
           ValidFrom = u.ValidFrom
         }
         into t

         where !t.Deleted
         && !t.Hidden
         && t.eMailAddressType == 1
         && t.ValidFrom <= DateTime.Now
         && (t.Id != 1 || !t.Surname.Equals("Admin") || !t.Firstname.Equals("Admin"))

         orderby t.Surname


         select new SimpleRegDataListView()
         {
           // Name is built as "Surname, Firstname". Distinct removes repeats caused by several
           // user rows, but two type-1 emails for one person still give two entries.
           Id = t.Id,
           Name = t.Surname + ", " + t.Firstname,
           Email = t.Email
         }
         ).Distinct().ToArray();

      return View(results);
    }

    [HttpGet]
    [TcUserAuthorizationFilter(Function = Function.tcRegistrationData, Operations = Operation.tcRead)]
    public ActionResult GetRegistrationData()
    {
      var regdataview = new RegistrationDataView();

      // The agent context is disposed once the view is filled; serialization only uses the
      // returned plain object.
      using (var contextAgent = (HttpContext.Session["Webclient"] as Webclient).CreateAgentCtx())
      {
        regdataview = GetRegistrationDataInternal(contextAgent);
      }

      return Content(Newtonsoft.Json.JsonConvert.SerializeObject(regdataview), "application/json");
    }

    /// <summary>
    /// Public so UpdateConsents can reuse it. It always returns a new view. Without registration
    /// data every text field is empty and ContactPersonId is -1.
    /// </summary>
    public RegistrationDataView GetRegistrationDataInternal(ContextTIMECARD contextAgent)
    {
      var regdata = contextAgent.GetClientRegistrationData();
      var result = new RegistrationDataView();

      if (regdata != null)
      {
        result.CompanyName = regdata.CompanyName;
        result.FirstName = regdata.Firstname;
        result.LastName = regdata.Surname;
        result.Street = regdata.Street;
        result.PostalCode = regdata.PostCode;
        result.Country = regdata.Country;
        result.City = regdata.City;
        result.CustomerEMail = regdata.Email;

        // The contact person id is read through timecardDB, not contextAgent. The key name comes
        // from viewSettingsKeyname, then the setting with that key supplies IntValue. First throws
        // if either row is missing.
        string keyContactPersonId = timecardDB.viewSettingsKeyname.Select(t => t.KeyContactPersonId).First();
        tblSETTINGS currentPerson = timecardDB.tblSETTINGS.Where(t => t.Key == keyContactPersonId).First();
        result.ContactPersonId = (int)currentPerson.IntValue;
      }
      else
      {
        result.CompanyName = "";
        result.FirstName = "";
        result.LastName = "";
        result.Street = "";
        result.PostalCode = "";
        result.Country = "";
        result.City = "";
        result.CustomerEMail = "";
        // -1 marks "no registration" and blocks the licensed partner code further down.
        result.ContactPersonId = -1;
      }

      tblPARTNER partner = null;

      partner = contextAgent.GetPartner();

      if (partner != null)
      {
        // PartnerCode is empty when the partner has no registration and "tCPNrExists" when it has
        // one.
        result.PartnerCode = (partner.tblREGISTRATIONDATA != null ? "tCPNrExists" : string.Empty);
        // Upgraded to "tCPNrExistsWithLicense" only when registration data exists (ContactPersonId
        // not -1), at least one licence is visible and the partner has registration data.
        if (result.ContactPersonId != -1 && contextAgent.viewAllLicences.Any() && partner.tblREGISTRATIONDATA != null)
        {
          result.PartnerCode = "tCPNrExistsWithLicense";
        }
        // Nulls become empty strings so the Equals checks below cannot meet a null.
        result.UserName = (string.IsNullOrEmpty(partner.UserName) ? string.Empty : partner.UserName);
        result.License = (string.IsNullOrEmpty(partner.License) ? string.Empty : partner.License);

        string password = (string.IsNullOrEmpty(partner.Password) ? string.Empty : partner.Password);

        // IsRMMInit is true only when user name, licence and password are all non-empty. When no
        // partner exists it is not assigned and keeps its default.
        if (!result.UserName.Equals(string.Empty) && !result.License.Equals(string.Empty) && !password.Equals(string.Empty))
          result.IsRMMInit = true;
        else
          result.IsRMMInit = false;
      }
      else
      {
        result.PartnerCode = string.Empty;
        result.UserName = string.Empty;
        result.License = string.Empty;
      }

      // The stored partner password is only used for the IsRMMInit check; the view always carries
      // an empty password.
      result.Password = string.Empty;

      // The setting key comes from KeyDomainName. A missing settings row leaves ManualServerURL
      // empty.
      string keyDomainName = contextAgent.viewSettingsKeyname.FirstOrDefault().KeyDomainName;
      tblSETTINGS manualUri = contextAgent.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyDomainName));

      if (manualUri == null) result.ManualServerURL = string.Empty;
      else result.ManualServerURL = manualUri.StringValue;

      return result;
    }

    [HttpPost]
    [TcUserAuthorizationFilter(Function = Function.tcRegistrationData, Operations = Operation.tcInsert | Operation.tcUpdate)]
    public async Task<ActionResult> UpdateRegistrationData(RegistrationDataView regData)
    {
      // Code 0 means success. The other codes set here are 10 for a missing body, 12 for a
      // conflict and 14 for any other exception; otherwise the code comes from the core update.
      var result = new ErrorResultView { Code = 0, Text = "Die Einstellungen wurde erfolgreich geändert." };

      if (regData == null)
      {
        result.Code = 10;
        result.Text = "Die Einstellungen konnten nicht gespeichert werden.";
        return Content(Newtonsoft.Json.JsonConvert.SerializeObject(result), "application/json");
      }

      try
      {
        var webClient = HttpContext.Session["Webclient"] as Webclient;

        using (var ctx = webClient.CreateAgentCtx())
        {
          // Copies every posted field, including credentials and ResendEMail, into the core type
          // that RegistrationData.UpdateRegistrationDataInternal takes.
          var regdataCore = new RegistrationDataViewCore();
          regdataCore.CompanyName = regData.CompanyName;
          regdataCore.FirstName = regData.FirstName;
          regdataCore.LastName = regData.LastName;
          regdataCore.Street = regData.Street;
          regdataCore.PostalCode = regData.PostalCode;
          regdataCore.City = regData.City;
          regdataCore.Country = regData.Country;
          regdataCore.CustomerEMail = regData.CustomerEMail;
          regdataCore.ContactPersonId = regData.ContactPersonId;
          regdataCore.PartnerCode = regData.PartnerCode;
          regdataCore.ResendEMail = regData.ResendEMail;
          regdataCore.UserName = regData.UserName;
          regdataCore.Password = regData.Password;
          regdataCore.License = regData.License;

          var regDataResult = new ErrorResultViewCore();

          regDataResult = await RegistrationData.UpdateRegistrationDataInternal(regdataCore, ctx);

          result.Code = regDataResult.Code;
          // Environment.NewLine is replaced first, so on Windows "\r\n" becomes a single <br>;
          // remaining "\n" breaks are then converted for HTML display.
          result.Text = regDataResult.Text.Replace(System.Environment.NewLine, "<br>").Replace("\n", "<br>");
          // Code 11 is returned at once, without the application/json content type the other paths
          // set.
          if (result.Code == 11)
            return Content(Newtonsoft.Json.JsonConvert.SerializeObject(result));
        }
      }
      catch (Http409ConfictException e)
      {
        // Http409ConfictException is caught before the general Exception handler; swapping the
        // order would route conflicts to code 14.
        result.Code = 12;
        // The exception message is put into the message shown to the client.
        result.Text = "Beim Speichern der Registrierungsdaten ist ein Fehler aufgetreten (Http409ConflicException). Grund: \n" + e.Message;
        return Content(Newtonsoft.Json.JsonConvert.SerializeObject(result));
      }
      catch (Exception e)
      {
        result.Code = 14;
        result.Text = "Beim Speichern der Registrierungsdaten ist ein Fehler aufgetreten. Grund: \n" + e.Message;
        return Content(Newtonsoft.Json.JsonConvert.SerializeObject(result), "application/json");
      }

      return Content(Newtonsoft.Json.JsonConvert.SerializeObject(result), "application/json");
    }

    [HttpPost]
    public async Task<ActionResult> UpdateConsents(ConsentsView consents)
    {
      // No authorization attribute is applied here; access is decided by the contact person check
      // below.
      var result = new ErrorResultView { Code = 0, Text = "Die Einwilligungen wurde erfolgreich geändert." };

      if (consents == null)
      {
        result.Code = 10;
        result.Text = "Die Einwilligungen konnten nicht gespeichert werden.";
        return Content(Newtonsoft.Json.JsonConvert.SerializeObject(result), "application/json");
      }

      var webClient = HttpContext.Session["Webclient"] as Webclient;
      int currentUserId = DbHelper.GetCurrentPersonId(timecardDB);
      // Only the current person who passes IsContactPerson may change consents; everyone else gets
      // code 20.
      if (UserRightsManager.IsContactPerson(timecardDB, currentUserId))
      {
        string keyContactPersonId = timecardDB.viewSettingsKeyname.Select(t => t.KeyContactPersonId).First();
        tblSETTINGS currentPerson = timecardDB.tblSETTINGS.Where(t => t.Key == keyContactPersonId).First();
        int contactPersonId = (int)currentPerson.IntValue;

        // Each of the two consent flags is stored as a user setting of the configured contact
        // person. A new row is added or the existing one updated; SingleOrDefault throws if a key
        // appears twice for that person.
        var usrsetting = timecardDB.tblUSERSETTINGS.SingleOrDefault(x => x.refPerson == contactPersonId && x.Key == tblUSERSETTINGS.USER_HAS_GIVEN_CONSENT_FOR_IMPORTANT_INFORMATION);
        if (usrsetting == null)
        {
          timecardDB.tblUSERSETTINGS.Add(new tblUSERSETTINGS
          {
            refPerson = contactPersonId,
            BooleanValue = consents.ConsentForImportantInfo,
            Key = tblUSERSETTINGS.USER_HAS_GIVEN_CONSENT_FOR_IMPORTANT_INFORMATION
          });
        }
        else
        {
          usrsetting.BooleanValue = consents.ConsentForImportantInfo;
        }
        var usrsetting2 = timecardDB.tblUSERSETTINGS.SingleOrDefault(x => x.refPerson == contactPersonId && x.Key == tblUSERSETTINGS.USER_HAS_GIVEN_CONSENT_FOR_GENERAL_INFORMATION);
        if (usrsetting2 == null)
        {
          timecardDB.tblUSERSETTINGS.Add(new tblUSERSETTINGS
          {
            refPerson = contactPersonId,
            BooleanValue = consents.ConsentForGeneralInfo,
            Key = tblUSERSETTINGS.USER_HAS_GIVEN_CONSENT_FOR_GENERAL_INFORMATION
          });
        }
        else
        {
          usrsetting2.BooleanValue = consents.ConsentForGeneralInfo;
        }
        // The consent rows are only staged on timecardDB at this point. If the licence check
        // fails, code 1 is returned before SaveChangesAsync, so nothing is written in this
        // request.
        using (var contextAgent = webClient.CreateAgentCtx())
        {
          var isLicensed = contextAgent.viewAllLicences.Any();
          if (!isLicensed)
          {
            result = new ErrorResultView
            {
              Code = 1,
              Text = "Um diese Aktion auszuführen, muss timeCard lizensiert sein."
            };
            return Content(Newtonsoft.Json.JsonConvert.SerializeObject(result), "application/json");
          }

          // Saves the staged consent rows, passing the result view and a German message, with
          // logOnly set to true.
          await timecardDB.SaveChangesAsync(result, "Fehler beim Einfügen oder Ändern der Einwilligungen", logOnly: true);

          var regdata = new RegistrationDataView();
          // Reloads the stored registration and resubmits only address, email and contact person.
          // Partner code and credentials are left unset, and the core's code and text replace the
          // consent success message.
          regdata = GetRegistrationDataInternal(contextAgent);
          if (regdata != null)
          {
            var regdataCore = new RegistrationDataViewCore();
            regdataCore.CompanyName = regdata.CompanyName;
            regdataCore.FirstName = regdata.FirstName;
            regdataCore.LastName = regdata.LastName;
            regdataCore.Street = regdata.Street;
            regdataCore.PostalCode = regdata.PostalCode;
            regdataCore.City = regdata.City;
            regdataCore.Country = regdata.Country;
            regdataCore.CustomerEMail = regdata.CustomerEMail;
            regdataCore.ContactPersonId = regdata.ContactPersonId;


            var regDataResult = new ErrorResultViewCore();
            regDataResult = await RegistrationData.UpdateRegistrationDataInternal(regdataCore, contextAgent);

            result.Code = regDataResult.Code;
            result.Text = regDataResult.Text.Replace(System.Environment.NewLine, "<br>").Replace("\n", "<br>");
          }
        }
      }
      else
      {
        result.Code = 20;
        result.Text = "Sie sind nicht berechtigt die Einwilligungen zu ändern.";
      }

      return Content(Newtonsoft.Json.JsonConvert.SerializeObject(result), "application/json");
    }

    [HttpGet]
    public ActionResult GetPartnerDetails()
    {
      var webClient = HttpContext.Session["Webclient"] as Webclient;
      // An empty array serializes as "[]", the response when there is no partner or the partner
      // has no registration reference.
      object[] result = { };

      using (var contextAgent = webClient.CreateAgentCtx())
      {
        var partner = contextAgent.GetPartner();

        if (partner != null)
        {
          if (partner.refRegistrationData.HasValue)
          {
            // The registration row is looked up by the partner's own reference, not through
            // GetClientRegistrationData.
            var registration = contextAgent.tblREGISTRATIONDATA.Where(t => t.Id == partner.refRegistrationData).FirstOrDefault();

            // Null or whitespace-only fields become empty strings.
            var regData = new RegistrationDataView()
            {
              CompanyName = !string.IsNullOrWhiteSpace(registration.CompanyName) ? registration.CompanyName : string.Empty,
              FirstName = !string.IsNullOrWhiteSpace(registration.Firstname) ? registration.Firstname : string.Empty,
              LastName = !string.IsNullOrWhiteSpace(registration.Surname) ? registration.Surname : string.Empty,
              Street = !string.IsNullOrWhiteSpace(registration.Street) ? registration.Street : string.Empty,
              PostalCode = !string.IsNullOrWhiteSpace(registration.PostCode) ? registration.PostCode : string.Empty,
              City = !string.IsNullOrWhiteSpace(registration.City) ? registration.City : string.Empty,
              Country = !string.IsNullOrWhiteSpace(registration.Country) ? registration.Country : string.Empty
            };

            // The support link comes from the setting named by KeyPartnerSupportLink. When that
            // row exists it is added as a second array element.
            string keyPartnerSupportLink = contextAgent.viewSettingsKeyname.FirstOrDefault().KeyPartnerSupportLink;
            tblSETTINGS supportLink = contextAgent.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyPartnerSupportLink));

            if (supportLink != null)
            {
              // The client reads the result by position: element 0 is the registration view and
              // element 1, if present, is the support link string.
              result = new object[] { regData, supportLink.StringValue };
            }
            else
            {
              result = new object[] { regData };
            }
          }
        }
      }

      return Content(Newtonsoft.Json.JsonConvert.SerializeObject(result), "application/json");
    }
  }
}
