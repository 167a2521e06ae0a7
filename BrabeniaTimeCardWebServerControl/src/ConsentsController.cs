/*
 * Shows the consents page and reports a contact person's stored consent choices as JSON. Both
 * actions resolve the current person and check UserRightsManager.IsContactPerson: Index throws for
 * anyone else, while GetConsents returns an unfilled ConsentsView. Each consent is read from a
 * per-person user setting keyed by a constant. A missing setting counts as consent, and
 * HasAlreadyGivenConsent becomes true once either setting exists.
 */
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Linq;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class ConsentsController : TcDbController
    {
        public ActionResult Index()
        {
            var personId = DbHelper.GetCurrentPersonId(timecardDB);
            if (!UserRightsManager.IsContactPerson(timecardDB, personId))
            {
                throw new Exception("Sie sind nicht berechtigt diese Seite aufzurufen.");
            }


            ViewBag.PageName = "Einwilligungen";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            return View();
        }

        public ActionResult GetConsents()
        {
            var result = new ConsentsView();
            var id = DbHelper.GetCurrentPersonId(timecardDB);
            if (UserRightsManager.IsContactPerson(timecardDB, id))
            {
                var contactPersonId = DbHelper.GetCurrentPersonId(timecardDB);
                // SingleOrDefault expects at most one row per person and key; two rows would
                // throw, and BooleanValue.Value throws if a stored row holds no boolean.
                var consentForImportantInfo = timecardDB.tblUSERSETTINGS.SingleOrDefault(x =>
                                                            x.refPerson == contactPersonId
                                                            && x.Key == tblUSERSETTINGS.USER_HAS_GIVEN_CONSENT_FOR_IMPORTANT_INFORMATION);
                if (consentForImportantInfo == null)
                {
                    // With no stored choice the option defaults to consenting while
                    // HasAlreadyGivenConsent stays false, so a new contact person sees both
                    // options true and the flag false.
                    result.ConsentForImportantInfo = true;
                }
                else
                {
                    result.HasAlreadyGivenConsent = true;
                    result.ConsentForImportantInfo = consentForImportantInfo.BooleanValue.Value;
                }

                var consentForGeneralInfo = timecardDB.tblUSERSETTINGS.SingleOrDefault(x =>
                                                                                                        x.refPerson == contactPersonId
                                                            && x.Key == tblUSERSETTINGS.USER_HAS_GIVEN_CONSENT_FOR_GENERAL_INFORMATION);
                if (consentForGeneralInfo == null)
                {
                    result.ConsentForGeneralInfo = true;
                }
                else
                {
                    result.HasAlreadyGivenConsent = true;
                    result.ConsentForGeneralInfo = consentForGeneralInfo.BooleanValue.Value;
                }
            }
            // Non-contact persons reach this line with the view untouched and receive its default
            // values.
            return Content(Newtonsoft.Json.JsonConvert.SerializeObject(result), "application/json");
        }
    }
}
