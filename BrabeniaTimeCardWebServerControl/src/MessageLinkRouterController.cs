/*
 * Turns a message link, given as a record id and a message category, into a redirect to the page
 * that handles that record, or into the router view with an explanatory text. Index chooses a
 * branch by category. Most branches load the referenced row and check its person against lists
 * from DbHelper.GetAllowedPersons, built from the function rights of the session's Webclient. They
 * then pick an approval or edit page or a read-only page. For correction applications,
 * IsCorrAppSupervisorOf fills a list of supervisor validation queues that the caller compares with
 * the application's queue.
 */
#region

using Brabenia.TimeCard.MessageLinkRouter;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Security;
using Brabenia.TimeCard.WebServer.Models;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Brabenia.TimeCard.EntityFramework;

#endregion

namespace Brabenia.TimeCard.WebServer.Controllers
{
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class MessageLinkRouterController : TcDbController
    {
        // GET: MessageLinkRouter
        public ActionResult Index(int? id, int? category)
        {
            // These ViewBag values are the defaults. Any path that returns View() without
            // overwriting Text shows the page-not-found text, including an unknown category.
            ViewBag.PageName = MessageLinkRouter.MessageLinkRouter.DirectCall;
            ViewBag.Name = DbHelper.GetCurrentPersonName(this.timecardDB);
            ViewBag.Text = MessageLinkRouter.MessageLinkRouter.PageNotFound;
            // Both parts of the link are required; a link with only an id or only a category goes
            // straight to the view.
            if (!id.HasValue || !category.HasValue)
                return View();
            // The session's Webclient supplies every rights check below through IsFunctionAllowed.
            Webclient webclient = Session["Webclient"] as Webclient;
            switch (category)
            {
                case (int)GlobalGuiMessageCategories.AAALREADYAPPROVED:
                case (int)GlobalGuiMessageCategories.AANEGATIVQEUALIFICATION:
                case (int)GlobalGuiMessageCategories.AANOTAPPROVABLE:
                case (int)GlobalGuiMessageCategories.AANOWORKTIME:
                case (int)GlobalGuiMessageCategories.AAVALIDATIONFAILED:
                    // Absence-application categories: the application must exist, the user must be
                    // allowed to see its person, and then the user gets the approval page or the
                    // display page.
                    if (!timecardDB.tblABSAPP.Where(t => t.Id == id).Any())
                    {
                        ViewBag.Text = MessageLinkRouter.MessageLinkRouter.AbsAppNotFound;
                        return View();
                    }
                    int refPerson = this.timecardDB.tblABSAPP.Find(id).refPerson;

                    bool canOverviewAbsAppsOtherPerson = webclient.IsFunctionAllowed(Function.ABSENCE_APPLICATION_OVERVIEW, Operation.OTHER_PERSON);
                    bool canOverviewAbsAppsOldData = webclient.IsFunctionAllowed(Function.ABSENCE_APPLICATION_OVERVIEW, Operation.OTHER_PERSON_OLDDATA);
                    // A user who may not view the applicant's data is sent to the person message
                    // list instead of an error page.
                    if (!DbHelper.GetAllowedPersons(this.timecardDB, canOverviewAbsAppsOtherPerson, canOverviewAbsAppsOldData, post: false).Contains(refPerson))
                    {
                        return Redirect("/PersonMessage");
                    }

                    int currentPersonId = DbHelper.GetCurrentPersonId(this.timecardDB);
                    bool canApproveOrDisapproveAbsApps = webclient.IsFunctionAllowed(Function.ABSENCE_APPLICATION_APPROVAL_OVERVIEW,
                        Operation.EXECUTABLE);
                    // Without the approval right this list stays empty, so GetAbsAppsToApprove
                    // gets no extra persons to consider.
                    List<int> allowedPersons = new List<int>();
                    if (canApproveOrDisapproveAbsApps)
                    {
                        bool approvalOtherPerson = webclient.IsFunctionAllowed(Function.ABSENCE_APPLICATION_APPROVAL_OVERVIEW, Operation.OTHER_PERSON);
                        bool approvalOtherPersonOldData = webclient.IsFunctionAllowed(Function.ABSENCE_APPLICATION_APPROVAL_OVERVIEW, Operation.OTHER_PERSON_OLDDATA);
                        allowedPersons = DbHelper.GetAllowedPersons(timecardDB, approvalOtherPerson, approvalOtherPersonOldData, post: false);
                    }

                    // The approval page is chosen only when this application is among those the
                    // current person may approve; any other allowed viewer gets the read-only
                    // display.
                    if (AbsenceApplicationView.GetAbsAppsToApprove(this.timecardDB, currentPersonId, canApproveOrDisapproveAbsApps, allowedPersons)
                        .Where(t => t.AppId == id).Any())
                    {
                        return Redirect("/AbsenceApplication/Approve?id=" + id.Value.ToString());
                    }
                    return Redirect("/AbsenceApplication/Display?id=" + id.Value.ToString());

                case (int)GlobalGuiMessageCategories.ABSENCEAPPLICATIONSTATUSCHANGE:
                    return Redirect("/AbsenceApplication/CalendarFile?id=" + id.Value.ToString());

                case (int)GlobalGuiMessageCategories.INCONSISTENTDAYFIXED:
                    // A day that no longer appears in the inconsistent-days view counts as already
                    // corrected, so no redirect is made.
                    if (!this.timecardDB.viewDAILY_INCONSISTENT.Where(t => t.refTypeObject == id).Any())
                    {
                        ViewBag.Text = MessageLinkRouter.MessageLinkRouter.InconsistentAlreadyCorrected;
                        return View();
                    }

                    // The id is read as a booking id here. The booking's person and date choose
                    // the target page.
                    tblBOOKING boo = this.timecardDB.tblBOOKING.AsNoTracking().Where(t => t.Id == id).FirstOrDefault();

                    if (boo == null)
                    {
                        ViewBag.Text = MessageLinkRouter.MessageLinkRouter.InconsistentAlreadyCorrected;
                        return View();
                    }

                    int refPersonInc = boo.refPerson;
                    int currentPersonIdInc = DbHelper.GetCurrentPersonId(this.timecardDB);
                    System.DateTime illnessDate = boo.BookingTime.Date;
                    bool hasCorrInconsOtherPerson = webclient.IsFunctionAllowed(Function.CORR_INCONSISTENT_DAYS, Operation.OTHER_PERSON);
                    bool hasCorrInconsOP = webclient.IsFunctionAllowed(Function.CORR_INCONSISTENT_DAYS, Operation.OTHER_PERSON_OLDDATA);
                    List<int> allowedPersonsInc = DbHelper.GetAllowedPersons(timecardDB, hasCorrInconsOtherPerson, hasCorrInconsOP, post: false);
                    // Both settings are read by key; a missing row or a null value counts as off
                    // in the check below.
                    bool? hasCorrApp = this.timecardDB.tblSETTINGS
                        .Where(t => t.Key == "timecard.web.hascorrapp")
                        .Select(t => t.BooleanValue)
                        .FirstOrDefault();
                    bool? consCorr = this.timecardDB.tblSETTINGS
                        .Where(t => t.Key == "timecard.corrapp.bookings")
                        .Select(t => t.BooleanValue)
                        .FirstOrDefault();
                    // The correction-application form opens only when both settings are on and the
                    // booking belongs to the current user. Another person's booking falls through
                    // to time recording even if the user could correct it. For example, a booking
                    // dated 2 March goes to the form with date=yyyy-MM-dd of that day.
                    if (hasCorrApp.HasValue && hasCorrApp.Value &&
                        consCorr.HasValue && consCorr.Value &&
                        allowedPersonsInc.Contains(refPersonInc) && refPersonInc == currentPersonIdInc)
                    {
                        return Redirect("/CorrectionApplication/Create?id=" + refPersonInc.ToString() + "&date=" + illnessDate.ToString("yyyy-MM-dd"));
                    }
                    else
                    {
                        bool hasTimeRecOtherPerson = webclient.IsFunctionAllowed(Function.TIME_RECORDING, Operation.OTHER_PERSON);
                        bool hasTimeRecOP = webclient.IsFunctionAllowed(Function.TIME_RECORDING, Operation.OTHER_PERSON_OLDDATA);
                        List<int> allowedTimeRecPersons = DbHelper.GetAllowedPersons(this.timecardDB, hasTimeRecOtherPerson, hasTimeRecOP, post: false);
                        if (allowedTimeRecPersons.Contains(refPersonInc))
                        {
                            return Redirect("/Timerecording/Index?id=" + refPersonInc.ToString() + "&date=" + illnessDate.ToString("yyyy-MM-dd"));
                        }
                        else
                        {
                            // After this text is set, the break leads to the final View() call,
                            // which shows the missing-rights message.
                            ViewBag.Text = MessageLinkRouter.MessageLinkRouter.MissingRights;
                        }
                    }

                    break;
                case (int)GlobalGuiMessageCategories.CORRAPP:
                    // The correction-application branch uses the rights for correcting
                    // inconsistent days to decide visibility.
                    tblCORRAPP corrApp = this.timecardDB.tblCORRAPP.Where(t => t.Id == id).FirstOrDefault();
                    if (corrApp == null)
                    {
                        ViewBag.Text = MessageLinkRouter.MessageLinkRouter.CorrAppNotFound;
                        return View();
                    }
                    int refPersonCorr = this.timecardDB.tblCORRAPP.Find(id).refPerson;

                    bool hasCorrAppOtherPerson = webclient.IsFunctionAllowed(Function.CORR_INCONSISTENT_DAYS, Operation.OTHER_PERSON);
                    bool hasCorrAppOP = webclient.IsFunctionAllowed(Function.CORR_INCONSISTENT_DAYS, Operation.OTHER_PERSON_OLDDATA);
                    List<int> allowedPersonsCorr = DbHelper.GetAllowedPersons(this.timecardDB, hasCorrAppOtherPerson, hasCorrAppOP, post: false);
                    if (!allowedPersonsCorr.Contains(refPersonCorr))
                    {
                        return Redirect("/PersonMessage");
                    }
                    // The AbsenceApplication pages receive this correction application's id
                    // negated; for example, id 42 is sent as -42.
                    int absAppId = -id.Value;
                    int corrCurrentPersonId = DbHelper.GetCurrentPersonId(timecardDB);
                    bool approval = webclient.IsFunctionAllowed(Function.ABSENCE_APPLICATION_APPROVAL_OVERVIEW, Operation.EXECUTABLE);
                    List<int> allowedPersonsCorrApp = new List<int>();
                    if (approval)
                    {
                        bool approvalOtherPerson = webclient.IsFunctionAllowed(Function.ABSENCE_APPLICATION_APPROVAL_OVERVIEW, Operation.OTHER_PERSON);
                        bool approvalOtherPersonOldData = webclient.IsFunctionAllowed(Function.ABSENCE_APPLICATION_APPROVAL_OVERVIEW, Operation.OTHER_PERSON_OLDDATA);
                        allowedPersonsCorrApp = DbHelper.GetAllowedPersons(timecardDB, approvalOtherPerson, approvalOtherPersonOldData, post: false);
                    }
                    List<byte> supervisorsQueues = new List<byte>();
                    // This starts as true and is only overwritten when IsCorrAppSupervisorOf runs.
                    // If the applicant is already in the approval list, the || short-circuits, the
                    // flag stays true and the approval page is chosen.
                    bool isGlobalValidation = true;
                    if (allowedPersonsCorrApp.Contains(corrApp.refPerson) || IsCorrAppSupervisorOf(this.timecardDB, corrApp.refPerson, corrCurrentPersonId, supervisorsQueues, out isGlobalValidation))
                    {
                        int corrAppQueue = corrApp.Queue;
                        // A supervisor found through IsCorrAppSupervisorOf gets the approval page
                        // only when one of their entries is global or the application's queue
                        // equals one of their queue numbers.
                        if (isGlobalValidation || supervisorsQueues.Contains((byte)corrAppQueue))
                        {
                            return Redirect("/AbsenceApplication/Approve?id=" + absAppId.ToString());
                        }
                    }
                    // Any other user who passed the visibility check gets the read-only display.
                    return Redirect("/AbsenceApplication/Display?id=" + absAppId.ToString());

                case (int)GlobalGuiMessageCategories.ILLNESS:
                    return Redirect("/Illness?id=" + id.ToString());

                    case (int)GlobalGuiMessageCategories.NOTIFICATION:
                    // Finde die richtige Meldung in der Notication-Tabelle heraus, und rufe sie auf.
                    return Redirect("/Notification/NotificationManager?id=" + id.ToString());
            }

            return View();
        }

        /// <summary>
        /// The caller's list is cleared and refilled, so the caller reads it after the call.
        /// Returns true when at least one supervisor entry was found.
        /// </summary>
        private static bool IsCorrAppSupervisorOf(TIMECARDEntities entity, int personId, int supervisorId, List<byte> queue, out bool isGlobalValidation)
        {
            queue.Clear();
            isGlobalValidation = false;
            tblPERSON person = entity.tblPERSON.AsNoTracking().Where(t => t.Id == personId).FirstOrDefault();
            // An unknown person has no supervisors, so the result is false with an empty queue
            // list and no global validation.
            if (person == null) return false;

            // The time-recording profile valid today is passed to the stored procedure; 0 is used
            // when the person has none.
            tblTREC_PROFILE trecProfile = DbHelper.GetTRecProfile(entity, person, System.DateTime.Today);
            int trecProfileId = 0;
            if (trecProfile != null)
            {
                trecProfileId = trecProfile.Id;
            }
            foreach(int supervisor_id in entity.uspGetSupervisorFrom(supervisorId, trecProfileId, personId, true).ToList())
            {
                foreach (var supervisor in entity.tblSUPERVISOR.Where(t => t.Id == supervisor_id))
                {
                    // Queue numbers are reduced modulo 3 before being stored; for example,
                    // ValidationQueueNo 4 is stored as 1 and 3 as 0.
                    queue.Add((byte)(supervisor.ValidationQueueNo % 3));
                    // One global supervisor entry is enough to set the flag for the whole result.
                    isGlobalValidation = isGlobalValidation || supervisor.GlobalValidation;
                }
            }            
            return queue.Any();
        }
    }
}
