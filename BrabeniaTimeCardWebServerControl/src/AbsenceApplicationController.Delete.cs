/*
 * Prepares the delete-request page by filling ViewBag with the page title, the current person's
 * name and id, a hex colour, a super-admin flag and two bracketed id lists of applicants the
 * current person supervises, then renders the default view.
 */
using Brabenia.TimeCard.WebServer.Models;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Duende.IdentityModel.OidcClient;
using System.Security;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.AbsenceApplication;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Data.Models;
using System.Web.UI;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    using Security;

    public partial class AbsenceApplicationController : TcDbController
    {
        [TcUserAuthorizationFilter(Function = Function.ABSENCE_APPLICATION, Operations = Operation.DELETE)]
        public ActionResult Delete()
        {
            ViewBag.PageName = AbsenceApplication.AbsenceApplication.DeleteRequest;
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            // ToString("X06") gives six uppercase hex digits, so 255 becomes "0000FF"; with no
            // matching row, FirstOrDefault yields the default value and the result is "000000".
            ViewBag.PHColor = timecardDB.tblABSENCE.Where(t => t.eType == 13).Select(t => t.RGB).FirstOrDefault().ToString("X06");

            Webclient webclient = Session["Webclient"] as Webclient;
            var personId = DbHelper.GetCurrentPersonId(timecardDB);
            ViewBag.SelfId = personId;
            ViewBag.isSuperAdmin = webclient.IsFunctionAllowed(Function.SUPER_ADMIN, Operation.INQUIRY);
            var userIds = new List<int>();
            var actingUserIds = new List<int>();
            // Super admins and ids below 2 skip the lookup, so both ViewBag lists come out as
            // "[]".
            if ((personId >= 2) && !ViewBag.isSuperAdmin)
            {
                List<fctgetAllApplicantsForSupervisor_Result> supAppList = new List<fctgetAllApplicantsForSupervisor_Result>();
                List<fctgetAllApplicantsForSupervisor_Result> supCorrAppList = new List<fctgetAllApplicantsForSupervisor_Result>(); 
                // The helper fills both lists through ref; the second one feeds actingUserIds.
                AbsenceApplicationView.fctGetAllApplicantsForSupervisor(timecardDB, personId, ref supAppList, ref supCorrAppList);
                if (supAppList.Any())
                {
                    // A null refPerson becomes 0 here rather than being dropped.
                    userIds.AddRange(supAppList.Select(a => a.refPerson.GetValueOrDefault()).ToList());
                }
                if (supCorrAppList.Any())
                {
                    actingUserIds.AddRange(supCorrAppList.Select(a => a.refPerson.GetValueOrDefault()).ToList());
                }
            }
            // Builds array-literal text, so ids 5 and 7 give "[5,7]".
            ViewBag.ApplicantsForAbsApp = "[" + string.Join(",", userIds.Select(a => a.ToString()).ToArray()) + "]";
            ViewBag.ApplicantsForCorrApp = "[" + string.Join(",", actingUserIds.Select(a => a.ToString()).ToArray()) + "]";
            return View();
        }
    }
}
