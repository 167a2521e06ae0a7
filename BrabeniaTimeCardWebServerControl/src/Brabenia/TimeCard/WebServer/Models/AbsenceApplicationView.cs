using System;
using System.Collections.Generic;
using System.Linq;
using Brabenia.TimeCard.AbsenceApplication;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using TcUICore.Helpers;
using Res = Brabenia.TimeCard.AbsenceApplication.AbsenceApplication;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// An absence or correction application in the lists of the pages: its version to decide
    /// (DetailsId; negative for corrections), person, absence, period, days and status. Which
    /// applications a supervisor sees and may decide follows the supervisor levels of the
    /// applicants (see TIMECARDEntities.GetSupervisorLevels).
    /// </summary>
    public class AbsenceApplicationView
    {
        public int AppId { get; set; }
        public int DetailsId { get; set; }
        public int AppTyp { get; set; }
        public int AppState { get; set; }
        public string Typ { get; set; }
        public int PersonId { get; set; }
        public string PersonName { get; set; }
        public string PersonNameSort { get; set; }
        public int AbsenceId { get; set; }
        public string AbsenceName { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public string Period { get; set; }
        public string CalcTime { get; set; }
        public float Value { get; set; }
        public string Status { get; set; }
        public int Queue { get; set; }
        public bool IsHoliday { get; set; }
        public bool HolidayBan { get; set; }
        public List<DayWithInfo> TempAbsAppBookings { get; set; }

        #region Supervisors

        /// <summary>
        /// The persons whose absence applications (absApp) and correction applications (corrApp)
        /// the supervisor decides at one of their levels today.
        /// </summary>
        public static void fctGetAllApplicantsForSupervisor(TIMECARDEntities ctx, int supervisorId, ref List<fctgetAllApplicantsForSupervisor_Result> absApp, ref List<fctgetAllApplicantsForSupervisor_Result> corrApp)
        {
            DateTime today = DateTime.Today;
            foreach (int personId in ctx.tblEMPLOYEE.Select(t => t.refPerson).Distinct().ToList())
            {
                if (ctx.GetSupervisorLevels(personId, today, false).Any(t => ctx.GetSupervisorsOfLevel(t, personId, today).Contains(supervisorId)))
                    absApp.Add(new fctgetAllApplicantsForSupervisor_Result { refPerson = personId });
                if (ctx.GetSupervisorLevels(personId, today, true).Any(t => ctx.GetSupervisorsOfLevel(t, personId, today).Contains(supervisorId)))
                    corrApp.Add(new fctgetAllApplicantsForSupervisor_Result { refPerson = personId });
            }
        }

        /// <summary>
        /// The queues (0 to 2) at which the supervisor decides the applications of the person on
        /// the day, and whether one of those levels decides at every queue (GlobalValidation).
        /// </summary>
        private static List<int> QueuesOf(TIMECARDEntities ctx, int supervisorId, int personId, DateTime day, bool corrApp, out bool global)
        {
            var mine = ctx.GetSupervisorLevels(personId, day, corrApp).Where(t => ctx.GetSupervisorsOfLevel(t, personId, day).Contains(supervisorId)).ToList();
            global = mine.Any(t => t.GlobalValidation);
            return mine.Select(TIMECARDEntities.QueueOf).ToList();
        }

        #endregion

        #region Lists of absence applications

        /// <summary>
        /// The absence applications that concern the supervisor, ending on or after the date: the
        /// supervisor's own, those of the persons the supervisor decides at a level and those of the
        /// allowed persons; the undecided ones only with onlyOpen. Status tells the supervisor's
        /// part: ReadyToApprove when the supervisor decides its version now.
        /// </summary>
        public static IEnumerable<AbsenceApplicationView> GetAbsAppsToDisplay(ContextTIMECARD ctx, int supervisorId, List<int> allowedPersons, bool onlyOpen, DateTime from)
        {
            DateTime day = from.Date;
            var apps = ctx.tblABSAPP.Where(t => t.End >= day && (!onlyOpen || !t.Finished)).ToList();
            var rows = new List<AbsenceApplicationView>();
            foreach (var app in apps)
            {
                var pending = AbsenceApplicationDetailsView.PendingVersion(app);
                var queues = QueuesOf(ctx, supervisorId, app.refPerson, app.Begin, false, out bool global);
                if (app.refPerson != supervisorId && queues.Count == 0 && !allowedPersons.Contains(app.refPerson))
                    continue;
                bool decidesNow = pending != null && (global || queues.Contains(pending.Queue));
                rows.Add(Row(ctx, app, pending, decidesNow));
            }
            return rows;
        }

        /// <summary>
        /// The undecided versions the current person may decide now: of the allowed persons with
        /// allPersonAccess, else of the persons the current person decides at the version's queue
        /// (or at every queue).
        /// </summary>
        public static List<AbsenceApplicationView> GetAbsAppsToApprove(ContextTIMECARD ctx, int currentPersonId, bool allPersonAccess, List<int> allowedPersons)
        {
            var rows = new List<AbsenceApplicationView>();
            foreach (var app in ctx.tblABSAPP.Where(t => !t.Finished).ToList())
            {
                var pending = AbsenceApplicationDetailsView.PendingVersion(app);
                if (pending == null)
                    continue;
                bool decides;
                if (allPersonAccess)
                    decides = allowedPersons.Contains(app.refPerson);
                else
                {
                    var queues = QueuesOf(ctx, currentPersonId, app.refPerson, pending.Begin, false, out bool global);
                    decides = global || queues.Contains(pending.Queue);
                }
                if (decides)
                    rows.Add(Row(ctx, app, pending, true));
            }
            return rows;
        }

        /// <summary>
        /// The granted applications ending on or after the date, which may be deleted.
        /// </summary>
        public static List<AbsenceApplicationView> GetAbsAppsToDelete(ContextTIMECARD ctx, DateTime date)
        {
            DateTime day = date.Date;
            return ctx.tblABSAPP.Where(t => t.Approved && t.End >= day).ToList().Select(t => Row(ctx, t, null, false)).ToList();
        }

        /// <summary>
        /// The person's applications that may be cancelled: the open ones (asked for or changed)
        /// and the granted ones without a modification or cancellation asked for.
        /// </summary>
        public static List<AbsenceApplicationView> GetAbsAppsForCancellation(ContextTIMECARD ctx, int personId)
        {
            return ctx.tblABSAPP.Where(t => t.refPerson == personId && (!t.Finished || t.Approved)).ToList()
                .Select(t => new { app = t, pending = AbsenceApplicationDetailsView.PendingVersion(t) })
                .Where(t => t.pending == null || t.pending.eType == (int)AbsAppTyp.CREATE_TYP || t.pending.eType == (int)AbsAppTyp.CHANGE_TYP)
                .Select(t => Row(ctx, t.app, t.pending, false)).ToList();
        }

        /// <summary>
        /// The person's granted applications, which may be modified (DetailsId: the granted version).
        /// </summary>
        public static List<AbsenceApplicationView> GetAbsAppsForModification(ContextTIMECARD ctx, int personId)
        {
            var rows = ctx.tblABSAPP.Where(t => t.refPerson == personId && t.Finished && t.Approved).ToList().Select(t => Row(ctx, t, null, false)).ToList();
            rows.ForEach(r => r.DetailsId = ctx.tblABSAPP_DETAILS.Where(t => t.refAbsApp == r.AppId && t.Approved).Max(t => t.Id));
            return rows;
        }

        /// <summary>
        /// The person's undecided applications: those asked for or changed may be changed, the
        /// modifications and cancellations asked for withdrawn (AppTyp tells which, DetailsId the
        /// version).
        /// </summary>
        public static List<AbsenceApplicationView> GetAbsAppsToChange(ContextTIMECARD ctx, int personId)
        {
            return ctx.tblABSAPP.Where(t => t.refPerson == personId && !t.Finished).ToList()
                .Select(t => Row(ctx, t, AbsenceApplicationDetailsView.PendingVersion(t), false)).Where(t => t.DetailsId > 0).ToList();
        }

        /// <summary>
        /// The days of the application as text ("3 Tage", "2 Tage, 1 x halber Tag", "2 x 04:00 h"):
        /// of its version to decide when it is open (isAbsApp), else of its granted days.
        /// </summary>
        public static string GetCalcTimeText(ContextTIMECARD ctx, int absAppId, bool isAbsApp)
        {
            var app = ctx.tblABSAPP.Find(absAppId);
            if (app == null)
                return string.Empty;
            var pending = isAbsApp ? AbsenceApplicationDetailsView.PendingVersion(app) : null;
            return CalcTimeOf(ctx, app, pending, out float value);
        }

        private static string CalcTimeOf(ContextTIMECARD ctx, tblABSAPP app, tblABSAPP_DETAILS version, out float value)
        {
            int appId = app.Id;
            int? detailId = version != null && version.eType != (int)AbsAppTyp.CLEARANCE_TYP ? version.Id : (int?)null;
            var days = ctx.tblABSENCE_BOOKING.Where(a => a.tblABSAPP_BOOKING.Any(x => x.refAbsApp == appId && (detailId == null ? !x.Temporary : x.refAbsAppDetail == detailId)))
                .Select(a => new { a.eDurationState, a.Duration }).ToList();
            float full = 0, half = 0;
            int seconds = 0;
            foreach (var day in days)
            {
                switch ((BookingDuration)day.eDurationState)
                {
                    case BookingDuration.HalfDay: half++; break;
                    case BookingDuration.Percent: full += 0.01f * day.Duration; break;
                    case BookingDuration.Minute: full++; seconds = day.Duration; break;
                    default: full++; break;
                }
            }
            value = full + half / 2;
            string text = string.Empty;
            if (full > 0)
            {
                if (seconds > 0)
                {
                    TimeSpan duration = TimeSpan.FromSeconds(seconds);
                    text = full + " x " + string.Format("{0:D2}:{1:D2}", (int)duration.TotalHours, duration.Minutes) + " h";
                }
                else
                    text = full + " " + (full == 1 ? General.General.Day : General.General.Days);
            }
            if (half > 0)
                text += (text.Length > 0 ? ", " : string.Empty) + half + " x " + Res.HalfDay;
            return text.Length > 0 ? text : "0 " + General.General.Days;
        }

        /// <summary>
        /// The row of an application (and of its version to decide, if any).
        /// </summary>
        private static AbsenceApplicationView Row(ContextTIMECARD ctx, tblABSAPP app, tblABSAPP_DETAILS pending, bool decidesNow)
        {
            var person = app.tblPERSON;
            var version = pending ?? app.tblABSAPP_DETAILS.OrderByDescending(t => t.Id).FirstOrDefault();
            DateTime from = version != null && version.eType != (int)AbsAppTyp.CLEARANCE_TYP ? version.Begin : app.Begin;
            DateTime to = version != null && version.eType != (int)AbsAppTyp.CLEARANCE_TYP ? version.End : app.End;
            var row = new AbsenceApplicationView
            {
                AppId = app.Id,
                DetailsId = pending?.Id ?? 0,
                AppTyp = version?.eType ?? 0,
                AppState = app.tblABSAPP_HISTORY.OrderByDescending(t => t.Id).Select(t => t.eActionType).FirstOrDefault(),
                Typ = Res.AbsenceRequest,
                PersonId = app.refPerson,
                PersonName = (person.Firstname + " " + person.Surname).Trim(),
                PersonNameSort = person.Surname + " " + person.Firstname,
                AbsenceId = app.refAbsence,
                AbsenceName = app.tblABSENCE.Name,
                IsHoliday = app.tblABSENCE.eType == AbsenceType.Leave,
                From = from,
                To = to,
                Period = from == to ? from.ToString("dd.MM.yyyy") : from.ToString("dd.MM.yyyy") + " - " + to.ToString("dd.MM.yyyy"),
                Queue = pending?.Queue ?? 0,
                Status = StatusOf(app, pending, decidesNow),
            };
            row.CalcTime = CalcTimeOf(ctx, app, pending, out float value);
            row.Value = value;
            return row;
        }

        private static string StatusOf(tblABSAPP app, tblABSAPP_DETAILS pending, bool decidesNow)
        {
            if (pending != null)
            {
                if (decidesNow)
                    return Res.ReadyToApprove;
                if (pending.eType == (int)AbsAppTyp.MODIFY_TYP)
                    return Res.StatusModifyAsked;
                if (pending.eType == (int)AbsAppTyp.CLEARANCE_TYP)
                    return Res.StatusCancelAsked;
                return string.Format(Res.StatusWaiting, pending.Queue + 1);
            }
            if (app.Approved)
                return Res.StatusApproved;
            return app.tblABSAPP_DETAILS.Any(t => t.eType == (int)AbsAppTyp.CLEARANCE_TYP && t.Approved) ? Res.StatusCancelled : Res.StatusRejected;
        }

        #endregion

        #region Correction applications

        /// <summary>
        /// The correction applications that concern the supervisor, of days on or after the date:
        /// the supervisor's own, those of the persons the supervisor decides at a level and those of
        /// the allowed persons; the undecided ones only with onlyOpen. AppId and DetailsId are
        /// negative (the corrections follow the absences); Status ReadyToApprove when the
        /// supervisor decides it now.
        /// </summary>
        public static IEnumerable<AbsenceApplicationView> GetCorrApplicationToDisplay(ContextTIMECARD ctx, int supervisorId, List<int> allowedPersons, bool onlyOpen, DateTime from)
        {
            DateTime day = from.Date;
            var rows = new List<AbsenceApplicationView>();
            foreach (var corrApp in ctx.tblCORRAPP.Where(t => t.BalanceDate >= day && (!onlyOpen || !t.Finished)).ToList())
            {
                var queues = QueuesOf(ctx, supervisorId, corrApp.refPerson, corrApp.BalanceDate, true, out bool global);
                if (corrApp.refPerson != supervisorId && queues.Count == 0 && !allowedPersons.Contains(corrApp.refPerson))
                    continue;
                var action = corrApp.tblCORRAPP_HISTORY.OrderBy(t => t.ActionTime).ThenBy(t => t.Id).LastOrDefault();
                var person = corrApp.tblPERSON;
                int actionType = action?.eActionType ?? 0;
                rows.Add(new AbsenceApplicationView
                {
                    AppId = -corrApp.Id,
                    DetailsId = -(action?.Id ?? 0),
                    AppTyp = actionType,
                    AppState = actionType,
                    CalcTime = string.Empty,
                    AbsenceName = string.Empty,
                    From = corrApp.BalanceDate,
                    To = corrApp.BalanceDate,
                    Period = corrApp.BalanceDate.ToString("dd.MM.yyyy"),
                    PersonId = corrApp.refPerson,
                    PersonName = person.Firstname + " " + person.Surname,
                    PersonNameSort = person.Surname + " " + person.Firstname,
                    Status = GetStatusAsStringOLD(corrApp.Queue, !corrApp.Finished && (global || queues.Contains(corrApp.Queue)) ? corrApp.Queue : -1, actionType, corrApp.Finished, true),
                    Typ = CorrectionApplication.CorrectionApplication.CorrApp,
                    Queue = corrApp.Queue,
                });
            }
            return rows;
        }

        /// <summary>
        /// The status of an application as text: decided, granted or refused (by its last action);
        /// else ready to decide when the active queue is its queue, else with the supervisor of its
        /// level.
        /// </summary>
        public static string GetStatusAsStringOLD(int queue, int activeQueue, int actionType, bool finished, bool isCorrApp)
        {
            if (finished)
            {
                bool rejected = isCorrApp ? actionType == (int)CorrAppActionType.Reject : actionType == (int)AbsAppActionType.Reject;
                return rejected ? Res.StatusRejected : Res.StatusApproved;
            }
            return activeQueue == queue ? Res.ReadyToApprove : string.Format(Res.StatusWaiting, queue + 1);
        }

        #endregion
    }
}
