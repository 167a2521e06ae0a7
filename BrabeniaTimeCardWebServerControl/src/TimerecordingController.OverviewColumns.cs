/*
 * Serves the month-overview part of the time-recording controller: JSON endpoints for the per-user
 * column layout, the daily balance rows, inconsistent bookings and whether a person keeps a
 * holiday account in hours, plus helpers that total planned absences. The column layout is packed
 * as one bit per column into an integer user setting under the key MonthOverview.Columns;
 * ChangeColumns writes it and GetMonthOverviewColumns reads it back, so both must use the same bit
 * order. GetPlannedAbsences walks from today, or from the month start if that is later, to the
 * month end and adds calendar-day entries and absence bookings into two caller-owned dictionaries
 * keyed by absence id, weighting each day by GetTargetTime. Endpoints that take a personId first
 * check it against the persons the session's web client may see.
 */
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Timerecording;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
  public partial class TimerecordingController : TcDbController
  {

    /// <summary>
    /// Adds planned days and seconds per absence id into the two given dictionaries; both are
    /// always updated under the same key together, so they keep matching key sets as long as the
    /// caller passes them in step.
    /// </summary>
    private void GetPlannedAbsences(int personId, DateTime firstDayOfMonth, Dictionary<int, float> futureAbsencesDays, Dictionary<int, float> futureAbsencesSeconds)
    {
      tblPERSON person = timecardDB.tblPERSON.Where(t => t.Id == personId).FirstOrDefault();
      // An unknown person leaves both dictionaries untouched.
      if (person == null)
      {
        return;
      }

      DateTime monthStart = firstDayOfMonth.Date;
      DateTime monthEnd = firstDayOfMonth.AddMonths(1);

      // Past days are skipped; if the whole month lies before today, monthStart is not below
      // monthEnd, so neither the day loop nor the booking query yields anything.
      if (monthStart < DateTime.Today)
      {
        monthStart = DateTime.Today;
      }

      // create array of future absences
      DateTime phDay = monthStart;
      while (phDay < monthEnd)
      {
        // A day only contributes when it has a profile, a schedule and a holiday profile; any
        // missing link skips that day.
        if (DbHelper.GetTRecProfile(timecardDB, person, phDay) is tblTREC_PROFILE profile)
        {
          if (DbHelper.GetLastCreatedSchedule(timecardDB, profile.Id, phDay, 9) is tblSCHEDULE schedule)
          {
            if (schedule.tblHOLIDAY_PROFILE.FirstOrDefault() is tblHOLIDAY_PROFILE calendarDay)
            {
              foreach (tblHOLIDAY day in calendarDay.tblHOLIDAY.Where(t => t.CalendarDate == phDay
                  && (t.eType == 4
                      || t.eType == 1
                      || t.eType == 7
                      || t.eType == 2
                      || t.eType == 6)))
              {
                int targetTime = GetTargetTime(person, phDay);
                // Percent scales the day, e.g. Percent 50 with a target of 28800 seconds gives 0.5
                // days and 14400 seconds.
                float cDays = 0.01f * day.Percent;
                float cSeconds = 0.01f * day.Percent * targetTime;
                // Every matching calendar entry is totalled under one absence id, the first
                // absence of that type; if none exists, FirstOrDefault yields 0 and that becomes
                // the key.
                int refPaidHolidayId = timecardDB.tblABSENCE.Where(t => t.eType == 13).Select(t => t.Id).FirstOrDefault();
                if (futureAbsencesDays.ContainsKey(refPaidHolidayId))
                {
                  futureAbsencesDays[refPaidHolidayId] += cDays;
                  futureAbsencesSeconds[refPaidHolidayId] += cSeconds;
                }
                else
                {
                  futureAbsencesDays.Add(refPaidHolidayId, cDays);
                  futureAbsencesSeconds.Add(refPaidHolidayId, cSeconds);
                }
              }
            }
          }
        }
        phDay = phDay.AddDays(1);
      }

      // create array of future absences
      foreach (tblBOOKING booking in timecardDB.tblBOOKING.Where(t => t.BookingTime >= monthStart && t.BookingTime < monthEnd && t.refPerson == personId && (t.eType == 6 || t.eType == 5 || t.eType == 20)).OrderBy(t => t.BookingTime))
      {
        // Bookings of the selected types in the window are taken in time order, and only those
        // with an absence-booking row are counted.
        if (booking.tblABSENCE_BOOKING.FirstOrDefault() is tblABSENCE_BOOKING absenceBooking)
        {
          // A booking counts when the person has no booking of type 20 on the same calendar day,
          // when it is itself of type 20, or when its absence is flagged AlsoIllness.
          if (!timecardDB.tblBOOKING.Where(t => t.refPerson == person.Id && t.eType == 20 && DbFunctions.TruncateTime(t.BookingTime) == booking.BookingTime.Date).Any() ||
            booking.eType == 20 ||
            absenceBooking.tblABSENCE.AlsoIllness)
          {
            int refAbsence = absenceBooking.refAbsence;
            tblABSAPP_BOOKING approvedBooking = absenceBooking.tblABSAPP_BOOKING.FirstOrDefault();
            if (approvedBooking != null)
            {
              if (approvedBooking.Temporary)
              {
                // Temporary approvals are stored under the negated id, so they are totalled apart
                // from final ones; absence 12 becomes key -12.
                refAbsence = -refAbsence;
              }
            }
            int targetTime = GetTargetTime(person, booking.BookingTime.Date);
            float cDays = 0;
            float cSeconds = 0;
            // A duration state not matched by any case leaves both values at 0, yet the key is
            // still added.
            switch ((BookingDuration)absenceBooking.eDurationState)
            {
              // complete day
              case BookingDuration.completeDay:
                cDays = 1.0f;
                cSeconds = targetTime;
                break;

              // half day
              case BookingDuration.halfDay:
                cDays = 0.5f;
                cSeconds = 0.5f * targetTime;
                break;

              // only a part of the day; with time specification
              case BookingDuration.part:
                // Here Duration is a percentage of the day: 50 with a target of 28800 gives 0.5
                // days and 14400 seconds.
                cDays = 0.01f * absenceBooking.Duration;
                cSeconds = (0.01f * targetTime) * absenceBooking.Duration;
                break;

              // not specified; duration specifies the used hours
              case BookingDuration.notSpecifiedYet:
                // Here Duration is already seconds: 14400 against a target of 28800 gives 0.5
                // days; with a target of 0 the days stay 0 but the seconds are still counted.
                if (targetTime != 0)
                {
                  cDays = (float)absenceBooking.Duration / (float)targetTime;
                }

                cSeconds = absenceBooking.Duration;
                break;
            }

            if (futureAbsencesDays.ContainsKey(refAbsence))
            {
              futureAbsencesDays[refAbsence] += cDays;
              futureAbsencesSeconds[refAbsence] += cSeconds;
            }
            else
            {
              futureAbsencesDays.Add(refAbsence, cDays);
              futureAbsencesSeconds.Add(refAbsence, cSeconds);
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns the target time in seconds for the weekday of the given date, taken from the working
    /// profile of the latest schedule; it is 0 when the profile, schedule, working profile or
    /// matching working day is missing.
    /// </summary>
    private int GetTargetTime(tblPERSON person, DateTime day)
    {
      int resultTtgTime = 0;

      // get target time for this day
      if (DbHelper.GetTRecProfile(timecardDB, person, day) is tblTREC_PROFILE profile)
      {
        if (DbHelper.GetLastCreatedSchedule(timecardDB, profile.Id, day, 1) is tblSCHEDULE schedule)
        {
          if (schedule.tblWORKING_PROFILE.FirstOrDefault() is tblWORKING_PROFILE workingProfile)
          {
            // One bit per weekday, doubling from Sunday as 1 to Saturday as 64, to test against
            // WeekDayMask.
            int iMask = 0;
            switch (day.Date.DayOfWeek)
            {
              case DayOfWeek.Sunday:
                iMask = 1;
                break;

              case DayOfWeek.Monday:
                iMask = 2;
                break;

              case DayOfWeek.Tuesday:
                iMask = 4;
                break;

              case DayOfWeek.Wednesday:
                iMask = 8;
                break;

              case DayOfWeek.Thursday:
                iMask = 16;
                break;

              case DayOfWeek.Friday:
                iMask = 32;
                break;

              case DayOfWeek.Saturday:
                iMask = 64;
                break;
            }

            // The first working day whose mask contains the bit wins, e.g. Wednesday tests 8,
            // which a mask of 62 (Monday to Friday) contains.
            if (workingProfile.tblWORKING_DAY.FirstOrDefault(w => (w.WeekDayMask & iMask) != 0) is tblWORKING_DAY trecDay)
            {
              // The TimeSpan is cut to whole seconds, so 8 hours gives 28800.
              resultTtgTime = (int)trecDay.TargetTime.TotalSeconds;
            }
          }
        }
      }

      return resultTtgTime;
    }

    [HttpGet]
    [TcUserAuthorizationFilter(Function = Function.TIMERECORDING_MonthOverview, Operations = Operation.read, Order = 0)]
    public ActionResult HasUserHolidayProfileWithHours(int personId)
    {
      // Code 0 with the days text is the answer unless the stored procedure reports an hours
      // account.
      ErrorResultView result = new ErrorResultView() { Code = 0, Text = Timerecording.Timerecording.PersonHasHolidaysDays };

      // The two permissions passed to GetAllowedPersons decide which persons the current user may
      // query.
      Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;
      bool allEmployees = webclient.IsFunctionAllowed(Function.TIMERECORDING_MonthOverview, Operation._039);
      bool allTeam_Leaders = webclient.IsFunctionAllowed(Function.TIMERECORDING_MonthOverview, Operation._057);
      List<int> allowedPersons = DbHelper.GetAllowedPersons(base.timecardDB, allEmployees, allTeam_Leaders, false);

      // A person outside the allowed list gets a NotPossible JSON result instead of an exception.
      if (!allowedPersons.Contains(personId))
      {
        result.Code = (int)ErrorResultView.ErrorCodeType.NotPossible;
        result.Text = Timerecording.Timerecording.ErrorNoRights;
        return Content(JsonConvert.SerializeObject(result), "application/json");
      }

      // A null or false result from the procedure leaves the default Code 0.
      bool? ok = timecardDB.uspHasHolidayAccountInHours(personId).FirstOrDefault();
      if (ok.HasValue && ok.Value)
      {
        result.Code = 1;
        result.Text = Timerecording.Timerecording.PersonHasHolidaysHours;
      }

      return Content(JsonConvert.SerializeObject(result), "application/json");
    }

    /// <summary>
    /// Returns true as soon as any public bool property of the view is true; properties of other
    /// types are ignored, so a view whose flags are all false returns false.
    /// </summary>
    private bool IsMin1CollumnSelected(MonthOverviewColumnsView columns)
    {
      foreach (System.Reflection.PropertyInfo property in typeof(MonthOverviewColumnsView).GetProperties())
      {
        object val = property.GetValue(columns);
        if (val is bool)
        {
          bool isSeleceted = (bool)val;
          if (isSeleceted)
          {
            return true;
          }
        }
      }
      return false;
    }

    [HttpPost]
    [TcUserAuthorizationFilter(Function = Function.HOME_HomePage, Operations = Operation.update, Order = 0)]
    public ActionResult ChangeColumns(MonthOverviewColumnsView columns)
    {
      // The result starts as success and is only replaced when no column is selected.
      ErrorResultView result = new ErrorResultView { Code = (int)ErrorResultView.ErrorCodeType.Ok, Text = Home.Home.ColumnsChanged };

      // no column is selected
      if (!IsMin1CollumnSelected(columns))
      {
        // Nothing is saved when every column is off, so the stored layout always shows at least
        // one column.
        result.Code = (int)ErrorResultView.ErrorCodeType.Min1SelectionError;
        result.Text = Home.Home.Min1SelectionError;

        return Content(JsonConvert.SerializeObject(result), "application/json");
      }

      int personId = DbHelper.GetCurrentPersonId(this.timecardDB);
      // One setting row per person and key; it is created on first save and reused afterwards.
      tblUSERSETTINGS setting = timecardDB.tblUSERSETTINGS.Where(t => t.refPerson == personId && t.Key == "MonthOverview.Columns").FirstOrDefault();
      if (setting == null)
      {
        setting = new tblUSERSETTINGS() { refPerson = personId, Key = "MonthOverview.Columns" };
        this.timecardDB.tblUSERSETTINGS.Add(setting);
      }

      // Starting from 0 makes cleared columns drop their bit; e.g. only ShowCOBooking and
      // ShowAbsence give 1 | 64 = 65, and the bit order must match GetMonthOverviewColumns.
      setting.IntValue = 0;
      if (columns.ShowCOBooking)
      {
        setting.IntValue |= 1;
      }
      if (columns.ShowCORounded)
      {
        setting.IntValue |= 2;
      }
      if (columns.ShowCOEvaluated)
      {
        setting.IntValue |= 4;
      }
      if (columns.ShowGOBooking)
      {
        setting.IntValue |= 8;
      }
      if (columns.ShowGORounded)
      {
        setting.IntValue |= 16;
      }
      if (columns.ShowGOEvaluated)
      {
        setting.IntValue |= 32;
      }
      if (columns.ShowAbsence)
      {
        setting.IntValue |= 64;
      }
      if (columns.ShowTRProfile)
      {
        setting.IntValue |= 128;
      }
      if (columns.ShowBreak)
      {
        setting.IntValue |= 256;
      }
      if (columns.ShowTargetTime)
      {
        setting.IntValue |= 512;
      }
      if (columns.ShowPresent)
      {
        setting.IntValue |= 1024;
      }
      if (columns.ShowFlexitimeDay)
      {
        setting.IntValue |= 2048;
      }
      if (columns.ShowTimeAdd)
      {
        setting.IntValue |= 4096;
      }
      if (columns.ShowFlexitimeAdd)
      {
        setting.IntValue |= 8192;
      }
      if (columns.ShowFlexitimeMonth)
      {
        setting.IntValue |= 16384;
      }
      if (columns.ShowFlexitimeTotal)
      {
        setting.IntValue |= 32768;
      }

      DbHelper.SaveChanges(timecardDB, result, Home.Home.ErrorChangeColumns, true);

      return Content(JsonConvert.SerializeObject(result), "application/json");
    }

    [HttpGet]
    [TcUserAuthorizationFilter(Function = Function.HOME_MonthOverview, Operations = Operation.read, Order = 0)]
    [TcUserAuthorizationFilter(Function = Function.TIMERECORDING_MonthOverview, Operations = Operation.read, Order = 1)]
    public ActionResult GetColumns()
    {
      // Returns the current user's layout, not that of any person shown in the overview.
      return Content(JsonConvert.SerializeObject(GetMonthOverviewColumns()), "application/json");
    }

    private MonthOverviewColumnsView GetMonthOverviewColumns()
    {
      int personId = DbHelper.GetCurrentPersonId(this.timecardDB);
      // All low 16 bits are set here, so a user without a saved layout sees every column.
      const int presetSettings = 0x0FFFFFFF;

      // Both a missing row and a row with a null IntValue fall back to the preset.
      int columnSetting = timecardDB.tblUSERSETTINGS.Where(t => t.refPerson == personId && t.Key == "MonthOverview.Columns").Select(t => t.IntValue).FirstOrDefault() ?? presetSettings;

      return new MonthOverviewColumnsView()
      {
        ShowCOBooking = (columnSetting & 1) != 0,
        ShowCORounded = (columnSetting & 2) != 0,
        ShowCOEvaluated = (columnSetting & 4) != 0,
        ShowGOBooking = (columnSetting & 8) != 0,
        ShowGORounded = (columnSetting & 16) != 0,
        ShowGOEvaluated = (columnSetting & 32) != 0,
        ShowAbsence = (columnSetting & 64) != 0,
        ShowTRProfile = (columnSetting & 128) != 0,
        ShowBreak = (columnSetting & 256) != 0,
        ShowTargetTime = (columnSetting & 512) != 0,
        ShowPresent = (columnSetting & 1024) != 0,
        ShowFlexitimeDay = (columnSetting & 2048) != 0,
        ShowTimeAdd = (columnSetting & 4096) != 0,
        ShowFlexitimeAdd = (columnSetting & 8192) != 0,
        ShowFlexitimeMonth = (columnSetting & 16384) != 0,
        ShowFlexitimeTotal = (columnSetting & 32768) != 0
      };
    }

    [HttpGet]
    [TcUserAuthorizationFilter(Function = Function.HOME_MonthOverview, Operations = Operation.read, Order = 0)]
    [TcUserAuthorizationFilter(Function = Function.TIMERECORDING_MonthOverview, Operations = Operation.read, Order = 1)]
    public ActionResult GetMonthOverview(DataSourceLoadOptions loadOptions, int personId, string date, int calculation_id)
    {
      // These permissions come from the home month-overview function, unlike the pair used by
      // HasUserHolidayProfileWithHours.
      Webclient webclient = this.HttpContext.Session["Webclient"] as Webclient;
      bool allEmployees = webclient.IsFunctionAllowed(Function.HOME_MonthOverview, Operation._040);
      bool allTeam_Leaders = webclient.IsFunctionAllowed(Function.HOME_MonthOverview, Operation._058);
      List<int> allowedPersons = DbHelper.GetAllowedPersons(base.timecardDB, allEmployees, allTeam_Leaders, false);

      if (!allowedPersons.Contains(personId))
      {
        // Unlike HasUserHolidayProfileWithHours, a missing right throws here instead of returning
        // an error object.
        throw new Exception(Timerecording.Timerecording.MonthOverviewMissingRights);
      }

      // DateTime.Parse uses the current culture, so the client must send the date in a form it
      // accepts; otherwise it throws FormatException.
      DateTime currentDate = DateTime.Parse(date);

      BalanceView result = GetBalanceMonth(personId, currentDate, calculation_id);
      // DataSourceLoader applies the grid's paging, sorting and filtering from loadOptions to the
      // daily rows before serialising.
      return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(result.DailyList, loadOptions)), "application/json");
    }

    [HttpGet]
    [TcUserAuthorizationFilter(Function = Function.TIMERECORDING_MonthOverview, Operations = Operation.read, Order = 0)]
    public ActionResult GetInconsistentBookings(DataSourceLoadOptions loadOptions, DateTime startDate, DateTime endDate, bool includeInconsistentBooking, bool includeNotBooked, bool includeTimeViolation)
    {
      // The three flags pass straight through to ListInconsistentBookings, and loadOptions is
      // applied to its result in the same way as in GetMonthOverview.
      var data = ListInconsistentBookings(startDate, endDate, includeInconsistentBooking, includeNotBooked, includeTimeViolation);
      return Content(JsonConvert.SerializeObject(DataSourceLoader.Load<InconsistentBookingView>(data, loadOptions)), "application/json");
    }
  }
}
