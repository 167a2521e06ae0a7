using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Models;

namespace Brabenia.TimeCard.WebServer.Data.Models
{
    /// <summary>
    /// Lookups of the time recording pages: the persons a user may see (in the form with named
    /// rights), and the balances of the accounts of a person over a span of days.
    /// </summary>
    public static partial class DbHelper
    {
        /// <summary>
        /// The persons the two rights allow (see the form with first, second and post).
        /// </summary>
        public static List<int> GetAllowedPersons(TIMECARDEntities ctx, bool useElevated, bool useRoles, bool includeInactive)
        {
            return GetAllowedPersons((ContextTIMECARD)ctx, useElevated, useRoles, includeInactive);
        }

        /// <summary>
        /// The accounts of the calculation templates of the person's calculation schedule in force on
        /// from, over the days from from up to (not including) to, read from the daily balances and
        /// the account bookings. Working time accounts: the balance carried to from (daily balances
        /// and manual bookings before it), the target and working time of the days, the manual
        /// bookings in the span and the new value. Leave accounts: the rest carried from the years
        /// before, the entitlement of the year, the leave taken in the span and since the year began,
        /// and what is available. The span's absence applications are not counted here. The crew
        /// has no balances of its own in this database, so crewAccess adds nothing.
        /// </summary>
        public static DailyBalanceView GetDailyBalanceView(ContextTIMECARD ctx, int personId, DateTime from, DateTime to, bool includeFuture, bool crewAccess)
        {
            var result = new DailyBalanceView { Calculations = new List<CalculationView>() };
            var person = ctx.tblPERSON.Find(personId);
            var profile = person == null ? null : GetTRecProfile(ctx, person, from);
            var schedule = profile == null ? null : GetLastCreatedSchedule(ctx, profile.Id, from, ScheduleTask.CalculationTemplate);
            if (schedule == null)
                return result;

            DateTime last = includeFuture || to <= DateTime.Today ? to : DateTime.Today;
            string range = from.ToString("MMMM yyyy");
            foreach (var link in schedule.tblSCHEDULE_MULTIPLE.SelectMany(t => t.ltblSCHEDULE_CALCULATION).Where(t => t.Show).ToList())
            {
                var calculation = link.tblCALCULATION;
                var account = ctx.tblCALC_ACCOUNT.FirstOrDefault(t => t.refPerson == personId && t.refCalculation == calculation.Id);
                var manual = account == null ? new List<tblCALC_ACC_BALANCE>() : account.tblCALC_ACC_BALANCE.Where(t => t.AddToTotal).ToList();
                var extAbsence = calculation.ltblCALC_EXT_ABSENCE.FirstOrDefault();
                var view = new CalculationView { Id = calculation.Id, Name = calculation.Name, RangeText = range, RangeMin = from, RangeMax = to.AddDays(-1) };

                if (extAbsence != null && extAbsence.tblABSENCE.eType == AbsenceType.Leave)
                {
                    bool days = extAbsence.eOutputFormat != AbsenceOutputTime.Hours;
                    DateTime yearBegin = new DateTime(from.Year, 1, 1);
                    var taken = ctx.viewDAILY_ABSENCES.Where(a => a.refAbsence == extAbsence.refAbsence)
                        .Join(ctx.tblDAILY_BALANCE.Where(d => d.refPerson == personId && d.BalanceDate >= yearBegin && d.BalanceDate < last), a => a.refDailyBalance, d => d.Id, (a, d) => new { d.BalanceDate, a.DurationInDays, a.DurationInSec })
                        .ToList();
                    var leave = GetLastCreatedSchedule(ctx, profile.Id, from, ScheduleTask.Holidays)?.ltblSCHEDULE_LEAVE.FirstOrDefault();
                    view.IsHoliday = true;
                    view.OutputFormat = days ? (int)eOutputFormat.Days : (int)eOutputFormat.Hours;
                    // Manual bookings of a leave account count the leave granted as negative values.
                    view.StartValue = -manual.Where(t => t.BalanceDate < yearBegin).Sum(t => t.Value);
                    view.CarryOver = (leave == null ? 0f : (float)leave.Leave) - manual.Where(t => t.BalanceDate >= yearBegin && t.BalanceDate < to).Sum(t => t.Value);
                    view.CalcText = Timerecording.Timerecording.HolidayTakenInYear;
                    view.TakenValue = taken.Where(t => t.BalanceDate < from).Sum(t => days ? t.DurationInDays : t.DurationInSec);
                    view.CalcRangeText = Timerecording.Timerecording.HolidayTakenInRange;
                    view.CalcRangeValue = taken.Where(t => t.BalanceDate >= from).Sum(t => days ? t.DurationInDays : t.DurationInSec);
                    view.CalcValue = view.TakenValue + view.CalcRangeValue;
                    view.AvailableText = Timerecording.Timerecording.HolidayAvailable;
                    view.AvailableValue = view.StartValue + view.CarryOver - view.CalcValue;
                }
                else
                {
                    view.OutputFormat = (int)eOutputFormat.Hours;
                    view.StartValue = manual.Where(t => t.BalanceDate < from).Sum(t => t.Value);
                    view.CarryOver = manual.Where(t => t.BalanceDate >= from && t.BalanceDate < to).Sum(t => t.Value);
                    if (calculation.eType == (int)CalculationType.CalculationWorktime)
                    {
                        view.StartValue += ctx.tblDAILY_BALANCE.Where(t => t.refPerson == personId && t.BalanceDate < from).OrderByDescending(t => t.BalanceDate).Select(t => (int?)t.TotalBalance).FirstOrDefault() ?? 0;
                        var daysInSpan = ctx.tblDAILY_BALANCE.Where(t => t.refPerson == personId && t.BalanceDate >= from && t.BalanceDate < last).Select(t => new { t.TargetTime, t.ActualTime, t.AbsenceTime }).ToList();
                        view.TargetValue = daysInSpan.Sum(t => t.TargetTime);
                        view.TotalValue = daysInSpan.Sum(t => t.ActualTime + t.AbsenceTime);
                    }
                    view.CalcValue = view.StartValue + view.TotalValue - view.TargetValue + view.CarryOver;
                }
                result.Calculations.Add(view);
            }
            return result;
        }
    }
}
