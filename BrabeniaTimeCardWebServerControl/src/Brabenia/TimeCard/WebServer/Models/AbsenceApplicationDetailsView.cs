using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using Brabenia.TimeCard.AbsenceApplication;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Res = Brabenia.TimeCard.AbsenceApplication.AbsenceApplication;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// An absence application as the pages send and show it (a version of it, tblABSAPP_DETAILS:
    /// Id), and the workflow of the applications: an application books its days at once as
    /// requested absences (tblBOOKING eType 6 with tblABSAPP_BOOKING.Temporary); the supervisor
    /// levels of the person decide it one after the other (Queue), a level with GlobalValidation or
    /// a user who may decide for everyone at once; once granted its days become absences (eType 5)
    /// that the balances count, once refused its requested days go. While open it can be changed
    /// or cancelled at once; a granted application can be modified or cancelled by a new version
    /// that is decided in the same way (and withdrawn again with Undo until then), and deleted.
    /// </summary>
    public class AbsenceApplicationDetailsView
    {
        public int Id { get; set; }
        public int AbsAppId { get; set; }
        public int PersonId { get; set; }
        public int AbsenceId { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public bool Finished { get; set; }
        public int Typ { get; set; }

        /// <summary>Whole days, half days, a duration (Duration "hh:mm", DurationInt seconds) or a
        /// share of the day (Factor, hundredths of a percent).</summary>
        public bool FullDay { get; set; }
        public bool HalfDay { get; set; }
        public bool Manual { get; set; }
        public int Factor { get; set; }
        public string Duration { get; set; }
        public int DurationInt { get; set; }

        public bool OnHolidays { get; set; }
        public bool OnLeisureTime { get; set; }

        /// <summary>The weekdays as a mask (bit 1 &lt;&lt; DayOfWeek) and one by one.</summary>
        public int WeekDays { get; set; }
        public bool Monday { get; set; }
        public bool Tuesday { get; set; }
        public bool Wednesday { get; set; }
        public bool Thursday { get; set; }
        public bool Friday { get; set; }
        public bool Saturday { get; set; }
        public bool Sunday { get; set; }

        public string Description { get; set; }
        public string ConflictDays { get; set; }

        private static readonly DayOfWeek[] weekDays = { DayOfWeek.Sunday, DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday };

        private bool[] DayFlags()
        {
            return new[] { Sunday, Monday, Tuesday, Wednesday, Thursday, Friday, Saturday };
        }

        /// <summary>
        /// Sets the weekdays one by one from the mask.
        /// </summary>
        public void SetWeekdaysFromMask()
        {
            Sunday = (WeekDays & 1) != 0;
            Monday = (WeekDays & 2) != 0;
            Tuesday = (WeekDays & 4) != 0;
            Wednesday = (WeekDays & 8) != 0;
            Thursday = (WeekDays & 16) != 0;
            Friday = (WeekDays & 32) != 0;
            Saturday = (WeekDays & 64) != 0;
        }

        /// <summary>
        /// The weekdays asked for as a mask: those ticked, else the mask sent, else every day.
        /// </summary>
        public int GetWeekMask()
        {
            var flags = DayFlags();
            int mask = 0;
            for (int i = 0; i < 7; i++)
                if (flags[i])
                    mask |= 1 << i;
            if (mask == 0)
                mask = WeekDays > 0 ? WeekDays & 127 : 127;
            return mask;
        }

        /// <summary>
        /// The weekdays asked for as checkAbsenceIsValid takes them ("Sun, Mon, …").
        /// </summary>
        public string setDays()
        {
            int mask = GetWeekMask();
            return string.Join(", ", weekDays.Where(t => (mask & (1 << (int)t)) != 0)
                .Select(t => CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedDayName(t)));
        }

        /// <summary>
        /// Writes the duration in seconds as "hh:mm".
        /// </summary>
        public void SetDurationAsString()
        {
            TimeSpan duration = TimeSpan.FromSeconds(DurationInt);
            Duration = string.Format("{0:D2}:{1:D2}", (int)duration.TotalHours, duration.Minutes);
        }

        /// <summary>
        /// The duration of each day in seconds for an application of a duration: Duration ("h:mm"),
        /// else DurationInt; 0 for days and shares of days.
        /// </summary>
        public int GetDurationInSec()
        {
            if (!Manual)
                return 0;
            if (!string.IsNullOrEmpty(Duration) && TimeSpan.TryParse(Duration, CultureInfo.InvariantCulture, out TimeSpan duration))
                return (int)duration.TotalSeconds;
            return DurationInt;
        }

        /// <summary>
        /// The share of each day in hundredths of a percent: the whole day, half of it, or Factor.
        /// </summary>
        public int GetFactor()
        {
            if (HalfDay)
                return 5000;
            if (FullDay || Manual || Factor <= 0 || Factor >= 10000)
                return 10000;
            return Factor;
        }

        private TimeType GetTimeType()
        {
            if (Manual)
                return TimeType.MANUAL;
            if (HalfDay)
                return TimeType.HALF;
            return GetFactor() == 10000 ? TimeType.FULL : TimeType.FACTOR;
        }

        #region Workflow

        /// <summary>
        /// Creates the application: its first version, the requested absences of its days and the
        /// history entry; refused when no day is booked or a day is taken already.
        /// </summary>
        public ErrorResultView CreateAbsApp(ContextTIMECARD ctx)
        {
            int currentPersonId = DbHelper.GetCurrentPersonId(ctx);
            var result = CheckNewVersion(ctx, AbsenceId, 0, out tblABSENCE absence, out uspGenerateAbsAppBookings_Result[] days);
            if (result.Code != 0)
                return result;

            var app = new tblABSAPP { refPerson = PersonId, refAbsence = absence.Id, Begin = From.Date, End = To.Date };
            ctx.tblABSAPP.Add(app);
            var detail = NewVersion(ctx, app, AbsAppTyp.CREATE_TYP);
            return Save(ctx, result, Res.SubmitSuccess, () =>
            {
                AddBookings(ctx, app, detail, absence, days, currentPersonId);
                AddHistory(ctx, app, detail, currentPersonId, AbsAppActionType.Create, Description);
            }, app, NotificationType.ABSAPP_CREATED);
        }

        /// <summary>
        /// Changes the open application AbsAppId (asked for, not yet decided) to the values sent: a
        /// new version that the supervisors decide from the first level, with its requested days
        /// instead of the former ones.
        /// </summary>
        public ErrorResultView CreateChangeAbsApp(ContextTIMECARD ctx, int currentPersonId, int absenceId, bool halfDay)
        {
            HalfDay = halfDay;
            var app = ctx.tblABSAPP.Find(AbsAppId);
            var result = CheckActor(ctx, app, currentPersonId);
            if (result.Code != 0)
                return result;
            var pending = PendingVersion(app);
            if (pending == null || (pending.eType != (int)AbsAppTyp.CREATE_TYP && pending.eType != (int)AbsAppTyp.CHANGE_TYP))
                return Error(22, Res.ErrorNotChangeable);
            PersonId = app.refPerson;
            result = CheckNewVersion(ctx, absenceId, app.Id, out tblABSENCE absence, out uspGenerateAbsAppBookings_Result[] days);
            if (result.Code != 0)
                return result;

            RemoveBookings(ctx, app.Id, pending.Id);
            pending.Finished = true;
            app.refAbsence = absence.Id;
            app.Begin = From.Date;
            app.End = To.Date;
            var detail = NewVersion(ctx, app, AbsAppTyp.CHANGE_TYP);
            return Save(ctx, result, Res.ChangeSuccess, () =>
            {
                AddBookings(ctx, app, detail, absence, days, currentPersonId);
                AddHistory(ctx, app, detail, currentPersonId, AbsAppActionType.Change, Description);
            }, app, NotificationType.ABSAPP_CHANGED);
        }

        /// <summary>
        /// Asks for a modification of the granted application AbsAppId to the values sent: a new
        /// version that the supervisors decide from the first level; the granted days stay until
        /// it is granted.
        /// </summary>
        public ErrorResultView ModifyAbsApp(ContextTIMECARD ctx, int currentPersonId, int absenceId, bool halfDay)
        {
            HalfDay = halfDay;
            var app = ctx.tblABSAPP.Find(AbsAppId);
            var result = CheckActor(ctx, app, currentPersonId);
            if (result.Code != 0)
                return result;
            if (!app.Finished || !app.Approved)
                return Error(22, Res.ErrorNotChangeable);
            PersonId = app.refPerson;
            result = CheckNewVersion(ctx, absenceId, app.Id, out tblABSENCE absence, out uspGenerateAbsAppBookings_Result[] days);
            if (result.Code != 0)
                return result;

            app.Finished = false;
            var detail = NewVersion(ctx, app, AbsAppTyp.MODIFY_TYP);
            return Save(ctx, result, Res.ModifySuccess, () =>
            {
                AddBookings(ctx, app, detail, absence, days, currentPersonId);
                AddHistory(ctx, app, detail, currentPersonId, AbsAppActionType.Modify, Description);
            }, app, NotificationType.ABSAPP_CHANGED);
        }

        /// <summary>
        /// Cancels the application: an open one at once (its requested days go), a granted one by a
        /// cancellation that the supervisors decide.
        /// </summary>
        public static ErrorResultView CreateCancelAbsApp(ContextTIMECARD ctx, int id, int currentPersonId, string description)
        {
            var app = ctx.tblABSAPP.Find(id);
            var result = CheckActor(ctx, app, currentPersonId);
            if (result.Code != 0)
                return result;
            var pending = PendingVersion(app);
            var view = new AbsenceApplicationDetailsView { PersonId = app.refPerson, AbsenceId = app.refAbsence, From = app.Begin, To = app.End, FullDay = true, Description = description };
            if (pending != null && (pending.eType == (int)AbsAppTyp.CREATE_TYP || pending.eType == (int)AbsAppTyp.CHANGE_TYP))
            {
                RemoveBookings(ctx, app.Id, null);
                pending.Finished = true;
                app.Finished = true;
                app.Approved = false;
                var cancel = view.NewVersion(ctx, app, AbsAppTyp.CLEARANCE_TYP);
                cancel.Finished = true;
                cancel.Approved = true;
                return Save(ctx, result, Res.CancelSuccess, () => AddHistory(ctx, app, cancel, currentPersonId, AbsAppActionType.Cancel, description), app, NotificationType.ABSAPP_CHANGED);
            }
            if (pending != null || !app.Approved)
                return Error(22, Res.ErrorNotChangeable);
            app.Finished = false;
            var detail = view.NewVersion(ctx, app, AbsAppTyp.CLEARANCE_TYP);
            return Save(ctx, result, Res.CancelAsked, () => AddHistory(ctx, app, detail, currentPersonId, AbsAppActionType.Cancel, description), app, NotificationType.ABSAPP_CHANGED);
        }

        /// <summary>
        /// Withdraws the modification or cancellation asked for (version detailsId) while it is
        /// undecided: the application is granted as before.
        /// </summary>
        public static ErrorResultView UndoAbsApp(ContextTIMECARD ctx, int detailsId, int currentPersonId, out int personId)
        {
            personId = 0;
            var detail = ctx.tblABSAPP_DETAILS.Find(detailsId);
            var app = detail?.tblABSAPP;
            var result = CheckActor(ctx, app, currentPersonId);
            if (result.Code != 0)
                return result;
            personId = app.refPerson;
            if (detail.Finished || (detail.eType != (int)AbsAppTyp.MODIFY_TYP && detail.eType != (int)AbsAppTyp.CLEARANCE_TYP))
                return Error(23, Res.ErrorUndoOnlyChanges);
            RemoveBookings(ctx, app.Id, detail.Id);
            detail.Finished = true;
            app.Finished = true;
            return Save(ctx, result, Res.UndoSuccess, () => AddHistory(ctx, app, detail, currentPersonId, AbsAppActionType.Undo, null), app, null);
        }

        /// <summary>
        /// Deletes the application with all its days; the balances of its days are calculated anew.
        /// </summary>
        public static ErrorResultView DeleteAbsApp(ContextTIMECARD ctx, int id, out int personId)
        {
            personId = 0;
            var app = ctx.tblABSAPP.Find(id);
            if (app == null)
                return Error(21, Res.ErrorRequestNotFound);
            personId = app.refPerson;
            var period = BookedPeriod(ctx, app.Id);
            RemoveBookings(ctx, app.Id, null);
            ctx.tblABSAPP.Remove(app);
            var result = Save(ctx, new ErrorResultView(), Res.DeleteSuccess, null, null, null);
            if (result.Code == 0 && period != null)
                Recalculate(ctx, personId, period.Item1, period.Item2);
            return result;
        }

        /// <summary>
        /// Grants the version detailsId by the current person: at the last level (or a level with
        /// GlobalValidation, or with the right to decide for everyone: allPersons) it is decided,
        /// else it goes on to the next level.
        /// </summary>
        public static ErrorResultView ApproveAbsApp(ContextTIMECARD ctx, int detailsId, bool allPersons, string description)
        {
            int currentPersonId = DbHelper.GetCurrentPersonId(ctx);
            var result = CheckDecider(ctx, detailsId, currentPersonId, allPersons, out tblABSAPP_DETAILS detail, out bool final, out int nextQueue);
            if (result.Code != 0)
                return result;
            var app = detail.tblABSAPP;
            if (!final)
            {
                detail.Queue = nextQueue;
                return Save(ctx, result, Res.ForwardSuccess, () => AddHistory(ctx, app, detail, currentPersonId, AbsAppActionType.Forward, description), app, NotificationType.ABSAPP_FORWARDED);
            }

            var before = BookedPeriod(ctx, app.Id);
            if (detail.eType == (int)AbsAppTyp.CLEARANCE_TYP)
            {
                RemoveBookings(ctx, app.Id, null);
                app.Approved = false;
            }
            else
            {
                foreach (var booking in AppBookings(ctx, app.Id).ToList())
                {
                    var absAppBooking = booking.tblABSENCE_BOOKING.SelectMany(t => t.tblABSAPP_BOOKING).First();
                    if (absAppBooking.refAbsAppDetail != detail.Id)
                    {
                        ctx.tblBOOKING.Remove(booking);
                        continue;
                    }
                    absAppBooking.Temporary = false;
                    booking.eType = (int)BookingType.Absence;
                }
                app.Begin = detail.Begin;
                app.End = detail.End;
                app.Approved = true;
            }
            app.Finished = true;
            detail.Finished = true;
            detail.Approved = true;
            result = Save(ctx, result, Res.ApproveSuccess, () => AddHistory(ctx, app, detail, currentPersonId, AbsAppActionType.Approve, description), app, NotificationType.ABSAPP_APPROVED);
            if (result.Code == 0 && before != null)
                Recalculate(ctx, app.refPerson, before.Item1, before.Item2);
            return result;
        }

        /// <summary>
        /// Refuses the version detailsId by the current person (at the level that decides it now, a
        /// level with GlobalValidation, or with the right to decide for everyone): its requested
        /// days go; a refused modification or cancellation leaves the application granted.
        /// </summary>
        public static ErrorResultView RejectAbsApp(ContextTIMECARD ctx, int detailsId, bool allPersons, string description, out int personId)
        {
            personId = 0;
            int currentPersonId = DbHelper.GetCurrentPersonId(ctx);
            var result = CheckDecider(ctx, detailsId, currentPersonId, allPersons, out tblABSAPP_DETAILS detail, out bool final, out int nextQueue);
            if (result.Code != 0)
                return result;
            var app = detail.tblABSAPP;
            personId = app.refPerson;
            RemoveBookings(ctx, app.Id, detail.Id);
            detail.Finished = true;
            app.Finished = true;
            if (detail.eType == (int)AbsAppTyp.CREATE_TYP || detail.eType == (int)AbsAppTyp.CHANGE_TYP)
                app.Approved = false;
            return Save(ctx, result, Res.RejectSuccess, () => AddHistory(ctx, app, detail, currentPersonId, AbsAppActionType.Reject, description), app, NotificationType.ABSAPP_REJECTED);
        }

        #endregion

        #region Helpers of the workflow

        private static ErrorResultView Error(int code, string text)
        {
            return new ErrorResultView { Code = code, Text = text };
        }

        /// <summary>
        /// The version of the application that is still to be decided.
        /// </summary>
        public static tblABSAPP_DETAILS PendingVersion(tblABSAPP app)
        {
            return app.tblABSAPP_DETAILS.Where(t => !t.Finished).OrderByDescending(t => t.Id).FirstOrDefault();
        }

        /// <summary>
        /// Only the applicant and the supervisors of the applicant may act on an application.
        /// </summary>
        private static ErrorResultView CheckActor(ContextTIMECARD ctx, tblABSAPP app, int currentPersonId)
        {
            if (app == null)
                return Error(21, Res.ErrorRequestNotFound);
            DateTime day = app.Begin;
            if (app.refPerson != currentPersonId && !ctx.GetSupervisorLevels(app.refPerson, day, false).Any(t => ctx.GetSupervisorsOfLevel(t, app.refPerson, day).Contains(currentPersonId)))
                return Error(24, Res.ErrorNotApplicant);
            return new ErrorResultView();
        }

        /// <summary>
        /// Checks a new version of the values sent for the person: the absence, the period, its
        /// days, and that none of them is taken by another absence or application (excludeApp
        /// aside).
        /// </summary>
        private ErrorResultView CheckNewVersion(ContextTIMECARD ctx, int absenceId, int excludeApp, out tblABSENCE absence, out uspGenerateAbsAppBookings_Result[] days)
        {
            days = null;
            absence = ctx.tblABSENCE.Find(absenceId);
            if (absence == null || !absence.AllowedAbsApp)
                return Error(101, Res.ErrorInvalidAbsence);
            AbsenceId = absence.Id;
            if (To.Date < From.Date)
                return Error(102, Res.ErrorPeriod);
            days = tblABSAPP.GetTempAbsAppBookings(ctx, PersonId, AbsenceId, From, To, GetWeekMask(), GetDurationInSec(), GetFactor(), OnHolidays, OnLeisureTime);
            if (days.Length == 0)
                return Error(103, Res.ErrorNoDays);

            var person = ctx.tblPERSON.Find(PersonId);
            DateTime first = From.Date, end = To.Date.AddDays(1);
            var booked = ctx.tblBOOKING.Where(t => t.refPerson == PersonId && (t.eType == (int)BookingType.Absence || t.eType == (int)BookingType.AbsenceRequest) && t.BookingTime >= first && t.BookingTime < end)
                .Include(t => t.tblABSENCE_BOOKING.Select(a => a.tblABSAPP_BOOKING)).ToList();
            var apps = new SortedSet<int>();
            DateTime? taken = null;
            foreach (var day in days)
            {
                var there = booked.Where(t => t.BookingTime.Date == day.BookingTime.Date).SelectMany(t => t.tblABSENCE_BOOKING)
                    .Where(t => !t.tblABSAPP_BOOKING.Any(a => a.refAbsApp == excludeApp)).ToList();
                if (there.Count == 0)
                    continue;
                int workingDayTime = ctx.GetDayProfile(person, day.BookingTime.Date).WorkingDayTime;
                double share = there.Sum(t => TIMECARDEntities.ShareOfDay(t, workingDayTime));
                var asked = new tblABSENCE_BOOKING { eDurationState = (int)TIMECARDEntities.ToBookingDuration(day.eDurationState), Duration = day.Duration ?? 0 };
                if (workingDayTime > 0 && share + TIMECARDEntities.ShareOfDay(asked, workingDayTime) <= 1.0001)
                    continue;
                foreach (var absAppBooking in there.SelectMany(t => t.tblABSAPP_BOOKING))
                    apps.Add(absAppBooking.refAbsApp);
                if (!there.Any(t => t.tblABSAPP_BOOKING.Any()))
                    taken = taken ?? day.BookingTime.Date;
            }
            if (apps.Count > 0)
                return Error(101, string.Format(Res.ErrorOverlap, string.Join(", ", apps)));
            if (taken != null)
                return Error(101, string.Format(Res.ErrorDayTaken, taken.Value.ToString("dd.MM.yyyy")));
            return new ErrorResultView();
        }

        /// <summary>
        /// Checks that the current person may decide the version now and tells whether this
        /// decision is the last one (else the queue it goes on to).
        /// </summary>
        private static ErrorResultView CheckDecider(ContextTIMECARD ctx, int detailsId, int currentPersonId, bool allPersons, out tblABSAPP_DETAILS detail, out bool final, out int nextQueue)
        {
            final = true;
            nextQueue = 0;
            detail = ctx.tblABSAPP_DETAILS.Find(detailsId);
            if (detail == null)
                return Error(21, Res.ErrorRequestNotFound);
            if (detail.Finished)
                return Error(25, Res.ErrorAlreadyDecided);
            if (allPersons)
                return new ErrorResultView();
            var app = detail.tblABSAPP;
            DateTime day = detail.Begin;
            var levels = ctx.GetSupervisorLevels(app.refPerson, day, false);
            var mine = levels.Where(t => ctx.GetSupervisorsOfLevel(t, app.refPerson, day).Contains(currentPersonId)).ToList();
            if (mine.Count == 0)
                return Error(26, Res.ErrorNotSupervisor);
            if (mine.Any(t => t.GlobalValidation))
                return new ErrorResultView();
            int queue = detail.Queue;
            if (!mine.Any(t => TIMECARDEntities.QueueOf(t) == queue))
                return Error(27, Res.ErrorOtherQueue);
            var later = levels.Select(TIMECARDEntities.QueueOf).Where(t => t > queue).OrderBy(t => t).ToList();
            final = later.Count == 0;
            nextQueue = final ? queue : later[0];
            return new ErrorResultView();
        }

        /// <summary>
        /// A new version of the application with the values sent, for the first supervisor level.
        /// </summary>
        private tblABSAPP_DETAILS NewVersion(ContextTIMECARD ctx, tblABSAPP app, AbsAppTyp type)
        {
            var levels = ctx.GetSupervisorLevels(app.refPerson, From.Date, false);
            var detail = new tblABSAPP_DETAILS
            {
                eType = (int)type,
                Begin = From.Date,
                End = To.Date,
                eTimeType = (int)GetTimeType(),
                Duration = GetDurationInSec(),
                Factor = GetFactor(),
                CalcOnHolidays = OnHolidays,
                CalcOnLeisureTime = OnLeisureTime,
                WeekDayMask = GetWeekMask(),
                Queue = levels.Count == 0 ? 0 : levels.Min(TIMECARDEntities.QueueOf),
                Created = DateTime.Now,
            };
            app.tblABSAPP_DETAILS.Add(detail);
            return detail;
        }

        private static void AddHistory(ContextTIMECARD ctx, tblABSAPP app, tblABSAPP_DETAILS detail, int personId, AbsAppActionType action, string description)
        {
            ctx.tblABSAPP_HISTORY.Add(new tblABSAPP_HISTORY
            {
                refAbsApp = app.Id,
                refAbsAppDetail = detail?.Id,
                refPerson = personId,
                ActionTime = DateTime.Now,
                eActionType = (int)action,
                Description = description,
            });
        }

        /// <summary>
        /// Books the days of the version as requested absences of the application.
        /// </summary>
        private static void AddBookings(ContextTIMECARD ctx, tblABSAPP app, tblABSAPP_DETAILS detail, tblABSENCE absence, uspGenerateAbsAppBookings_Result[] days, int currentPersonId)
        {
            foreach (var day in days)
            {
                var booking = new tblBOOKING { refPerson = app.refPerson, BookingTime = day.BookingTime, eType = (int)BookingType.AbsenceRequest, eSubSystem = (int)SubSystem.APP };
                booking.tblBOOKING_EXT.Add(new tblBOOKING_EXT { refExecutingPerson = currentPersonId });
                var absenceBooking = new tblABSENCE_BOOKING
                {
                    refAbsence = absence.Id,
                    IsWorkingTime = absence.IsWorkingTime,
                    eDurationState = (int)TIMECARDEntities.ToBookingDuration(day.eDurationState),
                    Duration = day.Duration ?? 0,
                };
                absenceBooking.tblABSAPP_BOOKING.Add(new tblABSAPP_BOOKING { refAbsApp = app.Id, refAbsAppDetail = detail.Id, Temporary = true });
                booking.tblABSENCE_BOOKING.Add(absenceBooking);
                ctx.tblBOOKING.Add(booking);
            }
        }

        /// <summary>
        /// The bookings of the application (of all its versions).
        /// </summary>
        public static IQueryable<tblBOOKING> AppBookings(ContextTIMECARD ctx, int appId)
        {
            return ctx.tblBOOKING.Where(t => t.tblABSENCE_BOOKING.Any(a => a.tblABSAPP_BOOKING.Any(x => x.refAbsApp == appId)));
        }

        /// <summary>
        /// Removes the bookings of the application, or of one of its versions.
        /// </summary>
        private static void RemoveBookings(ContextTIMECARD ctx, int appId, int? detailId)
        {
            var bookings = detailId == null ? AppBookings(ctx, appId)
                : ctx.tblBOOKING.Where(t => t.tblABSENCE_BOOKING.Any(a => a.tblABSAPP_BOOKING.Any(x => x.refAbsApp == appId && x.refAbsAppDetail == detailId)));
            foreach (var booking in bookings.ToList())
                ctx.tblBOOKING.Remove(booking);
        }

        /// <summary>
        /// The first and last day of the absences the application has granted (none: null).
        /// </summary>
        private static Tuple<DateTime, DateTime> BookedPeriod(ContextTIMECARD ctx, int appId)
        {
            var times = AppBookings(ctx, appId).Where(t => t.eType == (int)BookingType.Absence).Select(t => t.BookingTime).ToList();
            return times.Count == 0 ? null : Tuple.Create(times.Min().Date, times.Max().Date);
        }

        /// <summary>
        /// Calculates the balances of the person's days anew (as far as they are calculated: up to
        /// the days after today of the setting BalanceFuture).
        /// </summary>
        private static void Recalculate(ContextTIMECARD ctx, int personId, DateTime from, DateTime to)
        {
            string key = ctx.viewSettingsKeyname.Select(t => t.KeyBalanceFuture).FirstOrDefault();
            int future = ctx.tblSETTINGS.Where(t => t.Key == key).Select(t => t.IntValue).FirstOrDefault() ?? 30;
            DateTime last = DateTime.Today.AddDays(future);
            if (from <= last)
                ctx.uspCalculateDailyBalance(personId, from, to < last ? to : last, false);
        }

        /// <summary>
        /// Saves the application in one transaction: the changes made, then (once the application
        /// and its version have their numbers) what then refers to them; and notifies of the step.
        /// </summary>
        private static ErrorResultView Save(ContextTIMECARD ctx, ErrorResultView result, string successText, Action afterFirstSave, tblABSAPP app, NotificationType? notification)
        {
            using (var transaction = ctx.Database.BeginTransaction())
            {
                try
                {
                    ctx.SaveChanges();
                    if (afterFirstSave != null)
                    {
                        afterFirstSave();
                        ctx.SaveChanges();
                    }
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    while (ex.InnerException != null)
                        ex = ex.InnerException;
                    return Error(99, Res.ErrorSave + ": " + ex.Message);
                }
            }
            result.Code = 0;
            result.Text = successText;
            if (app != null)
            {
                result.Id = app.Id;
                if (notification.HasValue)
                    ctx.uspGenerateUserNotifications(app.refPerson, (int)notification.Value, app.Id, string.Empty);
            }
            return result;
        }

        #endregion
    }
}
