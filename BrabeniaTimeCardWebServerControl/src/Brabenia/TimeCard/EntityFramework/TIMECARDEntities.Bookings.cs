using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Globalization;
using System.Linq;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Models;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The stored procedures and functions of bookings and absences, and the daily balance
    /// calculation: for each day of a person, the target time of the day's working profile (none on
    /// a day off, less the holidays of the holiday profile), the time present from the come and go
    /// bookings within the day's evaluation span less the break rules, the time the absences credit,
    /// and the balance carried from day to day.
    /// </summary>
    public partial class TIMECARDEntities
    {
        /// <summary>
        /// The kinds of booking that begin and end a time present.
        /// </summary>
        private static readonly int[] comeTypes = { (int)BookingType.Coming, (int)BookingType.PresentReason, (int)BookingType.SystemgeneratedComing, (int)BOOKINGTYPE.AccessPrivate };
        private static readonly int[] goTypes = { (int)BookingType.Going, (int)BookingType.GoingWithReason, (int)BookingType.SystemgeneratedGoing };

        /// <summary>
        /// Calculates the daily balances of the person anew for the days from to to (within the
        /// person's employment), and carries the balance on to the days after them.
        /// </summary>
        private void CalculateDailyBalance(int personId, DateTime from, DateTime to)
        {
            DateTime first = from.Date, last = to.Date;
            var person = tblPERSON.Find(personId);
            var employee = tblEMPLOYEE.AsNoTracking().FirstOrDefault(t => t.refPerson == personId);
            foreach (var stale in tblDAILY_BALANCE.Where(t => t.refPerson == personId && t.BalanceDate >= first && t.BalanceDate <= last).ToList())
                tblDAILY_BALANCE.Remove(stale);
            if (person == null || employee == null)
            {
                SaveChanges();
                return;
            }

            DateTime begin = first < employee.RecordingBegin.Date ? employee.RecordingBegin.Date : first;
            DateTime end = employee.DateOfTermination.HasValue && employee.DateOfTermination.Value.Date < last ? employee.DateOfTermination.Value.Date : last;
            int total = tblDAILY_BALANCE.Where(t => t.refPerson == personId && t.BalanceDate < begin).OrderByDescending(t => t.BalanceDate).Select(t => (int?)t.TotalBalance).FirstOrDefault() ?? 0;
            DateTime loadFrom = begin.AddDays(-1), loadTo = end.AddDays(2);
            var bookings = tblBOOKING.Where(t => t.refPerson == personId && t.BookingTime >= loadFrom && t.BookingTime < loadTo)
                .Include(t => t.tblABSENCE_BOOKING).Include(t => t.tblBOOKING_EVAL).OrderBy(t => t.BookingTime).ToList();

            DateTime now = DateTime.Now;
            var trecProfiles = new HashSet<int>();
            for (DateTime day = begin; day <= end; day = day.AddDays(1))
            {
                var profile = GetDayProfile(person, day);
                if (profile.TrecProfile != null)
                    trecProfiles.Add(profile.TrecProfile.Id);
                var balance = CalculateDay(person, day, profile, bookings);
                total += balance.Balance;
                balance.TotalBalance = total;
                balance.Calculated = now;
                tblDAILY_BALANCE.Add(balance);
            }
            foreach (var later in tblDAILY_BALANCE.Where(t => t.refPerson == personId && t.BalanceDate > last).OrderBy(t => t.BalanceDate).ToList())
            {
                total += later.Balance;
                later.TotalBalance = total;
            }
            // The person's account of each flexitime calculation in the flexitime schedules of the
            // days calculated, which the month overview lists the days of.
            foreach (int calculation in tblSCHEDULE.Where(s => trecProfiles.Contains(s.refTRecProfile) && s.eScheduleTask == (int)eScheduleTask.CalcFlextime
                                                               && s.ValidFrom <= end && (s.ValidTo == null || s.ValidTo >= begin))
                .SelectMany(s => s.tblSCHEDULE_MULTIPLE).SelectMany(m => m.ltblSCHEDULE_CALCULATION)
                .Where(c => c.tblCALCULATION.eType == (int)eCalculationType.Flexitime).Select(c => c.refCalculation).Distinct().ToList())
            {
                if (!tblCALC_ACCOUNT.Any(t => t.refPerson == personId && t.refCalculation == calculation))
                    tblCALC_ACCOUNT.Add(new tblCALC_ACCOUNT { refPerson = personId, refCalculation = calculation });
            }
            SaveChanges();
        }

        /// <summary>
        /// The time-recording profile, working day and holiday a person has on a day: the day of the working profile in
        /// force (its day begin, BeginAddHours) for the weekday and its target time, the holiday of
        /// the holiday profile in force, and the target time they leave (in seconds).
        /// </summary>
        public sealed class DayProfile
        {
            public tblTREC_PROFILE TrecProfile;
            public tblWORKING_PROFILE WorkingProfile;
            public tblWORKING_DAY WorkingDay;
            public tblHOLIDAY Holiday;
            public DateTime Begin;
            public int WorkingDayTime;
            public int TargetTime;
        }

        /// <summary>
        /// The working profile day and holiday of the person on the day. No working day for the
        /// weekday, or a day off, has no target time; a holiday takes its percentage off it (a
        /// holiday of type 5 is a working day).
        /// </summary>
        public DayProfile GetDayProfile(tblPERSON person, DateTime day)
        {
            var result = new DayProfile { Begin = day.Date };
            var trecProfile = result.TrecProfile = DbHelper.GetTRecProfile(this, person, day.Date);
            if (trecProfile == null)
                return result;
            result.WorkingProfile = DbHelper.GetLastCreatedSchedule(this, trecProfile.Id, day.Date, ScheduleTask.WorkingProfile)?.tblWORKING_PROFILE.FirstOrDefault();
            var holidayProfile = DbHelper.GetLastCreatedSchedule(this, trecProfile.Id, day.Date, ScheduleTask.HolidayProfile)?.tblHOLIDAY_PROFILE.FirstOrDefault();
            if (result.WorkingProfile != null)
            {
                result.Begin = day.Date.AddHours(result.WorkingProfile.BeginAddHours);
                int weekDay = 1 << (int)day.DayOfWeek;
                result.WorkingDay = result.WorkingProfile.tblWORKING_DAY.FirstOrDefault(t => (t.WeekDayMask & weekDay) != 0);
                if (result.WorkingDay != null && !result.WorkingDay.IsDayOff)
                    result.WorkingDayTime = (int)result.WorkingDay.TargetTime.TotalSeconds;
            }
            result.TargetTime = result.WorkingDayTime;
            result.Holiday = holidayProfile?.tblHOLIDAY.FirstOrDefault(t => t.CalendarDate == day.Date && t.eType != (byte)Global.HolidayType.WorkingDay);
            if (result.Holiday != null)
                result.TargetTime = result.WorkingDayTime * (100 - result.Holiday.Percent) / 100;
            return result;
        }

        /// <summary>
        /// The time absences credit on a day: a whole day, half a day or a percentage of the working
        /// day's target time, together at most the target time the holidays leave, and durations as
        /// they are (in seconds).
        /// </summary>
        public static int AbsenceTime(IEnumerable<tblABSENCE_BOOKING> absences, DayProfile profile)
        {
            int share = 0, duration = 0;
            foreach (var absence in absences)
            {
                switch ((BookingDuration)absence.eDurationState)
                {
                    case BookingDuration.WholeDay: share += profile.WorkingDayTime; break;
                    case BookingDuration.HalfDay: share += profile.WorkingDayTime / 2; break;
                    case BookingDuration.Percent: share += profile.WorkingDayTime * absence.Duration / 100; break;
                    case BookingDuration.Minute: duration += absence.Duration; break;
                }
            }
            return Math.Min(share, profile.TargetTime) + duration;
        }

        /// <summary>
        /// The balance of one day, with its working day and holiday, from the person's bookings around it.
        /// </summary>
        private tblDAILY_BALANCE CalculateDay(tblPERSON person, DateTime day, DayProfile profile, List<tblBOOKING> bookings)
        {
            DateTime dayEnd = profile.Begin.AddDays(1);
            var dayBookings = bookings.Where(t => t.BookingTime >= profile.Begin && t.BookingTime < dayEnd).ToList();

            // The span of the day whose bookings count: the day's own (a rule booking), else the
            // evaluated range of the working day, else the whole day; from the day's begin.
            TimeSpan? spanFrom = null, spanTo = null;
            var rule = dayBookings.FirstOrDefault(t => t.eType == (int)BookingType.NoEvaluation);
            if (rule != null)
            {
                spanFrom = rule.tblBOOKING_EVAL.FirstOrDefault()?.From;
                spanTo = rule.tblBOOKING_EVAL.FirstOrDefault()?.To;
            }
            else if (profile.WorkingDay?.tblRANGETIME.FirstOrDefault(t => t.eType == 1) is tblRANGETIME range)
            {
                spanFrom = range.From;
                spanTo = range.To;
            }
            DateTime spanStart = profile.Begin + (spanFrom ?? TimeSpan.Zero), spanEnd = spanTo.HasValue ? profile.Begin + spanTo.Value : dayEnd;

            // Present from a come to the next go; after a go with a reason that counts as working
            // time, until the next come.
            var present = new List<Tuple<DateTime, DateTime>>();
            DateTime? since = null;
            foreach (var booking in dayBookings)
            {
                if (comeTypes.Contains(booking.eType))
                {
                    if (since == null)
                        since = booking.BookingTime;
                }
                else if (goTypes.Contains(booking.eType))
                {
                    if (since != null)
                        present.Add(Tuple.Create(since.Value, booking.BookingTime));
                    since = booking.eType == (int)BookingType.GoingWithReason && booking.tblABSENCE_BOOKING.Any(t => t.IsWorkingTime) ? booking.BookingTime : (DateTime?)null;
                }
            }
            present = present.Select(t => Tuple.Create(t.Item1 < spanStart ? spanStart : t.Item1, t.Item2 > spanEnd ? spanEnd : t.Item2)).Where(t => t.Item2 > t.Item1).ToList();
            int presentTime = (int)present.Sum(t => (t.Item2 - t.Item1).TotalSeconds);

            int breakTime = 0;
            if (profile.WorkingDay != null && !dayBookings.Any(t => t.eType == (int)BookingType.NoAutomaticBreakAllUsers))
                breakTime = Math.Min(presentTime, BreakTimeOf(profile.WorkingDay, day.Date, present, presentTime));

            // The absences of the calendar day that count as working time.
            int absenceTime = AbsenceTime(bookings.Where(t => t.eType == (int)BookingType.Absence && t.BookingTime.Date == day.Date).SelectMany(t => t.tblABSENCE_BOOKING).Where(t => t.IsWorkingTime), profile);

            int actualTime = presentTime - breakTime;
            return new tblDAILY_BALANCE
            {
                refPerson = person.Id,
                BalanceDate = day.Date,
                refWorkingProfile = profile.WorkingProfile?.Id,
                TargetTime = profile.TargetTime,
                ActualTime = actualTime,
                BreakTime = breakTime,
                AbsenceTime = absenceTime,
                Balance = actualTime + absenceTime - profile.TargetTime,
            };
        }

        /// <summary>
        /// The break time the active break rules of the working day take off the time present (in
        /// seconds): after a working time the longest break of the rules whose time was exceeded,
        /// less the breaks taken between the bookings; a fixed break the time present within it; a
        /// break within an interval its duration, as far as present there, less the breaks taken in
        /// it. Fixed and interval times are times of the day.
        /// </summary>
        private static int BreakTimeOf(tblWORKING_DAY workingDay, DateTime day, List<Tuple<DateTime, DateTime>> present, int presentTime)
        {
            var gaps = present.Zip(present.Skip(1), (a, b) => Tuple.Create(a.Item2, b.Item1)).Where(t => t.Item2 > t.Item1).ToList();
            int breakTime = 0;
            var rules = workingDay.tblBREAKTIME.Where(t => t.Active).ToList();

            var afterWorkingTime = rules.Where(t => t.eType == (int)BreakTime.MinTotTime && presentTime > t.FirstValue.TotalSeconds).Select(t => (int)t.Duration.TotalSeconds).DefaultIfEmpty(0).Max();
            breakTime += Math.Max(0, afterWorkingTime - (int)gaps.Sum(t => (t.Item2 - t.Item1).TotalSeconds));

            foreach (var rule in rules.Where(t => t.eType == (int)BreakTime.FixedBreaktime && t.SecondValue.HasValue))
                breakTime += Overlap(present, day + rule.FirstValue, day + rule.SecondValue.Value);

            foreach (var rule in rules.Where(t => t.eType == (int)BreakTime.Intervall && t.SecondValue.HasValue))
            {
                DateTime from = day + rule.FirstValue, to = day + rule.SecondValue.Value;
                int required = Math.Min((int)rule.Duration.TotalSeconds, Overlap(present, from, to));
                breakTime += Math.Max(0, required - Overlap(gaps, from, to));
            }
            return breakTime;
        }

        /// <summary>
        /// The seconds the spans share with the time from from to to.
        /// </summary>
        private static int Overlap(List<Tuple<DateTime, DateTime>> spans, DateTime from, DateTime to)
        {
            return (int)spans.Select(t => ((t.Item2 < to ? t.Item2 : to) - (t.Item1 > from ? t.Item1 : from)).TotalSeconds).Where(t => t > 0).Sum();
        }

        /// <summary>
        /// Whether the person may book the project on the day: a project restricted to no department
        /// or group, or to one the person belongs to then. bookingType and absenceBookingId name the
        /// booking asked for; they do not change the answer for projects.
        /// </summary>
        public virtual ObjectResult<bool?> uspIsProjectBookingAllowed(int personId, int projectId, int bookingType, int absenceBookingId, DateTime date)
        {
            var groups = PersonGroups(personId, date.Date);
            bool allowed = tblPROJECT.Any(p => p.Id == projectId && (p.tblGROUP.Count == 0 || p.tblGROUP.Any(g => groups.Contains(g.Id))));
            return new ObjectResultList<bool?>(new bool?[] { allowed });
        }

        /// <summary>
        /// Whether the person's leave entitlement in force today is kept in hours.
        /// </summary>
        public virtual ObjectResult<bool?> uspHasHolidayAccountInHours(int personId)
        {
            var person = tblPERSON.Find(personId);
            var trecProfile = person == null ? null : DbHelper.GetTRecProfile(this, person, DateTime.Today);
            var schedule = trecProfile == null ? null : DbHelper.GetLastCreatedSchedule(this, trecProfile.Id, DateTime.Today, ScheduleTask.Holidays);
            bool hours = schedule != null && schedule.ltblSCHEDULE_LEAVE.Any(t => t.eType == (short)LeaveType.Hours);
            return new ObjectResultList<bool?>(new bool?[] { hours });
        }

        /// <summary>
        /// Removes the working profiles set for single days or spans (working profile schedules with
        /// an end) of the person's time-recording profiles that lie within from to to.
        /// </summary>
        public virtual void uspRemoveDailyWorkingProfile(int personId, DateTime from, DateTime to)
        {
            DateTime first = from.Date, last = to.Date;
            foreach (var schedule in tblSCHEDULE.Where(s => s.tblTREC_PROFILE.refPerson == personId && s.eScheduleTask == ScheduleTask.WorkingProfile
                && s.ValidTo != null && s.ValidFrom >= first && s.ValidTo <= last).ToList())
                tblSCHEDULE.Remove(schedule);
            SaveChanges();
        }

        /// <summary>
        /// The personal time-recording profiles of the person in force between from and to.
        /// </summary>
        public virtual ObjectResult<getPersonTRec_Result> getPersonTRec(DateTime from, DateTime to, int personId)
        {
            DateTime first = from.Date, last = to.Date;
            return new ObjectResultList<getPersonTRec_Result>(tblTREC_PROFILE.Where(t => t.refPerson == personId && t.refGroup == null && t.ValidFrom <= last && (t.ValidTo == null || t.ValidTo >= first))
                .OrderBy(t => t.ValidFrom).Select(t => new getPersonTRec_Result { refTRecProfile = t.Id }).ToList());
        }

        /// <summary>
        /// The absences the person may use in the subsystem at the time, with how they may be used.
        /// Absences are not restricted to persons here, so each one is offered.
        /// </summary>
        public virtual IQueryable<fctGetAllowedAbsences_Result> fctGetAllowedAbsences(int? personId, int? subsystem, DateTime? time)
        {
            return tblABSENCE.Select(t => new fctGetAllowedAbsences_Result
            {
                Id = t.Id,
                Name = t.Name,
                eType = t.eType,
                OrderNo = t.OrderNo,
                AllowedAbsApp = t.AllowedAbsApp,
                AllowedAbsBooking = t.AllowedAbsBooking,
                AllowedAbsManual = t.AllowedAbsManual,
            });
        }

        /// <summary>
        /// The days from from to to, on the weekdays given ("Mon, Tue, …") and, unless freeDays, with
        /// a target time, on which an absence of percent hundredths of a percent of the target time
        /// (or minutes, when given) does not fit beside the absences booked or applied for there
        /// already (counted as AbsenceTime counts them): one row a day with the application of the
        /// first of them (0 for an absence booked without application) and "names|date", as the
        /// application pages read it.
        /// </summary>
        public virtual ObjectResult<checkAbsenceIsValid_Result> checkAbsenceIsValid(int personId, DateTime from, DateTime to, bool freeDays, string weekDays, int percent, int minutes)
        {
            var rows = new List<checkAbsenceIsValid_Result>();
            var person = tblPERSON.Find(personId);
            if (person == null)
                return new ObjectResultList<checkAbsenceIsValid_Result>(rows);
            var days = (weekDays ?? string.Empty).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (DateTime day = from.Date; day <= to.Date; day = day.AddDays(1))
            {
                if (!days.Contains(day.ToString("ddd", CultureInfo.InvariantCulture)))
                    continue;
                var profile = GetDayProfile(person, day);
                if (!freeDays && profile.TargetTime == 0)
                    continue;
                DateTime next = day.AddDays(1);
                var booked = tblABSENCE_BOOKING.Where(a => tblBOOKING.Any(b => b.Id == a.refBooking && b.refPerson == personId && (b.eType == (int)BookingType.Absence || b.eType == (int)BookingType.AbsenceRequest) && b.BookingTime >= day && b.BookingTime < next))
                    .Include(a => a.tblABSENCE).Include(a => a.tblABSAPP_BOOKING).ToList();
                if (booked.Count == 0)
                    continue;
                int used = AbsenceTime(booked, profile);
                int asked = minutes > 0 ? minutes * 60 : (int)((long)profile.TargetTime * percent / 10000);
                if (used + asked > profile.TargetTime)
                    rows.Add(new checkAbsenceIsValid_Result { confAbsApp = booked[0].tblABSAPP_BOOKING.Select(t => (int?)t.refAbsApp).FirstOrDefault() ?? 0, confAbsence = string.Join(", ", booked.Select(a => a.tblABSENCE.Name)) + "|" + day.ToString("dd.MM.yyyy") });
            }
            return new ObjectResultList<checkAbsenceIsValid_Result>(rows);
        }
    }
}
