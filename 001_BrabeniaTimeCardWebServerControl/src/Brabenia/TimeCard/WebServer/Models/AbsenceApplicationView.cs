using System;
using System.Collections.Generic;
using System.Linq;
using Brabenia.TimeCard.DbMgr;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// An absence or correction application as a supervisor sees it.
    /// </summary>
    public class AbsenceApplicationView
    {
        public int AppId { get; set; }
        public int PersonId { get; set; }
        public DateTime Begin { get; set; }
        public DateTime End { get; set; }
        public string Status { get; set; }

        /// <summary>
        /// The absence applications a supervisor may decide: those of the persons in the groups the
        /// supervisor leads and of the allowed persons, beginning on or after the date; decided
        /// ones only when asked for.
        /// </summary>
        public static IEnumerable<AbsenceApplicationView> GetAbsAppsToDisplay(ContextTIMECARD ctx, int supervisorId, List<int> allowedPersons, bool withFinished, DateTime from)
        {
            var persons = SupervisedPersons(ctx, supervisorId, allowedPersons);
            return ctx.tblABSAPP.Where(t => persons.Contains(t.refPerson) && t.Begin >= from && (withFinished || !t.Finished))
                .ToList()
                .Select(t => new AbsenceApplicationView { AppId = t.Id, PersonId = t.refPerson, Begin = t.Begin, End = t.End, Status = StatusOf(t.Finished) });
        }

        /// <summary>
        /// The correction applications a supervisor may decide, as GetAbsAppsToDisplay.
        /// </summary>
        public static IEnumerable<AbsenceApplicationView> GetCorrApplicationToDisplay(ContextTIMECARD ctx, int supervisorId, List<int> allowedPersons, bool withFinished, DateTime from)
        {
            var persons = SupervisedPersons(ctx, supervisorId, allowedPersons);
            return ctx.tblCORRAPP.Where(t => persons.Contains(t.refPerson) && t.BalanceDate >= from && (withFinished || !t.Finished))
                .ToList()
                .Select(t => new AbsenceApplicationView { AppId = t.Id, PersonId = t.refPerson, Begin = t.BalanceDate, End = t.BalanceDate, Status = StatusOf(t.Finished) });
        }

        /// <summary>
        /// The open absence applications the supervisor may decide: those of the persons in the
        /// groups the supervisor leads, and of the allowed persons when the supervisor may approve.
        /// </summary>
        public static List<AbsenceApplicationView> GetAbsAppsToApprove(ContextTIMECARD ctx, int supervisorId, bool canApprove, List<int> allowedPersons)
        {
            return GetAbsAppsToDisplay(ctx, supervisorId, canApprove ? allowedPersons : new List<int>(), false, DateTime.MinValue).ToList();
        }

        private static List<int> SupervisedPersons(ContextTIMECARD ctx, int supervisorId, List<int> allowedPersons)
        {
            DateTime today = DateTime.Today;
            var ledGroups = ctx.ltblPERSON_GROUPS.Where(t => t.refPerson == supervisorId && t.Leader && (!t.ValidTo.HasValue || t.ValidTo >= today)).Select(t => t.refGroup);
            var members = ctx.ltblPERSON_GROUPS.Where(t => ledGroups.Contains(t.refGroup) && !t.Leader && (!t.ValidTo.HasValue || t.ValidTo >= today)).Select(t => t.refPerson).ToList();
            return members.Union(allowedPersons).ToList();
        }

        private static string StatusOf(bool finished)
        {
            return finished ? string.Empty : AbsenceApplication.AbsenceApplication.ReadyToApprove;
        }
    }
}
