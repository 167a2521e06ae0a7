/*
 * Builds the landing page for absence and correction requests. Index reads the Webclient rights
 * stored in the session, the current person's first employee record and several tblSETTINGS rows,
 * and from them decides which tiles go into a FavoriteHomepageView that is handed to the view.
 * Tiles only land in the General, Timerecording, Reports and AccessControl lists. Two private
 * helpers count pending items: GetOpenRequestsCreated counts the current person's unfinished
 * absence and correction requests, and GetOpenRequestsToApprove counts requests awaiting approval.
 * Their results feed the badges on the display and approve tiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Brabenia.TimeCard.AbsenceApplication;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// Controller for the Absence Application subject area
    /// </summary>
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public partial class AbsenceApplicationController : TcDbController
    {
        /// <summary>
        /// The Index-Action.
        /// </summary>
        /// <returns>Returns the Index-View</returns>
        [TcUserAuthorizationFilter(Function = Function.ABSENCEAPPLICATION, Operations = Operation.DISPLAY, Order = 0)]
        public ActionResult Index()
        {
            ViewBag.PageName = AbsenceApplication.AbsenceApplication.Requests;
            ViewBag.Name = DbHelper.GetCurrentPersonName(this.timecardDB);
            // The Webclient in the session supplies every rights check below, including the ones
            // inside GetOpenRequestsToApprove.
            Webclient userSession = this.HttpContext.Session["Webclient"] as Webclient;
            bool restrictedRights = userSession.IsFunctionAllowed(Function.ABSENCEAPPLICATION, Operation.APPROVEOWN);
            bool useOnlyOwn = userSession.IsFunctionAllowed(Function.ABSENCEAPPLICATION, Operation.DISPLAYAPPROVED);
            FavoriteHomepageView favoView = new FavoriteHomepageView();
            // All twelve lists are created even though only four receive tiles here, so the view
            // can walk each list without null checks.
            favoView.General = new List<FavoriteView>();
            favoView.GeneralExtended = new List<FavoriteView>();
            favoView.GeneralSettings = new List<FavoriteView>();
            favoView.Timerecording = new List<FavoriteView>();
            favoView.TimerecordingExtended = new List<FavoriteView>();
            favoView.TimerecordingSettings = new List<FavoriteView>();
            favoView.AccessControl = new List<FavoriteView>();
            favoView.AccessControlExtended = new List<FavoriteView>();
            favoView.AccessControlSettings = new List<FavoriteView>();
            favoView.Reports = new List<FavoriteView>();
            favoView.ReportsExtended = new List<FavoriteView>();
            favoView.ReportsSettings = new List<FavoriteView>();
            // Reduces to !restrictedRights || useOnlyOwn. It is false only when restrictedRights
            // is true and useOnlyOwn is false; every other combination gives true.
            bool allowedByRights = (!restrictedRights && !useOnlyOwn) || useOnlyOwn;
            // restrictions starts false and takes the employee's UseEmployeeLicense flag. A past
            // termination date or a missing supervisor clears it again.
            bool restrictions = false;
            tblPERSON person = this.timecardDB.tblPERSON.Find(DbHelper.GetCurrentPersonId(this.timecardDB));
            if (person != null)
            {
                // Only the first employee row of the person is consulted.
                tblEMPLOYEE employee = person.tblEMPLOYEE.FirstOrDefault();
                if (employee != null)
                {
                    restrictions = employee.UseEmployeeLicense;
                    // Only a termination date already in the past clears the flag. A null date or
                    // a future date keeps the licence value.
                    if (employee.DateOfTermination != null && employee.DateOfTermination < DateTime.Now)
                    {
                        restrictions = false;
                    }

                    if (DbHelper.HasNoSupervisor(this.timecardDB, person, null))
                    {
                        restrictions = false;
                    }
                }
            }

            bool ignoreSupervisors = false;
            // Person id 1 ignores supervisors and forces restrictions to true, overriding the
            // employee checks above.
            if (DbHelper.GetCurrentPersonId(this.timecardDB) == 1)
            {
                ignoreSupervisors = true;
                restrictions = true;
            }

            // Supervisors are also ignored when the user may display all requests but has neither
            // APPROVEOWN nor DISPLAYAPPROVED on ALLREQUESTS.
            if (!ignoreSupervisors && userSession.IsFunctionAllowed(Function.ALLREQUESTS, Operation.DISPLAY) && (!userSession.IsFunctionAllowed(Function.ALLREQUESTS, Operation.APPROVEOWN) && !userSession.IsFunctionAllowed(Function.ALLREQUESTS, Operation.DISPLAYAPPROVED)))
                ignoreSupervisors = true;

            // The approval count is added only while the own count is 10 or less, and it excludes
            // the user's own requests (notOwnRequests true). Example: 4 own plus 3 others gives 7,
            // while 12 own stays 12.
            int openCreated = this.GetOpenRequestsCreated();
            if (openCreated <= 10)
                openCreated = openCreated + this.GetOpenRequestsToApprove(true, ignoreSupervisors);
            // ignoreSupervisors is reset for the second count. Because && binds tighter than ||,
            // it becomes true for APPROVE and ALL together on ALLREQUESTS, or for person id 1
            // alone.
            ignoreSupervisors = false;
            if (userSession.IsFunctionAllowed(Function.ALLREQUESTS, Operation.APPROVE) && userSession.IsFunctionAllowed(Function.ALLREQUESTS, Operation.ALL) || DbHelper.GetCurrentPersonId(this.timecardDB) == 1)
            {
                ignoreSupervisors = true;
            }

            // With notOwnRequests false, idCompare is 0, so the user's own requests are counted as
            // well.
            int openToApprove = this.GetOpenRequestsToApprove(false, ignoreSupervisors);
            if (userSession.IsFunctionAllowed(Function.ABSENCEAPPLICATION, Operation.DISPLAY) && (allowedByRights || restrictions))
            {
                // The query is deferred and enumerated by the loop below, which stops after the
                // third name. It keeps only types with AllowedAbsApp, drops eType 13 and 5, and
                // sorts by OrderNo.
                var absencesToSubmit = this.timecardDB.fctGetAllowedAbsences(DbHelper.GetCurrentPersonId(this.timecardDB), this.IsApp ? 6 : 3, DateTime.Now).Where(t => t.AllowedAbsApp == true && t.eType != 13 && t.eType != 5).OrderBy(t => t.OrderNo).Select(t => t.Name);

                string addInfoText = string.Empty;
                // Builds a short preview of the submittable types. Names A, B, C, D give "A, B,
                // ..."; a single name gives "A"; no names leave the text empty.
                int counter = 0;
                foreach (string absname in absencesToSubmit)
                {
                    if (counter == 0)
                    {
                        addInfoText = absname;
                    }
                    else if (counter == 1)
                    {
                        addInfoText += ", " + absname;
                    }
                    else if (counter == 2)
                    {
                        addInfoText += ", ...";
                        break;
                    }

                    counter++;
                }

                FavoriteView favoSubmit = new FavoriteView
                {
                    Category = 10,
                    Id = 1,
                    Info = addInfoText,
                    State = 1,
                    Text = AbsenceApplication.AbsenceApplication.SubmitRequest,
                    Tooltip = string.Empty,
                    Url = "/AbsenceApplication/Create"
                };
                favoView.General.Add(favoSubmit);
            }

            // Unlike the neighbouring tiles, the modify tile needs restrictions itself;
            // allowedByRights alone is not enough.
            if (userSession.IsFunctionAllowed(Function.ABSENCEAPPLICATION, Operation.MODIFY) && restrictions)
            {
                FavoriteView favoModify = new FavoriteView
                {
                    Category = 10,
                    Id = 1,
                    Info = AbsenceApplication.AbsenceApplication.ModifyRequestInfo,
                    State = 1,
                    Text = AbsenceApplication.AbsenceApplication.ModifyRequest,
                    Tooltip = string.Empty,
                    Url = "/AbsenceApplication/Modification"
                };
                favoView.General.Add(favoModify);
            }

            // Uses the same condition as the submit tile. It adds the change and cancel tiles to
            // General and the display tile to Reports.
            if (userSession.IsFunctionAllowed(Function.ABSENCEAPPLICATION, Operation.DISPLAY) && (allowedByRights || restrictions))
            {
                FavoriteView favoChange = new FavoriteView
                {
                    Category = 10,
                    Id = 2,
                    Info = AbsenceApplication.AbsenceApplication.ChangeRequestInfo,
                    State = 1,
                    Text = AbsenceApplication.AbsenceApplication.ChangeRequest,
                    Tooltip = string.Empty,
                    Url = "/AbsenceApplication/Change"
                };
                favoView.General.Add(favoChange);

                FavoriteView favoCancel = new FavoriteView
                {
                    Category = 10,
                    Id = 3,
                    Info = AbsenceApplication.AbsenceApplication.CancelRequestInfo,
                    State = 2,
                    Text = AbsenceApplication.AbsenceApplication.CancelRequest,
                    Tooltip = string.Empty,
                    Url = "/AbsenceApplication/Cancellation"
                };
                favoView.General.Add(favoCancel);

                // The badge always carries openCreated, but the Info text is shown only when the
                // count is non-zero.
                FavoriteView favoView1 = new FavoriteView
                {
                    Category = 10,
                    Id = 4,
                    Info = openCreated == 0 ? string.Empty : AbsenceApplication.AbsenceApplication.RequestsOpen,
                    State = 3,
                    Text = AbsenceApplication.AbsenceApplication.ViewRequest,
                    Tooltip = string.Empty,
                    Badge = openCreated,
                    Url = "/AbsenceApplication/Display"
                };
                favoView.Reports.Add(favoView1);
            }

            // BooleanValue is nullable, and FirstOrDefault yields null when the key row is
            // missing. Both null cases count as switched off.
            bool? hasCorrApp = this.timecardDB.tblSETTINGS.Where(t => t.Key == "timecard.web.hascorrapp").Select(t => t.BooleanValue).FirstOrDefault();
            if (hasCorrApp.HasValue && hasCorrApp.Value && restrictions)
            {
                // The booking correction tile needs this second setting on and BOOKING DISPLAY
                // rights, in addition to the outer checks.
                bool? hasCorrApp2 = this.timecardDB.tblSETTINGS.Where(t => t.Key == "timecard.corrapp.bookings").Select(t => t.BooleanValue).FirstOrDefault();
                if (hasCorrApp2.HasValue && hasCorrApp2.Value && userSession.IsFunctionAllowed(Function.BOOKING, Operation.DISPLAY))
                {
                    FavoriteView favoSubmitCorr = new FavoriteView
                    {
                        Category = 20,
                        Id = 21,
                        Info = CorrectionApplication.CorrectionApplication.SubmitCorrectionApplicationInfo,
                        State = 1,
                        Text = CorrectionApplication.CorrectionApplication.SubmitCorrectionApplication,
                        Tooltip = string.Empty,
                        Url = "/CorrectionApplication/Create"
                    };
                    favoView.Timerecording.Add(favoSubmitCorr);
                }

                string settingInfo = string.Empty;
                // Comparing with true turns a missing row or a null value into false.
                bool settingForEval = this.timecardDB.tblSETTINGS.Where(t => t.Key == "timecard.corrapp.eval").Select(t => t.BooleanValue).FirstOrDefault() == true;
                bool settingForBreak = this.timecardDB.tblSETTINGS.Where(t => t.Key == "timecard.corrapp.pause").Select(t => t.BooleanValue).FirstOrDefault() == true;
                bool settingForAZProfile = this.timecardDB.tblSETTINGS.Where(t => t.Key == "timecard.corrapp.azprofil").Select(t => t.BooleanValue).FirstOrDefault() == true;
                if ((settingForEval || settingForBreak || settingForAZProfile) && userSession.IsFunctionAllowed(Function.WTREQUEST, Operation.DISPLAY))
                {
                    // singleInfo ends true only when eval is the only enabled setting; then Info
                    // stays empty and the eval-specific text is used. Eval plus break gives Info
                    // as the eval text, ", " and the break text, with the generic profile
                    // correction text.
                    bool singleInfo = false;
                    if (settingForEval)
                    {
                        settingInfo = CorrectionApplication.CorrectionApplication.ProfileCorrInfoEval;
                        singleInfo = true;
                    }

                    if (settingForBreak)
                    {
                        if (settingInfo.Length > 0)
                            settingInfo += ", ";
                        settingInfo += CorrectionApplication.CorrectionApplication.ProfileCorrInfoBreak;
                        singleInfo = false;
                    }

                    if (settingForAZProfile)
                    {
                        if (settingInfo.Length > 0)
                            settingInfo += ", ";
                        settingInfo += CorrectionApplication.CorrectionApplication.ProfileCorrInfoProfile;
                        singleInfo = false;
                    }

                    FavoriteView favoSubmitProfileCorr = new FavoriteView
                    {
                        Category = 20,
                        Id = 22,
                        Info = singleInfo ? string.Empty : settingInfo,
                        State = 1,
                        Text = singleInfo ? CorrectionApplication.CorrectionApplication.SubmitEvalCorr : CorrectionApplication.CorrectionApplication.SubmitWTProfileCorr,
                        Tooltip = string.Empty,
                        Url = "/CorrectionApplication/AZProfile"
                    };
                    favoView.Timerecording.Add(favoSubmitProfileCorr);
                }
            }

            // The approve tile depends only on the APPROVE right; its badge shows openToApprove,
            // and its Info text appears when the count is non-zero.
            if (userSession.IsFunctionAllowed(Function.ABSENCEAPPLICATION, Operation.APPROVE))
            {
                FavoriteView favoView1 = new FavoriteView
                {
                    Category = 30,
                    Id = 31,
                    Info = openToApprove != 0 ? AbsenceApplication.AbsenceApplication.RequestsToApprove : string.Empty,
                    State = 1,
                    Text = AbsenceApplication.AbsenceApplication.ApproveRequest,
                    Tooltip = string.Empty,
                    Badge = openToApprove,
                    Url = "/AbsenceApplication/Approve"
                };
                favoView.AccessControl.Add(favoView1);
            }

            if (userSession.IsFunctionAllowed(Function.ABSENCEAPPLICATION, Operation.DELETE))
            {
                FavoriteView favoView2 = new FavoriteView
                {
                    Category = 30,
                    Id = 32,
                    Info = string.Empty,
                    State = 1,
                    Text = AbsenceApplication.AbsenceApplication.DeleteRequest,
                    Tooltip = string.Empty,
                    Url = "/AbsenceApplication/Delete"
                };
                favoView.AccessControl.Add(favoView2);
            }

            return this.View(favoView);
        }

        /// <summary>
        /// Sums the current person's unfinished rows from the absence view and unfinished
        /// tblCORRAPP rows. No rights are checked here.
        /// </summary>
        private int GetOpenRequestsCreated()
        {
            int openCreated = 0;
            int id = DbHelper.GetCurrentPersonId(this.timecardDB);
            openCreated = openCreated + this.timecardDB.viewABSAPP_ALL_WITH_NOT_FINISHED.Where(t => t.refPerson == id).Count();
            openCreated = openCreated + this.timecardDB.tblCORRAPP.Where(t => t.refPerson == id && t.Finished == false).Count();
            return openCreated;
        }

        /// <summary>
        /// notOwnRequests sets idCompare to the current person id to leave out own requests;
        /// otherwise it is 0. forAll counts raw unfinished rows without any rights filtering.
        /// </summary>
        private int GetOpenRequestsToApprove(bool notOwnRequests, bool forAll)
        {
            int openToApprove = 0;
            int id = DbHelper.GetCurrentPersonId(this.timecardDB);
            int idCompare = notOwnRequests ? DbHelper.GetCurrentPersonId(this.timecardDB) : 0;
            DateTime min;

            // The Any check keeps Min from running on an empty view. With no rows, absences add
            // nothing and min stays unassigned until the correction branch.
            if (this.timecardDB.viewABSAPP_ALL_WITH_NOT_FINISHED.Any())
            {
                min = (from selector in this.timecardDB.viewABSAPP_ALL_WITH_NOT_FINISHED
                       select selector.Begin).Min();
                // Absence requests are counted only when the earliest Begin date is earlier than
                // one year from today. That date is then passed on as min.
                if (min < DateTime.Today.AddYears(1))
                {
                    if (forAll)
                    {
                        openToApprove = openToApprove + this.timecardDB.viewABSAPP_ALL_WITH_NOT_FINISHED.Where(t => t.refPerson != idCompare).Count();
                    }
                    else
                    {
                        Webclient userSession = this.HttpContext.Session["Webclient"] as Webclient;
                        // Without ALLREQUESTS DISPLAY, listPersonIds stays empty and is passed
                        // that way.
                        bool restrictions = userSession.IsFunctionAllowed(Function.ALLREQUESTS, Operation.DISPLAY);
                        List<int> listPersonIds = new List<int>();
                        if (restrictions)
                        {
                            bool hasToApproveOwn = userSession.IsFunctionAllowed(Function.ALLREQUESTS, Operation.APPROVEOWN);
                            bool showApprovedRequests = userSession.IsFunctionAllowed(Function.ALLREQUESTS, Operation.DISPLAYAPPROVED);
                            listPersonIds = DbHelper.GetAllowedPersons(this.timecardDB, hasToApproveOwn, showApprovedRequests, false);
                        }

                        // Keeps ReadyToApprove entries not belonging to idCompare, then counts
                        // distinct AppId values, so several rows of one application count once.
                        openToApprove = openToApprove + AbsenceApplicationView.GetAbsAppsToDisplay(this.timecardDB, id, listPersonIds, false, min).Where(t => t.Status == AbsenceApplication.AbsenceApplication.ReadyToApprove).Where(t => t.PersonId != idCompare).Select(t => t.AppId).Distinct().Count();
                    }
                }
            }

            // In the forAll case, unfinished correction rows are counted straight from tblCORRAPP.
            // Otherwise the history view is used, and only if it has qualifying rows.
            if (forAll)
            {
                openToApprove = openToApprove + this.timecardDB.tblCORRAPP.Where(t => t.refPerson != idCompare && t.Finished == false).Count();
            }
            else if (this.timecardDB.viewCORRAPP_LAST_HISTORY.Where(t => t.refPerson != idCompare && t.Finished == false).Any())
            {
                // min is reused here as the earliest BalanceDate among unfinished rows not
                // belonging to idCompare. The Any check above ensures this set is not empty.
                min = (from t in this.timecardDB.viewCORRAPP_LAST_HISTORY
                       where t.refPerson != idCompare && t.Finished == false
                       select t.BalanceDate).Min();
                var listPersonIds = new List<int>();
                Webclient userSession = this.HttpContext.Session["Webclient"] as Webclient;
                // This branch gates the person list on ALLREQUESTS APPROVE, while the absence
                // branch uses ALLREQUESTS DISPLAY.
                if (userSession.IsFunctionAllowed(Function.ALLREQUESTS, Operation.APPROVE))
                {
                    bool hasToApproveOwn = userSession.IsFunctionAllowed(Function.ALLREQUESTS, Operation.APPROVEOWN);
                    bool showApprovedRequests = userSession.IsFunctionAllowed(Function.ALLREQUESTS, Operation.DISPLAYAPPROVED);
                    listPersonIds = DbHelper.GetAllowedPersons(this.timecardDB, hasToApproveOwn, showApprovedRequests, false);
                }

                // As with absences, only ReadyToApprove entries of other persons count, once per
                // distinct AppId.
                openToApprove = openToApprove + AbsenceApplicationView.GetCorrApplicationToDisplay(this.timecardDB, id, listPersonIds, false, min).Where(t => t.Status == AbsenceApplication.AbsenceApplication.ReadyToApprove).Where(t => t.PersonId != idCompare).Select(t => t.AppId).Distinct().Count();
            }

            return openToApprove;
        }
    }
}
