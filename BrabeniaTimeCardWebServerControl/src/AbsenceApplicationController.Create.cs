/*
 * Fills ViewBag for the absence request form and then renders the default view. It gathers the
 * current person's name and id, whether the user may file requests for other people, the holiday
 * absence id, the public holiday colour, and the half-holiday and half-public-holiday flags. The
 * person id must be read first because the other-person check compares against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Security;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.AbsenceApplication;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// Controller to handle absence application
    /// </summary>
    public partial class AbsenceApplicationController : TcDbController
    {
        //
        // GET: /AbsenceApplication/Create
        [TcUserAuthorizationFilter(Function = Function.ABSENCEAPPLICATION, Operations = Operation.READ, Order = 0)]
        public ActionResult Create()
        {
            ViewBag.PageName = AbsenceApplication.AbsenceApplication.SubmitRequest;
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            int personId = DbHelper.GetCurrentPersonId(timecardDB);
            ViewBag.PersonId = personId;

            //Check for administrative privilege, if the user has administrative privilege
            //The user could create a request for other users (department currentmonth,
            //department next month, or all users)
            Webclient webClient = HttpContext.Session["Webclient"] as Webclient;
            Boolean deptAllow = webClient.IsFunctionAllowed(Function.ABSENCEAPPLICATION, Operation.ADMIN_DEPT);
            Boolean allInstAllow = webClient.IsFunctionAllowed(Function.ABSENCEAPPLICATION, Operation.ADMIN_ALLINST);
            List<int> managedPersonIds = DbHelper.GetAllowedPersons(timecardDB, deptAllow, allInstAllow, false);
            // True only when the allowed list holds someone other than the current user; for
            // example, the list [5] with personId 5 gives false.
            ViewBag.CreateForOther = managedPersonIds.Where(t => t != personId).Any();

            // FirstOrDefault returns 0 when no absence of type HOLIDAY exists.
            int absHolidayId = timecardDB.tblABSENCE.AsNoTracking()
                           .Where(t => t.eType == (int)AbsenceType.HOLIDAY)
                           .Select(t => t.Id).FirstOrDefault();

            ViewBag.AbsHolidayId = absHolidayId;

            int phColor = timecardDB.tblABSENCE
                           .Where(t => t.eType == (int)AbsenceType.PHOLIDAY)
                           .Select(t => t.RGB).FirstOrDefault();

            // Formats the colour as uppercase hex padded to six digits; for example, 255 becomes
            // "0000FF".
            ViewBag.PHColor = phColor.ToString("X06");

            //Check for system setting that a request for half holiday is allowed
            String keyHalfHolidayAllowed = timecardDB.viewSettingsKeyname.FirstOrDefault().KeyHalfHolidayAllowed;
            // The setting key is taken from the first row of viewSettingsKeyname.
            tblSETTINGS setting = timecardDB.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyHalfHolidayAllowed));
            // A missing setting row allows half holidays, but a row with a null BooleanValue
            // disallows them.
            if (setting is null)
                ViewBag.HalfHolidayAllowed = true;
            else
                ViewBag.HalfHolidayAllowed = setting.BooleanValue.GetValueOrDefault();

            // True when any public holiday counts for less than a full day (Percent below 100).
            ViewBag.HasHalfPublicHoliday = timecardDB.tblHOLIDAY.Where(t => t.Percent < 100).Any();
            return View();
        }
    }
}
