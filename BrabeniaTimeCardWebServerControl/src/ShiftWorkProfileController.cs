/*
 * Serves a page and JSON endpoints for maintaining shift profiles, each an ordered list of weeks
 * whose seven days may each point to a working profile. Index fills the ViewBag with the user's
 * create, update and delete rights and the list of active working profiles. GetShiftProfiles feeds
 * a DevExtreme grid with id and name pairs, and GetShiftPlan expands one profile into weeks of
 * seven day entries. Update validates a posted profile and rewrites it with all its weeks, and
 * RemoveShiftProfile deletes a profile together with its weeks. All reads and writes go through
 * the timecardDB context from TcDbController, and every answer is serialized with Newtonsoft and
 * returned as application/json content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// Every action must first pass BrabeniaAuthorize, then its own TcUserAuthorizationFilter for
    /// the ShiftPlan function with the operation that action performs.
    /// </summary>
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class ShiftWorkProfileController : TcDbController
    {
        [TcUserAuthorizationFilter(Function = Function.ShiftPlan, Operations = Operation.READ)]
        public ActionResult Index()
        {
            ViewBag.PageName = "Schichtprofile";
            ViewBag.Name = DbHelper.GetCurrentPersonName(this.timecardDB);
            // The three permission flags come from the Webclient object read from the session
            // entry "Webclient", and they let the view know which edit operations to offer.
            Webclient Session = this.HttpContext.Session["Webclient"] as Webclient;
            ViewBag.IsInsertAllowed = Session.IsFunctionAllowed(Function.ShiftPlan, Operation.CREATE);
            ViewBag.IsUpdateAllowed = Session.IsFunctionAllowed(Function.ShiftPlan, Operation.UPDATE);
            ViewBag.IsDeleteAllowed = Session.IsFunctionAllowed(Function.ShiftPlan, Operation.DELETE);

            List<WorkingProfileView> workingProfiles = new List<WorkingProfileView>();
            // Only active working profiles are listed, and they are read without change tracking
            // because they are only displayed.
            var  worktimeProfiles = timecardDB.tblWORKING_PROFILE.AsNoTracking().Where(t => t.Active);
            foreach (tblWORKING_PROFILE wp in worktimeProfiles)
            {
                WorkingProfileView wv = new WorkingProfileView { Id = wp.Id, Name = wp.Name };
                // eTargetType 1 is labelled Tagessoll and 2 Monatssoll; any other value leaves
                // Type at its default, so that profile is listed with no type label.
                if (wp.eTargetType == 1)
                {
                    wv.Type = "Tagessoll";
                }
                if (wp.eTargetType == 2)
                {
                    wv.Type = "Monatssoll";
                }            
                workingProfiles.Add(wv);
            }
            ViewBag.WorkTimeProfiles = workingProfiles;

            return View();
        }

        /// <summary>
        /// Loads every shift profile, active or not, into memory as id and name pairs.
        /// DataSourceLoader then applies the grid's paging, sorting and filtering from loadOptions
        /// to that list, so the database query itself is unfiltered.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.ShiftPlan, Operations = Operation.READ)]
        [HttpGet]
        public ActionResult GetShiftProfiles(DataSourceLoadOptions loadOptions)
        {
            List<ShiftWorkProfileView> records = new List<ShiftWorkProfileView>();
            
            foreach (var profile in timecardDB.tblSHIFTWORK_PROFILE.AsNoTracking())
            {
                ShiftWorkProfileView view = new ShiftWorkProfileView { Id = profile.Id, Name = profile.Name };
                records.Add(view);
            }

            var result = DataSourceLoader.Load(records, loadOptions);
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.ShiftPlan, Operations = Operation.READ)]
        [HttpGet]
        public ContentResult GetShiftPlan(int id)
        {
            // This default is what gets serialized when no row has the requested id: Id -1, empty
            // name and token, active, daily target type and no weeks.
            ShiftWorkProfileDetailsView dv = new ShiftWorkProfileDetailsView
            {
                Id = -1,
                IsActive = true,
                Name = System.String.Empty,
                Token = System.String.Empty,
                Type = WorkingTargetType.BaseTargetWorkingTimeInDay,
                ShiftPlanWeeks = new List<ShiftPlanWeekView>()
            };
            tblSHIFTWORK_PROFILE shiftPlan = timecardDB.tblSHIFTWORK_PROFILE.Where(t => t.Id == id).FirstOrDefault();
            if (shiftPlan != null)
            {
                dv.Id = id;
                dv.Name = shiftPlan.Name;
                dv.Token = shiftPlan.Token;
                // The stored integer is cast straight to WorkingTargetType, the same enum that
                // Update casts back to int when saving.
                dv.Type = (WorkingTargetType)shiftPlan.eTargetType;
                // Weeks are emitted in WeekNo order, and each becomes exactly seven day entries
                // indexed 0 to 6, with 0 meaning Sunday. A null column in the week row becomes
                // WorkTimeProfileId -1. For example, a row with Monday = 5 and all other days null
                // yields the ids -1, 5, -1, -1, -1, -1, -1 for days 0 to 6.
                foreach (var week in shiftPlan.tblSHIFTWORK_WEEK.OrderBy(t => t.WeekNo))
                {
                    ShiftPlanWeekView swv = new ShiftPlanWeekView { Id = week.Id, WeekNo = week.WeekNo, ShiftPlanDays = new List<ShiftPlanDayView>() };
                    for (int i = 0; i < 7; i++)
                    {
                        ShiftPlanDayView sd = new ShiftPlanDayView { Day = i, WorkTimeProfileId = -1 };
                        switch (i)
                        {
                            case 0:
                                if (week.Sunday != null)
                                {
                                    sd.WorkTimeProfileId = (int)week.Sunday;
                                }
                                break;
                            case 1:
                                if (week.Monday != null)
                                {
                                    sd.WorkTimeProfileId = (int)week.Monday;
                                }
                                break;
                            case 2:
                                if (week.Tuesday != null)
                                {
                                    sd.WorkTimeProfileId = (int)week.Tuesday;
                                }
                                break;
                            case 3:
                                if (week.Wednesday != null)
                                {
                                    sd.WorkTimeProfileId = (int)week.Wednesday;
                                }
                                break;
                            case 4:
                                if (week.Thursday != null)
                                {
                                    sd.WorkTimeProfileId = (int)week.Thursday;
                                }
                                break;
                            case 5:
                                if (week.Friday != null)
                                {
                                    sd.WorkTimeProfileId = (int)week.Friday;
                                }
                                break;
                            case 6:
                                if (week.Saturday != null)
                                {
                                    sd.WorkTimeProfileId = (int)week.Saturday;
                                }
                                break;
                        }
                        swv.ShiftPlanDays.Add(sd);
                    }
                    dv.ShiftPlanWeeks.Add(swv);
                }
            }
            return Content(JsonConvert.SerializeObject(dv), "application/json");
        }

        /// <summary>
        /// Creates or replaces a profile from the posted view, and the checks run in order. A
        /// missing name gives code 11. Fewer than 1 or more than 9 weeks gives code 12. A day whose
        /// working profile has a different target type from the shift profile gives code 13.
        /// Otherwise the result keeps code 0 and is handed to DbHelper.SaveChanges.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.ShiftPlan, Operations = Operation.UPDATE)]
        [HttpPost]
        public ActionResult Update(ShiftWorkProfileDetailsView shiftPlan)
        {
            EntityFramework.tblSHIFTWORK_WEEK week;
            ErrorResultView result = new ErrorResultView { Code = 0, Text = "Das ausgewählte Schichtprofil wurde geändert." };

            if (System.String.IsNullOrEmpty(shiftPlan.Name))
            {
                result.Code = 11;
                result.Text = "Die Bezeichnung des Schichtprofils fehlt.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // For example, 0 or 10 weeks is rejected, while any count from 1 to 9 passes.
            if (shiftPlan.ShiftPlanWeeks.Count() < 1 || shiftPlan.ShiftPlanWeeks.Count() > 9)
            {
                result.Code = 12;
                result.Text = "Das Schichtprofil muss mindestens eine Woche und maximal 9 Wochen enthalten.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // An id with no matching row, such as -1, leads to a new profile row that is added to
            // the context, and the success text switches to the insert message.
            tblSHIFTWORK_PROFILE shiftPlanDb = timecardDB.tblSHIFTWORK_PROFILE.Where(t => t.Id == shiftPlan.Id).FirstOrDefault();
            if (shiftPlanDb == null)
            {
                shiftPlanDb = new tblSHIFTWORK_PROFILE { Name = shiftPlan.Name, Token = System.String.Empty };
                timecardDB.tblSHIFTWORK_PROFILE.Add(shiftPlanDb);
                result.Text = "Das neue Schichtprofil wurde hinzugefügt.";
            }
            shiftPlanDb.Name = shiftPlan.Name;
            // The type must be set before the weeks are built, because the code 13 check compares
            // each day's working profile against shiftPlanDb.eTargetType.
            shiftPlanDb.eTargetType = (int)shiftPlan.Type;
            // Every existing week is marked Deleted and then rebuilt from the posted data, so week
            // rows are not kept across updates. ToList takes a snapshot of the collection before
            // the entries are marked.
            foreach (var week1 in shiftPlanDb.tblSHIFTWORK_WEEK.ToList())
            {
                timecardDB.Entry(week1).State = System.Data.Entity.EntityState.Deleted;
            }
            foreach (var wPlanWeek in shiftPlan.ShiftPlanWeeks)
            {
                // Every day starts null, and only a day naming an existing working profile gets a
                // value. A day sent as -1, as GetShiftPlan produces for empty days, therefore
                // stays null.
                week = new EntityFramework.tblSHIFTWORK_WEEK
                {
                    WeekNo = wPlanWeek.WeekNo,
                    Sunday = null,
                    Monday = null,
                    Tuesday = null,
                    Wednesday = null,
                    Thursday = null,
                    Friday = null,
                    Saturday = null
                };
                foreach (var shiftPlanDay in wPlanWeek.ShiftPlanDays)
                {
                    // A day whose id matches no working profile is skipped without an error, and
                    // its column stays null.
                    if (timecardDB.tblWORKING_PROFILE.Where(t => t.Id == shiftPlanDay.WorkTimeProfileId).Any())
                    {
                        tblWORKING_PROFILE workingProfile = 
                            timecardDB.tblWORKING_PROFILE.Where(t => t.Id == shiftPlanDay.WorkTimeProfileId).FirstOrDefault();
                        if (workingProfile != null)
                        {
                            string dayName = System.String.Empty;
                            // Day 0 is Sunday through 6 Saturday, matching GetShiftPlan. A Day
                            // outside 0 to 6 sets no column and leaves dayName empty, but the type
                            // check below still runs for it.
                            switch (shiftPlanDay.Day)
                            {
                                case 0:
                                    dayName = "Sonntag";
                                    week.Sunday = shiftPlanDay.WorkTimeProfileId;
                                    break;                                                                                                        
                                case 1:
                                    dayName = "Montag";
                                    week.Monday = shiftPlanDay.WorkTimeProfileId;
                                    break;
                                case 2:
                                    dayName = "Dienstag";
                                    week.Tuesday = shiftPlanDay.WorkTimeProfileId;
                                    break;
                                case 3:
                                    dayName = "Mittwoch";
                                    week.Wednesday = shiftPlanDay.WorkTimeProfileId;
                                    break;
                                case 4:
                                    dayName = "Donnerstag";
                                    week.Thursday = shiftPlanDay.WorkTimeProfileId;
                                    break;
                                case 5:
                                    dayName = "Freitag";
                                    week.Friday = shiftPlanDay.WorkTimeProfileId;
                                    break;
                                case 6:
                                    dayName = "Samstag";
                                    week.Saturday = shiftPlanDay.WorkTimeProfileId;
                                    break;
                            }
                            // On a mismatch the method returns at once, without reaching the
                            // SaveChanges call below, so the week deletions and additions made so
                            // far are not saved here. The message names the working profile and
                            // shows the week one-based: WeekNo 0 with Day 2 appends "(Woche 1
                            // Dienstag)".
                            if (workingProfile.eTargetType != shiftPlanDb.eTargetType)
                            {
                                result.Code = 13;
                                // Only the daily type gets the first wording; any other shift
                                // profile type gets the monthly wording.
                                if (shiftPlanDb.eTargetType == (int)WorkingTargetType.BaseTargetWorkingTimeInDay)
                                {
                                    result.Text = "Das Schichtprofil ist vom Typ Tagessoll. " +
                                                  "Ein ausgewähltes Arbeitszeitprofil " + workingProfile.Name + 
                                                  " ist aber vom Typ Monatssoll.";
                                }
                                else
                                {
                                    result.Text = "Das Schichtprofil ist vom Typ Monatssoll. " +
                                                  "Ein ausgewähltes Arbeitszeitprofil " + workingProfile.Name +
                                                  " ist aber vom Typ Tagessoll.";
                                }
                                result.Text = result.Text + " (Woche " + (wPlanWeek.WeekNo + 1) + " " + dayName + ")";
                                return Content(JsonConvert.SerializeObject(result), "application/json");
                            }
                        }
                    }
                }
                // The new week is attached through the navigation collection, so it is inserted
                // together with the profile and linked to it when changes are saved.
                shiftPlanDb.tblSHIFTWORK_WEEK.Add(week);
            }
            // The inserts, deletions and field changes are all saved in this single call, which
            // receives the result object and the error text for the insert or update case.
            DbHelper.SaveChanges(this.timecardDB, result, "Fehler beim Einfügen oder Ändern des Schichtprofils", true);

            // This is read after saving, so a newly inserted profile reports the key the database
            // assigned instead of its unsaved default.
            result.Id = shiftPlanDb.Id;
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Deletes a profile by id. An unknown id returns code 1 and changes nothing. Otherwise the
        /// profile's weeks are marked Deleted before the profile itself, and all of them are
        /// removed in one SaveChanges call.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.ShiftPlan, Operations = Operation.DELETE)]
        [HttpPost]
        public ContentResult RemoveShiftProfile(int id)
        {
            ErrorResultView result = new ErrorResultView { Code = 0, Text = "Das ausgewählte Schichtprofil wurde gelöscht." };

            tblSHIFTWORK_PROFILE shiftPlan = timecardDB.tblSHIFTWORK_PROFILE.Where(t => t.Id == id).FirstOrDefault();
            if (shiftPlan == null)
            {
                result.Code = 1;
                result.Text = "Das zu löschende Schichtprofile existiert nicht mehr.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // ToList takes a snapshot of the weeks before each one is marked Deleted, and the
            // weeks are removed together with the profile rather than left behind.
            foreach (var week in shiftPlan.tblSHIFTWORK_WEEK.ToList())
            {
                timecardDB.Entry(week).State = System.Data.Entity.EntityState.Deleted;
            }
            timecardDB.Entry(shiftPlan).State = System.Data.Entity.EntityState.Deleted;
            DbHelper.SaveChanges(this.timecardDB, result, "Fehler beim Löschen des Schichtprofils", true);

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }
    }
}
