using System;
using System.Collections.Generic;
using System.Data.Entity.Validation;
using System.Linq;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Models;

namespace Brabenia.TimeCard.WebServer.Data.Models
{
    /// <summary>
    /// Lookups and saving that the pages share.
    /// </summary>
    public static partial class DbHelper
    {
        /// <summary>
        /// The person the signed-in user works as: the represented person while acting as deputy,
        /// else the user's own person; 0 when no user is signed in.
        /// </summary>
        public static int GetCurrentPersonId(this ContextTIMECARD ctx)
        {
            var login = ctx.viewLOGINDATA.FirstOrDefault();
            return login == null ? 0 : login.PersonDeputyId ?? login.PersonId;
        }

        /// <summary>
        /// "Surname, Firstname" of the current person.
        /// </summary>
        public static string GetCurrentPersonName(this ContextTIMECARD ctx)
        {
            int personId = GetCurrentPersonId(ctx);
            var person = ctx.tblPERSON.Where(t => t.Id == personId).Select(t => new { t.Surname, t.Firstname }).FirstOrDefault();
            return person == null ? string.Empty : person.Surname + ", " + person.Firstname;
        }

        /// <summary>
        /// True when the user of the person is locked (tblUSER.Locked): the person's data may not be
        /// changed. Failed sign-ins lock only the sign-in (tblUSER.FailedLogins).
        /// </summary>
        public static bool IsUserLocked(ContextTIMECARD ctx, int personId)
        {
            return ctx.tblUSER.Any(t => t.refPerson == personId && t.Locked);
        }

        /// <summary>
        /// Saves the context's changes. On failure the result gets code 99 and the error text,
        /// followed by the cause when showCause is set. useDatabaseOmitColumnsHack asked SQL Server
        /// to leave out the columns it fills itself; SQLite needs nothing of the kind. Also called as
        /// a method of the context, as GetDepartment is.
        /// </summary>
        public static bool SaveChanges(this ContextTIMECARD ctx, ErrorResultView result, string errorText, bool showCause = false, bool useDatabaseOmitColumnsHack = false)
        {
            try
            {
                ctx.SaveChanges();
                return true;
            }
            catch (Exception ex)
            {
                result.Code = 99;
                result.Text = errorText;
                if (showCause)
                {
                    Exception cause = ex;
                    while (cause.InnerException != null)
                        cause = cause.InnerException;
                    string detail = ex is DbEntityValidationException validation
                        ? string.Join("; ", validation.EntityValidationErrors.SelectMany(t => t.ValidationErrors).Select(t => t.PropertyName + ": " + t.ErrorMessage))
                        : cause.Message;
                    result.Text += ": " + detail;
                }
                return false;
            }
        }

        /// <summary>
        /// Saves the context's changes as SaveChanges does; with logOnly the cause of a failure goes
        /// only to the log, not into the result.
        /// </summary>
        public static System.Threading.Tasks.Task<bool> SaveChangesAsync(this ContextTIMECARD ctx, ErrorResultView result, string errorText, bool logOnly = false)
        {
            bool saved = SaveChanges(ctx, result, errorText, true);
            if (!saved)
            {
                NLog.LogManager.GetLogger(nameof(DbHelper)).Error(result.Text);
                if (logOnly)
                    result.Text = errorText;
            }
            return System.Threading.Tasks.Task.FromResult(saved);
        }
    

        /// <summary>
        /// The persons whose data the user may see or change, from the two rights the caller holds
        /// (the pages name them in either order: the right to the own or the led persons' entries,
        /// and the right to everyone's): all persons with both; with one, the user and the persons
        /// in the groups and departments the user leads today; with none, the user alone when post
        /// is set.
        /// </summary>
        public static List<int> GetAllowedPersons(ContextTIMECARD ctx, bool first, bool second, bool post = true)
        {
            if (first && second)
                return ctx.tblPERSON.Select(t => t.Id).ToList();
            var persons = new List<int>();
            int self = GetCurrentPersonId(ctx);
            if (self <= 0)
                return persons;
            if (first || second || post)
                persons.Add(self);
            if (first || second)
            {
                DateTime today = DateTime.Today;
                var led = ctx.ltblPERSON_GROUPS.Where(t => t.refPerson == self && t.Leader && t.ValidFrom <= today && (t.ValidTo == null || t.ValidTo >= today)).Select(t => t.refGroup);
                persons.AddRange(ctx.ltblPERSON_GROUPS.Where(t => led.Contains(t.refGroup) && !t.Leader && t.ValidFrom <= today && (t.ValidTo == null || t.ValidTo >= today))
                    .Select(t => t.refPerson).Distinct().ToList().Where(t => t != self));
            }
            return persons;
        }

        /// <summary>
        /// The department of the person on the day (0 and an empty name when none).
        /// </summary>
        public static int GetDepartment(this ContextTIMECARD ctx, int personId, DateTime date, out string name)
        {
            DateTime day = date.Date;
            var department = ctx.ltblPERSON_GROUPS.Where(t => t.refPerson == personId && t.tblGROUP.Department && !t.Leader && !t.IsDefault && t.ValidFrom <= day && (t.ValidTo == null || t.ValidTo >= day))
                .OrderByDescending(t => t.ValidFrom).Select(t => new { t.refGroup, t.tblGROUP.Name }).FirstOrDefault();
            name = department?.Name ?? string.Empty;
            return department?.refGroup ?? 0;
        }

        /// <summary>
        /// The personal number of the person as text: the alphanumeric one, else the number.
        /// </summary>
        public static string GetPersonalNoString(ContextTIMECARD ctx, int personId)
        {
            var person = ctx.tblPERSON.Where(t => t.Id == personId).Select(t => new { t.PersonalNoAlpha, t.PersonalNo }).FirstOrDefault();
            if (person == null)
                return string.Empty;
            return !string.IsNullOrEmpty(person.PersonalNoAlpha) ? person.PersonalNoAlpha : person.PersonalNo?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// The holiday profile new persons get (setting KeyDefaultHolidayProfile; 1 when not set).
        /// </summary>
        public static int GetDefaultHolidayProfile(TIMECARDEntities ctx)
        {
            string key = ctx.viewSettingsKeyname.Select(t => t.KeyDefaultHolidayProfile).FirstOrDefault();
            return ctx.tblSETTINGS.Where(t => t.Key == key).Select(t => t.IntValue).FirstOrDefault() ?? 1;
        }

        /// <summary>
        /// "Surname, Firstname" of the person who signed in with the user name at that time (the
        /// user name itself when no person had it).
        /// </summary>
        public static string GetUserName(ContextTIMECARD ctx, string userName, DateTime time)
        {
            int? personId = ctx.tblUSER_HISTORY.Where(t => t.UserName == userName && (t.ValidFrom == null || t.ValidFrom <= time) && (t.ValidTo == null || t.ValidTo >= time))
                .Select(t => (int?)t.tblUSER.refPerson).FirstOrDefault()
                ?? ctx.tblUSER.Where(t => t.UserName == userName).Select(t => (int?)t.refPerson).FirstOrDefault();
            var person = ctx.tblPERSON.Where(t => t.Id == personId).Select(t => new { t.Surname, t.Firstname }).FirstOrDefault();
            return person == null ? userName : person.Surname + ", " + person.Firstname;
        }

        /// <summary>
        /// "Surname, Firstname" of the person; empty when there is none.
        /// </summary>
        public static string GetPersonName(ContextTIMECARD ctx, int personId)
        {
            var person = ctx.tblPERSON.Where(t => t.Id == personId).Select(t => new { t.Surname, t.Firstname }).FirstOrDefault();
            return person == null ? string.Empty : person.Surname + ", " + person.Firstname;
        }

        /// <summary>
        /// The text of a notification, with HTML line breaks when html is set.
        /// </summary>
        public static string GetNotificationText(TIMECARDEntities db, tblNOTIFICATION notification, bool html)
        {
            return db.GetNotificationText(notification, html);
        }

        /// <summary>
        /// The schedule of the task in force on the day for the time-recording profile: the one
        /// that begins last on or before the day and has not ended before it, the one created last
        /// among equals.
        /// </summary>
        public static tblSCHEDULE GetLastCreatedSchedule(TIMECARDEntities db, int trecProfileId, DateTime date, byte scheduleTask)
        {
            DateTime day = date.Date;
            return db.tblSCHEDULE.Where(s => s.refTRecProfile == trecProfileId && s.eScheduleTask == scheduleTask && s.ValidFrom <= date && (s.ValidTo == null || s.ValidTo >= day))
                .OrderByDescending(s => s.ValidFrom).ThenByDescending(s => s.Created).ThenByDescending(s => s.Id).FirstOrDefault();
        }

        /// <summary>
        /// The working profile schedule in force on the day for the time-recording profile.
        /// </summary>
        public static tblSCHEDULE GetLastCreatedSchedule(TIMECARDEntities db, int trecProfileId, DateTime date)
        {
            return GetLastCreatedSchedule(db, trecProfileId, date, ScheduleTask.WorkingProfile);
        }

        /// <summary>
        /// The time-recording profile the person has on the day: the personal one, else the one of
        /// the person's default group.
        /// </summary>
        public static tblTREC_PROFILE GetTRecProfile(TIMECARDEntities db, tblPERSON person, DateTime date)
        {
            return db.GetPersonalTrecProfileFirstOrDefault(person, date) ?? db.GetGroupTrecProfileFirstOrDefault(person, date);
        }
    }
}
