using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Threading.Tasks;
using Brabenia.TimeCard.AbsenceApplication;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Models;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The stored procedures and functions of the absence and correction applications, and the
    /// supervisor model they are decided by: the levels (tblSUPERVISOR) of the person's application
    /// group, else of the person's time-recording profile, each naming a person, the leaders of a
    /// group or department, or (a department level without one) the leaders of the person's
    /// department. A level decides in the order of its ValidationQueueNo; application groups keep
    /// the levels of absence applications as 0 to 2 and those of correction applications as 3 to 5.
    /// </summary>
    public partial class TIMECARDEntities
    {
        /// <summary>
        /// The supervisor levels that decide the applications of the person on the day, lowest
        /// first: those of the person's application group (for corrections its levels 3 to 5, the
        /// levels 0 to 2 when it has none of those), else those of the time-recording profile given
        /// (trecProfileId above 0) or of the person's profile on the day.
        /// </summary>
        public List<tblSUPERVISOR> GetSupervisorLevels(int personId, DateTime day, bool corrApp, int trecProfileId = 0)
        {
            int? applGroup = ltblPERSON_APPLICATIONGROUPS.Where(t => t.refPerson == personId).Select(t => (int?)t.refGroup).FirstOrDefault();
            if (applGroup != null)
            {
                var levels = tblSUPERVISOR.Where(t => t.refApplGroup == applGroup).ToList();
                var corrLevels = levels.Where(t => t.ValidationQueueNo >= 3 && t.ValidationQueueNo <= 5).ToList();
                var absLevels = levels.Where(t => t.ValidationQueueNo >= 0 && t.ValidationQueueNo <= 2).ToList();
                return (corrApp && corrLevels.Any() ? corrLevels : absLevels).OrderBy(t => t.ValidationQueueNo).ToList();
            }
            tblTREC_PROFILE profile = trecProfileId > 0 ? tblTREC_PROFILE.Find(trecProfileId) : null;
            if (profile == null)
            {
                var person = tblPERSON.Find(personId);
                profile = person == null ? null : DbHelper.GetTRecProfile(this, person, day);
            }
            return profile == null ? new List<tblSUPERVISOR>() : profile.tblSUPERVISOR.OrderBy(t => t.ValidationQueueNo).ToList();
        }

        /// <summary>
        /// The persons a supervisor level names for the person on the day: its person, or the
        /// leaders of its group or department; a department level without a department names the
        /// leaders of the person's department.
        /// </summary>
        public List<int> GetSupervisorsOfLevel(tblSUPERVISOR level, int personId, DateTime day)
        {
            if (level.eType == 3)
                return level.refPerson.HasValue ? new List<int> { level.refPerson.Value } : new List<int>();
            DateTime date = day.Date;
            int? group = level.refGroup;
            if (group == null && level.eType == 1)
                group = ltblPERSON_GROUPS.Where(t => t.refPerson == personId && t.tblGROUP.Department && !t.Leader && !t.IsDefault && t.ValidFrom <= date && (t.ValidTo == null || t.ValidTo >= date))
                    .OrderByDescending(t => t.ValidFrom).Select(t => (int?)t.refGroup).FirstOrDefault();
            if (group == null)
                return new List<int>();
            return ltblPERSON_GROUPS.Where(t => t.refGroup == group && t.Leader && t.ValidFrom <= date && (t.ValidTo == null || t.ValidTo >= date))
                .Select(t => t.refPerson).Distinct().ToList();
        }

        /// <summary>
        /// The queue (0 to 2) a supervisor level decides at.
        /// </summary>
        public static int QueueOf(tblSUPERVISOR level)
        {
            return level.ValidationQueueNo % 3;
        }

        /// <summary>
        /// The levels (tblSUPERVISOR.Id) at which the supervisor decides the applications of the
        /// person today (corrApp: correction applications), the levels of the time-recording
        /// profile trecProfileId when the person belongs to no application group.
        /// </summary>
        public virtual ObjectResult<int?> uspGetSupervisorFrom(int supervisorId, int trecProfileId, int personId, bool corrApp)
        {
            DateTime today = DateTime.Today;
            return new ObjectResultList<int?>(GetSupervisorLevels(personId, today, corrApp, trecProfileId)
                .Where(t => GetSupervisorsOfLevel(t, personId, today).Contains(supervisorId)).Select(t => (int?)t.Id));
        }

        /// <summary>
        /// The supervisors who decide the absence applications of the person today, each with the
        /// queue of the level and the supervisor's name.
        /// </summary>
        public virtual IQueryable<fctGetAllSupervisorsForPersonWithNames_Result> fctGetAllSupervisorsForPersonWithNames(int personId)
        {
            DateTime today = DateTime.Today;
            var rows = new List<fctGetAllSupervisorsForPersonWithNames_Result>();
            foreach (var level in GetSupervisorLevels(personId, today, false))
            {
                foreach (int supervisor in GetSupervisorsOfLevel(level, personId, today))
                {
                    var name = tblPERSON.Where(t => t.Id == supervisor).Select(t => new { t.Firstname, t.Surname }).FirstOrDefault();
                    if (name != null)
                        rows.Add(new fctGetAllSupervisorsForPersonWithNames_Result { queueNo = QueueOf(level), refSupervisor = supervisor, SupervisorFirstname = name.Firstname, SupervisorSurname = name.Surname });
                }
            }
            return rows.AsQueryable();
        }

        /// <summary>
        /// The persons the message profile tells of the application of the person in the category
        /// (ltblPERSON_MESSAGEPROFILE.Category): the applicant and the supervisors who decide the
        /// person's applications. Message profiles hold no recipients of their own in this
        /// database, so an existing profile tells these persons and a missing one no one.
        /// </summary>
        public virtual IQueryable<fctGetRecieverIds_Result> fctGetRecieverIds(int messageProfile, int personId, int category, int? applicationId)
        {
            var ids = new List<int>();
            if (tblMESSAGEPROFILE.Any(t => t.Id == messageProfile))
            {
                DateTime today = DateTime.Today;
                bool corrApp = category >= 6 && category <= 9;
                ids.Add(personId);
                foreach (var level in GetSupervisorLevels(personId, today, corrApp))
                    ids.AddRange(GetSupervisorsOfLevel(level, personId, today));
            }
            return ids.Distinct().Select(t => new fctGetRecieverIds_Result { ids = t }).AsQueryable();
        }

        /// <summary>
        /// Notifies of a step of an application (the event, see NotificationType) of the person:
        /// a notification of the day the application concerns (today for other objects), naming the
        /// object (objectId) and the text, when the event is enabled (see uspAddNotification). A sick
        /// note (13, objectId its report) or a certificate's state (14) tells of its first day.
        /// </summary>
        public virtual void uspGenerateUserNotifications(int personId, int eventType, int objectId, string text)
        {
            DateTime? day = null;
            if (eventType >= (int)NotificationType.CARD_CHANGED && eventType <= (int)NotificationType.CARD_CHANGING_FORWARDED)
                day = tblCORRAPP.Where(t => t.Id == objectId).Select(t => (DateTime?)t.BalanceDate).FirstOrDefault();
            else if (eventType >= (int)NotificationType.ABSAPP_CREATED && eventType <= (int)NotificationType.ABSAPP_CHANGED)
                day = tblABSAPP.Where(t => t.Id == objectId).Select(t => (DateTime?)t.Begin).FirstOrDefault();
            else if (eventType == 13)
                day = ltblILLNESS_MESSAGE.Where(t => t.Id == objectId).Select(t => t.From).FirstOrDefault();
            else if (eventType == 14)
                day = ltblILLNESS_STATE.Where(t => t.Id == objectId).Select(t => t.From ?? t.To).FirstOrDefault();
            string name = tblNOTIFICATION_EVENT.Where(t => t.eType == eventType).Select(t => t.Name).FirstOrDefault();
            string message = name + " (Nr. " + objectId + ")" + (string.IsNullOrEmpty(text) ? string.Empty : ": " + text);
            uspAddNotification(eventType, personId, day ?? DateTime.Today, message, objectId.ToString());
        }

        /// <summary>
        /// The days an absence application of the person books from from to to: the days of the
        /// weekdays in weekMask (bit 1 &lt;&lt; DayOfWeek) on which the person has a working day
        /// (days off only with onLeisureTime, whole holidays only with onHolidays), each for
        /// durationSec seconds when given, else for factor hundredths of a percent of the working
        /// day (half or the whole day at 5000 and 10000; 0 or less is the whole day).
        /// </summary>
        public virtual uspGenerateAbsAppBookings_Result[] uspGenerateAbsAppBookings(int personId, int absenceId, DateTime from, DateTime to, int weekMask, int durationSec, int factor, bool onHolidays, bool onLeisureTime)
        {
            var days = new List<uspGenerateAbsAppBookings_Result>();
            var person = tblPERSON.Find(personId);
            if (person == null || to.Date < from.Date || (to.Date - from.Date).TotalDays > 366)
                return days.ToArray();
            for (DateTime day = from.Date; day <= to.Date; day = day.AddDays(1))
            {
                if ((weekMask & (1 << (int)day.DayOfWeek)) == 0)
                    continue;
                var profile = GetDayProfile(person, day);
                if (profile.WorkingDayTime == 0 && !onLeisureTime)
                    continue;
                if (profile.Holiday != null && profile.Holiday.Percent >= 100 && !onHolidays)
                    continue;
                var booking = new uspGenerateAbsAppBookings_Result { BookingTime = day.AddHours(18).AddSeconds(-1) };
                if (durationSec > 0)
                {
                    booking.eDurationState = (int)AbsAppDurationState.AbsoluteTime;
                    booking.Duration = durationSec;
                }
                else if (factor <= 0 || factor >= 10000)
                    booking.eDurationState = (int)AbsAppDurationState.FullWorkingDay;
                else if (factor == 5000)
                    booking.eDurationState = (int)AbsAppDurationState.HalfWorkingDay;
                else
                {
                    booking.eDurationState = (int)AbsAppDurationState.Factor;
                    booking.Duration = factor / 100;
                }
                days.Add(booking);
            }
            return days.ToArray();
        }

        /// <summary>
        /// How an absence booking keeps a day an application books (see BookingDuration).
        /// </summary>
        public static BookingDuration ToBookingDuration(int absAppDurationState)
        {
            switch ((AbsAppDurationState)absAppDurationState)
            {
                case AbsAppDurationState.AbsoluteTime: return BookingDuration.Minute;
                case AbsAppDurationState.Factor: return BookingDuration.Percent;
                case AbsAppDurationState.HalfWorkingDay: return BookingDuration.HalfDay;
                default: return BookingDuration.WholeDay;
            }
        }

        /// <summary>
        /// The share of the working day (1 the whole day) an absence booking takes.
        /// </summary>
        public static double ShareOfDay(tblABSENCE_BOOKING absence, int workingDayTime)
        {
            switch ((BookingDuration)absence.eDurationState)
            {
                case BookingDuration.HalfDay: return 0.5;
                case BookingDuration.Percent: return absence.Duration / 100.0;
                case BookingDuration.Minute: return workingDayTime > 0 ? (double)absence.Duration / workingDayTime : 1;
                default: return 1;
            }
        }
    }
}
