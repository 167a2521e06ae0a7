/*
 * Builds the view state for the absence-application cancellation page. It reads the current person
 * from the database context and permissions from the session's Webclient. Supervisors who are not
 * superadmins get the applicant ids they oversee for absence and correction applications. These
 * ids are passed to the view as array-literal strings.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Resources;
using System.IO.Compression;
using System.Net.Http;
using System.Web;
using System.Web.Mvc;
using System.Web.Http;
using Common.Logging.Configuration;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Security;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Filter;

using Brabenia.TimeCard.WebServer.Services;

using System.Web.Configuration;
using Microsoft.Graph;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    using Brabenia.TimeCard.AbsenceApplication;

    public partial class AbsenceApplicationController : TcDbController
    {
        [TcUserAuthorizationFilter(Function = Function.AbsenseApplication, Operations = Operation.Read)]
        public ActionResult Cancellation()
        {
            ViewBag.PageName = AbsenceApplication.CancelRequestType;
            ViewBag.Name = timecardDB.GetCurrentPersonName();
            // Formats the public-holiday colour as six uppercase hex digits; for example, 255
            // becomes "0000FF".
            ViewBag.PHColor = timecardDB.tblABSENCE.Where(t => t.eType == (int)AttendanceCode.PublicHoliday).Select(t => t.RGB).FirstOrDefault().ToString("X06");


            Webclient webclient = HttpContext.Session["Webclient"] as Webclient;

            int currentUserID = timecardDB.GetCurrentPersonId();
            ViewBag.SelfId = currentUserID;
            ViewBag.isSuperAdmin = webclient.IsFunctionAllowed(Function.SuperadminViewAllRecords, Operation.Write);


            List<int> ApplicantsForAbsApp = new List<int>();
            List<int> ApplicantsForCorrApp = new List<int>();
            // Superadmins and person ids below 2 skip the lookup, so both lists stay empty and the
            // view receives "[]".
            if (currentUserID >= 2 && !ViewBag.isSuperAdmin)
            {
                List<fctgetAllApplicantsForSupervisor_Result> AbsAppApplicants = new List<fctgetAllApplicantsForSupervisor_Result>();
                List<fctgetAllApplicantsForSupervisor_Result> CorrAppApplicants = new List<fctgetAllApplicantsForSupervisor_Result>();
                // A single call fills both result lists through their ref parameters.
                AbsenceApplicationView.fctGetAllApplicantsForSupervisor(timecardDB, currentUserID, ref AbsAppApplicants, ref CorrAppApplicants);
                if (AbsAppApplicants.Any())
                {
                    // A null refPerson is kept as 0 rather than dropped.
                    ApplicantsForAbsApp.AddRange(AbsAppApplicants.Select(a => a.refPerson ?? 0).ToList());
                }
                if (CorrAppApplicants.Any())
                {
                    ApplicantsForCorrApp.AddRange(CorrAppApplicants.Select(a => a.refPerson ?? 0).ToList());
                }
            }
            // Ids 5 and 12 give "[5,12]", which the view can use directly as an array literal.
            ViewBag.ApplicantsForAbsApp = "[" + string.Join(",", ApplicantsForAbsApp.Select(a => a.ToString()).ToArray()) + "]";
            ViewBag.ApplicantsForCorrApp = "[" + string.Join(",", ApplicantsForCorrApp.Select(a => a.ToString()).ToArray()) + "]";

            return View();
        }
    }
}
