/*
 * Prepares the page for modifying absence requests, which only users with modify rights on absence
 * applications can open, and fills the ViewBag from the database and session before rendering the
 * default view. For a person id of at least 2 without admin view rights, two lists of applicant
 * person ids are fetched through ref parameters and passed to the view as bracketed text, while
 * admins get empty lists. A settings lookup decides whether half-day holidays are offered.
 */
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class AbsenceApplicationController : TcDbController
    {
        [TcUserAuthorizationFilter(Function = Function.ABSENCE_APPLICATION,
            Operations = Operation.MODIFY, Order = 0)]
        public ActionResult Modification()
        {
            ViewBag.PageName = AbsenceApplication.AbsenceApplication.ModifyRequest;
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            ViewBag.PHColor = timecardDB.tblABSENCE.Where(t => t.eType == 13).Select(t => t.RGB).FirstOrDefault().ToString("X06");
            var Webclient = HttpContext.Session["Webclient"] as Webclient;

            int iCurrentPersonId = DbHelper.GetCurrentPersonId(timecardDB);

            //set label for view
            ViewBag.SelfId = iCurrentPersonId;
            // Also gates the applicant lookup below, so admins skip it and always get empty lists.
            ViewBag.isSuperAdmin = Webclient.IsFunctionAllowed(Function.ADMIN_GROUP, Operation.VIEW);

            var sApplicantsListForAbsApp = new List<int>();
            var sApplicantsListForCorrApp = new List<int>();

            if (iCurrentPersonId >= 2 && !ViewBag.isSuperAdmin)
            {
                List<fctgetAllApplicantsForSupervisor_Result> lApplicationsAbsApp = new List<fctgetAllApplicantsForSupervisor_Result>();
                List<fctgetAllApplicantsForSupervisor_Result> lApplicationsCorrApp = new List<fctgetAllApplicantsForSupervisor_Result>();

                // Fills both lists in one call: one for absence applications and one for
                // correction applications.
                AbsenceApplicationView.fctGetAllApplicantsForSupervisor(timecardDB, iCurrentPersonId, ref lApplicationsAbsApp, ref lApplicationsCorrApp);

                if (lApplicationsAbsApp.Any())
                    sApplicantsListForAbsApp.AddRange(lApplicationsAbsApp.Select(a => a.refPerson ?? default).ToList());

                if (lApplicationsCorrApp.Any())
                    sApplicantsListForCorrApp.AddRange(lApplicationsCorrApp.Select(a => a.refPerson ?? default).ToList());

            }

            // Produces text the view can read as an array, e.g. ids 5 and 9 give "[5,9]"; an empty
            // list gives "[]".
            ViewBag.ApplicantsForAbsApp = "[" + string.Join(",", sApplicantsListForAbsApp.Select(a => a.ToString()).ToArray()) + "]";
            ViewBag.ApplicantsForCorrApp = "[" + string.Join(",", sApplicantsListForCorrApp.Select(a => a.ToString()).ToArray()) + "]";


            var keyHalfHolidayAllowed = timecardDB.viewSettingsKeyname.FirstOrDefault().KeyHalfHolidayAllowed;
            var halfDayHolidayAllowedSetting = timecardDB.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyHalfHolidayAllowed));

            if (halfDayHolidayAllowedSetting != null)
            {
                // A null BooleanValue counts as false, so half days are disallowed unless the
                // setting is explicitly true.
                if (halfDayHolidayAllowedSetting.BooleanValue.GetValueOrDefault() == false)
                    ViewBag.HalfDayHolidayNotAllowed = true;
                else
                    ViewBag.HalfDayHolidayNotAllowed = false;
            }
            else
                ViewBag.HalfDayHolidayNotAllowed = true;

            return View();
        }
    }
}
