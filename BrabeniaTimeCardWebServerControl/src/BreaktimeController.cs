/*
 * Serves the break-rule maintenance pages and their JSON endpoints, all working on the timecardDB
 * context inherited from TcDbController. Index renders the page and passes the session's insert,
 * update, delete and recalculate rights to the view, while the other actions answer client calls
 * with JSON. GetBreaktimes and GetDetails read rules without tracking and share GetName to build
 * display names when none is stored. Update and Delete report their outcome through an
 * ErrorResultView whose Code stays 0 on success. GetHistoryUsage lists the persons affected by a
 * rule within a date window.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web.Mvc;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.Breaktime;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// Only Index lacks its own TcUserAuthorizationFilter; every other action states the function
    /// and operation it needs.
    /// </summary>
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class BreaktimeController : TcDbController
    {
        // GET: Breaktime
        public ActionResult Index()
        {
            ViewBag.PageName = "Pausenregeln";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

            // The cast uses as, so a session without a Webclient entry yields null and the
            // following IsFunctionAllowed calls throw a NullReferenceException.
            var session = HttpContext.Session["Webclient"] as Webclient;

            // Rechte an View übergeben
            ViewBag.IsInsertAllowed = session.IsFunctionAllowed(Function.BreaktimeMaintenance, Operation.Insert);
            ViewBag.IsUpdateAllowed = session.IsFunctionAllowed(Function.BreaktimeMaintenance, Operation.Update);
            ViewBag.IsDeleteAllowed = session.IsFunctionAllowed(Function.BreaktimeMaintenance, Operation.Delete);
            // Recalculation is bound to the System operation rather than to a separate function.
            ViewBag.CanRecalculate = session.IsFunctionAllowed(Function.BreaktimeMaintenance, Operation.System);

            return View();
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Order = 0, Function = Function.BreaktimeMaintenance, Operations = Operation.Read)]
        public ActionResult GetBreaktimes(DataSourceLoadOptions loadOptions, bool activeOnly)
        {
            var breaktimeList = new List<BreaktimeView>();
            // All rows are read, and the active filter and naming run in memory, so
            // DataSourceLoader later sorts, filters and pages the built views, including generated
            // names.
            var breaktimes = timecardDB.tblBREAKTIME.AsNoTracking();

            foreach (var breaktime in breaktimes)
            {
                // Soll falsch/richtig ausgeblender Pausen in die Liste einbezogen werden? 
                if (!activeOnly || breaktime.Active == true)
                {
                    var breaktimeView = new BreaktimeView
                    {
                        Id = breaktime.Id,
                        Type = breaktime.eType
                    };

                    // Wenn der Name leer ist, wird eine Bezeichnung wie folgt erstellt
                    // Typ 1:  "$starttime" + "h Arbeitszeit: " + "$duration in Minuten" + " Minuten"
                    // Typ 2:  "Feste Pause $FirstValue von $SecondValue"
                    // Typ 3:  "Im Intervall von $FirstValue bis $SecondValue: $duration in Minuten" 
                    breaktimeView.Name = GetName(breaktime);

                    breaktimeList.Add(breaktimeView);
                }
            }

            // DataSourceLoader applies the grid's loadOptions to the in-memory list before it is
            // serialized with Newtonsoft.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(breaktimeList, loadOptions)), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Order = 0, Function = Function.BreaktimeMaintenance, Operations = Operation.Read)]
        public ActionResult GetDetails(int Id)
        {
            var breaktimeView = new BreaktimeDetailsView();

            // Yields null for an unknown Id, including the -1 the client uses for a new rule,
            // which selects the defaults branch below.
            var breaktime = timecardDB.tblBREAKTIME.AsNoTracking().Where(t => t.Id == Id).FirstOrDefault();

            // wurde ein neu zu erstellender Datensatz oder der gewünschte Datensatz gefunden?
            if (breaktime != null)
            {
                breaktimeView.Id = Id;
                breaktimeView.Name = GetName(breaktime);
                breaktimeView.Description = breaktime.Description;
                breaktimeView.Type = (BreakTime)breaktime.eType;
                // The escaped colon is required in TimeSpan custom formats; hh shows only the hour
                // component, so 6h30m becomes "06:30" and any whole days are dropped.
                breaktimeView.FirstTime = breaktime.FirstValue.ToString(@"hh\:mm");
                if (breaktime.SecondValue.HasValue) { breaktimeView.SecondTime = breaktime.SecondValue.Value.ToString(@"hh\:mm"); } else { breaktimeView.SecondTime = ""; }
                // The int cast truncates fractional minutes, so 30.5 minutes is shown as 30.
                breaktimeView.Duration = (int)breaktime.Duration.TotalMinutes;
                breaktimeView.WithBreathingTime = breaktime.WithBreathingTime;
                breaktimeView.CreateAtBegin = breaktime.CreateAtBegin;
                // This is the same working-day check that makes Delete refuse the rule.
                breaktimeView.IsUsed = breaktime.tblWORKING_DAY.Any();
                breaktimeView.IsActive = breaktime.Active;
                breaktimeView.CompletePresent = breaktime.CompletePresent;
            }
            else
            {
                // Defaults describe a RelativeIdle rule giving a 30-minute break after 06:00 of
                // working time; SecondTime is not set here.
                breaktimeView.Id = -1;              // wenn ID in Update-Aktion = -1 -> Insert
                breaktimeView.Name = string.Empty;
                breaktimeView.Description = string.Empty;
                breaktimeView.Type = BreakTime.RelativeIdle;
                breaktimeView.WithBreathingTime = false;
                breaktimeView.CreateAtBegin = false;
                breaktimeView.Duration = 30;
                breaktimeView.FirstTime = "06:00";
                breaktimeView.IsUsed = false;
                breaktimeView.IsActive = true;
                breaktimeView.CompletePresent = false;
            }

            return Content(JsonConvert.SerializeObject(breaktimeView), "application/json");
        }

        /// <summary>
        /// A stored non-empty name is returned unchanged; otherwise a text is built from the type,
        /// e.g. RelativeIdle with FirstValue 6h and Duration 30 gives "06:00h Arbeitszeit: 30
        /// Minuten", FixedIdle 12:00 to 12:30 gives "Feste Pause 12:00h - 12:30h". The FixedIdle
        /// and WithinInterval texts read SecondValue.Value and so rely on Update having stored a
        /// second time for those types.
        /// </summary>
        private string GetName(tblBREAKTIME w)
        {
            if (!string.IsNullOrEmpty(w.Name))
                return w.Name;

            // Typ 1:  "$starttime" + "h Arbeitszeit: " + "$duration in Minuten" + " Minuten"
            // Typ 2:  "Feste Pause $FirstValue von $SecondValue"
            // Typ 3:  "Im Intervall von $FirstValue bis $SecondValue: $duration in Minuten" 

            switch ((BreakTime)w.eType)
            {
                case BreakTime.RelativeIdle: return w.FirstValue.ToString(@"hh\:mm") + "h Arbeitszeit: " + w.Duration.TotalMinutes + " Minuten";
                case BreakTime.FixedIdle: return "Feste Pause " + w.FirstValue.ToString(@"hh\:mm") + "h - " + w.SecondValue.Value.ToString(@"hh\:mm") + "h";
                case BreakTime.WithinInterval: return "Im Intervall " + w.FirstValue.ToString(@"hh\:mm") + "h - " + w.SecondValue.Value.ToString(@"hh\:mm") + "h: " + w.Duration.TotalMinutes + " Minuten";
                default: return "unbekannter Pausentyp";
            }
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Order = 0, Function = Function.BreaktimeMaintenance, Operations = Operation.Delete)]
        public ActionResult Delete(int Id)
        {
            // The result starts as success and is overwritten on each refusal; it is also passed
            // to DbHelper.SaveChanges together with a message text.
            var errorResult = new ErrorResultView()                                         // vorsichtiger Start
            {
                Code = 0,
                Text = "Die ausgewählte Pausenregel wurde gelöscht."
            };

            // Find returns a tracked entity, which the state change below needs.
            var breaktime = timecardDB.tblBREAKTIME.Find(Id);

            // existiert nicht?
            if (breaktime == null)
            {
                errorResult.Code = 1;
                errorResult.Text = "Zu löschende Pausenregel existiert nicht mehr.";
                return Content(JsonConvert.SerializeObject(errorResult), "application/json");
            }

            // wird in Arbeitszeiten verwendet?
            if (breaktime.tblWORKING_DAY.Any())
            {
                // Code 2 means working days still reference this rule, so it is kept.
                errorResult.Code = 2;
                errorResult.Text = "Zu löschende Pausenregel wird bereits verwendet.";
                return Content(JsonConvert.SerializeObject(errorResult), "application/json");
            }

            // ok. kann gelöscht werden
            timecardDB.Entry(breaktime).State = EntityState.Deleted;
            DbHelper.SaveChanges(timecardDB, errorResult, "Fehler beim Löschen der Pausenregel", true);

            return Content(JsonConvert.SerializeObject(errorResult), "application/json");
        }

        [HttpPost]
        [TcUserAuthorizationFilter(Order = 0, Function = Function.BreaktimeMaintenance, Operations = Operation.Insert | Operation.Update)]
        public ActionResult Update(BreaktimeDetailsView breaktimeDetails)
        {
            // Id first echoes the request and is replaced after saving with the entity's key.
            var errorResult = new ErrorResultView()             // vorsichtiger Start
            {
                Code = 0,
                Text = Breaktime.Breaktime.BreaktimeUpdating,
                Id = breaktimeDetails.Id
            };

            // Any Id that Find cannot resolve, such as -1, leads to an insert. All validation
            // below returns before SaveChanges, so a refused request writes nothing even though
            // fields were already assigned to a tracked or added entity.
            var breaktime = timecardDB.tblBREAKTIME.Find(breaktimeDetails.Id);

            // Insert-Fall
            if (breaktime == null)
            {
                breaktime = new tblBREAKTIME();

                timecardDB.tblBREAKTIME.Add(breaktime);
                errorResult.Text = "Die neue Pausenregel wurde hinzugefügt.";
            }

            if (string.IsNullOrEmpty(breaktimeDetails.Name))
            {
                // Code 16 is also used for the working-time check below, so only Text tells the
                // two cases apart.
                errorResult.Code = 16;
                errorResult.Text = "Die Bezeichnung der Pausenregel fehlt.";
                return Content(JsonConvert.SerializeObject(errorResult), "application/json");
            }

            breaktime.Name = breaktimeDetails.Name;
            breaktime.Description = breaktimeDetails.Description;
            breaktime.Active = breaktimeDetails.IsActive;
            breaktime.CompletePresent = breaktimeDetails.CompletePresent;
            breaktime.eType = (int)breaktimeDetails.Type;

            TimeSpan firstTimeSpan;

            // TimeSpan.TryParse reads "06:30" as 6h30m, while a bare number such as "6" parses as
            // days.
            if (!TimeSpan.TryParse(breaktimeDetails.FirstTime, out firstTimeSpan))
            {
                errorResult.Code = 11;
                errorResult.Text = "Die erste Zeit hat ein ungültiges Format.";
                return Content(JsonConvert.SerializeObject(errorResult), "application/json");
            }

            breaktime.FirstValue = firstTimeSpan;

            // SecondValue nicht bei Pausen nach Arbeitszeit
            if (breaktimeDetails.Type != BreakTime.RelativeIdle)
            {
                TimeSpan secondTimeSpan;
                if (!TimeSpan.TryParse(breaktimeDetails.SecondTime, out secondTimeSpan))
                {
                    errorResult.Code = 12;
                    errorResult.Text = "Die zweite Zeit hat ein ungültiges Format.";
                    return Content(JsonConvert.SerializeObject(errorResult), "application/json");
                }

                breaktime.SecondValue = secondTimeSpan;
                // The end must lie strictly after the start; 12:00 to 12:00 gives code 14.
                if ((breaktime.SecondValue.Value - breaktime.FirstValue).TotalSeconds <= 0)
                {
                    errorResult.Code = 14;
                    errorResult.Text = "Die Endezeit ist vor oder gleich der Anfangszeit.";
                    return Content(JsonConvert.SerializeObject(errorResult), "application/json");
                }
            }
            else
            {
                // Arbeitszeit kann nicht 0 oder negativ sein.
                if (breaktime.FirstValue.TotalSeconds < 60)
                {
                    errorResult.Code = 16;
                    errorResult.Text = Breaktime.Breaktime.WorkingTimeWithoutBreak;
                    return Content(JsonConvert.SerializeObject(errorResult), "application/json");
                }
            }

            breaktime.WithBreathingTime = breaktimeDetails.WithBreathingTime;
            breaktime.CreateAtBegin = breaktimeDetails.CreateAtBegin;

            // Sonderüberprügung falls keine Feste Zeit-Pause
            if (breaktimeDetails.Type != BreakTime.FixedIdle && (breaktimeDetails.Duration <= 0 || breaktimeDetails.Duration > 300))
            {
                errorResult.Code = 13;
                errorResult.Text = "Die Pausendauer muss zwischen 1 und 300 Minuten liegen.";
                return Content(JsonConvert.SerializeObject(errorResult), "application/json");
            }


            // Sonderüberprüfung falls eine Feste Zeit-Pause, dann Duartion aus Zeiten ermitteln
            if (breaktimeDetails.Type == BreakTime.FixedIdle)
            {
                // For fixed breaks the length comes from the two times, e.g. 12:00 to 12:45 gives
                // 45 minutes, with no 300-minute limit.
                breaktime.Duration = breaktime.SecondValue.Value - breaktime.FirstValue;
            }
            else
            {
                breaktime.Duration = TimeSpan.FromMinutes(breaktimeDetails.Duration);
            }

            if (breaktimeDetails.Type == BreakTime.WithinInterval)
            {
                // ist die Pausendauer größer oder gleich dem Intervall?
                if (breaktime.FirstValue + breaktime.Duration >= breaktime.SecondValue.Value)
                {
                    errorResult.Code = 15;
                    errorResult.Text = "Die Pausendauer ist gleich oder länger als das angegebene Zeitintervall.";
                    return Content(JsonConvert.SerializeObject(errorResult), "application/json");
                }
            }

            DbHelper.SaveChanges(timecardDB, errorResult, "Fehler beim Einfügen oder Ändern der Pausenregel", true);
            // Read after saving, so an insert reports the key the save assigned rather than the -1
            // it was sent with.
            errorResult.Id = breaktime.Id;

            return Content(JsonConvert.SerializeObject(errorResult), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Order = 0, Function = Function.BreaktimeMaintenance, Operations = Operation.Update)]
        public ActionResult GetHistoryUsage(int id, bool openPeriod)
        {
            var result = new List<HistoryUsageView>();

            // The procedure is called with the rule id and two null arguments; its rows are
            // filtered in memory below.
            var q = timecardDB.uspAffectedPersonsBreaktimeChange(id, null, null);
            var startDate = new DateTime(2000, 1, 1);
            // Without openPeriod the window runs from the first day of 2000 to ten years after
            // today.
            var endDate = DateTime.Today.AddYears(10);

            if (openPeriod)
            {
                // The close-date setting is found in two steps: its key name comes from
                // viewSettingsKeyname, then its DateValue from tblSETTINGS.
                var keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
                var keyCloseDateValue = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.DateValue).First();
                if (keyCloseDateValue.HasValue)
                {
                    // With a close date the window becomes the day after that date through today;
                    // without one the wide default window remains.
                    startDate = keyCloseDateValue.Value.AddDays(1);
                    endDate = DateTime.Today;
                }
            }

            foreach (var item in q)
            {
                // Nullable comparisons are false when either date is null, so rows missing a start
                // or end date are skipped, which makes StartDate.Value below safe. Rows kept have
                // a valid range overlapping the window.
                if (item.EndDate >= item.StartDate && item.EndDate >= startDate && item.StartDate <= endDate)
                {
                    var dtSt = item.StartDate.Value;
                    // A range starting before the window is shown as starting on the window's
                    // first day.
                    if (startDate > dtSt) dtSt = startDate;
                    DateTime? dtEn = item.EndDate;
                    // A range ending after the window is returned with no end date, i.e. as still
                    // open.
                    if (item.EndDate > endDate) dtEn = null;

                    result.Add(new HistoryUsageView
                    {
                        Id = item.Id ?? 0,
                        Firstname = item.FirstName,
                        Lastname = item.Surname,
                        Department = item.Department,
                        StartDate = dtSt,
                        EndDate = dtEn
                    });
                }
            }

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }
    }
}
