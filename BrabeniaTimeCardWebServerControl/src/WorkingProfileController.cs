/*
 * Serves the working-time profile pages. It lists profiles, describes one profile for a given
 * date, loads and saves the full weekly editor model, checks token uniqueness, deletes profiles,
 * and reads or sets the monthly average setting. The data actions read and write through the
 * inherited timecardDB context and answer with Newtonsoft-serialized JSON. Write actions report
 * their outcome through an ErrorResultView code and text. Range times are stored shifted by the
 * profile's BeginAddHours: ConvertToTimespan subtracts the shift when saving, and readers add it
 * back and wrap the result with TimeSpanToHour. Weekdays are bits of WeekDayMask, bit 0 for Sunday
 * through bit 6 for Saturday, and one working-day row may cover several weekdays.
 */
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.CorrectionApplication;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// The class-level filters apply to every action. Most actions add a per-function
    /// TcUserAuthorizationFilter, while GetCurrentWorkingProfile and GetWorkingProfileInfo check
    /// rights in code through the session Webclient.
    /// </summary>
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class WorkingProfileController : TcDbController
    {
        /// <summary>
        /// Renders the overview page without loading profile data; the grid fetches its rows later
        /// through GetWorkingProfiles.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.UserManagement_WorkingTimeProfile, Operations = Security.Operation.View)]
        public ActionResult Index()
        {
            ViewBag.PageName = "Arbeitszeitprofile";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            // The session entry is read with 'as', so a missing or differently typed entry yields
            // null here rather than a cast exception.
            var wac = HttpContext.Session["Webclient"] as Webclient;
            // The four flags tell the view which of add, edit, delete and recalculate to offer,
            // each taken from the same function with a different operation.
            ViewBag.IsInsertAllowed = wac.IsFunctionAllowed(Function.UserManagement_WorkingTimeProfile, Operation.Add);
            ViewBag.IsUpdateAllowed = wac.IsFunctionAllowed(Function.UserManagement_WorkingTimeProfile, Operation.Edit);
            ViewBag.IsDeleteAllowed = wac.IsFunctionAllowed(Function.UserManagement_WorkingTimeProfile, Operation.Delete);
            ViewBag.CanRecalculate = wac.IsFunctionAllowed(Function.UserManagement_WorkingTimeProfile, Operation.Process);

            return View();
        }

        /// <summary>
        /// Lists profiles for a DevExtreme data source. Each flag restricts the rows only when it
        /// is true; null or false lets every row through for that condition. Example:
        /// onlyActive=true with onlyCorrAbs=null returns the active profiles whatever their
        /// AllowedCorrApp.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.UserManagement_WorkingTimeProfile, Operations = Security.Operation.View)]
        [HttpGet]
        public ActionResult GetWorkingProfiles(DataSourceLoadOptions loadOptions, bool? onlyActive, bool? onlyCorrAbs)
        {
            List<WorkingProfileView> workingProfiles = new List<WorkingProfileView>();
            // The projection and ordering run in the database query, and ToList materializes them
            // before DataSourceLoader processes the result in memory.
            workingProfiles = (from w in timecardDB.tblWORKING_PROFILE
                               where (w.Active == true || onlyActive == null || onlyActive == false) && (w.AllowedCorrApp == true || onlyCorrAbs == null || onlyCorrAbs == false)
                               select new WorkingProfileView
                               {
                                   // Here eTargetType 1 is labelled Tagessoll and any other value
                                   // Monatssoll. The other actions set Type only for 1 and 2.
                                   Id = w.Id,
                                   Name = w.Name,
                                   IsActive = w.Active,
                                   Type = w.eTargetType == 1 ? "Tagessoll" : "Monatssoll",
                               }).OrderBy(w => w.Name).ToList();

            // Rows are sorted by Name before DataSourceLoader.Load applies the paging, sorting and
            // filtering requested in loadOptions.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(workingProfiles, loadOptions)), "application/json");
        }

        /// <summary>
        /// Finds the profile in effect for the signed-in person on date. The lookup walks from the
        /// person to the TREC profile for that date, then to the last created schedule, then to
        /// that schedule's first working profile. If any step yields nothing, the answer is a
        /// WorkingProfileView with default field values. The right checked in code is
        /// ClosingDay_Settings with View, and a missing right throws.
        /// </summary>
        [HttpGet]
        public ActionResult GetCurrentWorkingProfile(DateTime date)
        {
            var wac = HttpContext.Session["Webclient"] as Webclient;
            if (wac.IsFunctionAllowed(Function.ClosingDay_Settings, Security.Operation.View) == false)
            {
                throw new Exception("Keine Rechte");
            }

            // Returned as is when a lookup step fails, so the client receives Id 0 and a null
            // Name.
            WorkingProfileView workingProfile = new WorkingProfileView();
            int personId = DbHelper.GetCurrentPersonId(timecardDB);
            tblPERSON person = timecardDB.tblPERSON.Where(t => t.Id == personId).FirstOrDefault();
            if (person != null)
            {
                tblTREC_PROFILE trecProfile = DbHelper.GetTRecProfile(timecardDB, person, date);
                if (trecProfile != null)
                {
                    tblSCHEDULE schedule = DbHelper.GetLastCreatedSchedule(timecardDB, trecProfile.Id, date);
                    if (schedule != null)
                    {
                        tblWORKING_PROFILE wp = schedule.tblWORKING_PROFILE.FirstOrDefault();
                        if (wp != null)
                        {
                            workingProfile.Id = wp.Id;
                            workingProfile.IsActive = wp.Active;
                            workingProfile.Name = wp.Name;
                            // Type stays null when eTargetType is neither 1 nor 2.
                            if (wp.eTargetType == 1)
                            {
                                workingProfile.Type = "Tagessoll";
                            }
                            if (wp.eTargetType == 2)
                            {
                                workingProfile.Type = "Monatssoll";
                            }
                        }
                    }
                }
            }
            return Content(JsonConvert.SerializeObject(workingProfile), "application/json");
        }

        /// <summary>
        /// Builds label/value string pairs that describe one profile as it applies on the weekday
        /// of date. An unknown id gives an empty JSON array. When the weekday has no working-day
        /// row, the target, core, permitted, evaluated and break fields keep their defaults. For
        /// example, a Sunday on a profile with rows only for weekdays still reports name, type,
        /// rounding and day start, with target 0:00 h.
        /// </summary>
        [HttpGet]
        public ActionResult GetWorkingProfileInfo(int id, DateTime date)
        {
            var wac = HttpContext.Session["Webclient"] as Webclient;
            if (wac.IsFunctionAllowed(Function.ClosingDay_Settings, Security.Operation.View) == false)
            {
                throw new Exception("Keine Rechte");
            }

            // Each entry is a two-element array of label and value, serialized as a nested JSON
            // array.
            List<string[]> workingProfile = new List<string[]>();
            tblWORKING_PROFILE wp = timecardDB.tblWORKING_PROFILE.Where(t => t.Id == id).FirstOrDefault();

            if (wp != null)
            {
                workingProfile.Add(new string[] { "Bezeichnung", wp.Name });

                string value = string.Empty;
                if (wp.eTargetType == 1)
                {
                    value = "Tagessoll";
                }
                if (wp.eTargetType == 2)
                {
                    value = "Monatssoll";
                }
                workingProfile.Add(new string[] { "Typ", value });

                // Maps DayOfWeek to the WeekDayMask bit, from Sunday 1 (bit 0) to Saturday 64 (bit
                // 6). A Wednesday gives 8.
                int weekDayMask = 0;
                switch (date.DayOfWeek)
                {
                    case DayOfWeek.Sunday:
                        weekDayMask = 1;
                        break;
                    case DayOfWeek.Monday:
                        weekDayMask = 2;
                        break;
                    case DayOfWeek.Tuesday:
                        weekDayMask = 4;
                        break;
                    case DayOfWeek.Wednesday:
                        weekDayMask = 8;
                        break;
                    case DayOfWeek.Thursday:
                        weekDayMask = 16;
                        break;
                    case DayOfWeek.Friday:
                        weekDayMask = 32;
                        break;
                    case DayOfWeek.Saturday:
                        weekDayMask = 64;
                        break;
                }

                // Defaults shown when the weekday has no row or a range type is missing. The
                // NoRestriction and NoAutomaticBreaks texts come from CorrectionApplication.
                string soll = "0:00 h";
                string kernzeit = "keine Kernzeit";
                string erlaubteZeit = CorrectionApplication.CorrectionApplication.NoRestriction;
                string bewerteteZeit = CorrectionApplication.CorrectionApplication.NoRestriction;
                string pausenRegel = CorrectionApplication.CorrectionApplication.NoAutomaticBreaks;
                // BeginAddHours is the day-start shift in hours. Stored range times are relative
                // to it and are shifted back for display below.
                Int32 dayStartHours = wp.BeginAddHours;

                // Takes the first working-day row whose mask contains the weekday's bit. A row
                // shared by several weekdays matches each of them.
                tblWORKING_DAY wd = wp.tblWORKING_DAY.Where(t => (t.WeekDayMask & weekDayMask) != 0).FirstOrDefault();
                if (wd != null)
                {
                    // at least we have found a working day
                    soll = wd.TargetTime.ToString(@"hh\:mm") + " h";
                    // Break descriptions are joined with commas, so two breaks named A and B give
                    // 'A, B'. Without any break the NoAutomaticBreaks text stays.
                    if (wd.tblBREAKTIME.Any())
                    {
                        pausenRegel = string.Empty;
                        foreach (var pause in wd.tblBREAKTIME)
                        {
                            if (pausenRegel.Length > 0)
                            {
                                pausenRegel += ", ";
                            }
                            pausenRegel += GetBreakName(pause);
                        }
                    }
                    
                    TimeSpan dayStartTimeSpan = TimeSpan.FromHours(dayStartHours);

                    // Range type 3 is shown as the core time and type 4 as a second core time
                    // appended after a comma. Only the first row of each type is used.
                    var corezeit = wd.tblRANGETIME.Where(t => t.eType == 3).FirstOrDefault();
                    if (corezeit != null)
                    {
                        // Adding the shift restores wall-clock time. With BeginAddHours 3, a
                        // stored 06:00 shows as 09:00, and a stored 22:00 becomes 25:00, which
                        // TimeSpanToHour wraps to 01:00.
                        kernzeit = TimeSpanToHour(corezeit.From + dayStartTimeSpan) + " - " + TimeSpanToHour(corezeit.To + dayStartTimeSpan);
                    }
                    var corezeit2 = wd.tblRANGETIME.Where(t => t.eType == 4).FirstOrDefault();
                    if (corezeit2 != null)
                    {
                        kernzeit += ", " + TimeSpanToHour(corezeit2.From + dayStartTimeSpan) + " - " + TimeSpanToHour(corezeit2.To + dayStartTimeSpan);
                    }

                    // Type 2 fills the permitted time and type 1 the evaluated time. A missing row
                    // leaves the NoRestriction text.
                    var erlZeit = wd.tblRANGETIME.Where(t => t.eType == 2).FirstOrDefault();
                    if (erlZeit != null)
                    {
                        erlaubteZeit = TimeSpanToHour(erlZeit.From + dayStartTimeSpan) + " - " + TimeSpanToHour(erlZeit.To + dayStartTimeSpan);
                    }
                    var bewZeit = wd.tblRANGETIME.Where(t => t.eType == 1).FirstOrDefault();
                    if (bewZeit != null)
                    {
                        bewerteteZeit = TimeSpanToHour(bewZeit.From + dayStartTimeSpan) + " - " + TimeSpanToHour(bewZeit.To + dayStartTimeSpan);
                    }
                }
                

                // The pairs are added in this fixed order, which is the order the client receives
                // them.
                workingProfile.Add(new string[] { "Bewertete Zeit", bewerteteZeit });
                workingProfile.Add(new string[] { "Pausenregel", pausenRegel });
                workingProfile.Add(new string[] { "Sollzeit", soll });
                workingProfile.Add(new string[] { "Kernzeit", kernzeit });
                workingProfile.Add(new string[] { "Erlaubte Zeit", erlaubteZeit });

                string rounding = "keine Rundung";
                // A null Rounding counts as 0, which keeps 'keine Rundung'. The value 1 has its
                // own label, and any other value is shown as a minute count, so 15 gives '15
                // Minuten'.
                switch (wp.Rounding ?? 0)
                {
                    case 0:
                        break;
                    case 1:
                        rounding = "1 Minute (Minutengenau)";
                        break;
                    default:
                        rounding = wp.Rounding + " Minuten";
                        break;
                }
                workingProfile.Add(new string[] { "Rundung", rounding });

                string dayStart = string.Empty;
                // A negative shift means the day begins on the previous day. For -2 the code
                // computes 24 + (-2) = 22 and shows '22:00 h Vortag'. A shift of 0 shows '0:00 h'
                // and 5 shows '5:00 h'.
                if (dayStartHours >= 0)
                {
                    dayStart = dayStartHours.ToString() + ":00 h";
                }
                else
                {
                    dayStart = (24 + dayStartHours).ToString() + ":00 h Vortag";
                }
                workingProfile.Add(new string[] { "Tagesbeginn", dayStart });
                workingProfile.Add(new string[] { "Tagesübergreifende Buchungen", wp.CrossOver ? "ja" : "nein" });
            }

            return Content(JsonConvert.SerializeObject(workingProfile), "application/json");
        }

        /// <summary>
        /// Returns the break's own Name when it is set. Otherwise it builds a text from eType cast
        /// to BreakTime: MinTotTime formats FirstValue and Duration, FixedBreaktime formats
        /// FirstValue and SecondValue as a window, and Intervall formats the window plus Duration.
        /// For example, a MinTotTime break with FirstValue 06:00 and Duration 30 minutes gives
        /// '06:00h Arbeitszeit: 30 Minuten'. Any other type returns a fixed fallback text.
        /// </summary>
        private string GetBreakName(tblBREAKTIME breakTime)
        {
            if (!String.IsNullOrEmpty(breakTime.Name))
            {
                return breakTime.Name;
            }
            switch ((BreakTime)breakTime.eType)
            {
                case BreakTime.MinTotTime:
                    return breakTime.FirstValue.ToString("hh\\:mm") + "h Arbeitszeit: " + breakTime.Duration.TotalMinutes.ToString() + " Minuten";
                case BreakTime.FixedBreaktime:
                    // SecondValue is nullable, and both window cases read .Value, so they require
                    // it to be set.
                    return "Feste Pause " + breakTime.FirstValue.ToString("hh\\:mm") + "h - " + breakTime.SecondValue.Value.ToString("hh\\:mm") + "h";
                case BreakTime.Intervall:
                    return "Im Intervall " + breakTime.FirstValue.ToString("hh\\:mm") + "h - " + breakTime.SecondValue.Value.ToString("hh\\:mm") + "h: " + breakTime.Duration.TotalMinutes.ToString() + " Minuten";
            }
            return "unbekannter Pausentyp";
        }

        /// <summary>
        /// Lists the active profiles that may be assigned to a person on date and marks the one
        /// currently in effect. Without a date the list is empty. For a known person, only profiles
        /// with the same target type as the current profile are listed, using target type 1 when no
        /// current profile is found. For an unknown personId, all active profiles are listed and
        /// none is marked current.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.UserManagement_WorkingTimeProfile, Operations = Security.Operation.View)]
        [HttpGet]
        public ActionResult GetWorkingProfilesPerson(DataSourceLoadOptions loadOptions, int personId, DateTime? date, bool? onlyCorrAbs)
        {
            // -1 marks that no current profile was found; it is compared with profile ids below,
            // which keeps every IsCurrentProfile false.
            int currentWorkingProfile = -1;
            List<WorkingProfileView> workingProfiles = new List<WorkingProfileView>();
            if (date != null)
            {

                int targetType = 1;
                var person = timecardDB.tblPERSON.Where(t => t.Id == personId).FirstOrDefault();
                if (person != null)
                {

                    // Uses the same lookup chain as GetCurrentWorkingProfile, but for personId and
                    // with the time of day removed from date.
                    var trecProfile = DbHelper.GetTRecProfile(timecardDB, person, date.Value.Date);
                    if (trecProfile != null)
                    {
                        var schedule = DbHelper.GetLastCreatedSchedule(timecardDB, trecProfile.Id, date.Value.Date);
                        if (schedule != null)
                        {
                            var wp = schedule.tblWORKING_PROFILE.FirstOrDefault();
                            if (wp != null)
                            {
                                targetType = wp.eTargetType;
                                currentWorkingProfile = wp.Id;
                            }
                        }
                    }

                    foreach (var w in timecardDB.tblWORKING_PROFILE.AsNoTracking().Where(t => t.eTargetType == targetType && t.Active == true))
                    {
                        // onlyCorrAbs works as in GetWorkingProfiles: only true restricts the list
                        // to profiles with AllowedCorrApp.
                        if (w.AllowedCorrApp || onlyCorrAbs == null || onlyCorrAbs == false)
                        {
                            var isWp = w.Id == currentWorkingProfile;

                            WorkingProfileView workingProfile = new WorkingProfileView
                            {
                                Id = w.Id,
                                Name = w.Name,
                                IsActive = true,
                                IsCurrentProfile = isWp,
                            };
                            if (w.eTargetType == 1)
                            {
                                workingProfile.Type = "Tagessoll";
                            }
                            if (w.eTargetType == 2)
                            {
                                workingProfile.Type = "Monatssoll";
                            }
                            workingProfiles.Add(workingProfile);
                        }
                    }
                }
                else
                {
                    foreach (var w in timecardDB.tblWORKING_PROFILE.AsNoTracking().Where(t => t.Active == true))
                    {
                        if (w.AllowedCorrApp || onlyCorrAbs == null || onlyCorrAbs == false)
                        {

                            WorkingProfileView workingProfile = new WorkingProfileView
                            {
                                Id = w.Id,
                                Name = w.Name,
                                IsActive = true,
                                IsCurrentProfile = false,
                            };
                            if (w.eTargetType == 1)
                            {
                                workingProfile.Type = "Tagessoll";
                            }
                            if (w.eTargetType == 2)
                            {
                                workingProfile.Type = "Monatssoll";
                            }
                            workingProfiles.Add(workingProfile);
                        }
                    }
                }
            }
            // Sorting by Name happens before the options from loadOptions are applied; an empty
            // list still yields a valid load result.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(workingProfiles.OrderBy(t => t.Name), loadOptions)), "application/json");
        }


        /// <summary>
        /// Builds the full editor model for one profile. It holds the header fields, seven
        /// WorkingDayView slots indexed by mask bit (Sunday 0 to Saturday 6), the weekly target in
        /// seconds and the profile's free-field values. An Id of zero or less asks for a copy of
        /// profile -Id: its settings and days are loaded, but the result carries Id -1 and blank
        /// name, token and description, so saving creates a new profile. A profile that is not
        /// found yields the defaults for a new profile.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.UserManagement_WorkingTimeProfile, Operations = Security.Operation.View)]
        [HttpGet]
        public ActionResult GetDetails(Int32 Id)
        {
            WorkingProfileDetailsView workingProfileDetails = new WorkingProfileDetailsView();
            workingProfileDetails.WorkingDays = new WorkingDayView[7];
            // Every slot gets editor defaults first, so days without a stored row still carry
            // start and end values for the form. Slots 0 and 6 start with Id -1, which marks a day
            // without a row; Update writes only slots with Id >= 0.
            for (int i = 0; i < 7; i++)
            {
                workingProfileDetails.WorkingDays[i] = new WorkingDayView()
                {
                    Id = (i == 0 || i == 6) ? -1 : 0,
                    SameAsDay = -1,
                    HasCoreTime = false,
                    HasCoreTime2 = false,
                    HasPermittedTime = false,
                    HasEvaluatedTime = false,
                    TargetTime = "08:00",
                    IsDayOff = false,
                    CoreTimeStart = "09:00",
                    CoreTimeEnd = "11:30",
                    CoreTime2Start = "14:00",
                    CoreTime2End = "15:30",
                    EvaluatedTimeStart = "08:00",
                    EvaluatedTimeEnd = "23:59",
                    PermittedTimeStart = "06:00",
                    PermittedTimeEnd = "20:00",
                };
            }
            // IdSet is the id the result will carry. Example: Id -12 loads profile 12 and returns
            // Id -1. Id 0 also sets IdSet to -1.
            int IdSet = Id;
            if (Id <= 0)
            { // Sonderfall, falls die copy Funktion genutzt wird
                Id = -Id;
                IdSet = -1; // neues Arbeitszeitprofil anlegen
            }
            // AsNoTracking reads the profile without attaching it to the context, because this
            // action only builds a view.
            var workingProfile = timecardDB.tblWORKING_PROFILE.AsNoTracking().Where(t => t.Id == Id).FirstOrDefault();
            if (workingProfile != null)
            {
                workingProfileDetails.Id = IdSet;
                // A copy keeps every setting except these identifying texts, which must be entered
                // again. Update checks the new token for uniqueness.
                workingProfileDetails.Name = (IdSet < 0) ? string.Empty : workingProfile.Name;
                workingProfileDetails.Token = (IdSet < 0) ? string.Empty : workingProfile.Token;
                workingProfileDetails.Description = (IdSet < 0) ? string.Empty : workingProfile.Description;
                workingProfileDetails.IsActive = workingProfile.Active;
                // A null RGB falls back to the same fixed default that is used for new profiles
                // below.
                workingProfileDetails.RGB = workingProfile.RGB.HasValue ? workingProfile.RGB.Value : Convert.ToInt32("0x7092BE", 16);
                workingProfileDetails.Type = (WorkingTargetType)workingProfile.eTargetType;
                workingProfileDetails.Rounding = (int)(workingProfile.Rounding ?? 0);
                workingProfileDetails.Begin = workingProfile.BeginAddHours;
                workingProfileDetails.IsCrossover = workingProfile.CrossOver;
                // ExcludeMin and ExcludeMax are sent as hh:mm text. A null ExcludeMax becomes an
                // empty string, which Update stores back as null.
                workingProfileDetails.ExcludeMin = TimeSpanToHour(workingProfile.ExcludeMin);
                workingProfileDetails.AllowedCorrAbs = workingProfile.AllowedCorrApp;
                workingProfileDetails.DisableStopTime = workingProfile.DisableStopTime;
                if (workingProfile.ExcludeMax.HasValue)
                {
                    workingProfileDetails.ExcludeMax = TimeSpanToHour(workingProfile.ExcludeMax.Value);
                }
                else
                {
                    workingProfileDetails.ExcludeMax = "";
                }

                // True when any shift-work week names IdSet in any weekday column. For a copy,
                // IdSet is -1, and IsUsed below is false in any case.
                var dways = timecardDB.tblSHIFTWORK_WEEK.Where(t => t.Sunday == IdSet).Any() ||
                            timecardDB.tblSHIFTWORK_WEEK.Where(t => t.Monday == IdSet).Any() ||
                            timecardDB.tblSHIFTWORK_WEEK.Where(t => t.Tuesday == IdSet).Any() ||
                            timecardDB.tblSHIFTWORK_WEEK.Where(t => t.Wednesday == IdSet).Any() ||
                            timecardDB.tblSHIFTWORK_WEEK.Where(t => t.Thursday == IdSet).Any() ||
                            timecardDB.tblSHIFTWORK_WEEK.Where(t => t.Friday == IdSet).Any() ||
                            timecardDB.tblSHIFTWORK_WEEK.Where(t => t.Saturday == IdSet).Any();

                // IsUsed is set when schedules, recognition ranges, daily balances or shift-work
                // weeks refer to the profile. It is false for copies and new entries because IdSet
                // must be positive.
                workingProfileDetails.IsUsed = (workingProfile.tblSCHEDULE.Any() ||
                                        workingProfile.tblWP_RECOGNITION_RANGETIME.Any() ||
                                        workingProfile.tblDAILY_BALANCE.Any() || dways) && IdSet > 0;

                // tWeek adds the target seconds once per weekday slot. A single row covering
                // Monday to Friday with 8:00 therefore adds 5 × 28800 = 144000.
                int tWeek = 0;
                for (int i = 0; i < 7; i++)
                {
                    int iMask = 1 << i;

                    // Slot i uses bit i, and the first row containing that bit defines the day.
                    tblWORKING_DAY tWd = workingProfile.tblWORKING_DAY.Where(w => (w.WeekDayMask & iMask) != 0).FirstOrDefault();
                    if (tWd == null)
                    {
                        workingProfileDetails.WorkingDays[i].Id = -1;
                    }
                    else
                    {
                        workingProfileDetails.WorkingDays[i].Id = tWd.Id;

                        // For slots 2 to 6, SameAsDay points to the lowest earlier slot, starting
                        // at 1, that shares this row, so the editor shows the day as a copy. If
                        // one row covers Monday to Friday, Tuesday to Friday get SameAsDay 1 and
                        // Monday keeps -1. Slot 1 is never marked as a copy.
                        if (i > 1 )
                        { // check wether we could copy from another day
                            for (int j = 1; j < i; j++)
                            {
                                int jMask = 1 << j;
                                if ((tWd.WeekDayMask & jMask) != 0)
                                {
                                    workingProfileDetails.WorkingDays[i].SameAsDay = j;
                                    break;
                                }
                            }
                        }
                        else if (i == 0)
                        {
                            // Sunday sits in slot 0 but is treated as the last day, so it may
                            // point to any of slots 1 to 6 that share its row. This matches
                            // Update, which walks Monday to Sunday.
                            for (int j = 1; j < 7; j++)
                            {
                                int jMask = 1 << j;
                                if ((tWd.WeekDayMask & jMask) != 0)
                                {
                                    workingProfileDetails.WorkingDays[i].SameAsDay = j;
                                    break;
                                }
                            }
                        }


                        tWeek += (int)(tWd.TargetTime.TotalSeconds);
                        workingProfileDetails.WorkingDays[i].TargetTime = TimeSpanToHour(tWd.TargetTime);
                        // A day counts as a day off only when its flag is set and its target is
                        // zero or less. Update clears the flag for any positive target.
                        workingProfileDetails.WorkingDays[i].IsDayOff = (tWd.TargetTime.TotalSeconds <= 0) && tWd.IsDayOff;
                        workingProfileDetails.WorkingDays[i].Sequently = tWd.Sequently;
                        // Only break ids are sent; Update resolves them back to tblBREAKTIME rows
                        // with Find.
                        workingProfileDetails.WorkingDays[i].Breaktimes = tWd.tblBREAKTIME.Select(w => w.Id).ToArray();

                        // The offset from Begin turns stored range times back into wall-clock
                        // values. A missing range type keeps the editor defaults with its Has flag
                        // false, so the form still shows sensible values if the user enables it.
                        var tOffset = TimeSpan.FromHours(workingProfileDetails.Begin);
                        var tCore1 = tWd.tblRANGETIME.Where(t => t.eType == 3).FirstOrDefault();
                        if (tCore1 != null)
                        {
                            workingProfileDetails.WorkingDays[i].HasCoreTime = true;
                            workingProfileDetails.WorkingDays[i].CoreTimeStart = TimeSpanToHour(tCore1.From + tOffset);
                            workingProfileDetails.WorkingDays[i].CoreTimeEnd = TimeSpanToHour(tCore1.To + tOffset);
                        }
                        else
                        {
                            workingProfileDetails.WorkingDays[i].CoreTimeStart = "09:00";
                            workingProfileDetails.WorkingDays[i].CoreTimeEnd = "11:30";
                        }
                        var tCore2 = tWd.tblRANGETIME.Where(t => t.eType == 4).FirstOrDefault();
                        if (tCore2 != null)
                        {
                            workingProfileDetails.WorkingDays[i].HasCoreTime2 = true;
                            workingProfileDetails.WorkingDays[i].CoreTime2Start = TimeSpanToHour(tCore2.From + tOffset);
                            workingProfileDetails.WorkingDays[i].CoreTime2End = TimeSpanToHour(tCore2.To + tOffset);
                        }
                        else
                        {
                            workingProfileDetails.WorkingDays[i].CoreTime2Start = "14:00";
                            workingProfileDetails.WorkingDays[i].CoreTime2End = "15:30";
                        }

                        var tAllowed = tWd.tblRANGETIME.Where(t => t.eType == 2).FirstOrDefault();
                        if (tAllowed != null)
                        {
                            workingProfileDetails.WorkingDays[i].HasPermittedTime = true;
                            workingProfileDetails.WorkingDays[i].PermittedTimeStart = TimeSpanToHour(tAllowed.From + tOffset);
                            workingProfileDetails.WorkingDays[i].PermittedTimeEnd = TimeSpanToHour(tAllowed.To + tOffset);
                        }
                        else
                        {
                            workingProfileDetails.WorkingDays[i].PermittedTimeStart = "06:00";
                            workingProfileDetails.WorkingDays[i].PermittedTimeEnd = "20:00";
                        }
                        var tEvaluated = tWd.tblRANGETIME.Where(t => t.eType == 1).FirstOrDefault();
                        if (tEvaluated != null)
                        {
                            workingProfileDetails.WorkingDays[i].HasEvaluatedTime = true;
                            workingProfileDetails.WorkingDays[i].EvaluatedTimeStart = TimeSpanToHour(tEvaluated.From + tOffset);
                            workingProfileDetails.WorkingDays[i].EvaluatedTimeEnd = TimeSpanToHour(tEvaluated.To + tOffset);
                        }
                        else
                        {
                            workingProfileDetails.WorkingDays[i].EvaluatedTimeStart = "08:00";
                            workingProfileDetails.WorkingDays[i].EvaluatedTimeEnd = "23:59";
                        }
                    }
                }
                // Stored in whole seconds; the slots themselves carry hh:mm text.
                workingProfileDetails.TargetTimeWeekInSec = tWeek;
            }
            else
            {
                // Reached when no stored profile matches, either for an unknown id or a copy
                // source that does not exist. It sets defaults for a new profile, and the day
                // slots keep the defaults from the loop above.
                workingProfileDetails.Id = -1;
                workingProfileDetails.IsActive = true;
                workingProfileDetails.Type = WorkingTargetType.Day;
                workingProfileDetails.IsUsed = false;
                workingProfileDetails.ExcludeMin = "00:15";
                workingProfileDetails.IsCrossover = false;
                workingProfileDetails.Begin = 0;
                workingProfileDetails.RGB = Convert.ToInt32("0x7092BE", 16);
                workingProfileDetails.AllowedCorrAbs = false;
                workingProfileDetails.DisableStopTime = false;

                workingProfileDetails.TargetTimeWeekInSec = 0;
            }

            List<FreeFieldEntryView> lffe = new List<FreeFieldEntryView>();
            // Lists the active free fields of type 3 in OrderNo order. Each entry gets this
            // profile's stored value and row Id if one exists, otherwise Id -1 and an empty value.
            // For a copy, workingProfile is the source profile, so its values appear in the form.
            foreach (var freeField in timecardDB.tblFREE_FIELD.AsNoTracking().Where(t => t.eType == 3 && t.Active == true).OrderBy(t => t.OrderNo))
            {
                FreeFieldEntryView ffev = new FreeFieldEntryView()
                {
                    Id = -1,
                    FreeFieldId = freeField.Id,
                    DataType = freeField.eDataType,
                    Name = freeField.Name,
                    Lookup = freeField.Lookup,
                    Value = string.Empty
                };
                if (workingProfile != null)
                {
                    // Runs one query per free field against the free-field value table, matched on
                    // both field and profile.
                    var tFF = timecardDB.tblFREEFIELD_WORKING_PROFILE.AsNoTracking().Where(t => t.refFreeField == freeField.Id && t.refWorkingProfile == workingProfile.Id).FirstOrDefault();
                    if (tFF != null)
                    {
                        ffev.Id = tFF.Id;
                        ffev.Value = tFF.Value;
                    }
                }

                lffe.Add(ffev);
            }

            workingProfileDetails.FreeFields = lffe.ToArray();
            return Content(JsonConvert.SerializeObject(workingProfileDetails), "application/json");
        }

        /// <summary>
        /// Formats a time of day as hh:mm after wrapping it by one day. A value below zero gets a
        /// day added, and a value of a day or more loses a day. Examples: -01:30 gives 22:30, 25:15
        /// gives 01:15, and 08:00 stays 08:00. Only a single day is added or removed.
        /// </summary>
        private string TimeSpanToHour(TimeSpan t)
        {
            if (t.TotalDays < 0)
            {
                TimeSpan newTimeSpan = new TimeSpan(1, 0, 0, 0, 0);
                return t.Add(newTimeSpan).ToString(@"hh\:mm");
            }
            else if (t.TotalDays >= 1)
            {
                TimeSpan newTimeSpan = new TimeSpan(-1, 0, 0, 0, 0);
                return t.Add(newTimeSpan).ToString(@"hh\:mm");
            }
            else
            {
                return t.ToString(@"hh\:mm");
            }
        }


        /// <summary>
        /// Reports Code 1 when another profile already uses the token, otherwise Code 0. Leaving
        /// out workingProfileId lets a profile keep its own token. Passing an id that no profile
        /// has, such as -1 for a new profile, compares against all profiles. Update repeats this
        /// comparison before saving.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.UserManagement_WorkingTimeProfile, Operations = Security.Operation.View)]
        [HttpGet]
        [ValidateInput(false)]
        public ActionResult CheckToken(Int32 workingProfileId, string token)
        {
            ErrorResultView erv = new ErrorResultView() { Code = 0, Text = "Das Token wird noch nicht verwendet." };

            if (timecardDB.tblWORKING_PROFILE.Count(a => a.Token == token && a.Id != workingProfileId) != 0)
            {
                erv.Code = 1;
                erv.Text = "Das Token wurde bereits vergeben.";
                return Content(JsonConvert.SerializeObject(erv), "application/json");
            }
            return Content(JsonConvert.SerializeObject(erv), "application/json");
        }


        /// <summary>
        /// Reads the monthly-average setting. The key name comes from the first row of
        /// viewSettingsKeyname, which must have a row because First throws on an empty sequence.
        /// The value comes from tblSETTINGS.IntValue.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.UserManagement_WorkingTimeProfile, Operations = Security.Operation.View)]
        [HttpGet]
        [ValidateInput(false)]
        public ActionResult GetMonthlyAverage()
        {
            ErrorResultView erv = new ErrorResultView() { Code = 0, Text = "Zeitraum Durchschnitt Monatssoll" };

            // A missing key row, a null IntValue or a stored zero all return 30. The result is
            // sent in erv.Id.
            int averageValue = 30;
            string keyMonthlyAverage = timecardDB.viewSettingsKeyname.Select(t => t.KeyMonthlyAverage).First();
            var dbValue = timecardDB.tblSETTINGS.Where(t => t.Key == keyMonthlyAverage).Select(t => t.IntValue).FirstOrDefault();
            if (dbValue.HasValue && dbValue.Value != 0)
            {
                averageValue = dbValue.Value;
            }

            erv.Id = averageValue;
            return Content(JsonConvert.SerializeObject(erv), "application/json");
        }


        /// <summary>
        /// Passes average unchanged to the uspSetMonthlyAverage stored procedure and reports Code 0
        /// unless that call throws.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.UserManagement_WorkingTimeProfile, Operations = Security.Operation.Edit)]
        public ActionResult SetMonthlyAverage(int average)
        {
            ErrorResultView erv = new ErrorResultView() { Code = 0, Text = "Der Zeitraum für die Durchschnittsberechnung wurde gesetzt." };

            timecardDB.uspSetMonthlyAverage(average);

            return Content(JsonConvert.SerializeObject(erv), "application/json");
        }


        /// <summary>
        /// Deletes a profile only when nothing still refers to it. It returns Code 1 when the id is
        /// unknown and Code 10 when a shift-work week, schedule or recognition range uses the
        /// profile. Otherwise it marks the entity deleted and passes saving and error reporting,
        /// with erv and a message, to DbHelper.SaveChanges.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.UserManagement_WorkingTimeProfile, Operations = Security.Operation.Delete)]
        public ActionResult Delete(Int32 Id)
        {
            ErrorResultView erv = new ErrorResultView() { Code = 0, Text = "Das ausgewählte Arbeitszeitprofil wurde gelöscht." };

            // Find returns an entity tracked by the context, which the state change below needs.
            var workingProfile = timecardDB.tblWORKING_PROFILE.Find(Id);
            if (workingProfile == null)
            {
                erv.Code = 1; // Arbeitszeitprofil existiert nicht mehr.
                erv.Text = "Zu löschendes Arbeitszeitprofil existiert nicht mehr.";
                return Content(JsonConvert.SerializeObject(erv), "application/json");
            }

            bool inUse = timecardDB.tblSHIFTWORK_WEEK.Where(t => t.Sunday == Id).Any() ||
                         timecardDB.tblSHIFTWORK_WEEK.Where(t => t.Monday == Id).Any() ||
                         timecardDB.tblSHIFTWORK_WEEK.Where(t => t.Tuesday == Id).Any() ||
                         timecardDB.tblSHIFTWORK_WEEK.Where(t => t.Wednesday == Id).Any() ||
                         timecardDB.tblSHIFTWORK_WEEK.Where(t => t.Thursday == Id).Any() ||
                         timecardDB.tblSHIFTWORK_WEEK.Where(t => t.Friday == Id).Any() ||
                         timecardDB.tblSHIFTWORK_WEEK.Where(t => t.Saturday == Id).Any() ||
                        workingProfile.tblSCHEDULE.Any() ||
                        workingProfile.tblWP_RECOGNITION_RANGETIME.Any();

            if (inUse)
            {
                // Problem: Arbeitszeitprofil wird verwendet und kann daher nicht gelöscht werden.
                erv.Code = 10;
                erv.Text = "Zu löschendes Arbeitszeitprofil wird verwendet und kann daher nicht gelöscht werden.";
                return Content(JsonConvert.SerializeObject(erv), "application/json");
            }

            // Marking the entity Deleted only records the change in the context; the database
            // delete happens in the save call that follows.
            timecardDB.Entry(workingProfile).State = System.Data.Entity.EntityState.Deleted;
            DbHelper.SaveChanges(timecardDB, erv, "Fehler beim Löschen des Arbeitszeitprofils");

            return Content(JsonConvert.SerializeObject(erv), "application/json");
        }


        /// <summary>
        /// Lists the people affected by the profile, as returned by
        /// uspAffectedPersonsWorkingProfileChange, each with a usage period clipped to a window.
        /// Without openPeriod, the window runs from a fixed early start to ten years after today.
        /// With openPeriod and a close date set, it runs from the day after the close date to
        /// today.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.UserManagement_WorkingTimeProfile, Operations = Security.Operation.Edit)]
        public ActionResult GetHistoryUsage(Int32 id, bool openPeriod)
        {
            List<HistoryUsageView> result = new List<HistoryUsageView>();

            // Called with only the profile id; the two date parameters are passed as null.
            var objResult = timecardDB.uspAffectedPersonsWorkingProfileChange(id, null, null);


            DateTime start = new DateTime(2000, 1, 1);
            DateTime end = DateTime.Today.AddYears(10);

            if (openPeriod)
            {
                var CloseDateKeyname = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
                // First throws when no setting row has the key. A row with a null DateValue keeps
                // the default window even with openPeriod.
                var closeDate = timecardDB.tblSETTINGS.Where(t => t.Key == CloseDateKeyname).Select(t => t.DateValue).First();
                if (closeDate.HasValue)
                {
                    start = closeDate.Value.AddDays(1);
                    end = DateTime.Today;
                }
            }


            foreach (var x in objResult)
            {
                // Drops rows whose end is before their start, as well as rows outside the window.
                // Rows with a null StartDate or EndDate fail these lifted comparisons too, so
                // StartDate.Value below always has a value.
                if (x.EndDate >= x.StartDate && x.EndDate >= start && x.StartDate <= end)
                {
                    // The start is raised to the window start, so a period that began before the
                    // day after the close date is shown as starting on that day.
                    var iStart = x.StartDate.Value;
                    if (start > iStart)
                    {
                        iStart = start;
                    }

                    // An end after the window becomes null, which the client receives as an open
                    // end. With openPeriod, for example, an end next month becomes null.
                    var iend = x.EndDate;
                    if (x.EndDate > end)
                    {
                        iend = null;
                    }
                    result.Add(new HistoryUsageView()
                    {
                        Id = x.Id.HasValue ? x.Id.Value : 0,
                        Firstname = x.FirstName,
                        Lastname = x.Surname,
                        Department = x.Department,
                        StartDate = iStart,
                        EndDate = iend,
                    });
                }
            }

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }



        /// <summary>
        /// Inserts or updates a profile from the editor model. An unknown Id creates a new entity.
        /// The header fields are then validated and copied, the day-start shift is checked against
        /// profile recognition, all working-day rows are replaced, free fields are updated or
        /// added, and DbHelper.SaveChanges is called. Each validation failure returns its own code
        /// before SaveChanges is reached. The profile Id is returned in erv.Id.
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.UserManagement_WorkingTimeProfile, Operations = Security.Operation.Add | Security.Operation.Edit)]
        public ActionResult Update(WorkingProfileDetailsView workingProfileDetails)
        {
            ErrorResultView erv = new ErrorResultView() { Code = 0, Text = "Das ausgewählte Arbeitszeitprofil wurde geändert." };

            // Find returns null for Id -1, which GetDetails sends for new profiles and copies, so
            // that case creates a new entity.
            var workingProfile = timecardDB.tblWORKING_PROFILE.Find(workingProfileDetails.Id);
            if (workingProfile == null)
            {
                // Placeholder values for a new entity. Name is replaced below once it passes
                // validation.
                workingProfile = new tblWORKING_PROFILE() { Name = "init", FirstDayOfWeek = 2, SortNumber = 0, Active = true };
                timecardDB.tblWORKING_PROFILE.Add(workingProfile);
                erv.Text = "Das neue Arbeitszeitprofil wurde hinzugefügt.";
            }

            if (workingProfileDetails.Name == null || workingProfileDetails.Name.Length == 0)
            {
                erv.Code = 11; // Bezeichnung fehlt.
                erv.Text = "Die Bezeichnung des Arbeitszeitprofils fehlt.";
                return Content(JsonConvert.SerializeObject(erv), "application/json");
            }
            // Name must be 1 to 40 characters long, and Description at most 200. A null
            // Description is treated as empty.
            if (workingProfileDetails.Name.Length > 40)
            { // nur 40 Zeichen erlaubt
                erv.Code = 12;
                erv.Text = "Die Bezeichnung des Arbeitszeitprofils darf maximal 40 Zeichen lang sein.";
                return Content(JsonConvert.SerializeObject(erv), "application/json");
            }
            workingProfile.Name = workingProfileDetails.Name;

            if (workingProfileDetails.Description == null)
            {
                workingProfileDetails.Description = string.Empty;
            }
            if (workingProfileDetails.Description.Length > 200)
            {
                erv.Code = 17;
                erv.Text = "Die Beschreibung des Arbeitszeitprofils darf maximal 200 Zeichen lang sein.";
                return Content(JsonConvert.SerializeObject(erv), "application/json");
            }

            workingProfile.Description = workingProfileDetails.Description;

            if (workingProfileDetails.Token == null || workingProfileDetails.Token.Length == 0)
            {
                erv.Code = 13;
                erv.Text = "Die Kürzel des Arbeitszeitprofils fehlt.";
                return Content(JsonConvert.SerializeObject(erv), "application/json");
            }
            // This is the same comparison as in CheckToken. For a new profile the incoming Id,
            // such as -1, matches no row, so every stored profile is compared.
            if (timecardDB.tblWORKING_PROFILE.Count(a => a.Token == workingProfileDetails.Token && a.Id != workingProfileDetails.Id) != 0)
            { 
                erv.Code = 14;
                erv.Text = "Das Kürzel des Arbeitszeitprofils wurde bereits vergeben.";
                return Content(JsonConvert.SerializeObject(erv), "application/json");
            }


            // Begin must lie between -6 and 17. -6 means the day starts at 18:00 on the previous
            // day, and 17 means it starts at 17:00.
            if (workingProfileDetails.Begin < -6 || workingProfileDetails.Begin >= 18)
            {
                erv.Code = 20; // Tagesbeginn ist ungültig
                erv.Text = "Der Tagesbeginn muss zwischen -6 und 17 liegen (entsprechend 18:00h Vortag bis 17:00h).";
                return Content(JsonConvert.SerializeObject(erv), "application/json");
            }


            workingProfile.Token = workingProfileDetails.Token;
            workingProfile.eTargetType = (int)workingProfileDetails.Type;
            // Rounding is cast to short for storage.
            workingProfile.Rounding = (short)workingProfileDetails.Rounding;
            workingProfile.BeginAddHours = workingProfileDetails.Begin;
            workingProfile.CrossOver = workingProfileDetails.IsCrossover;
            workingProfile.RGB = workingProfileDetails.RGB;
            workingProfile.Active = workingProfileDetails.IsActive;
            workingProfile.AllowedCorrApp = workingProfileDetails.AllowedCorrAbs;
            workingProfile.DisableStopTime = workingProfileDetails.DisableStopTime;

            TimeSpan val;
            // ExcludeMin must parse as a TimeSpan such as '00:15'; otherwise code 15 is returned.
            if (TimeSpan.TryParse(workingProfileDetails.ExcludeMin, out val) == false)
            {
                erv.Code = 15;
                erv.Text = "Die minimale Zeit für eine Erholungspause hat ein ungültiges Format.";
                return Content(JsonConvert.SerializeObject(erv), "application/json");
            }
            workingProfile.ExcludeMin = val;

            // ExcludeMax is parsed only when it is exactly five characters long, as in '01:30'.
            // Any other length, including the empty string from GetDetails, stores null.
            if (workingProfileDetails.ExcludeMax != null && workingProfileDetails.ExcludeMax.Length == 5)
            {
                if (TimeSpan.TryParse(workingProfileDetails.ExcludeMax, out val) == false)
                {
                    erv.Code = 16;
                    erv.Text = "Die Zeit für eine Unterbrechung hat ein ungültiges Format.";
                    return Content(JsonConvert.SerializeObject(erv), "application/json");
                }
                workingProfile.ExcludeMax = val;
            }
            else
            {
                workingProfile.ExcludeMax = null;
            }

            // Only a forward shift is checked. Every recognition range that uses this profile must
            // start at or after the shift hour. With BeginAddHours 3, a range from 02:00 fails
            // with code 19, while one from 03:00 passes.
            if (workingProfile.BeginAddHours > 0)
            { // set the day begin ahead, but this might lead to problems in profile recognition, so check that this profile
              // is not used in profile recognition for a busy user
                foreach (var rex in workingProfile.tblWP_RECOGNITION_RANGETIME)
                {
                    if (workingProfile.BeginAddHours > rex.From.Hours)
                    {
                        erv.Code = 19; // Profilerkennung passt nicht mehr
                        erv.Text = "Dieses Arbeitszeitprofil wird in der Profilerkennungsregel " + rex.tblWORKING_PROFILE_RECOGNITION.Name +
                            " verwendet. Der verschobene Tagesbeginn in diesem Arbeitszeitprofil darf aber nicht nach dem Zeitpunkt sein ab dem das " +
                            "Arbeitszeitprofil in der Profilerkennungsregel verwendet wird.";
                        return Content(JsonConvert.SerializeObject(erv), "application/json");
                    }
                }

                // but it could be that one user uses this profile in his daily profile recognition
                foreach (var pers in timecardDB.tblTREC_PROFILE
                    .Where(t => t.refPerson != null && t.ltblTREC_PROFILE_WP_RECOGNITION.Where(s => s.ValidFrom <= DateTime.Today && (s.ValidTo == null || s.ValidTo.Value >= DateTime.Today)).Any()))
                {
                    // only if trec profile uses working profile regognition
                    foreach (var sched in pers.tblSCHEDULE.Where(t => t.eScheduleTask == 1 && t.ValidTo == null))
                    {
                        var standardWorkingProfile = sched.tblWORKING_PROFILE.FirstOrDefault();
                        if ((standardWorkingProfile != null && standardWorkingProfile.Id == workingProfile.Id))
                        {
                            erv.Code = 20; // Tagesbeginn ist ungültig
                            erv.Text = "Dieses Arbeitszeitprofil wird beim Mitarbeiter " + pers.tblPERSON.Firstname +
                                " " + pers.tblPERSON.Surname + " als Standardarbeitszeitprofil in seinem persönlichen Zeiterfassungsprofil verwendet." +
                                " Da in diesem Zeiterfassungsprofil eine Profilerkennungsregel verwendet wird kann dieses Arbeitszeitprofil keinen verschobenen Tagesbeginn haben.";
                            return Content(JsonConvert.SerializeObject(erv), "application/json");
                        }
                    }
                }
            }

            // All existing working days are marked deleted and rebuilt from the editor slots.
            // ToList takes a snapshot of the collection before any state changes.
            foreach (var day in workingProfile.tblWORKING_DAY.ToList())
            {
                timecardDB.Entry(day).State = System.Data.Entity.EntityState.Deleted;
            }

            // Walks slots 0, 6, 5, down to 1 (j % 7 for j from 7 down to 1) and flattens SameAsDay
            // chains, so each day points straight at a day that is its own. If Wednesday says
            // Tuesday and Tuesday says Monday, Wednesday ends with SameAsDay 1. A chain longer
            // than seven steps counts as a loop, and the day becomes its own (-1).
            for (int j = 7; j > 0; j-- )
            { 
                if ( workingProfileDetails.WorkingDays[j % 7].Id >= 0)
                { // check wether there existed a loop in the sameAs IDs, d/h user error
                    var sameAs = workingProfileDetails.WorkingDays[j % 7].SameAsDay;
                    if ( sameAs >= 0 )
                    {
                        // sameAs % 7 keeps the index inside the seven slots for any non-negative
                        // SameAsDay value.
                        var backSameAs = workingProfileDetails.WorkingDays[sameAs % 7].SameAsDay;
                        int steps = 0;
                        while (backSameAs >= 0)
                        {
                            if (++steps > 7)
                            { // loop in the sameAs IDs, keep this day as its own day
                                workingProfileDetails.WorkingDays[j % 7].SameAsDay = -1;
                                break;
                            }
                            workingProfileDetails.WorkingDays[j % 7].SameAsDay = backSameAs;
                            backSameAs = workingProfileDetails.WorkingDays[backSameAs % 7].SameAsDay;
                        }
                    }
                
                }
            }
            // Writes one working-day row for each slot that is a working day (Id >= 0) and its own
            // (SameAsDay < 0). It walks from Monday (i = 1) to Sunday (i = 7, slot 0).
            for (int i = 1; i <= 7; i++)
            {
                // The constructed date falls on weekday i % 7, so acDay is the localized name of
                // the slot being written. It is used only in error texts.
                var day = new DateTime(2018, 1, i);
                var acDay = System.Threading.Thread.CurrentThread.CurrentUICulture.DateTimeFormat.GetDayName(day.DayOfWeek);
                if (workingProfileDetails.WorkingDays[i % 7].Id >= 0 && workingProfileDetails.WorkingDays[i % 7].SameAsDay < 0 )
                {
                    // Each row starts with its own bit. For example, Wednesday (i = 3) starts with
                    // 8.
                    byte actMask = (byte)(1 << (i % 7));

                    // Adds the bits of later days that copy this one. With Monday as its own day
                    // and Tuesday and Friday set to SameAsDay 1, the mask becomes 2 | 4 | 32 = 38.
                    // Sunday (j = 7, bit 0) can join an earlier day's mask.
                    if (i < 7)
                    { // if there are subsequent days with sameAs equal to this day set their bits now
                        for (int j = i + 1; j <= 7; j++)
                        {
                            if (workingProfileDetails.WorkingDays[j % 7].SameAsDay == i)
                            {
                                actMask = (byte)(actMask | (1 << (j % 7)));
                            }
                        }
                    }


                    // TargetTime is parsed with a zero shift because it is a duration; only the
                    // range times below are shifted by the day start.
                    tblWORKING_DAY workingDay = new tblWORKING_DAY()
                    {
                        TargetTime = ConvertToTimespan(workingProfileDetails.WorkingDays[i % 7].TargetTime, 0),
                        IsDayOff = workingProfileDetails.WorkingDays[i % 7].IsDayOff,
                        Sequently = workingProfileDetails.WorkingDays[i % 7].Sequently,
                        WeekDayMask = actMask,
                    };
                    // The target must be at least 0:00 and below 24:00; otherwise code 17 is
                    // returned with the localized day name.
                    if ((workingDay.TargetTime.TotalHours < 0) || (workingDay.TargetTime.TotalHours >= 24))
                    {
                        erv.Code = 17;
                        erv.Text = "Die Sollarbeitszeit für " + acDay + " ist ungültig (muss zwischen 0:00 und 23:59 liegen).";
                        return Content(JsonConvert.SerializeObject(erv), "application/json");
                    }

                    // A positive target clears IsDayOff, which matches how GetDetails reads the
                    // flag.
                    if (workingDay.TargetTime.TotalSeconds > 0)
                    {
                        workingDay.IsDayOff = false;
                    }

                    // Each enabled range is stored relative to the day start and must pass
                    // CheckResult. The types are 3 for core time, 4 for the second core time, 1
                    // for evaluated time and 2 for permitted time, as GetDetails reads them.
                    if (workingProfileDetails.WorkingDays[i % 7].HasCoreTime)
                    {
                        // With BeginAddHours -2, a core time of 09:00–11:30 is stored as
                        // 11:00–13:30. GetDetails turns it back by adding -2 hours.
                        var tblRANGETIME = new tblRANGETIME() { eType = 3, From = ConvertToTimespan(workingProfileDetails.WorkingDays[i % 7].CoreTimeStart, workingProfile.BeginAddHours), To = ConvertToTimespan(workingProfileDetails.WorkingDays[i % 7].CoreTimeEnd, workingProfile.BeginAddHours) };
                        if (CheckResult(tblRANGETIME, erv, "Kernarbeitszeit", acDay) == false) { return Content(JsonConvert.SerializeObject(erv), "application/json"); }
                        workingDay.tblRANGETIME.Add(tblRANGETIME);
                    }
                    if (workingProfileDetails.WorkingDays[i % 7].HasCoreTime2)
                    {
                        var tblRANGETIME = (new tblRANGETIME() { eType = 4, From = ConvertToTimespan(workingProfileDetails.WorkingDays[i % 7].CoreTime2Start, workingProfile.BeginAddHours), To = ConvertToTimespan(workingProfileDetails.WorkingDays[i % 7].CoreTime2End, workingProfile.BeginAddHours) });
                        if (CheckResult(tblRANGETIME, erv, "2.Kernarbeitszeit", acDay) == false) { return Content(JsonConvert.SerializeObject(erv), "application/json"); }
                        workingDay.tblRANGETIME.Add(tblRANGETIME);
                    }
                    if (workingProfileDetails.WorkingDays[i % 7].HasEvaluatedTime)
                    {
                        var tblRANGETIME = new tblRANGETIME() { eType = 1, From = ConvertToTimespan(workingProfileDetails.WorkingDays[i % 7].EvaluatedTimeStart, workingProfile.BeginAddHours), To = ConvertToTimespan(workingProfileDetails.WorkingDays[i % 7].EvaluatedTimeEnd, workingProfile.BeginAddHours) };
                        if (CheckResult(tblRANGETIME, erv, "bewertete Zeit", acDay) == false) { return Content(JsonConvert.SerializeObject(erv), "application/json"); }
                        workingDay.tblRANGETIME.Add(tblRANGETIME);
                    }
                    if (workingProfileDetails.WorkingDays[i % 7].HasPermittedTime)
                    {
                        var tblRANGETIME = new tblRANGETIME() { eType = 2, From = ConvertToTimespan(workingProfileDetails.WorkingDays[i % 7].PermittedTimeStart, workingProfile.BeginAddHours), To = ConvertToTimespan(workingProfileDetails.WorkingDays[i % 7].PermittedTimeEnd, workingProfile.BeginAddHours) };
                        if (CheckResult(tblRANGETIME, erv, "erlaubte Zeit", acDay) == false) { return Content(JsonConvert.SerializeObject(erv), "application/json"); }
                        workingDay.tblRANGETIME.Add(tblRANGETIME);
                    }

                    // Break ids are looked up one by one, and ids without a row are skipped
                    // without an error. Existing breaks are linked to the day rather than copied.
                    if (workingProfileDetails.WorkingDays[i % 7].Breaktimes != null)
                    {
                        foreach (var wdb in workingProfileDetails.WorkingDays[i % 7].Breaktimes)
                        {
                            var bt = timecardDB.tblBREAKTIME.Find(wdb);
                            if (bt != null)
                            {
                                workingDay.tblBREAKTIME.Add(bt);
                            }
                        }
                    }
                    workingProfile.tblWORKING_DAY.Add(workingDay);
                }
            }

            // Free-field values are matched by refFreeField on this profile. Existing rows get the
            // new value and missing ones are added. A null value is stored as an empty string.
            if (workingProfileDetails.FreeFields != null)
            {
                for (int i = 0; i < workingProfileDetails.FreeFields.Length; i++)
                {
                    var tt = workingProfile.tblFREEFIELD_WORKING_PROFILE.Where(t => t.refFreeField == workingProfileDetails.FreeFields[i].FreeFieldId).FirstOrDefault();
                    if (tt != null) {
                        tt.Value = workingProfileDetails.FreeFields[i].Value != null ? workingProfileDetails.FreeFields[i].Value : string.Empty;
                    }
                    else
                    {
                        tt = new tblFREEFIELD_WORKING_PROFILE()
                        {
                            refFreeField = workingProfileDetails.FreeFields[i].FreeFieldId,
                            Value = workingProfileDetails.FreeFields[i].Value != null ? workingProfileDetails.FreeFields[i].Value : string.Empty
                        };
                        workingProfile.tblFREEFIELD_WORKING_PROFILE.Add(tt);
                    }
                }
            }

            // erv.Id is read after SaveChanges is called, so the client receives the profile's Id
            // after saving.
            DbHelper.SaveChanges(timecardDB, erv, "Fehler beim Einfügen oder Ändern des Arbeitszeitprofils");
            erv.Id = workingProfile.Id;
            return Content(JsonConvert.SerializeObject(erv), "application/json");
        }


        /// <summary>
        /// Returns the target time in seconds for one profile and weekday number, from 0 for Sunday
        /// to 6 for Saturday, in the same bit layout as WeekDayMask. An unknown profile keeps
        /// TargetTime 0 and the default target type. A known profile without a row for that day
        /// returns -1.
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.TimeRecording_ShiftwPlan, Operations = Security.Operation.View)]
        public ActionResult GetTargetTime(Int32 Id, Int32 dayOfWeek)
        {
            WorkingProfileTargetTimeView w = new WorkingProfileTargetTimeView()
            {
                Id = Id,
                DayOfWeek = dayOfWeek,
                TargetTime = 0,
                TargetType = (int)WorkingTargetType.Day
        };

            var wp = timecardDB.tblWORKING_PROFILE.Where(t => t.Id == Id).FirstOrDefault();
            if (wp != null)
            {
                int weekDayMask = 0;

                // A dayOfWeek outside 0 to 6 leaves the mask at 0, so no row matches and
                // TargetTime becomes -1.
                switch (dayOfWeek)
                {
                    case 0:
                        weekDayMask = 1;
                        break;
                    case 1:
                        weekDayMask = 2;
                        break;
                    case 2:
                        weekDayMask = 4;
                        break;
                    case 3:
                        weekDayMask = 8;
                        break;
                    case 4:
                        weekDayMask = 16;
                        break;
                    case 5:
                        weekDayMask = 32;
                        break;
                    case 6:
                        weekDayMask = 64;
                        break;
                }

                w.TargetType = wp.eTargetType;

                var wd = wp.tblWORKING_DAY.Where(t => (t.WeekDayMask & weekDayMask) != 0).FirstOrDefault();
                if (wd != null)
                {
                    // Adding 0.5 before the cast rounds to the nearest second, so 28799.6 becomes
                    // 28800.
                    w.TargetTime = (Int32)(wd.TargetTime.TotalSeconds + 0.5);
                }
                else
                {
                    w.TargetTime = -1;
                }
            }


            return Content(JsonConvert.SerializeObject(w), "application/json");
        }




        /// <summary>
        /// Parses an editor time and shifts it into stored form by subtracting beginAddHours, then
        /// wraps it into the range 0 to 24 hours. Four-character input gets a colon inserted, so
        /// '0830' becomes '08:30'. With beginAddHours 3, '01:00' gives -2h, wrapped to 22:00. With
        /// beginAddHours -2, '23:00' gives 25:00, wrapped to 01:00.
        /// </summary>
        private TimeSpan ConvertToTimespan(string t, Int32 beginAddHours)
        {
            TimeSpan ts = new TimeSpan();
            if (t != null && t.Length == 4)
            {
                t = t.Insert(2, ":");
            }
            // The TryParse result is ignored. Text it rejects, or null, leaves ts at zero before
            // the shift, so it is stored as the day start.
            TimeSpan.TryParse(t, out ts);

            ts -= TimeSpan.FromHours(beginAddHours);
            if (ts.TotalHours < 0)
            {
                ts += TimeSpan.FromHours(24.0);
            }
            if (ts.TotalHours >= 24.0)
            {
                ts -= TimeSpan.FromHours(24.0);
            }

            return ts;
        }

        /// <summary>
        /// Accepts a stored range only when From is before To and both lie within one day.
        /// Otherwise it writes code 16 and a message naming typeName and weekdayName into result,
        /// and returns false.
        /// </summary>
        private bool CheckResult(tblRANGETIME range, ErrorResultView result, string typeName, string weekdayName)
        {
            // The values are already shifted and wrapped, so a range that crosses the shifted day
            // start fails. With BeginAddHours 3, 01:00–05:00 becomes 22:00–02:00 and is rejected.
            if (range.To <= range.From || range.From.TotalHours < 0 || range.To.TotalHours >= 24)
            {
                result.Code = 16;
                result.Text = "Die " + typeName + " für " + weekdayName + " ist ungültig: " +
                    "Wert muss zwischen 0:00 und 23:59 liegen, Endezeit muss nach Anfangszeit liegen unter Berücksichtigung eines eventuell verschobenen Tagesbeginns.";
                return false;
            }
            return true;
        }
    }
}
