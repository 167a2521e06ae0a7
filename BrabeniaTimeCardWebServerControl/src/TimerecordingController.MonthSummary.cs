/*
 * Serves an MVC controller's month overview: a DevExtreme grid asks GetMonthSummary for one
 * person's month, and it returns a flat JSON list of SummaryView rows. Each Type 0 row heads a
 * group. The groups that follow it are period surcharges/discounts (Type 1), manual corrections
 * (Type 1 or 4), booked and planned absences (Type 2) and inconsistent days (Type 3). A permission
 * check runs first, then the month's end is clamped by today, recording start and termination, and
 * the groups are filled in that order. Small helpers next to it look up a localized mail template
 * with gender fallback and format day counts and signed durations.
 */
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.General;
using Brabenia.TimeCard.Timerecording;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using Duende.IdentityModel.OidcClient;
using Newtonsoft.Json.Linq;
using FileInfo = System.IO.FileInfo;
using Brabenia.TimeCard.WebServer.Filter;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers{

    public partial class TimerecordingController : TcDbController
    {
        /// <summary>
        /// Any locale id other than 1033 is replaced by 1031, so only those two template languages
        /// are ever queried.
        /// </summary>
        string GetMailText(MailTemplate template, MailType type, int lcid, MailGender gender)
        {
            if (lcid != 1033)
                lcid = 1031;

            // First tries the row whose gender matches exactly; template, type and locale must
            // match in both queries.
            string sText = (from t in timecardDB.tblMAIL_TEMPLATE
                where t.eMailTemplate == (int)template && t.LCID == lcid && t.eMailType == (int)type && t.eMailGender == (int)gender
                select t.Text
                ).FirstOrDefault();

            // A null or empty text counts as missing, so an empty gender-specific row still falls
            // through to the gender-neutral one.
            if (!string.IsNullOrEmpty(sText))
                return sText;

            // Fallback query with MailGender.Undefined; if that is also missing or empty, the
            // caller gets string.Empty rather than null.
            sText = (from t in timecardDB.tblMAIL_TEMPLATE
                where t.eMailTemplate == (int)template && t.LCID == lcid && t.eMailType == (int)type && t.eMailGender == (int)MailGender.Undefined 
                select t.Text
                ).FirstOrDefault();

            if (!string.IsNullOrEmpty(sText))
                return sText;

            return string.Empty;
        }

        /// <summary>
        /// Only renders the page shell: it sets the localized page title and the current person's
        /// name for the view.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.Timerecording, Operations = Operation.View, Order = 0)]
        public ActionResult Inconsistent()
        {
            ViewBag.PageName = Timerecording.Timerecording.InconsistentBookings;
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            
            return View();
        }

        /// <summary>
        /// Formats a day count with singular or plural text: 1 gives "1 " plus Day, 2 gives "2 "
        /// plus Days, 1.5 gives "1.5 " plus Days (F1 follows the current culture's decimal
        /// separator).
        /// </summary>
        string GetDayString(float days)
        {
            if (days == 1)
                return "1 " + General.General.Day;

            if ((int)days == days)
                return ((int)days).ToString() + " " + General.General.Days;

            return days.ToString("F1") + " " + General.General.Days;
        }

        /// <summary>
        /// Works on the absolute value and re-adds the sign as a leading "-", so the parts never
        /// carry their own minus signs; e.g. -3725 gives 62 minutes, then 1 hour and 2 minutes,
        /// then 5 seconds, so the result is "-1:02:05 h" or "-1:02 h".
        /// </summary>
        string GetHourString(float seconds, bool showSeconds)
        {
            float fFaktor = 1f;
            if (seconds < 0) {
                seconds = -seconds;
                fFaktor = -1f;
            }
            // Casting to int truncates, so fractional seconds are dropped, and anything under a
            // minute shows as 0:00 without seconds.
            int minutes = (int)(seconds / 60.0f);
            int hours = minutes / 60;
            minutes -= hours * 60;
            int secs = (int)seconds - 3600 * hours - (60 * minutes);
            if (showSeconds) {
                if (fFaktor == -1f)
                    return String.Format("-{0}:{1:00}:{2:00} h", hours, minutes, secs);
                return String.Format("{0}:{1:00}:{2:00} h", hours, minutes, secs);
            }
            else
            {
                if (fFaktor == -1f)
                    return String.Format("-{0}:{1:00} h", hours, minutes);
                return String.Format("{0}:{1:00} h", hours, minutes);
            }
        }

        /// <summary>
        /// Both filter attributes must pass, checked in Order 0 then 1; the endpoint then checks
        /// per-person data rights itself.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.RecordingTimes, Operations = Operation.View, Order = 0)]
        [TcUserAuthorizationFilter(Function = Function.Timerecording, Operations = Operation.View, Order = 1)]
        public ActionResult GetMonthSummary(DataSourceLoadOptions loadOptions, int personId, string date, int calculationId)
        {
            // The session's Webclient decides whether the caller may see everyone's data or only
            // their own group.
            Webclient webclient = HttpContext.Session["Webclient"] as Webclient;
            bool bAllPersons = webclient.IsFunctionAllowed(Function.RecordingTimes, Operation.ShowDataOfEveryone);
            bool bOwnGroup = webclient.IsFunctionAllowed(Function.RecordingTimes, Operation.ShowDataForOwnGroup);

            // personId must be in the allowed list; otherwise the request ends with a localized
            // "missing rights" exception instead of an empty result.
            List<int> allowedPersons = DbHelper.GetAllowedPersons(timecardDB, bAllPersons, bOwnGroup, false);
            if (!allowedPersons.Contains(personId))
                throw new Exception(Timerecording.Timerecording.MonthOverviewMissingRights);

            // Rows are appended in display order; grouping exists only through the Type 0 header
            // rows placed before each block.
            List<SummaryView> list = new List<SummaryView>();

            tblPERSON person = timecardDB.tblPERSON.Where(t => t.Id == personId).FirstOrDefault();
            var employee = person.tblEMPLOYEE.FirstOrDefault();

            // The date string is parsed with the server's current culture and is taken as the
            // month's start; every range below runs from dt, inclusive, to an exclusive end date.
            DateTime dt = DateTime.Parse(date);
            bool bInconsistent = false;

            // latestDate bounds the daily data and is capped at today, so today itself is not
            // included. latestDateForSurcharges stays at the month end, so corrections later in
            // the month still appear.
            DateTime next = dt.AddMonths(1);
            DateTime latestDate = next.Date;
            DateTime latestDateForSurcharges = latestDate;
            if (latestDate > DateTime.Today)
                latestDate = DateTime.Today;

            if (employee != null)
            {
                // Recording cannot start before the employee's RecordingBegin, and if that begin
                // is not before the capped end, an empty grid result is returned at once.
                if (dt < employee.RecordingBegin)
                    dt = employee.RecordingBegin;

                if (employee.RecordingBegin >= latestDate)
                    return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(list, loadOptions)), "application/json");

                // A termination inside the range moves the exclusive end to the day after
                // termination, so the termination day itself is still included.
                if (employee.DateOfTermination != null)
                {
                    if (employee.DateOfTermination.Value.Date <= latestDate)
                    {
                        latestDate = employee.DateOfTermination.Value.Date;
                        latestDate = latestDate.AddDays(1);
                    }
                }
                // The same termination cut is applied separately to the uncapped end used for
                // corrections.
                if (employee.DateOfTermination != null)
                {
                    if (employee.DateOfTermination.Value.Date <= latestDateForSurcharges)
                    {
                        latestDateForSurcharges = employee.DateOfTermination.Value.Date;
                        latestDateForSurcharges = latestDateForSurcharges.AddDays(1);
                    }
                }
            }

            // Everything up to the absences block depends on the person having a time-recording
            // profile at dt; without one, only the inconsistent-days group can be produced.
            var recordType = DbHelper.GetTRecProfile(timecardDB, person, dt);
            if (recordType != null)
            {
                // Picks the most recently created CalculationMode schedule of that profile whose
                // validity covers dt; an open ValidTo counts as still valid.
                var schedule = timecardDB.tblSCHEDULE.Where(t => t.refTRecProfile == recordType.Id && t.eScheduleTask == (int)ScheduleTask.CalculationMode &&
                                                         t.ValidFrom <= dt && (t.ValidTo == null || t.ValidTo >= dt)).OrderByDescending(t => t.Created).FirstOrDefault();

                if (schedule != null)
                {
                    var multipleValues = schedule.tblSCHEDULE_MULTIPLE.FirstOrDefault();

                    if (multipleValues != null)
                    {
                        // Looks for a visible monthly YearOrPeriod calculation in the schedule
                        // whose id equals the requested calculationId.
                        var calc = multipleValues.ltblSCHEDULE_CALCULATION.Where(t => t.Show && t.tblCALCULATION.ePeriodType == (int)PeriodType.Month &&
                                                                                      t.tblCALCULATION.eType == (int)CalculationType.YearOrPeriod && t.tblCALCULATION.Id == calculationId).FirstOrDefault();
                    
                        if (calc != null)
                        {
                            var calc_act = timecardDB.tblCALC_ACCOUNT.Where(t => t.refCalculation == calc.refCalculation && t.refPerson == personId).FirstOrDefault();
                            if (calc_act != null)
                            {
                                int actid = calc_act.Id;
                            }
                        }
                    }
                }
                #region Zuschläge und Abschläge
                // Period balances come from the requested calculation only and use the capped end
                // date.
                if (timecardDB.tblCALC_PERIOD_BALANCE.Any(t => t.refCalculation == calculationId && t.refPerson == personId &&
                                          t.BalanceDate >= dt && t.BalanceDate < latestDate))
                {
                    // A value of exactly 0 satisfies both checks, so a month holding only zero
                    // balances is headed "surcharges/discounts".
                    bool bHasPlus = timecardDB.tblCALC_PERIOD_BALANCE.Any(t => t.refCalculation == calculationId && t.refPerson == personId &&
                                                          t.BalanceDate >= dt && t.BalanceDate < latestDate && t.Value >= 0);

                    bool bHasMinus = timecardDB.tblCALC_PERIOD_BALANCE.Any(t => t.refCalculation == calculationId && t.refPerson == personId &&
                                                          t.BalanceDate >= dt && t.BalanceDate < latestDate && t.Value <= 0);
                
                    string sSurchargesAndDiscounts = string.Empty;
                    if (bHasPlus)
                        sSurchargesAndDiscounts = Timerecording.Timerecording.TimeSurcharges;
                    if (bHasPlus && bHasMinus)
                        sSurchargesAndDiscounts += "/";
                    if (bHasMinus)
                        sSurchargesAndDiscounts += Timerecording.Timerecording.TimeDiscounts;

                    SummaryView newGroup = new SummaryView {
                        Type = 0,
                        Name = sSurchargesAndDiscounts,
                    };
                    list.Add(newGroup);

                    var balance = timecardDB.tblCALC_PERIOD_BALANCE.Where(t => t.refCalculation == calculationId && t.refPerson == personId &&
                                                                               t.BalanceDate >= dt && t.BalanceDate < latestDate).OrderBy(t => t.BalanceDate);

                    // One Type 1 row per balance in date order; the comment is the name of the
                    // calculation that owns the balance's account.
                    foreach (var item in balance)
                    {
                        SummaryView view = new SummaryView
                        {
                            Type = 1,
                            Date = item.BalanceDate,
                            Value = item.Value,
                            Comment = item.tblCALC_ACC_PERIOD.tblCALC_ACCOUNT.tblCALCULATION.Name
                        };
                        list.Add(view);
                    }
                
                }
                #endregion

                #region Zeitkorrekturen
                // Manual corrections are taken from every account of the person, not just the
                // requested calculation, and run up to the uncapped end.
                if (timecardDB.tblCALC_ACC_BALANCE.Any(t => t.BalanceDate >= dt && t.BalanceDate < latestDateForSurcharges &&
                                       t.tblCALC_ACCOUNT.refPerson == personId && t.ManualChange))
                {
                    SummaryView newGroup = new SummaryView
                    {
                        Type = 0,
                        Name = Timerecording.Timerecording.TimeCorrections,
                    };
                    list.Add(newGroup);

                    var correction = timecardDB.tblCALC_ACC_BALANCE.Where(t => t.BalanceDate >= dt && t.BalanceDate < latestDateForSurcharges &&
                                                  t.tblCALC_ACCOUNT.refPerson == personId && t.ManualChange).OrderBy(t => t.BalanceDate);

                    foreach (var item in correction)
                    {
                        // Holiday account values are shown with the sign flipped. Those counted in
                        // days become Type 4 rows; all others stay Type 1.
                        float fValue = item.Value;
                        int iManual = 1;
                        if (IsHolidayAccount(item.tblCALC_ACCOUNT.tblCALCULATION))
                        {
                            fValue = -fValue;
                            if (IsHolidayAccountInDays(item.tblCALC_ACCOUNT.tblCALCULATION))
                                iManual = 4;
                        }
                        SummaryView view = new SummaryView
                        {
                            Type = iManual,
                            Date = item.BalanceDate,
                            Value = fValue,
                        };
                        // The reason, when present, is appended after the calculation name as
                        // "name: reason".
                        if (string.IsNullOrEmpty(item.Reason))
                            view.Comment = item.tblCALC_ACCOUNT.tblCALCULATION.Name;
                        else
                            view.Comment = item.tblCALC_ACCOUNT.tblCALCULATION.Name +": "+ item.Reason;
                        list.Add(view);
                    }
                }

                #endregion
                #region Abwesenheiten / Feiertage

                // Both pairs of dictionaries are keyed by absence id, one holding summed days and
                // the other summed seconds; planned keys may be negative.
                Dictionary<int, float> dicAbsences = new Dictionary<int, float>();
                Dictionary<int, float> dicAbsencesSec = new Dictionary<int, float>();
                Dictionary<int, float> dicPlanned = new Dictionary<int, float>();
                Dictionary<int, float> dicPlannedSec = new Dictionary<int, float>();

                // Daily balances are read one by one, and each one triggers its own absence query.
                using (var enumBalance = timecardDB.tblDAILY_BALANCE.Where(t => t.refPerson == personId && t.BalanceDate >= dt && t.BalanceDate < latestDate).GetEnumerator())
                {
                    while (enumBalance.MoveNext())
                    {
                        var dailyBalance = enumBalance.Current;
                        // Formula, late-credit and flextime-reduction entries are left out of the
                        // absence totals.
                        foreach (var absence in timecardDB.viewDAILY_ABSENCES.Where(t => t.refDailyBalance == dailyBalance.Id && 
                                                                                         t.eType != (int)AbsenceType.Formula &&
                                                                                         t.eType != (int)AbsenceType.LateCredit &&
                                                                                         t.eType != (int)AbsenceType.FlextimeReduction))
                        {
                            if (dicAbsences.ContainsKey(absence.refAbsence))
                            {
                                dicAbsences[absence.refAbsence] += absence.DurationInDays;
                                // Seconds are stored net of the automatic break, so Value shows
                                // the absence time without auto breaks.
                                dicAbsencesSec[absence.refAbsence] += absence.DurationInSec - absence.AutoBreakInSec;
                            }
                            else
                            {
                                dicAbsences.Add(absence.refAbsence, absence.DurationInDays);
                                dicAbsencesSec.Add(absence.refAbsence, absence.DurationInSec - absence.AutoBreakInSec);
                            }
                        }
                    }
                }


                // Künftige Abwesenheiten/Feiertagen über den planned Workflow
                GetPlannedAbsences(personId, dt, dicPlanned, dicPlannedSec);

                // Summe vom Urlaub und Fehlzeiten
                if (dicAbsences.Any())
                {
                    // Gruppe
                    list.Add(new SummaryView
                    {
                        Type = 0,
                        Name = Timerecording.Timerecording.Absences,
                    });

                    // Absences whose id has no tblABSENCE row are skipped silently, so their days
                    // never show.
                    foreach (KeyValuePair<int, float> abs in dicAbsences)
                    {
                        var absence = timecardDB.tblABSENCE.Where(t => t.Id == abs.Key).FirstOrDefault();

                        if (absence != null)
                        {
                            string days = string.Empty;
                            if (abs.Value == 1)
                            {
                                days = "1 " + General.General.Day;
                            }
                            else
                            {
                                // Same wording as GetDayString, but with a 0.0001 tolerance, so a
                                // float sum such as 2.99995 still prints as "3" while 2.5 prints
                                // as "2.5".
                                double rounded = Math.Round(abs.Value);
                                if (Math.Abs(rounded - abs.Value) < 0.0001)
                                {
                                    days = rounded.ToString("f0") + " " + General.General.Days;
                                }
                                else
                                {
                                    days = abs.Value.ToString("f1") + " " + General.General.Days;
                                }
                            }
                            float sec = dicAbsencesSec[abs.Key];
                            list.Add(new SummaryView
                            {
                                Type = 2,
                                Name = absence.Name,
                                Value = sec,
                                Comment = days,
                            });
                        }
                    }
                }

                if (dicPlanned.Any())
                {
                    // The header's period starts at dt or today, whichever is later, because
                    // planned absences are shown only from today on.
                    DateTime newDate = dt;
                    if (newDate < DateTime.Today)
                        newDate = DateTime.Today;

                    // The end is dt plus one month minus a day; it is the month's last day only
                    // when dt is the first of the month, and not after dt was moved to
                    // RecordingBegin.
                    string sDate = dt.ToString("MMMM yyyy") + " (" + newDate.ToString("dd.MM.yyyy") + " - " + dt.AddMonths(1).AddDays(-1).ToString("dd.MM.yyyy") + ")";

                    list.Add(new SummaryView
                    {
                        Type = 0,
                        Name = Timerecording.Timerecording.PlannedAbsences,
                        Comment = sDate,
                    });

                    foreach (KeyValuePair<int, float> item in dicPlanned)
                    {
                        // The positive id is used only for the tblABSENCE lookup; the seconds
                        // dictionary and the "requested" suffix below still use the original,
                        // possibly negative key.
                        int iAbs = item.Key;
                        if (iAbs < 0)
                            iAbs = -iAbs;  // Positiver IdAbsence, aber negativ im Dictionary, wenn nicht akeptiert
                        var planned = timecardDB.tblABSENCE.Where(t => t.Id == iAbs).FirstOrDefault();

                        if (planned != null)
                        {
                            string days = string.Empty;
                            if (item.Value == 1)
                            {
                                days = "1 " + General.General.Day;
                            }
                            else
                            {
                                double rounded = Math.Round(item.Value);
                                if (Math.Abs(rounded - item.Value) < 0.0001)
                                {
                                    days = rounded.ToString("f0") + " " + General.General.Days;
                                }
                                else
                                {
                                    days = item.Value.ToString("f1") + " " + General.General.Days;
                                }
                            }
                            float sec = dicPlannedSec[item.Key];
                            string sName = planned.Name;

                            if (item.Key < 0) // Positiver IdAbsence, aber negativ im Dictionary, wenn nicht akeptiert
                                sName += " ("+Timerecording.Timerecording.Requested+")";
                            

                            // Accepted and requested entries of the same absence stay separate
                            // rows because their keys differ in sign.
                            list.Add(new SummaryView
                            {
                                Type = 2,
                                Name = sName,
                                Value = sec,
                                Comment = days,
                            });
                        }
                    }
                }

                #endregion
            }
            // Inkonsistenzen
            bInconsistent = false;

            // Runs whether or not a profile was found, using the capped end. Each date appears
            // once, and the group header is added only before the first date.
            var inconsis = (from t in timecardDB.viewDAILY_INCONSISTENT where t.refPerson == personId && t.BalanceDate >= dt && t.BalanceDate < latestDate orderby t.BalanceDate select t.BalanceDate).Distinct();
            foreach (var item in inconsis)
            {
                if (!bInconsistent)
                {
                    bInconsistent = true;
                    list.Add(new SummaryView
                    {
                        Type = 0,
                        Name = Timerecording.Timerecording.InconsistentDays,
                    });
                }
                // Type 3 rows carry the day as dd.MM.yyyy text in Name, with zero value and empty
                // comment.
                SummaryView view = new SummaryView
                {
                    Type = 3,
                    Name = item.ToString("dd.MM.yyyy"),
                    Value = 0,
                    Comment = string.Empty,
                };
                list.Add(view);
            }
            // DataSourceLoader applies the grid's paging, sorting and filtering to the in-memory
            // list, and Newtonsoft serializes the result as JSON content.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(list, loadOptions)), "application/json");
        }
    }
}
