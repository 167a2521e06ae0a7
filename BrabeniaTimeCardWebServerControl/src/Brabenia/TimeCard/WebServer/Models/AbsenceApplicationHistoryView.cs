/*
 * Builds the history rows of one absence application, after checking that the current person may
 * see it. Each history entry becomes a row with the action text, the type and period of its
 * version, the acting person's name and the comment. GetAbsAppsHistory is an instance method but
 * uses only its parameters and the two static lookup tables. Unknown codes, and entries without a
 * version, give empty texts rather than errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabenia.TimeCard.AbsenceApplication;
using Brabenia.TimeCard.DbMgr;
using Res = Brabenia.TimeCard.AbsenceApplication.AbsenceApplication;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// An entry of an absence application's history: who did what, when, to which version (its
    /// kind and period), with what comment.
    /// </summary>
    public class AbsenceApplicationHistoryView
    {
        public int Id { get; set; }
        public int AppId { get; set; }
        /// <summary>
        /// Id of the version the entry refers to; 0 when the entry names none.
        /// </summary>
        public int DetailsId { get; set; }
        public DateTime ActionTime { get; set; }
        /// <summary>
        /// Raw action code; Action holds its text.
        /// </summary>
        public int ActionType { get; set; }
        public string Action { get; set; }
        public string Typ { get; set; }
        public string Period { get; set; }
        public string PersonName { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Maps action codes to resource texts; a code missing here shows as an empty Action.
        /// </summary>
        private static readonly Dictionary<int, string> actions = new Dictionary<int, string>
        {
            { (int)AbsAppActionType.Create, Res.ActionCreate },
            { (int)AbsAppActionType.Approve, Res.ActionApprove },
            { (int)AbsAppActionType.Forward, Res.ActionForward },
            { (int)AbsAppActionType.Reject, Res.ActionReject },
            { (int)AbsAppActionType.Change, Res.ActionChange },
            { (int)AbsAppActionType.Modify, Res.ActionModify },
            { (int)AbsAppActionType.Cancel, Res.ActionCancel },
            { (int)AbsAppActionType.Undo, Res.ActionUndo },
            { (int)AbsAppActionType.Delete, Res.ActionDelete },
        };

        /// <summary>
        /// Maps version types to texts; a type missing here shows as an empty Typ.
        /// </summary>
        private static readonly Dictionary<int, string> types = new Dictionary<int, string>
        {
            { (int)AbsAppTyp.CREATE_TYP, Res.TypCreate },
            { (int)AbsAppTyp.CHANGE_TYP, Res.TypChange },
            { (int)AbsAppTyp.MODIFY_TYP, Res.TypModify },
            { (int)AbsAppTyp.CLEARANCE_TYP, Res.TypClearance },
        };

        /// <summary>
        /// The history of the application, oldest first, for the applicant, the allowed persons'
        /// viewers and the applicant's supervisors; empty for anyone else.
        /// </summary>
        public List<AbsenceApplicationHistoryView> GetAbsAppsHistory(ContextTIMECARD ctx, int appId, int currentPersonId, List<int> allowedPersonIds)
        {
            // An unknown id gives an empty list, the same result as a refused access.
            var app = ctx.tblABSAPP.Find(appId);
            if (app == null)
                return new List<AbsenceApplicationHistoryView>();
            // Supervisor levels are checked on the application's first day, not today.
            DateTime day = app.Begin;
            // Visible to the applicant, to anyone with the applicant among the allowed persons, or
            // to a supervisor at any of the applicant's absence levels (corrApp false) on that
            // day.
            if (app.refPerson != currentPersonId && !allowedPersonIds.Contains(app.refPerson)
                && !ctx.GetSupervisorLevels(app.refPerson, day, false).Any(t => ctx.GetSupervisorsOfLevel(t, app.refPerson, day).Contains(currentPersonId)))
                return new List<AbsenceApplicationHistoryView>();
            // Indexing versions by id lets each entry find its version without a query per entry.
            var versions = app.tblABSAPP_DETAILS.ToDictionary(t => t.Id);
            // Entries with equal action times are ordered by id.
            return app.tblABSAPP_HISTORY.OrderBy(t => t.ActionTime).ThenBy(t => t.Id).Select(t =>
            {
                // A null refAbsAppDetail becomes 0, which matches no version, so Typ and Period
                // stay empty.
                versions.TryGetValue(t.refAbsAppDetail ?? 0, out var version);
                return new AbsenceApplicationHistoryView
                {
                    Id = t.Id,
                    AppId = app.Id,
                    DetailsId = t.refAbsAppDetail ?? 0,
                    ActionTime = t.ActionTime,
                    ActionType = t.eActionType,
                    Action = actions.TryGetValue(t.eActionType, out string action) ? action : string.Empty,
                    Typ = version != null && types.TryGetValue(version.eType, out string typ) ? typ : string.Empty,
                    Period = version == null ? string.Empty : version.Begin.ToString("dd.MM.yyyy") + " - " + version.End.ToString("dd.MM.yyyy"),
                    PersonName = t.tblPERSON == null ? string.Empty : (t.tblPERSON.Firstname + " " + t.tblPERSON.Surname).Trim(),
                    Description = t.Description ?? string.Empty,
                };
            }).ToList();
        }
    }
}
