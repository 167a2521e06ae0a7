using System;
using System.Data.Entity.Core.Objects;
using System.Linq;
using Brabenia.TimeCard.WebServer.Models;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The stored procedures of the access control: who may pass an entrance when, alarms, and
    /// the access control's settings.
    /// </summary>
    public partial class TIMECARDEntities
    {
        /// <summary>
        /// Whether the person may pass the entrance at the time (accessAllowed: output, 1 or 0):
        /// so an access profile of a group the person is a member of then (not as leader, nor by
        /// the time-recording profile's default membership) whose entrance group holds the entrance
        /// and whose permission group holds an access permission in force at that time (see
        /// PermissionApplies). With book, the attempt is recorded in the access log (tblAC_BOOKING:
        /// 0 allowed, 1 refused).
        /// </summary>
        public virtual void uspHasAccessForPerson(int accessId, int personId, DateTime date, bool book, ObjectParameter accessAllowed)
        {
            var groups = ltblPERSON_GROUPS.Where(t => t.refPerson == personId && !t.IsDefault && !t.Leader && t.ValidFrom <= date && (t.ValidTo == null || t.ValidTo >= date.Date))
                .Select(t => (int?)t.refGroup);
            var permissions = ltblAC_PROFILE.Where(t => groups.Contains(t.refGroup) && t.tblAC_ACCESSGROUP.tblAC_ACCESS.Any(a => a.Id == accessId))
                .SelectMany(t => t.tblAC_PERMISSIONGROUP.tblAC_PERMISSION).Where(p => p.eTimeIntervalType == (int)AccessDataType.OpenTime).Distinct().ToList();
            bool allowed = permissions.Any(p => PermissionApplies(p, date));
            accessAllowed.Value = allowed ? 1 : 0;
            if (book)
            {
                tblAC_BOOKING.Add(new tblAC_BOOKING
                {
                    BookingTime = date,
                    refAcAccess = accessId,
                    refPerson = personId,
                    eReason = (byte)(allowed ? AC_BOOKING_eReason.ALLOWED : AC_BOOKING_eReason.REFUSED),
                });
                SaveChanges();
            }
        }

        /// <summary>
        /// Whether an allowed permission is in force at the time: within Begin and End, within the
        /// times of day From and To (both included), on its days (daily; on the weekdays of the
        /// mask; monthly or yearly on Begin's day, and month), and with a holiday profile not on
        /// one of its holidays.
        /// </summary>
        private bool PermissionApplies(tblAC_PERMISSION permission, DateTime time)
        {
            if (!permission.Allowed || time < permission.Begin || (permission.End.HasValue && time > permission.End.Value)
                || time.TimeOfDay < permission.From || time.TimeOfDay > permission.To)
                return false;
            bool onDay;
            switch (permission.Iteration)
            {
                case 1: onDay = true; break;
                case 2: onDay = ((WeekDayMask)permission.WeekDayMask).HasFlag((WeekDayMask)(1 << (int)time.DayOfWeek)); break;
                case 3: onDay = time.Day == permission.Begin.Day; break;
                case 4: onDay = time.Day == permission.Begin.Day && time.Month == permission.Begin.Month; break;
                default: onDay = false; break;
            }
            if (!onDay || !permission.refHolidayProfile.HasValue)
                return onDay;
            DateTime day = time.Date;
            int profile = permission.refHolidayProfile.Value;
            return !tblHOLIDAY.Any(t => t.refHolidayProfile == profile && t.CalendarDate == day && t.eType != (byte)Global.HolidayType.WorkingDay);
        }

        /// <summary>
        /// Raises an alarm of the access control at the entrance: it is recorded (tblAC_ALARM) for
        /// the channel named.
        /// </summary>
        public virtual void uspGenerateACAlaram(int accessId, int personId, string accessKey, DateTime time, int reason, int channel)
        {
            tblAC_ALARM.Add(new tblAC_ALARM
            {
                refAcAccess = tblAC_ACCESS.Any(t => t.Id == accessId) ? accessId : (int?)null,
                refPerson = personId > 0 ? personId : (int?)null,
                AccessKey = accessKey,
                AlarmTime = time,
                eReason = reason,
                eChannel = channel,
            });
            SaveChanges();
        }

        /// <summary>
        /// The time of day the terminals fetch the access data daily.
        /// </summary>
        public virtual void uspSetZuKoUpdateTime(DateTime time)
        {
            ZuKoSetting(t => t.ZukoUpdateTime).TimestampValue = time;
            SaveChanges();
        }

        /// <summary>
        /// Whether a locked key raises an alarm.
        /// </summary>
        public virtual void uspSetZuKoLockedKey(bool alarm)
        {
            ZuKoSetting(t => t.ZukoAlarmLockedKey).BooleanValue = alarm;
            SaveChanges();
        }

        /// <summary>
        /// After how many refused accesses an alarm is raised (0: none).
        /// </summary>
        public virtual void uspSetZuKoInvalidAccess(int count)
        {
            ZuKoSetting(t => t.ZukoAlarmInvalidAccess).IntValue = count;
            SaveChanges();
        }

        /// <summary>
        /// Whether access data a terminal did not fetch raise an alarm.
        /// </summary>
        public virtual void uspSetZuKoNotTransmitted(bool alarm)
        {
            ZuKoSetting(t => t.ZukoAlarmNotTransmitted).BooleanValue = alarm;
            SaveChanges();
        }

        /// <summary>
        /// The message profile alarms are sent to (-1: none).
        /// </summary>
        public virtual void uspSetZuKoMessageProfile(int messageProfile)
        {
            ZuKoSetting(t => t.ZukoAlarmMessageProfile).IntValue = messageProfile;
            SaveChanges();
        }

        private tblSETTINGS ZuKoSetting(Func<viewSettingsKeyname, string> key)
        {
            string name = key(viewSettingsKeyname.AsNoTracking().First());
            var setting = tblSETTINGS.FirstOrDefault(t => t.Key == name);
            if (setting == null)
                tblSETTINGS.Add(setting = new tblSETTINGS { Key = name });
            return setting;
        }
    }
}
