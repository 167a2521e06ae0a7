/*
 * Builds the monthly balance report for one person as two lists: summary rows for accounts,
 * surcharges, corrections, absences, planned absences and inconsistent days, and daily rows
 * bracketed by a previous-month row, weekly subtotals and a month total. The month window runs
 * from the requested day to one month later, moved to the export day when an export schedule sets
 * one, and then clamped to the employee's recording begin and termination. One database context
 * from the session's Webclient serves every query. Both lists are attached to the model before the
 * flextime part starts, so an early return still yields the rows built up to that point.
 */
using Microsoft.AspNet.SignalR;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Language;
using Brabenia.TimeCard.Timerecording;
using Brabenia.TimeCard.WebServer.Data;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using Brabenia.TimeCard.Webterminal.Engine.Calculation;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    using Timerecording = Brabenia.TimeCard.Timerecording.Timerecording;

    public partial class TimerecordingController : TcDbController
    {
        /// <summary>
        /// Returns an empty model when the person, the employee record or the clamped window is
        /// missing, and stops after the summary part when no flextime account is found for
        /// calculationId. The day loop starts at the passed day, while rows are shown only from the
        /// clamped start.
        /// </summary>
        private BalanceView GetBalanceMonth(int personId, DateTime day, int calculationId)
        {
            // The session Webclient supplies the database context and the permission check used
            // for crew access further down.
            Webclient wc = this.HttpContext.Session["Webclient"] as Webclient;
            // Starting with empty lists means every early return hands back non-null, empty lists.
            BalanceView balanceViewModel = new BalanceView { DailyList = new List<BalanceListView>(), SummaryList = new List<BalanceSummaryView>() };
            using (ContextTIMECARD ctx = wc.CreateCtx())
            {
                bool showSeconds = ShowSeconds();
                // One format string is used for every clock time in the daily rows, so the seconds
                // setting switches all of them at once.
                string sHM = showSeconds ? @"HH:mm:ss" : @"HH:mm";

                List<BalanceListView> dailyList = new List<BalanceListView>();
                List<BalanceSummaryView> summaryList = new List<BalanceSummaryView>();

                tblPERSON tblPerson = ctx.tblPERSON.AsNoTracking().Where(t => t.Id == personId).FirstOrDefault();
                if (tblPerson == null)
                    return balanceViewModel;

                tblEMPLOYEE tblEmployee = tblPerson.tblEMPLOYEE.FirstOrDefault();
                if (tblEmployee == null)
                    return balanceViewModel;

                // The window is half-open: dayMax is exclusive. Later queries compare with <
                // dayMax.
                DateTime dayMin = day;
                DateTime dayMax = day.AddMonths(1);

                // The first value of the latest export schedule for the start month is a day of
                // that month. For example, 16 moves the start to the 16th, because AddDays(16 - 1)
                // is applied to the 1st.
                DateTime monthBegin = new DateTime(dayMin.Year, dayMin.Month, 1);
                tblTREC_PROFILE tRecProfile = DbHelper.GetTRecProfile(ctx, tblPerson, monthBegin);
                if (tRecProfile != null)
                {
                    tblSCHEDULE schedule = DbHelper.GetLastCreatedSchedule(ctx, tRecProfile.Id, monthBegin, (int)eScheduleTask.Export);
                    if (schedule != null)
                    {
                        // FirstOrDefault yields 0 when the schedule has no int values, and the
                        // exportDay > 0 check then keeps the unshifted bound.
                        int exportDay = schedule.ltblSCHEDULE_INT.Select(t => t.Value).FirstOrDefault();
                        if (exportDay > 0)
                        {
                            dayMin = monthBegin.AddDays(exportDay - 1);
                        }
                    }
                }

                // The end bound gets the same shift using the month that contains dayMax. With
                // export day 16, the window becomes the 16th to the 16th of the next month,
                // exclusive.
                monthBegin = new DateTime(dayMax.Year, dayMax.Month, 1);
                tRecProfile = DbHelper.GetTRecProfile(ctx, tblPerson, monthBegin);
                if (tRecProfile != null)
                {
                    tblSCHEDULE schedule = DbHelper.GetLastCreatedSchedule(ctx, tRecProfile.Id, monthBegin, (int)eScheduleTask.Export);
                    if (schedule != null)
                    {
                        int exportDay = schedule.ltblSCHEDULE_INT.Select(t => t.Value).FirstOrDefault();
                        if (exportDay > 0)
                        {
                            dayMax = monthBegin.AddDays(exportDay - 1);
                        }
                    }
                }

                // Keeps the export-adjusted start before clamping. The planned-absence section at
                // the end uses it for its lookup and header, whatever the employment dates are.
                DateTime viewDayMin = dayMin;

                // Clamps to the employee's recording period. Termination plus one day is used
                // because dayMax is exclusive, so the termination day itself stays inside the
                // window.
                if (dayMin < tblEmployee.RecordingBegin)
                    dayMin = tblEmployee.RecordingBegin;
                if (tblEmployee.DateOfTermination != null && tblEmployee.DateOfTermination.Value < dayMax)
                    dayMax = tblEmployee.DateOfTermination.Value.AddDays(1);
                // An empty or inverted window, for example a termination before the export start,
                // produces empty lists.
                if (dayMin >= dayMax)
                    return balanceViewModel;

                // Whether the user may read crew balances is passed on to GetDailyBalanceView,
                // which supplies the calculations listed in the summary.
                bool dayCrewAccess = wc.IsFunctionAllowed(Function.BalanceCrew, Operation.Read);
                DailyBalanceView db = DbHelper.GetDailyBalanceView(ctx, personId, dayMin, dayMax, false, dayCrewAccess);

                // Account summaries are listed only when the window has already started. For a
                // window lying entirely in the future, this part is skipped.
                if (db.Calculations != null && dayMin <= DateTime.Today)
                {
                    foreach (CalculationView calc in db.Calculations)
                    {
                        // Holiday calculations get a header with the range text and a breakdown.
                        // Other calculations get carry-over, target, working time, extra
                        // carry-over and the new value.
                        if (calc.IsHoliday)
                        {
                            summaryList.Add(new BalanceSummaryView { IsHeaderRow = true, Text = calc.Name, Value = calc.RangeText });
                            // Hours and minutes formats go through GetHourString, which honours
                            // the seconds setting. Every other format is shown as days through
                            // GetDayString.
                            if (calc.OutputFormat == (int)eOutputFormat.Hours || calc.OutputFormat == (int)eOutputFormat.Minutes)
                            {
                                // The previous-year carry-over row appears only when it is
                                // non-zero. The annual leave, range and available rows are always
                                // shown.
                                if (calc.StartValue != 0)
                                {
                                    summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = Timerecording.CarryOverPreviousYear, Value = GetHourString(calc.StartValue, showSeconds) });
                                }
                                summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = Timerecording.AnnualLeave, Value = GetHourString(calc.CarryOver, showSeconds) });
                                summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = calc.CalcRangeText, Value = GetHourString(calc.CalcRangeValue, showSeconds) });
                                summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = calc.AvailableText, Value = GetHourString(calc.AvailableValue, showSeconds) });
                                if (calc.TakenValue != 0)
                                {
                                    summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = Timerecording.TakenSince, Value = GetHourString(calc.TakenValue, showSeconds) });
                                }
                                if (calc.RequestedValue != 0)
                                {
                                    summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = Timerecording.RequestedHours, Value = GetHourString(calc.RequestedValue, showSeconds) });
                                }
                                if (calc.ApprovedValue != 0)
                                {
                                    summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = Timerecording.ApprovedHours, Value = GetHourString(calc.ApprovedValue, showSeconds) });
                                }
                                // Requestable is what remains after taken, requested and approved
                                // amounts. For example, 30 available − 10 taken − 2 requested − 3
                                // approved gives 15.
                                float v = calc.AvailableValue - calc.TakenValue - calc.RequestedValue - calc.ApprovedValue;
                                summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = Timerecording.Requestable, Value = GetHourString(v, showSeconds) });
                            }
                            else
                            {
                                if (calc.StartValue != 0)
                                {
                                    summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = Timerecording.CarryOverPreviousYear, Value = GetDayString(calc.StartValue) });
                                }
                                summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = Timerecording.AnnualLeave, Value = GetDayString(calc.CarryOver) });
                                // Only the days format adds the CalcText/CalcValue row. The hours
                                // branch above has no equivalent row.
                                summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = calc.CalcText, Value = GetDayString(calc.CalcValue) });
                                summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = calc.CalcRangeText, Value = GetDayString(calc.CalcRangeValue) });
                                summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = calc.AvailableText, Value = GetDayString(calc.AvailableValue) });
                                if (calc.TakenValue != 0)
                                {
                                    summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = Timerecording.TakenSince, Value = GetDayString(calc.TakenValue) });
                                }
                                if (calc.RequestedValue != 0)
                                {
                                    summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = Timerecording.RequestedDays, Value = GetDayString(calc.RequestedValue) });
                                }
                                if (calc.ApprovedValue != 0)
                                {
                                    summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = Timerecording.ApprovedDays, Value = GetDayString(calc.ApprovedValue) });
                                }
                                float v = calc.AvailableValue - calc.TakenValue - calc.RequestedValue - calc.ApprovedValue;
                                summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = Timerecording.Requestable, Value = GetDayString(v) });
                            }
                        }
                        else
                        {
                            // The header appends the calculation's range as dd.MM.yyyy dates in
                            // parentheses after the range text.
                            summaryList.Add(new BalanceSummaryView { IsHeaderRow = true, Text = calc.Name, Value = calc.RangeText + " (" + calc.RangeMin.ToString("dd.MM.yyyy") + " - " + calc.RangeMax.ToString("dd.MM.yyyy") + ")" });
                            if (calc.OutputFormat == (int)eOutputFormat.Hours || calc.OutputFormat == (int)eOutputFormat.Minutes)
                            {
                                // Carry-over and new value are always listed. Target, working time
                                // and additional carry-over rows are left out when they are zero.
                                summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = Timerecording.CarryOverPreviousMonth, Value = GetHourString(calc.StartValue, showSeconds) });
                                if (calc.TargetValue != 0)
                                {
                                    summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = Timerecording.TargetWorkingTime, Value = GetHourString(calc.TargetValue, showSeconds) });
                                }
                                if (calc.TotalValue != 0)
                                {
                                    summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = Timerecording.WorkingTime, Value = GetHourString(calc.TotalValue, showSeconds) });
                                }
                                if (calc.CarryOver != 0)
                                {
                                    summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = Timerecording.AdditionalCarryover, Value = GetHourString(calc.CarryOver, showSeconds) });
                                }
                                summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = Timerecording.NewValue, Value = GetHourString(calc.CalcValue, showSeconds) });
                            }
                            else
                            {
                                summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = Timerecording.CarryOverPreviousMonth, Value = GetDayString(calc.StartValue) });
                                if (calc.TargetValue != 0)
                                {
                                    summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = Timerecording.TargetWorkingTime, Value = GetDayString(calc.TargetValue) });
                                }
                                if (calc.TotalValue != 0)
                                {
                                    summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = Timerecording.WorkingTime, Value = GetDayString(calc.TotalValue) });
                                }
                                if (calc.CarryOver != 0)
                                {
                                    summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = Timerecording.AdditionalCarryover, Value = GetDayString(calc.CarryOver) });
                                }
                                summaryList.Add(new BalanceSummaryView { IsHeaderRow = false, Text = Timerecording.NewValue, Value = GetDayString(calc.CalcValue) });
                            }
                        }
                    }
                }

                // The model holds references to these same lists. Every row added after this
                // point, including flextime, absence and inconsistency rows, still appears in the
                // returned model.
                balanceViewModel.DailyList = dailyList;
                balanceViewModel.SummaryList = summaryList;

                #region Flextime
                // The opening flextime balance stays 0 and flexitimeEvaluated stays false unless a
                // matching account period is found below. While it is false, the total columns
                // show "-" instead of a number.
                float? flexitime = (float)0;
                bool flexitimeEvaluated = false;
                int refCalcAccount = 0;

                // The profile valid at the clamped start decides which flextime schedules are
                // searched, both in the search below and in the day loop.
                tblTREC_PROFILE tblTRecProfile = DbHelper.GetTRecProfile(ctx, tblPerson, dayMin);
                if (tblTRecProfile == null)
                    return balanceViewModel;

                int flexitimeScheduleId = -1;
                // The schedule search starts at the requested day, or at the recording begin when
                // employment starts inside the window, so schedules that ended before employment
                // are skipped.
                DateTime scheduleDayFrom = day;
                if (scheduleDayFrom < tblEmployee.RecordingBegin && tblEmployee.RecordingBegin >= day && tblEmployee.RecordingBegin < dayMax)
                    scheduleDayFrom = tblEmployee.RecordingBegin;

                // Flextime schedules overlapping the window are tried newest-created first. The
                // first one whose first multiple holds a shown, daily flexitime calculation equal
                // to calculationId wins, and the loop stops there.
                foreach (tblSCHEDULE schedule in ctx.tblSCHEDULE.Where(t => t.refTRecProfile == tblTRecProfile.Id
                                                                            && t.eScheduleTask == (int)eScheduleTask.CalcFlextime
                                                                            && t.ValidFrom < dayMax
                                                                            && (t.ValidTo == null || t.ValidTo.Value >= scheduleDayFrom))
                                                                            .OrderByDescending(t => t.Created))
                {
                    tblSCHEDULE_MULTIPLE multiple = schedule.tblSCHEDULE_MULTIPLE.FirstOrDefault();
                    if (multiple != null)
                    {
                        // All four conditions must hold on the same schedule-calculation link. A
                        // flexitime calculation with a different period type or id is not matched.
                        ltblSCHEDULE_CALCULATION calc = multiple.ltblSCHEDULE_CALCULATION
                            .Where(t => t.Show
                                        && t.tblCALCULATION.ePeriodType == (int)eCalculationPeriodType.Day
                                        && t.tblCALCULATION.eType == (int)eCalculationType.Flexitime
                                        && t.tblCALCULATION.Id == calculationId)
                            .FirstOrDefault();
                        if (calc != null)
                        {
                            // The person's account for the matched calculation supplies
                            // refCalcAccount. Without an account, the method returns at the check
                            // below.
                            tblCALC_ACCOUNT account = ctx.tblCALC_ACCOUNT.Where(t => t.refCalculation == calc.refCalculation && t.refPerson == personId).FirstOrDefault();
                            if (account != null)
                            {
                                // Only a period starting exactly on the requested day gives the
                                // opening balance, so this matches when day is the period start.
                                tblCALC_ACC_PERIOD period = account.tblCALC_ACC_PERIOD.Where(t => t.RangeMin == day).FirstOrDefault();
                                if (period != null)
                                {
                                    // The period's start value is used only when the period has
                                    // been calculated up to at least the day before it starts and
                                    // it does not lie in the future.
                                    if (period.CalcDate.AddDays(1) >= period.RangeMin && period.RangeMin <= DateTime.Today)
                                    {
                                        flexitime = period.StartValue;
                                        flexitimeEvaluated = true;
                                    }
                                }
                                refCalcAccount = account.Id;
                            }
                            // The schedule id is recorded even without an account. That way the
                            // check below can tell "no schedule" apart from "no account", although
                            // both lead to a return.
                            flexitimeScheduleId = schedule.Id;
                            break;
                        }
                    }
                }

                // Without a flextime account, the summary is returned with no daily rows.
                if (refCalcAccount == 0 || flexitimeScheduleId < 0)
                    return balanceViewModel;

                // The target type decides whether daily target, working time and difference are
                // added to the week and month totals. Only the Day type adds them in the loop.
                CalculationTargetType target = (CalculationTargetType)ctx.tblCALC_ACCOUNT.Where(t => t.Id == refCalcAccount).FirstOrDefault().tblCALCULATION.eTargetType;

                // Period balances in the window are listed under a header built from their signs.
                // A zero value counts as both a surcharge and a discount.
                if (ctx.tblCALC_PERIOD_BALANCE.Where(t => t.refCalculation == calculationId && t.refPerson == personId
                                                          && t.BalanceDate >= day && t.BalanceDate < dayMax).Any())
                {
                    bool hasSurcharges = ctx.tblCALC_PERIOD_BALANCE.Where(t => t.refCalculation == calculationId && t.refPerson == personId
                                                                           && t.BalanceDate >= day && t.BalanceDate < dayMax && t.Value >= 0).Any();
                    bool hasDiscounts = ctx.tblCALC_PERIOD_BALANCE.Where(t => t.refCalculation == calculationId && t.refPerson == personId
                                                                           && t.BalanceDate >= day && t.BalanceDate < dayMax && t.Value <= 0).Any();
                    // For example, one row of +1800 and one of −900 produce the header
                    // "surcharges/discounts"; only positive rows produce the surcharge text alone.
                    string headerText = string.Empty;
                    if (hasSurcharges)
                        headerText = Timerecording.TimeSurcharges;
                    if (hasSurcharges && hasDiscounts)
                        headerText += "/";
                    if (hasDiscounts)
                        headerText += Timerecording.TimeDiscounts;

                    BalanceSummaryView summary = new BalanceSummaryView { IsHeaderRow = true, Text = headerText, Value = string.Empty };
                    summaryList.Add(summary);
                    foreach (tblCALC_PERIOD_BALANCE tblCalcPeriodBalance in ctx.tblCALC_PERIOD_BALANCE.Where(t => t.refCalculation == calculationId && t.refPerson == personId
                                                          && t.BalanceDate >= day && t.BalanceDate < dayMax)
                                                          .OrderBy(t => t.BalanceDate))
                    {
                        // Each row shows the formatted value with " h", followed by the name of
                        // the calculation that owns the balance's account period.
                        string value = SecondsToString(tblCalcPeriodBalance.Value, showSeconds) + " h (" + tblCalcPeriodBalance.tblCALC_ACC_PERIOD.tblCALC_ACCOUNT.tblCALCULATION.Name + ")";
                        BalanceSummaryView summaryValue = new BalanceSummaryView { IsHeaderRow = false, Text = tblCalcPeriodBalance.BalanceDate.ToString("dd.MM.yyyy"), Value = value };
                        summaryList.Add(summaryValue);
                    }
                }

                // Manual corrections are taken from every account of the person, not only the
                // flextime account found above, and are listed by date.
                if (ctx.tblCALC_ACC_BALANCE.Where(t => t.BalanceDate >= day && t.BalanceDate < dayMax && t.tblCALC_ACCOUNT.refPerson == personId && t.ManualChange).Any())
                {
                    BalanceSummaryView summary = new BalanceSummaryView { IsHeaderRow = true, Text = Timerecording.TimeCorrections, Value = string.Empty };
                    summaryList.Add(summary);
                    foreach (tblCALC_ACC_BALANCE tblAccountBalance in ctx.tblCALC_ACC_BALANCE.Where(t => t.BalanceDate >= day && t.BalanceDate < dayMax && t.tblCALC_ACCOUNT.refPerson == personId && t.ManualChange)
                                                          .OrderBy(t => t.BalanceDate))
                    {
                        float value = tblAccountBalance.Value;
                        string valueString = SecondsToString(value, showSeconds) + " h";
                        // Holiday accounts are shown with the sign flipped. In days mode, for
                        // example, a stored −2 reads "2 Days", and exactly 1 uses the singular day
                        // text. The "h" string built just above is kept for holiday accounts in
                        // hours.
                        if (IsHolidayAccount(tblAccountBalance.tblCALC_ACCOUNT.tblCALCULATION))
                        {
                            value = -value;
                            if (IsHolidayAccountInDays(tblAccountBalance.tblCALC_ACCOUNT.tblCALCULATION))
                            {
                                valueString = value.ToString() + " " + (value == 1 ? Translation.Day : Translation.Days);
                            }
                        }
                        // A given reason is shown after the calculation name; otherwise the manual
                        // carry-over text is used.
                        if (!string.IsNullOrEmpty(tblAccountBalance.Reason))
                        {
                            valueString += " " + tblAccountBalance.tblCALC_ACCOUNT.tblCALCULATION.Name + " (" + tblAccountBalance.Reason + ")";
                        }
                        else
                            valueString += " " + tblAccountBalance.tblCALC_ACCOUNT.tblCALCULATION.Name + " (" + Timerecording.ManualCarryover + ")";

                        BalanceSummaryView summaryValue = new BalanceSummaryView { IsHeaderRow = false, Text = tblAccountBalance.BalanceDate.ToString("dd.MM.yyyy"), Value = valueString };
                        summaryList.Add(summaryValue);
                    }
                }

                // The first daily row (Id 1) carries the opening flextime balance, or "-" when no
                // period start value was found.
                BalanceListView summaryPreviousMonth = new BalanceListView
                {
                    Id = 1,
                    IsSummary = true,
                    Date = Timerecording.PreviousMonth,
                    FullDate = string.Empty,
                    FlexitimeTotal = flexitimeEvaluated ? SecondsToString(flexitime, showSeconds) : "-"
                };

                dailyList.Add(summaryPreviousMonth);

                // Row ids continue from 2. The index grows once per day and once more per week
                // row, so ids stay unique across day, week and sum rows.
                int index = 2;

                // The week accumulators are reset after each week row. The Month and total
                // accumulators run until the final sum row.
                int targetWeek = 0;
                int presentWeek = 0;
                int flexitimeWeek = 0;
                int flexitimeAdd = 0;
                int timeAdd = 0;
                int flexitimeAddMonth = 0;
                int timeAddMonth = 0;
                int presentMonth = 0;
                int flexitimeMonth = 0;

                // The running flextime total starts from the opening balance and grows by
                // adjustments and daily differences on shown days. It is printed as the total
                // column for each day.
                float dayMinFlexitime = flexitime ?? 0;

                int monthTarget = 0;

                // Absence durations are keyed by absence id and summed over the window. The days
                // and seconds dictionaries always get the same keys together.
                Dictionary<int, float> dictAbsenceDurationDays = new Dictionary<int, float>();
                Dictionary<int, float> dictAbsenceDurationSeconds = new Dictionary<int, float>();
                List<DateTime> messageInconsistentDays = new List<DateTime>();

                DailyBalance dailyCalc = new DailyBalance();
                // These hold the day's first clock-in and last clock-out as booked, rounded and
                // evaluated times. GetFirstLastBookingOfDay refills them for each day.
                DateTime? firstCO = null, firstCORounded = null, firstCOOriginal = null, lastGO = null, lastGORounded = null, lastGOOriginal = null;

                // Days before showDayFrom are still walked, so their amounts count into week
                // totals, but they get no row and do not change the month or running totals.
                DateTime showDayFrom = dayMin;
                int showDayweekDayLast = (7 + ((int)dayMin.DayOfWeek - (int)DayOfWeek.Monday)) % 7;
                dayMin = dayMin.AddDays(-1 * showDayweekDayLast).Date;

                // The daily balances for the window are loaded once into memory, so the loop does
                // not query the view on every day.
                List<viewDAILY_BALANCE> allDailyBalances = ctx.viewDAILY_BALANCE.Where(t => t.refPerson == personId && t.BalanceDate >= day && t.BalanceDate < dayMax).ToList();

                // The passed day parameter is the loop cursor. After the loop it equals dayMax and
                // is no longer the requested day.
                while (day < dayMax)
                {
                    string eventText = string.Empty;
                    // For today and future shown days, planned items are collected as event text:
                    // absences from employer, HR or external bookings, plus the holiday name for
                    // each holiday-type calendar entry of the day.
                    if (day >= DateTime.Today && day >= showDayFrom)
                    {
                        DateTime tomorrow = day.AddDays(1);
                        foreach (tblBOOKING booking in ctx.tblBOOKING.Where(t => t.BookingTime >= day && t.BookingTime < tomorrow && t.refPerson == personId
                                                       && (t.eType == (int)eBooking.Employer || t.eType == (int)eBooking.Hr || t.eType == (int)eBooking.ExternalAbs)).OrderBy(t => t.BookingTime))
                        {
                            tblABSENCE_BOOKING absenceBooking = booking.tblABSENCE_BOOKING.FirstOrDefault();
                            if (absenceBooking != null)
                            {
                                if (!string.IsNullOrEmpty(eventText))
                                {
                                    eventText += ", ";
                                }
                                eventText += absenceBooking.tblABSENCE.Name;
                            }
                        }

                        // The holiday calendar comes from the profile and periods schedule valid
                        // on that day, so a profile change within the month is respected.
                        tblTREC_PROFILE tblTRecProfileMultiple = DbHelper.GetTRecProfile(ctx, tblPerson, day);
                        if (tblTRecProfileMultiple != null)
                        {
                            tblSCHEDULE scheduleMultiple = DbHelper.GetLastCreatedSchedule(ctx, tblTRecProfileMultiple.Id, day, (int)eScheduleTask.Periods);
                            if (scheduleMultiple != null)
                            {
                                tblHOLIDAY_PROFILE tblHolidayProfile = scheduleMultiple.tblHOLIDAY_PROFILE.FirstOrDefault();
                                if (tblHolidayProfile != null)
                                {
                                    foreach (tblHOLIDAY holidayEntry in tblHolidayProfile.tblHOLIDAY.Where(t => t.CalendarDate == day && (t.eType == (int)eHoliday.Holiday
                                                                                                                                      || t.eType == (int)eHoliday.Map || t.eType == (int)eHoliday.Additional || t.eType == (int)eHoliday.Correction
                                                                                                                                      || t.eType == (int)eHoliday.Bridge)))
                                    {
                                        if (!string.IsNullOrEmpty(eventText))
                                        {
                                            eventText += ", ";
                                        }
                                        // The text added for a holiday is the name of the first
                                        // absence of holiday type, not the calendar entry's own
                                        // name.
                                        eventText += ctx.tblABSENCE.Where(t => t.eType == (int)eAbsence.Holiday).Select(t => t.Name).FirstOrDefault();
                                    }
                                }
                            }
                        }
                    }

                    tblSCHEDULE schedule = null;
                    // Each day uses the flextime schedule valid on it with the highest id. A day
                    // gets a row only if that schedule references calculationId.
                    schedule = ctx.tblSCHEDULE.Where(t => t.refTRecProfile == tblTRecProfile.Id
                            && t.eScheduleTask == (int)eScheduleTask.CalcFlextime
                            && t.ValidFrom <= day && (!t.ValidTo.HasValue || t.ValidTo.HasValue && t.ValidTo.Value >= day))
                        .OrderByDescending(t => t.Id).FirstOrDefault();

                    //Get accounts from calculation plan
                    List<int> accountsFlextime = new List<int>();
                    if (schedule != null)
                    {
                        // The calculations of every multiple of the schedule are collected, unlike
                        // the search above, which looked only at the first multiple.
                        foreach (tblSCHEDULE_MULTIPLE scheduleMultiple in schedule.tblSCHEDULE_MULTIPLE.ToList())
                        {
                            accountsFlextime.AddRange(scheduleMultiple.ltblSCHEDULE_CALCULATION.Select(calc => calc.refCalculation));
                        }

                        if (accountsFlextime.Contains(calculationId))
                        {
                            // Every column starts empty. Days without balance data, such as future
                            // days, therefore show only the date and the event text.
                            BalanceListView balanceView = new BalanceListView
                            {
                                Id = index,
                                IsSummary = false,
                                Date = day.ToString("dd.MM ddd"),
                                FullDate = day.ToString("yyy-MM-dd"),
                                COBooking = string.Empty,
                                CORounded = string.Empty,
                                COEvaluated = string.Empty,
                                GOBooking = string.Empty,
                                GORounded = string.Empty,
                                GOEvaluated = string.Empty,
                                Absence = eventText,
                                TRProfile = string.Empty,
                                Break = string.Empty,
                                TargetTime = string.Empty,
                                Present = string.Empty,
                                FlexitimeDay = string.Empty,
                                TimeAdd = string.Empty,
                                FlexitimeAdd = string.Empty,
                                FlexitimeMonth = string.Empty,
                                FlexitimeTotal = string.Empty
                            };

                            // Set when the day has a non-zero account or period balance, so the
                            // total column is printed even without a daily balance.
                            bool postiveDiff = false;

                            // Account and period balances are summed as floats for the day and
                            // then cast to int, which drops any fractional part of the sum.
                            int accBalance = (int)ctx.tblCALC_ACC_BALANCE.Where(t => t.refCalcAccount == refCalcAccount && t.BalanceDate == day).Select(t => t.Value).ToList().Sum();
                            if (accBalance != 0)
                            {
                                balanceView.FlexitimeAdd = SecondsToString(accBalance, showSeconds);
                                flexitimeAdd += accBalance;
                                flexitimeAddMonth += accBalance;
                                // Adjustments on days before the shown range count in the week and
                                // month add-ons but not in the running total, which already starts
                                // from the opening balance.
                                if (day >= showDayFrom)
                                {
                                    dayMinFlexitime += accBalance;
                                }
                                postiveDiff = true;
                            }

                            int periodBalance = (int)ctx.tblCALC_PERIOD_BALANCE.Where(t => t.refCalculation == calculationId && t.refPerson == personId
                                                                                           && t.BalanceDate == day).Select(t => t.Value).ToList().Sum();
                            if (periodBalance != 0)
                            {
                                balanceView.TimeAdd = SecondsToString(periodBalance, showSeconds);
                                timeAdd += periodBalance;
                                timeAddMonth += periodBalance;
                                if (day >= showDayFrom)
                                {
                                    dayMinFlexitime += periodBalance;
                                }
                                postiveDiff = true;
                            }

                            if (postiveDiff)
                            {
                                balanceView.FlexitimeTotal = flexitimeEvaluated ? SecondsToString(dayMinFlexitime, showSeconds) : "-";
                            }

                            // Inconsistent days are noted only for shown, past days. They are
                            // listed at the end of the summary.
                            if (day >= showDayFrom && day < DateTime.Today)
                            {
                                if (ctx.viewDAILY_INCONSISTENT.Where(t => t.refPerson == personId && t.BalanceDate == day).Any())
                                {
                                    messageInconsistentDays.Add(day);
                                }
                            }

                            viewDAILY_BALANCE dayBalance = allDailyBalances.Where(t => t.BalanceDate == day).FirstOrDefault();
                            // Only past days with a daily balance fill the clock, target, present
                            // and flextime columns. This branch replaces the event text with the
                            // recorded absences.
                            if (dayBalance != null && day < DateTime.Today)
                            {
                                bool absenceEvaluated = false;
                                IQueryable<viewDAILY_ABSENCES> listAbsence = ctx.viewDAILY_ABSENCES.Where(t => t.refDailyBalance == dayBalance.Id);
                                balanceView.Absence = string.Empty;
                                foreach (viewDAILY_ABSENCES a in listAbsence)
                                {
                                    // Correction and break entries are neither shown nor summed.
                                    // Holidays are shown in the day text but are left out of the
                                    // absence totals.
                                    if (a.eType != (int)eAbsence.Correction && a.eType != (int)eAbsence.Break)
                                    {
                                        if (balanceView.Absence.Length > 0)
                                            balanceView.Absence += "; ";
                                        balanceView.Absence += a.Name;
                                        absenceEvaluated = true;
                                        if (a.eType != (int)eAbsence.Holiday)
                                        {
                                            if (dictAbsenceDurationDays.ContainsKey(a.refAbsence))
                                            {
                                                dictAbsenceDurationDays[a.refAbsence] += a.DurationInDays;
                                                // The counted seconds are the absence duration minus
                                                // its automatic break.
                                                dictAbsenceDurationSeconds[a.refAbsence] += (a.DurationInSec - a.AutoBreakInSec);
                                            }
                                            else
                                            {
                                                dictAbsenceDurationDays.Add(a.refAbsence, a.DurationInDays);
                                                dictAbsenceDurationSeconds.Add(a.refAbsence, a.DurationInSec - a.AutoBreakInSec);
                                            }
                                        }
                                    }
                                }

                                // The ref variables are overwritten by this call for each day, so
                                // values from an earlier day are not meant to carry over.
                                dailyCalc.GetFirstLastBookingOfDay(ctx, personId, day, ref firstCO, ref firstCORounded, ref firstCOOriginal,
                                            ref lastGO, ref lastGORounded, ref lastGOOriginal);

                                balanceView.COBooking = firstCO.HasValue ? firstCO.Value.ToString(sHM) : "";
                                // Each missing time falls back to the previous column: rounded to
                                // booked, and evaluated to rounded.
                                balanceView.CORounded = firstCORounded.HasValue ? firstCORounded.Value.ToString(sHM) : balanceView.COBooking;
                                balanceView.COEvaluated = firstCOOriginal.HasValue ? firstCOOriginal.Value.ToString(sHM) : balanceView.CORounded;

                                if (lastGO != null)
                                {
                                    // A last clock-out after 23:59:00 is shown as 24:00. For
                                    // example, 23:59:30 prints "24:00", or "24:00:00" with seconds
                                    // on.
                                    balanceView.GOBooking = lastGO.Value.TimeOfDay <= new TimeSpan(23, 59, 00) ? lastGO.Value.ToString(sHM) : showSeconds ? "24:00:00" : "24:00";
                                }
                                else
                                {
                                    balanceView.GOBooking = string.Empty;
                                }
                                balanceView.GORounded = lastGORounded.HasValue ? lastGORounded.Value.ToString(sHM) : balanceView.GOBooking;
                                balanceView.GOEvaluated = lastGOOriginal.HasValue ? lastGOOriginal.Value.ToString(sHM) : balanceView.GORounded;

                                // Target, break, present and working profile are filled when there
                                // is a non-negative target, a counted absence or a positive
                                // balance. A negative adjustment alone takes the else branch
                                // below.
                                if ((dayBalance.TargetTimeInSec != null && dayBalance.TargetTimeInSec.Value >= 0)
                                    || absenceEvaluated || accBalance > 0 || periodBalance > 0)
                                {
                                    balanceView.TargetTime = SecondsToString(dayBalance.TargetTimeInSec, showSeconds);
                                    if (dayBalance.TargetTimeInSec != null && target == CalculationTargetType.Day)
                                    {
                                        monthTarget += dayBalance.TargetTimeInSec.Value;
                                        targetWeek += dayBalance.TargetTimeInSec.Value;
                                    }

                                    // The break is computed from the day's balance id together
                                    // with its first clock-in and last clock-out.
                                    balanceView.Break = SecondsToString(dailyCalc.GetDailyBreakTime(ctx, dayBalance.Id, dayBalance.FirstCO, dayBalance.LastGO), showSeconds);

                                    // A day flagged as inconsistent shows the inconsistent text
                                    // instead of the working time, while its working time still
                                    // counts into the totals.
                                    if (dayBalance.Inconsistent == (int)eInconsistent.Day)
                                    {
                                        balanceView.Present = Timerecording.Inconsistent;
                                    }
                                    else
                                    {
                                        balanceView.Present = SecondsToString(dayBalance.WorkingTimeInSec, showSeconds);
                                    }
                                    if (dayBalance.WorkingTimeInSec != null && target == CalculationTargetType.Day)
                                    {
                                        presentWeek += dayBalance.WorkingTimeInSec.Value;
                                        presentMonth += dayBalance.WorkingTimeInSec.Value;
                                    }

                                    if (dayBalance.WorkingTimeInSec != null || dayBalance.TargetTimeInSec != null || accBalance > 0 || periodBalance > 0)
                                    {
                                        // The day's flextime is working time minus target, with
                                        // missing values treated as 0. For example, 28800 − 27000
                                        // = 1800 seconds is added to the month and running totals.
                                        int diff = (dayBalance.WorkingTimeInSec ?? 0) - (dayBalance.TargetTimeInSec ?? 0);
                                        balanceView.FlexitimeDay = SecondsToString(diff, showSeconds);
                                        if (day >= showDayFrom && target == CalculationTargetType.Day)
                                        {
                                            flexitimeMonth += diff;
                                            dayMinFlexitime += diff;
                                        }
                                        // The week difference also takes days before the shown
                                        // range and non-Day target types, unlike the month and
                                        // running totals.
                                        flexitimeWeek += diff;
                                        balanceView.FlexitimeMonth = SecondsToString(flexitimeMonth, showSeconds);

                                        // The running total printed here already includes this
                                        // day's adjustments from above and the difference just
                                        // added.
                                        balanceView.FlexitimeTotal = flexitimeEvaluated ? SecondsToString(dayMinFlexitime, showSeconds) : "-";
                                    }
                                    // The working profile name is read with Find on the day's
                                    // working profile id.
                                    balanceView.TRProfile = ctx.tblWORKING_PROFILE.Find(dayBalance.refWorkingProfile).Name;
                                }
                                else if (accBalance != 0)
                                {
                                    // Here the adjustment, not a working-time difference, goes
                                    // into the month and week flextime. The running total already
                                    // got it above.
                                    if (day >= showDayFrom)
                                    {
                                        flexitimeMonth += accBalance;
                                    }
                                    flexitimeWeek += accBalance;
                                    balanceView.FlexitimeMonth = SecondsToString(flexitimeMonth, showSeconds);
                                    balanceView.FlexitimeTotal = flexitimeEvaluated ? SecondsToString(dayMinFlexitime, showSeconds) : "-";
                                }
                            }

                            // Walked days before the shown start are left out of the list but keep
                            // their share in the week totals.
                            if (day >= showDayFrom)
                            {
                                dailyList.Add(balanceView);
                            }

                            CultureInfo ci = new CultureInfo("de-DE", false);
                            // A week row is written after the last day of each week, when the next
                            // day is the first weekday of the de-DE culture. The week number uses
                            // that culture's week rule as well.
                            if (day.AddDays(1).DayOfWeek == ci.DateTimeFormat.FirstDayOfWeek)
                            {
                                int woy = ci.Calendar.
                                    GetWeekOfYear(day, ci.DateTimeFormat.CalendarWeekRule, ci.DateTimeFormat.FirstDayOfWeek);
                                // Bumping the index here gives the week row its own id. The bump
                                // at the end of the loop then moves the next day past it.
                                index++;

                                // A week with no target, presence or difference gets an empty week
                                // row, so the week label still appears.
                                if (targetWeek == 0 && presentWeek == 0 && flexitimeWeek == 0)
                                {
                                    BalanceListView week = new BalanceListView
                                    {
                                        Id = index,
                                        IsSummary = true,
                                        Date = Timerecording.CalendarWeekAbbr + " " + woy,
                                        FullDate = string.Empty,
                                        TargetTime = string.Empty,
                                        Present = string.Empty,
                                        FlexitimeDay = string.Empty
                                    };

                                    dailyList.Add(week);
                                }
                                else
                                {
                                    BalanceListView week = new BalanceListView
                                    {
                                        Id = index,
                                        IsSummary = true,
                                        Date = Timerecording.CalendarWeekAbbr + " " + woy,
                                        FullDate = string.Empty,
                                        TargetTime = SecondsToString(targetWeek, showSeconds),
                                        Present = SecondsToString(presentWeek, showSeconds),
                                        FlexitimeDay = SecondsToString(flexitimeWeek, showSeconds)
                                    };
                                    // Add-on columns are filled only when the week had non-zero
                                    // period or account balances.
                                    if (timeAdd != 0)
                                    {
                                        week.TimeAdd = SecondsToString(timeAdd, showSeconds);
                                    }
                                    if (flexitimeAdd != 0)
                                    {
                                        week.FlexitimeAdd = SecondsToString(flexitimeAdd, showSeconds);
                                    }

                                    dailyList.Add(week);
                                }

                                // The week counters start again at zero for the next week. Month
                                // counters are kept.
                                targetWeek = 0;
                                presentWeek = 0;
                                flexitimeWeek = 0;
                                timeAdd = 0;
                                flexitimeAdd = 0;
                            }
                        }
                    }

                    day = day.AddDays(1);
                    index++;
                }

                // The sum row takes the last index and shows the month target, presence and
                // difference, together with the final running total.
                BalanceListView monthSummary = new BalanceListView
                {
                    Id = index,
                    IsSummary = true,
                    Date = Timerecording.Sum,
                    FullDate = string.Empty,
                    TargetTime = SecondsToString(monthTarget, showSeconds),
                    Present = SecondsToString(presentMonth, showSeconds),
                    FlexitimeDay = SecondsToString(flexitimeMonth, showSeconds),
                    FlexitimeTotal = flexitimeEvaluated ? SecondsToString(dayMinFlexitime, showSeconds) : "-"
                };
                if (timeAddMonth != 0)
                {
                    monthSummary.TimeAdd = SecondsToString(timeAddMonth, showSeconds);
                }
                if (flexitimeAddMonth != 0)
                {
                    monthSummary.FlexitimeAdd = SecondsToString(flexitimeAddMonth, showSeconds);
                }

                dailyList.Add(monthSummary);

                #endregion

                // Absence totals are listed by absence name, with a day count and the summed
                // seconds as hours.
                if (dictAbsenceDurationDays.Any())
                {
                    BalanceSummaryView summaryHeader = new BalanceSummaryView { IsHeaderRow = true, Text = Timerecording.Absences, Value = string.Empty };
                    summaryList.Add(summaryHeader);
                    foreach (var abs in dictAbsenceDurationDays)
                    {
                        tblABSENCE tblAbsence = ctx.tblABSENCE.Where(t => t.Id == abs.Key).FirstOrDefault();

                        string valueString = string.Empty;
                        // Exactly 1 uses the singular day text. A value within 0.0001 of a whole
                        // number prints with no decimals, for example 2.0 as "2". Any other value
                        // prints with one decimal, for example 1.5 as "1.5".
                        if (abs.Value == 1f)
                        {
                            valueString = "1" + " " + Translation.Day;
                        }
                        else
                        {
                            double rounded = Math.Round(abs.Value);
                            if (Math.Abs(rounded - abs.Value) < 0.0001)
                            {
                                valueString = rounded.ToString("f0") + " " + Translation.Days;
                            }
                            else
                            {
                                valueString = abs.Value.ToString("f1") + " " + Translation.Days;
                            }
                        }
                        float seconds = dictAbsenceDurationSeconds[abs.Key];
                        valueString += " (" + SecondsToString(seconds, showSeconds) + " h)";

                        BalanceSummaryView summaryValue = new BalanceSummaryView { IsHeaderRow = false, Text = tblAbsence.Name, Value = valueString };
                        summaryList.Add(summaryValue);
                    }
                }

                Dictionary<int, float> dictPlannedAbsenceDays = new Dictionary<int, float>();
                Dictionary<int, float> dictPlannedAbsenceSeconds = new Dictionary<int, float>();
                // GetPlannedAbsences fills both dictionaries for the window starting at the
                // export-adjusted start, using the same key in each.
                GetPlannedAbsences(personId, viewDayMin, dictPlannedAbsenceDays, dictPlannedAbsenceSeconds);

                if (dictPlannedAbsenceDays.Any())
                {
                    // The header shows the month name of the window start and a range from today,
                    // or the window start if later, to one day before the window start plus a
                    // month. For example, a start on the 16th ends on the 15th of the next month.
                    DateTime dayFuture = viewDayMin;
                    if (dayFuture < DateTime.Today)
                        dayFuture = DateTime.Today;
                    string headerText = viewDayMin.ToString("MMMM yyyy") + " (" + dayFuture.ToString("dd.MM.yyyy") + " - " + viewDayMin.AddMonths(1).AddDays(-1).ToString("dd.MM.yyyy") + ")";
                    BalanceSummaryView summaryHeader = new BalanceSummaryView { IsHeaderRow = true, Text = Timerecording.PlannedAbsences, Value = headerText };
                    summaryList.Add(summaryHeader);
                    foreach (var abs in dictPlannedAbsenceDays)
                    {
                        var iAbs = abs.Key;
                        if (iAbs < 0) // requested planned absences are stored with a negative key
                            iAbs = -iAbs;
                        // The name is looked up with the absolute id, but the seconds are read
                        // with the original key so they match the dictionary entry.
                        string text = ctx.tblABSENCE.Where(t => t.Id == iAbs).Select(t => t.Name).FirstOrDefault();

                        string valueString = string.Empty;
                        if (abs.Value == 1f)
                        {
                            valueString = "1" + " " + Translation.Day;
                        }
                        else
                        {
                            double rounded = Math.Round(abs.Value);
                            if (Math.Abs(rounded - abs.Value) < 0.0001)
                            {
                                valueString = rounded.ToString("f0") + " " + Translation.Days;
                            }
                            else
                            {
                                valueString = abs.Value.ToString("f1") + " " + Translation.Days;
                            }
                        }
                        float seconds = dictPlannedAbsenceSeconds[abs.Key];
                        valueString += " (" + SecondsToString(seconds, showSeconds) + " h)";
                        // A negative key marks the entry as requested, and the requested text is
                        // appended to its name.
                        if (abs.Key < 0)
                        {
                            text += " (" + Timerecording.Requested + ")";
                        }

                        BalanceSummaryView summaryValue = new BalanceSummaryView { IsHeaderRow = false, Text = text, Value = valueString };
                        summaryList.Add(summaryValue);
                    }
                }

                // Collected inconsistent dates are listed by date at the end, after the absence
                // sections.
                if (messageInconsistentDays.Any())
                {
                    BalanceSummaryView summaryHeader = new BalanceSummaryView { IsHeaderRow = true, Text = Timerecording.InconsistentDays, Value = string.Empty };
                    summaryList.Add(summaryHeader);
                    foreach (var day2 in messageInconsistentDays)
                    {
                        BalanceSummaryView summaryValue = new BalanceSummaryView { IsHeaderRow = false, Text = day2.ToString("dd.MM.yyyy"), Value = string.Empty };
                        summaryList.Add(summaryValue);
                    }
                }

                // The model already holds both lists by reference, so no further assignment is
                // needed before returning.
                return balanceViewModel;
            }
        }

    }
}
