/*
 * Serves the pages and JSON endpoints for maintaining working-profile recognition rules. Each rule
 * has a name, a UseFirstCO flag and a set of time ranges, and each range starts at a time of day
 * and can point at a working profile. GetDetails expands a stored rule into consecutive From/To
 * ranges for editing, Update replaces the stored ranges with the posted list, and Delete refuses
 * rules that are still referenced in the assignment table. GetHistory and GetHistoryUsage report
 * where rules have been assigned, and GetHistoryUsage clips assignment periods to a date window.
 * All endpoints share the inherited timecardDB context and reply with JSON data or a status
 * object.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// Access is gated at class level by these two filters, and each action adds an authorization
    /// filter for its own function and operation.
    /// </summary>
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class WorkingProfileRecognitionController : TcDbController
    {
        [TcUserAuthorizationFilter(Function = Security.Function.Arbeitsprofilerkennungsregeln, Operations = Security.Operation.Read)]
        public ActionResult Index()
        {
            // The page itself needs only read access. The three flags come from the session's web
            // client and let the view offer insert, update and delete only where the user holds
            // those operations.
            ViewBag.PageName = "Profilerkennungsregeln verwalten";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            var user = HttpContext.Session["Webclient"] as Webclient;
            ViewBag.IsInsertAllowed = user.IsFunctionAllowed(Security.Function.Arbeitsprofilerkennungsregeln, Security.Operation.Insert);
            ViewBag.IsUpdateAllowed = user.IsFunctionAllowed(Security.Function.Arbeitsprofilerkennungsregeln, Security.Operation.Update);
            ViewBag.IsDeleteAllowed = user.IsFunctionAllowed(Security.Function.Arbeitsprofilerkennungsregeln, Security.Operation.Delete);
            return View();
        }

        [TcUserAuthorizationFilter(Function = Security.Function.Arbeitsprofilerkennungsregeln, Operations = Security.Operation.Read)]
        [HttpGet]
        public ActionResult GetRecognitionProfiles(DataSourceLoadOptions loadOptions)
        {
            // The query is materialized with ToList before DataSourceLoader applies the grid's
            // paging, sorting and filtering, so those options run in memory over every rule.
            var recognitionProfiles = timecardDB.tblWORKING_PROFILE_RECOGNITION
                .AsNoTracking()
                .Select(t => new RecognitionProfileView()
                {
                    Id = t.Id,
                    Name = t.Name
                }).ToList();

            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(recognitionProfiles, loadOptions)), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Security.Function.Arbeitsprofilerkennungsregeln, Operations = Security.Operation.Read)]
        [HttpGet]
        public ActionResult GetDetails(DataSourceLoadOptions loadOptions, int Id)
        {
            // These defaults are returned for an Id with no matching row, such as -1 for a new
            // rule: no key, an empty name, not in use, and UseFirstCO set.
            var recognitionProfileDetails = new RecognitionProfileDetailsView()
            {
                Id = -1,
                Name = string.Empty,
                IsUsed = false,
                UseFirstCO = true
            };
            var recognitionProfile = timecardDB.tblWORKING_PROFILE_RECOGNITION
                .AsNoTracking()
                .Where(t => t.Id == Id).FirstOrDefault();
            if (recognitionProfile != null)
            {
                recognitionProfileDetails.Id = recognitionProfile.Id;
                recognitionProfileDetails.Name = recognitionProfile.Name;
                recognitionProfileDetails.UseFirstCO = recognitionProfile.UseFirstCO;
                // A rule counts as used when any assignment row references it, and Delete uses the
                // same check to block deletion.
                recognitionProfileDetails.IsUsed = recognitionProfile.ltblTREC_PROFILE_WP_RECOGNITION.Any();
                var ranges = new System.Collections.Generic.List<RecognitionProfileRangeView>();
                string maxDistanceTime = "24:00";
                // Ranges are walked from the latest start to the earliest, so each range ends
                // where the next later one starts and the last one ends at 24:00. For starts
                // 00:00, 06:00 and 14:00 this gives 14:00–24:00, then 06:00–14:00, then
                // 00:00–06:00, in that descending order.
                foreach (var range in recognitionProfile.tblWP_RECOGNITION_RANGETIME.OrderByDescending(t => t.From))
                {
                    var rp = new RecognitionProfileRangeView()
                    {
                        Id = range.Id,
                        From = range.From.ToString(@"hh\:mm"),
                        To = maxDistanceTime,
                        ProfileId = -1,
                        ProfileName = "Standardprofil"
                    };
                    // A range keeps the default profile with ProfileId -1 when it has no profile
                    // reference or when its profile row no longer exists.
                    if (range.refWorkingProfile.HasValue)
                    {
                        var profile = timecardDB.tblWORKING_PROFILE
                            .AsNoTracking()
                            .Where(t => t.Id == range.refWorkingProfile.Value).FirstOrDefault();
                        if (profile != null)
                        {
                            rp.ProfileId = profile.Id;
                            rp.ProfileName = profile.Name;
                        }
                    }
                    ranges.Add(rp);
                    // This start is carried forward as the end of the next, earlier range.
                    maxDistanceTime = rp.From;
                }
                recognitionProfileDetails.Ranges = ranges.ToArray();
            }
            else
            {
                // A new rule starts with one range that covers the whole day under the default
                // profile.
                var ranges = new System.Collections.Generic.List<RecognitionProfileRangeView>();
                string maxDistanceTime = "24:00";
                var rp = new RecognitionProfileRangeView()
                {
                    Id = -1,
                    From = "00:00",
                    To = maxDistanceTime,
                    ProfileId = -1,
                    ProfileName = "Standardprofil"
                };
                ranges.Add(rp);
                recognitionProfileDetails.Ranges = ranges.ToArray();
            }
            return Content(JsonConvert.SerializeObject(recognitionProfileDetails), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.Arbeitsprofilerkennungsregeln, Operations = Security.Operation.Delete)]
        public ActionResult Delete(int Id)
        {
            // Code 0 means success. The early exits below switch to code 10 for a rule that no
            // longer exists and code 12 for a rule that is still in use.
            var result = new ErrorResultView()
            {
                Code = 0,
                Text = "Das ausgewählte Profilerkennungsregel wurde gelöscht."
            };
            tblWORKING_PROFILE_RECOGNITION recognitionProfile = timecardDB.tblWORKING_PROFILE_RECOGNITION.Find(Id);
            if (recognitionProfile == null)
            {
                result.Code = 10;
                result.Text = "Zu löschende Profilerkennungsregel existiert nicht mehr.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }
            if (recognitionProfile.ltblTREC_PROFILE_WP_RECOGNITION.Any() == true)
            {
                result.Code = 12;
                result.Text = "Zu löschende Profilerkennungsregel wird verwendet und kann daher nicht gelöscht werden.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }
            // Only the rule itself is explicitly marked deleted here.
            timecardDB.Entry(recognitionProfile).State = System.Data.Entity.EntityState.Deleted;
            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Löschen der Profilerkennungsregel", true);
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.Arbeitsprofilerkennung_Datenabzug, Operations = Security.Operation.Read)]
        public ActionResult GetHistory(DataSourceLoadOptions loadOptions, int? trecProfileId)
        {
            // Without a trecProfileId the empty list still goes through DataSourceLoader, so the
            // grid receives an empty result.
            var historyView = new System.Collections.Generic.List<RecognitionProfileHistoryView>();
            if (trecProfileId.HasValue)
            {
                // Id is a running row number that starts at 1, not a database key, so it
                // identifies rows only within this one response.
                int i = 1;
                foreach (var history in timecardDB.ltblTREC_PROFILE_WP_RECOGNITION.Where(t => t.refTRecProfile == trecProfileId.Value))
                {
                    var rp = new RecognitionProfileHistoryView()
                    {
                        Id = i,
                        From = history.ValidFrom,
                        To = history.ValidTo,
                        Name = history.tblWORKING_PROFILE_RECOGNITION.Name
                    };
                    historyView.Add(rp);
                    i++;
                }
            }

            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(historyView, loadOptions)), "application/json");
        }

        [HttpPost]
        [TcUserAuthorizationFilter(Function = Security.Function.Arbeitsprofilerkennungsregeln, Operations = Security.Operation.Insert | Security.Operation.Update)]
        public ActionResult Update(RecognitionProfileDetailsView recognitionProfileDetails)
        {
            // The text starts as the change message and is replaced with the insert message when
            // no rule matches the posted Id; this is how an Id of -1 from GetDetails becomes a new
            // rule.
            var result = new ErrorResultView()
            {
                Code = 0,
                Text = "Die ausgewählte Profilerkennungsregel wurde geändert."
            };
            tblWORKING_PROFILE_RECOGNITION workingProfileRecognition = timecardDB.tblWORKING_PROFILE_RECOGNITION
                .Where(t => t.Id == recognitionProfileDetails.Id).FirstOrDefault();
            if (workingProfileRecognition == null)
            {
                workingProfileRecognition = new tblWORKING_PROFILE_RECOGNITION();
                timecardDB.tblWORKING_PROFILE_RECOGNITION.Add(workingProfileRecognition);
                result.Text = "Die neue Profilerkennungsregel wurde hinzugefügt.";
            }
            // A rule needs at least one range, and with none the request stops with code 11 before
            // the save call.
            if (recognitionProfileDetails.Ranges == null ||
                recognitionProfileDetails.Ranges.Length == 0)
            {
                result.Code = 11;
                result.Text = "Es wurde kein Zeitraum für die Profilerkennungsregel festgelegt.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }
            workingProfileRecognition.Name = recognitionProfileDetails.Name;
            workingProfileRecognition.UseFirstCO = recognitionProfileDetails.UseFirstCO;
            //löschen der Einträge für die Ranges
            foreach (var range in workingProfileRecognition.tblWP_RECOGNITION_RANGETIME.ToList())
            {
                timecardDB.Entry(range).State = System.Data.Entity.EntityState.Deleted;
            }
            if (recognitionProfileDetails.Ranges != null)
            {
                foreach (var range in recognitionProfileDetails.Ranges)
                {
                    // A ProfileId with no matching row, such as the -1 used for the default
                    // profile, leaves refWorkingProfile null.
                    var profile = timecardDB.tblWORKING_PROFILE
                        .Where(t => t.Id == range.ProfileId).FirstOrDefault();
                    int? workingProfile = null;
                    if (profile != null)
                    {
                        workingProfile = profile.Id;
                        // A profile's shifted day start must not fall after the range start. With
                        // BeginAddHours 6, a range from 05:30 has Hours 5, so 6 > 5 rejects it
                        // with code 12 before the save call. A range from 06:00 gives 6 > 6, which
                        // is false, so it passes.
                        if (profile.BeginAddHours > ConvertToTimespan(range.From).Hours)
                        {
                            result.Code = 12;
                            result.Text = "Zeitraum beginnend um " + range.From + "h: Verschobener Tagesbeginn " + profile.BeginAddHours.ToString() + ":00h gemäß Arbeitszeitprofil " + profile.Name + " darf nicht nach Beginn des Zeitraums sein.";
                            return Content(JsonConvert.SerializeObject(result), "application/json");
                        }
                    }
                    // Only the start time is stored and the posted To values are dropped, because
                    // GetDetails derives each end from the next range's start. Together with the
                    // deletions above, this replaces the stored ranges instead of merging them.
                    var workingProfileRange = new tblWP_RECOGNITION_RANGETIME()
                    {
                        From = ConvertToTimespan(range.From),
                        refWorkingProfile = workingProfile
                    };
                    workingProfileRecognition.tblWP_RECOGNITION_RANGETIME.Add(workingProfileRange);
                }
            }

            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Einfügen oder Ändern der Profilerkennungsregel", true);
            // The Id is read after the save call so that a newly inserted rule can report its key
            // to the client.
            result.Id = workingProfileRecognition.Id;
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Security.Function.Arbeitszeitprofile_Profilerkennungsregeln, Operations = Security.Operation.Update)]
        public ActionResult GetHistoryUsage(int id, bool openPeriod)
        {
            var historyUsage = new System.Collections.Generic.List<HistoryUsageView>();
            var items = timecardDB.uspAffectedPersonsProfileRecognitionChange(id, null, null);
            // Without openPeriod the window runs from the start of 2000 to ten years after today,
            // which admits nearly every assignment period.
            var firstValid = new DateTime(2000, 1, 1);
            var lastValid = DateTime.Today.AddYears(10);
            // With openPeriod the window becomes the open period, from the day after the close
            // date stored in settings up to today. First throws if the key view or the matching
            // settings row is empty, and a null close date keeps the wide default window.
            if (openPeriod)
            {
                var keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
                var closedUntil = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.DateValue).First();
                if (closedUntil != null)
                {
                    lastValid = closedUntil.Value;
                    firstValid = lastValid.AddDays(1);
                    lastValid = DateTime.Today;
                }

            }
            foreach (var item in items)
            {
                // Only periods with both dates, an end not before the start, and some overlap with
                // the window are kept.
                if (item.EndDate != null && item.StartDate != null &&
                    item.EndDate >= item.StartDate &&
                    item.EndDate >= firstValid &&
                    item.StartDate <= lastValid)
                {
                    var startTime = item.StartDate.Value;
                    // A period that starts before the window is shown as starting on the window's
                    // first day.
                    if (firstValid > startTime)
                    {
                        startTime = firstValid;
                    }
                    DateTime? endTime = item.EndDate;
                    // A period that ends after the window's last day is reported with no end date,
                    // meaning it is still running.
                    if (item.EndDate > lastValid)
                    {
                        endTime = null;
                    }
                    var historyUsageView = new HistoryUsageView()
                    {
                        Id = item.Id ?? 0,
                        Firstname = item.FirstName,
                        Lastname = item.Surname,
                        Department = item.Department,
                        StartDate = startTime,
                        EndDate = endTime
                    };

                    historyUsage.Add(historyUsageView);
                }
            }

            return Content(JsonConvert.SerializeObject(historyUsage), "application/json");
        }

        /// <summary>
        /// Accepts hh:mm or a four-digit hhmm string and inserts the colon, so 0730 parses as
        /// 07:30. Null or unparsable input yields TimeSpan.Zero, because TryParse sets its out
        /// value to zero on failure.
        /// </summary>
        private TimeSpan ConvertToTimespan(string t)
        {
            TimeSpan ts = new TimeSpan();
            if (t != null && t.Length == 4)
                t = t.Insert(2, ":");
            TimeSpan.TryParse(t, out ts);
            return ts;
        }
    }
}
