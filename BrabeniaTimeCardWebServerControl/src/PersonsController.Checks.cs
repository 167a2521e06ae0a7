using System;
using System.Linq;
using System.Web.Mvc;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Models;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// The checks and helpers the parts of the persons page share.
    /// </summary>
    public partial class PersonsController : TcDbController
    {
        /// <summary>
        /// The error page with the message of the exception.
        /// </summary>
        private ActionResult HandleException(Exception ex)
        {
            while (ex.InnerException != null)
                ex = ex.InnerException;
            log.Error(ex.Message);
            return RedirectToAction("Error", "Home", new { Error = ex.Message });
        }

        /// <summary>
        /// True when personal numbers are alphanumeric (setting KeyEmployeeIdAlpha).
        /// </summary>
        private bool IsPersonNoAlphaActive()
        {
            string key = timecardDB.viewSettingsKeyname.Select(t => t.KeyEmployeeIdAlpha).FirstOrDefault();
            return timecardDB.tblSETTINGS.Where(t => t.Key == key).Select(t => t.BooleanValue).FirstOrDefault() == true;
        }

        /// <summary>
        /// True when no supervisor decides on the applications of the person, today or later: the
        /// person belongs to no application group, and neither the personal time-recording
        /// profiles nor the profiles of the person's default groups from today on have a supervisor.
        /// </summary>
        private static bool HasNoSupervisorNowAndFuture(ContextTIMECARD ctx, tblPERSON person)
        {
            if (ctx.ltblPERSON_APPLICATIONGROUPS.Any(t => t.refPerson == person.Id))
                return false;
            DateTime today = DateTime.Today;
            var groups = ctx.ltblPERSON_GROUPS.Where(t => t.refPerson == person.Id && t.IsDefault && (t.ValidTo == null || t.ValidTo >= today)).Select(t => t.refGroup);
            return !ctx.tblTREC_PROFILE.Any(t => (t.refPerson == person.Id || (t.refGroup != null && groups.Contains(t.refGroup.Value)))
                && (t.ValidTo == null || t.ValidTo >= today) && t.tblSUPERVISOR.Any());
        }

        /// <summary>
        /// Chooses the message profile of the person for a category of events; 0 or below removes
        /// the person's own choice, so that the default applies.
        /// </summary>
        private static void changeMessageProfile(ContextTIMECARD ctx, int selectedProfileID, int personId, int category)
        {
            var link = ctx.ltblPERSON_MESSAGEPROFILE.Where(t => t.refPerson == personId && t.Category == category).FirstOrDefault();
            if (selectedProfileID > 0)
            {
                if (link == null)
                {
                    link = new ltblPERSON_MESSAGEPROFILE { refPerson = personId, Category = category };
                    ctx.ltblPERSON_MESSAGEPROFILE.Add(link);
                }
                link.refMessageProfile = selectedProfileID;
            }
            else if (link != null)
            {
                ctx.ltblPERSON_MESSAGEPROFILE.Remove(link);
            }
        }

        /// <summary>
        /// Checks that an employee has a working profile on every day from the recording begin on,
        /// and books the days since then (the daily balances are calculated anew). The result gets
        /// code 96 and the first day without a working profile when one is missing.
        /// </summary>
        private static void CheckDaysWithoutWorkingProfile(ContextTIMECARD ctx, tblPERSON person, ErrorResultView result)
        {
            var employee = person.tblEMPLOYEE.FirstOrDefault();
            if (employee == null)
                return;
            DateTime begin = employee.RecordingBegin.Date;
            var profile = ctx.GetPersonalTrecProfileFirstOrDefault(person, begin) ?? ctx.GetGroupTrecProfileFirstOrDefault(person, begin);
            if (profile == null || Data.Models.DbHelper.GetLastCreatedSchedule(ctx, profile.Id, begin, ScheduleTask.WorkingProfile) == null)
            {
                result.Code = 96;
                result.Text = "Für den " + begin.ToString("dd.MM.yyyy") + " ist kein Arbeitszeitprofil zugeordnet. Bitte wählen Sie ein Arbeitszeitprofil ab dem Erfassungsbeginn.";
                return;
            }
            ctx.uspCalculateDailyBalance(person.Id, begin, DateTime.Today, false);
        }
    }
}
