using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The functions of the planner: the persons a user may see under a function, and the days of
    /// the persons' years and months with their working days, holidays and absences (granted
    /// and requested ones).
    /// </summary>
    public partial class TIMECARDEntities
    {
        /// <summary>
        /// A day of a person in the planner: whether the person is employed then, the target time
        /// of the working day (0: a day off), the holiday, the working profile, and the absences.
        /// </summary>
        public sealed class PlannerDay
        {
            public DateTime Date;
            public bool Employed;
            public int WorkingDayTime;
            public tblHOLIDAY Holiday;
            public string WorkingProfile;
            public List<PlannerAbsence> Absences = new List<PlannerAbsence>();

            /// <summary>A working day: employed, with a target time, not a whole holiday.</summary>
            public bool IsWorkingDay => Employed && WorkingDayTime > 0 && (Holiday == null || Holiday.Percent < 100);
        }

        /// <summary>
        /// An absence on a day: its share of the working day, and whether it is only requested.
        /// </summary>
        public sealed class PlannerAbsence
        {
            public tblABSENCE Absence;
            public double Share;
            public bool Requested;
        }

        /// <summary>
        /// The days in the planner and their sums: leave, illness and other absences (shares of
        /// days), working days, and the working days without absence.
        /// </summary>
        public sealed class PlannerSums
        {
            public float Holidays, Ill, Absent, Working, Office;
        }

        /// <summary>
        /// The persons the person's user may see under the function (its number, as the rights
        /// store it): every person with the right to all entries, the user and the persons the user
        /// leads today with the right to the led persons', the user alone with the right to the own
        /// entries or without a right to read; the rights of the elevated profile when elevated.
        /// Hidden persons only with withHidden.
        /// </summary>
        public List<int> GetPersonsVisibleTo(int personId, int function, bool elevated, bool withHidden = false)
        {
            var user = tblUSER.AsNoTracking().FirstOrDefault(t => t.refPerson == personId);
            int? profile = elevated ? user?.refUserProfileElevated : user?.refUserProfile;
            var right = profile == null ? null : ltblUSERPROFILE_FUNCTION.AsNoTracking().FirstOrDefault(t => t.refUserProfile == profile && t.refFunction == function && t.CanSelect == true);
            List<int> persons;
            if (right != null && !right.OnlySelfEntries && !right.OnlyInferiorEntries)
                persons = tblPERSON.Where(t => withHidden || !t.Hidden).Select(t => t.Id).ToList();
            else
            {
                persons = new List<int> { personId };
                if (right != null && right.OnlyInferiorEntries)
                {
                    DateTime today = DateTime.Today;
                    var led = ltblPERSON_GROUPS.Where(t => t.refPerson == personId && t.Leader && t.ValidFrom <= today && (t.ValidTo == null || t.ValidTo >= today)).Select(t => t.refGroup);
                    persons.AddRange(ltblPERSON_GROUPS.Where(t => led.Contains(t.refGroup) && !t.Leader && t.ValidFrom <= today && (t.ValidTo == null || t.ValidTo >= today)
                        && (withHidden || !t.tblPERSON.Hidden)).Select(t => t.refPerson).Distinct().ToList().Where(t => t != personId));
                }
            }
            return persons;
        }

        /// <summary>
        /// The persons the person's user may see under the function (see GetPersonsVisibleTo).
        /// </summary>
        public virtual IQueryable<fctGetAllowedPerson_Result> fctGetAllowedPerson(int personId, int function, bool withHidden, bool elevated)
        {
            return GetPersonsVisibleTo(personId, function, elevated, withHidden).Select(t => new fctGetAllowedPerson_Result { refPerson = t }).AsQueryable();
        }

        /// <summary>
        /// The person's days from first to last in the planner.
        /// </summary>
        public List<PlannerDay> GetPlannerDays(int personId, DateTime first, DateTime last)
        {
            var days = new List<PlannerDay>();
            var person = tblPERSON.Find(personId);
            var employee = tblEMPLOYEE.AsNoTracking().FirstOrDefault(t => t.refPerson == personId);
            DateTime begin = first.Date, end = last.Date.AddDays(1);
            var bookings = tblBOOKING.Where(t => t.refPerson == personId && (t.eType == (int)BookingType.Absence || t.eType == (int)BookingType.AbsenceRequest) && t.BookingTime >= begin && t.BookingTime < end)
                .Include(t => t.tblABSENCE_BOOKING.Select(a => a.tblABSENCE)).ToList();
            for (DateTime day = begin; day < end; day = day.AddDays(1))
            {
                var plannerDay = new PlannerDay
                {
                    Date = day,
                    Employed = person != null && employee != null && day >= employee.RecordingBegin.Date && (employee.DateOfTermination == null || day <= employee.DateOfTermination.Value.Date),
                };
                if (plannerDay.Employed)
                {
                    var profile = GetDayProfile(person, day);
                    plannerDay.WorkingDayTime = profile.WorkingDayTime;
                    plannerDay.Holiday = profile.Holiday;
                    plannerDay.WorkingProfile = profile.WorkingProfile?.Name;
                }
                foreach (var booking in bookings.Where(t => t.BookingTime.Date == day))
                    foreach (var absence in booking.tblABSENCE_BOOKING)
                        plannerDay.Absences.Add(new PlannerAbsence { Absence = absence.tblABSENCE, Share = ShareOfDay(absence, plannerDay.WorkingDayTime), Requested = booking.eType == (int)BookingType.AbsenceRequest });
                days.Add(plannerDay);
            }
            return days;
        }

        /// <summary>
        /// The sums of the days: granted leave, illness and other absences; working days and the
        /// working days less the absences on them.
        /// </summary>
        public static PlannerSums SumPlannerDays(IEnumerable<PlannerDay> days)
        {
            var sums = new PlannerSums();
            foreach (var day in days)
            {
                var granted = day.Absences.Where(t => !t.Requested).ToList();
                sums.Holidays += (float)granted.Where(t => t.Absence.eType == AbsenceType.Leave).Sum(t => t.Share);
                sums.Ill += (float)granted.Where(t => t.Absence.eType == (int)Global.AbsenceType.Illness).Sum(t => t.Share);
                sums.Absent += (float)granted.Where(t => t.Absence.eType != AbsenceType.Leave && t.Absence.eType != (int)Global.AbsenceType.Illness).Sum(t => t.Share);
                if (day.IsWorkingDay)
                {
                    sums.Working++;
                    sums.Office += (float)Math.Max(0, 1 - granted.Sum(t => t.Share));
                }
            }
            return sums;
        }

        /// <summary>
        /// A sum of days as the planner shows it: whole numbers without decimals, else one.
        /// </summary>
        public static string DaysText(float days)
        {
            return (int)days == days ? days.ToString(CultureInfo.CurrentCulture) : days.ToString("F1", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The colour of a calendar day (CSS): its absence's, a holiday's, a day off's; none else.
        /// </summary>
        public static string DayColor(PlannerDay day, int publicHolidayColor)
        {
            var absence = day.Absences.FirstOrDefault();
            if (absence != null)
                return "#" + absence.Absence.RGB.ToString("X6");
            if (!day.Employed)
                return "#C0C0C0";
            if (day.Holiday != null)
                return "#" + publicHolidayColor.ToString("X6");
            return day.WorkingDayTime == 0 ? "#E0E0E0" : string.Empty;
        }

        /// <summary>
        /// The short text of a calendar day: its absences' codes (the calculation code, else the
        /// first two letters of the name; "?" when only requested), else "F" for a holiday.
        /// </summary>
        public string DayCode(PlannerDay day)
        {
            if (day.Absences.Count == 0)
                return day.Employed && day.Holiday != null ? "F" : string.Empty;
            return string.Join("/", day.Absences.Select(t =>
            {
                string code = ltblCALC_EXT_ABSENCE.Where(c => c.refAbsence == t.Absence.Id && c.refCode != null && c.refCode != "").Select(c => c.refCode).FirstOrDefault()
                    ?? (t.Absence.Name ?? string.Empty).Substring(0, Math.Min(2, (t.Absence.Name ?? string.Empty).Length));
                return code + (t.Requested ? "?" : string.Empty);
            }));
        }

        /// <summary>
        /// The names of a day's absences ("(beantragt)" when only requested).
        /// </summary>
        private static string AbsenceInfo(PlannerDay day)
        {
            return string.Join(", ", day.Absences.Select(t => t.Absence.Name + (t.Requested ? " (" + AbsenceApplication.AbsenceApplication.Requested + ")" : string.Empty)));
        }

        private int PublicHolidayColor()
        {
            return tblABSENCE.Where(t => t.eType == AbsenceApplication.AbsenceType.PHOLIDAY).Select(t => t.RGB).FirstOrDefault();
        }

        /// <summary>
        /// The absences the filter leaves: the absence numbers it lists (comma separated); all
        /// without a filter.
        /// </summary>
        private static void FilterAbsences(List<PlannerDay> days, string absFilter)
        {
            if (string.IsNullOrEmpty(absFilter))
                return;
            var ids = absFilter.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(t => int.TryParse(t, out int id) ? id : -1).ToList();
            foreach (var day in days)
                day.Absences.RemoveAll(t => !ids.Contains(t.Absence.Id));
        }

        /// <summary>
        /// Fills the day cells of an absence overview row (Day1 … Day31: DayInfos, DayColors,
        /// CircleData, CircleInfo) from the days.
        /// </summary>
        private static void FillOverviewDays(object row, List<PlannerDay> days, int publicHolidayColor)
        {
            var type = row.GetType();
            for (int i = 0; i < days.Count && i < 31; i++)
            {
                var day = days[i];
                string info = !day.Employed ? "-" : day.Holiday != null ? day.Holiday.Name : day.WorkingDayTime == 0 ? "frei" : string.Empty;
                string background = !day.Employed ? "#C0C0C0" : day.Holiday != null ? "#" + publicHolidayColor.ToString("X6") : day.WorkingDayTime == 0 ? "#E0E0E0" : string.Empty;
                var absence = day.Absences.FirstOrDefault();
                type.GetProperty("Day" + (i + 1) + "DayInfos").SetValue(row, info);
                type.GetProperty("Day" + (i + 1) + "DayColors").SetValue(row, background);
                type.GetProperty("Day" + (i + 1) + "CircleData").SetValue(row, absence == null ? string.Empty : "#" + absence.Absence.RGB.ToString("X6"));
                type.GetProperty("Day" + (i + 1) + "CircleInfo").SetValue(row, AbsenceInfo(day));
            }
        }

        /// <summary>
        /// The months of the person's year in the planner's months-and-days table (see
        /// fctGetScheduleYearData_v2).
        /// </summary>
        public virtual IQueryable<fctGetScheduleYearData_Result> fctGetScheduleYearData(int year, int personId, int currentPersonId, int function, bool elevated)
        {
            return fctGetScheduleYearData_v2(year, personId, currentPersonId, function, elevated);
        }

        /// <summary>
        /// The twelve months of the person's year: the person, department, working profile, the
        /// sums of the month and each day's code and colour; none when the current person may not
        /// see the person under the function.
        /// </summary>
        public virtual IQueryable<fctGetScheduleYearData_Result> fctGetScheduleYearData_v2(int year, int personId, int currentPersonId, int function, bool elevated)
        {
            var rows = new List<fctGetScheduleYearData_Result>();
            var person = tblPERSON.Find(personId);
            if (person == null || !GetPersonsVisibleTo(currentPersonId, function, elevated, true).Contains(personId))
                return rows.AsQueryable();
            int publicHolidayColor = PublicHolidayColor();
            var days = GetPlannerDays(personId, new DateTime(year, 1, 1), new DateTime(year, 12, 31));
            var type = typeof(fctGetScheduleYearData_Result);
            for (int month = 1; month <= 12; month++)
            {
                var monthDays = days.Where(t => t.Date.Month == month).ToList();
                var sums = SumPlannerDays(monthDays);
                DateTime first = new DateTime(year, month, 1);
                string department = ltblPERSON_GROUPS.Where(t => t.refPerson == personId && t.tblGROUP.Department && !t.Leader && !t.IsDefault && t.ValidFrom <= first && (t.ValidTo == null || t.ValidTo >= first))
                    .Select(t => t.tblGROUP.Name).FirstOrDefault();
                var row = new fctGetScheduleYearData_Result
                {
                    month_ = month.ToString(CultureInfo.InvariantCulture),
                    PersonNo = person.PersonalNo,
                    PersonNoString = person.PersonalNoAlpha,
                    Firstname = person.Firstname,
                    Lastname = person.Surname,
                    Department = department ?? string.Empty,
                    wtProfile = monthDays.Select(t => t.WorkingProfile).FirstOrDefault(t => t != null) ?? string.Empty,
                    isDepartmentGroupHeader = false,
                    Holidays = DaysText(sums.Holidays),
                    Ill = DaysText(sums.Ill),
                    WorkingDays = DaysText(sums.Working),
                    AbsentDays = DaysText(sums.Absent),
                    OfficeDays = DaysText(sums.Office),
                    HomeOfficeDays = string.Empty,
                };
                foreach (var day in monthDays)
                {
                    type.GetProperty("D" + day.Date.Day).SetValue(row, DayCode(day));
                    type.GetProperty("COLOR" + day.Date.Day).SetValue(row, DayColor(day, publicHolidayColor));
                }
                rows.Add(row);
            }
            return rows.AsQueryable();
        }

        /// <summary>
        /// The twelve months of the person's year in the absence overview (Id: the person,
        /// monthId: the month): each day and the month's days of leave, illness and other absences;
        /// none when the current person may not see the person in the planner.
        /// </summary>
        public virtual IQueryable<getAbsOvrYearData_Result> getAbsOvrYearData(int year, int personId, int currentPersonId, bool elevated, int? isAlt, string options, int zero, string absFilter)
        {
            var rows = new List<getAbsOvrYearData_Result>();
            if (!GetPersonsVisibleTo(currentPersonId, (int)Function.PlannerMonth, elevated, true).Contains(personId))
                return rows.AsQueryable();
            int publicHolidayColor = PublicHolidayColor();
            var days = GetPlannerDays(personId, new DateTime(year, 1, 1), new DateTime(year, 12, 31));
            FilterAbsences(days, absFilter);
            for (int month = 1; month <= 12; month++)
            {
                var monthDays = days.Where(t => t.Date.Month == month).ToList();
                var sums = SumPlannerDays(monthDays);
                var row = new getAbsOvrYearData_Result { Id = personId, monthId = month, absSumCol1 = (int)Math.Round(sums.Holidays), absSumCol2 = (int)Math.Round(sums.Ill), absSumCol3 = (int)Math.Round(sums.Absent) };
                FillOverviewDays(row, monthDays, publicHolidayColor);
                rows.Add(row);
            }
            return rows.AsQueryable();
        }

        /// <summary>
        /// The absence overview of the month beginning on firstDate (days: the days after it): a
        /// row for each employee the current person may see in the planner, employed in the month,
        /// with the department the employee belongs to then (and since and until when), each day,
        /// and the days of leave, illness and other absences; sorted by department and name.
        /// </summary>
        public virtual IQueryable<getAbsOvrPersonAll_Result> getAbsOvrPersonAll(DateTime firstDate, int days, int currentPersonId, bool elevated, string options, int zero, string absFilter, string personsFilter, int? isAlt)
        {
            DateTime first = firstDate.Date, last = first.AddDays(days);
            var visible = GetPersonsVisibleTo(currentPersonId, (int)Function.PlannerMonth, elevated);
            var employees = tblEMPLOYEE.AsNoTracking().Where(t => visible.Contains(t.refPerson) && t.RecordingBegin <= last && (t.DateOfTermination == null || t.DateOfTermination >= first))
                .Select(t => new { t.refPerson, t.RecordingBegin, t.DateOfTermination, t.tblPERSON.Firstname, t.tblPERSON.Surname, t.tblPERSON.PersonalNo }).ToList();
            int publicHolidayColor = PublicHolidayColor();
            var rows = new List<getAbsOvrPersonAll_Result>();
            foreach (var employee in employees)
            {
                var department = ltblPERSON_GROUPS.Where(t => t.refPerson == employee.refPerson && t.tblGROUP.Department && !t.Leader && !t.IsDefault && t.ValidFrom <= last && (t.ValidTo == null || t.ValidTo >= first))
                    .OrderByDescending(t => t.ValidFrom).Select(t => new { t.refGroup, t.tblGROUP.Name, t.ValidFrom, t.ValidTo }).FirstOrDefault();
                var personDays = GetPlannerDays(employee.refPerson, first, last);
                FilterAbsences(personDays, absFilter);
                var sums = SumPlannerDays(personDays);
                var row = new getAbsOvrPersonAll_Result
                {
                    Id = employee.refPerson,
                    Firstname = employee.Firstname,
                    Lastname = employee.Surname,
                    PersonalNo = employee.PersonalNo,
                    RecordingBegin = employee.RecordingBegin,
                    DateOfTermination = employee.DateOfTermination ?? DateTime.MaxValue.Date,
                    Department = department?.Name ?? string.Empty,
                    DepId = department?.refGroup ?? 0,
                    DepStart = department?.ValidFrom ?? employee.RecordingBegin,
                    DepEnd = department?.ValidTo ?? DateTime.MaxValue.Date,
                    absSumCol1 = (int)Math.Round(sums.Holidays),
                    absSumCol2 = (int)Math.Round(sums.Ill),
                    absSumCol3 = (int)Math.Round(sums.Absent),
                };
                FillOverviewDays(row, personDays, publicHolidayColor);
                rows.Add(row);
            }
            return rows.OrderBy(t => t.Department).ThenBy(t => t.Lastname).ThenBy(t => t.Firstname).AsQueryable();
        }
    }
}
