/*
 * Builds the approval page for absence and correction applications by filling ViewBag for the
 * view. It sets the page name, the current person's name and id, a colour, and whether the person
 * may approve special extension requests. It also sets two bracketed lists of the applicant ids
 * that this person supervises. Last, it sets an id that picks the record to open, where the sign
 * of the id tells which table it came from.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.EntityFramework;
using System.Web.SessionState;
using Brabenia.TimeCard.AbsenceApplication;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Security;
using System.Resources;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    using WebClient = Brabenia.TimeCard.WebServer.Webclient;

    public partial class AbsenceApplicationController : TcDbController
    {
        [TcUserAuthorizationFilter(Function = Function.安全休暇登録, Operations = Operation.確認)]
        public ActionResult Approve(int? id)
        {
            ViewBag.PageName = AbsenceApplication.AbsenceApplication.ApproveRequest;
            ViewBag.Name = timecardDB.GetCurrentPersonName();

            //休暇年葉色
            ViewBag.PHColor = timecardDB.tblABSENCE.Where(t => t.eType == 13).Select(t => t.RGB).FirstOrDefault().ToString("X06");

            WebClient wc = HttpContext.Session["Webclient"] as WebClient;
            int personId = timecardDB.GetCurrentPersonId();

            //保持者Id
            ViewBag.SelfId = personId;

            //SA?
            ViewBag.isSuperAdmin = wc.IsFunctionAllowed(Function.特別延長時間申請承認, Operation.確認);

            List<int> applicantsForAbsApp = new List<int>();
            List<int> applicantsForCorrApp = new List<int>();

            // Person ids below 2 and super admins skip the supervisor lookup, so both applicant
            // lists stay empty and reach the view as "[]".
            if (personId >= 2 && !ViewBag.isSuperAdmin)
            {
                List<fctgetAllApplicantsForSupervisor_Result> lstApplicantsForAbsApp = new List<fctgetAllApplicantsForSupervisor_Result>();
                List<fctgetAllApplicantsForSupervisor_Result> lstApplicantsForCorrApp = new List<fctgetAllApplicantsForSupervisor_Result>();
                AbsenceApplicationView.fctGetAllApplicantsForSupervisor(timecardDB, personId, ref lstApplicantsForAbsApp, ref lstApplicantsForCorrApp);
                if (lstApplicantsForAbsApp.Any())
                {
                    // A null refPerson becomes 0 through default(int), so it still takes a place
                    // in the list.
                    applicantsForAbsApp.AddRange(lstApplicantsForAbsApp.Select(a => a.refPerson ?? default(int)).ToList());
                }
                if (lstApplicantsForCorrApp.Any())
                {
                    applicantsForCorrApp.AddRange(lstApplicantsForCorrApp.Select(a => a.refPerson ?? default(int)).ToList());
                }
            }

            // For example, applicants 5 and 7 give "[5,7]", and no applicants give "[]".
            ViewBag.ApplicantsForAbsApp = '[' + string.Join(",", applicantsForAbsApp.Select(a => a.ToString()).ToArray()) + ']';
            ViewBag.ApplicantsForCorrApp = '[' + string.Join(",", applicantsForCorrApp.Select(a => a.ToString()).ToArray()) + ']';

            if (id.HasValue)
            {
                // An id of exactly 0 matches neither branch, so ViewBag.Id is left unset. A null
                // id sets it to 0 below.
                if (id.Value > 0)
                {
                    // Takes the highest detail Id of absence application id, or 0 when it has no
                    // details.
                    int firstId = timecardDB.tblABSAPP_DETAILS.OrderByDescending(a => a.Id).Where(a => a.refAbsApp == id.Value).Select(a => a.Id).FirstOrDefault();
                    ViewBag.Id = firstId;
                }
                else if (id.Value < 0)
                {
                    // For example, id -12 looks up correction application 12. If its newest
                    // history Id is 40, ViewBag.Id becomes -40, keeping the negative sign that
                    // marks the correction table.
                    int firstId = timecardDB.tblCORRAPP_HISTORY.OrderByDescending(a => a.Id).Where(a => a.refCorrApp == -id.Value).Select(a => a.Id).FirstOrDefault();
                    ViewBag.Id = -firstId;
                }

            }
            else
            {
                ViewBag.Id = 0;
            }

            return View();
        }
    }
}
