/*
 * Serves the holiday-profile pages: the index view gets permission flags, and the other actions
 * return JSON built with Newtonsoft and sent through Content. These cover lists and details,
 * create, update, delete, setting the default profile through a stored procedure, and listing
 * persons affected by a profile within a date window. The three read actions that mark the default
 * profile each resolve its id the same way. They look up the settings key name in
 * viewSettingsKeyname, read that key's IntValue from tblSETTINGS, and fall back to 1 when the
 * value is missing or not positive. Update, Create and Delete start from an ErrorResultView with
 * Code 0 and a success text, and hand it to DbHelper.SaveChanges together with a German error
 * text.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using DevExtreme.AspNet.Mvc;
using DevExtreme.AspNet.Data;
using System.Collections.Generic;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Security;
using Brabenia.TimeCard.WebServer.Filter;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    [PerformanceTestFilter]
    [BrabeniaAuthorize]
    public class HolidayProfileController : TcDbController
    {
        [TcUserAuthorizationFilter(Function = Function.HolidayProfile, Operations = Operation.Read)]
        public ActionResult Index()
        {
            // Set pagename on load
            ViewBag.PageName = "Feiertagsprofile";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

            // The session must already hold a Webclient; with the "as" cast a missing or different
            // object gives null, and the permission calls below would then throw.
            var webclient = Session["Webclient"] as Webclient;
            // Each flag is checked separately, so the view can offer insert, update and delete
            // independently of the Read right that guards this action.
            ViewBag.IsInsertAllowed = webclient.IsFunctionAllowed(Function.HolidayProfile, Operation.Insert);
            ViewBag.IsUpdateAllowed = webclient.IsFunctionAllowed(Function.HolidayProfile, Operation.Update);
            ViewBag.IsDeleteAllowed = webclient.IsFunctionAllowed(Function.HolidayProfile, Operation.Delete);
            return View();
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.HolidayProfile, Operations = Operation.Read)]
        public ActionResult GetHolidayProfiles(DataSourceLoadOptions loadOptions)
        {
            // Fallback id used when the setting is absent, null, zero or negative; a stored
            // IntValue of 7 makes 7 the default, while 0 keeps 1.
            int defaultHolidayProfileId = 1;
            // First() throws if the key-name view has no row, so that row is a precondition for
            // every read that marks the default.
            string keyDefaultHolidayProfile = timecardDB.viewSettingsKeyname.Select(t => t.KeyDefaultHolidayProfile).First();
            int? defaultSetting = timecardDB.tblSETTINGS.Where(t => t.Key == keyDefaultHolidayProfile).Select(t => t.IntValue).FirstOrDefault();
            if (defaultSetting.HasValue && defaultSetting.Value > 0)
            {
                defaultHolidayProfileId = defaultSetting.Value;
            }

            // The query reads without tracking, skips soft-deleted profiles, and computes
            // IsDefault in the query by comparing each Id with the resolved default.
            List<HolidayProfileView> result = timecardDB.tblHOLIDAY_PROFILE.AsNoTracking()
                .Where(t => t.Deleted == false)
                .Select(t => new HolidayProfileView()
                {
                    Id = t.Id,
                    Name = t.Name,
                    IsDefault = t.Id == defaultHolidayProfileId,
                })
                .ToList();

            // The list is loaded completely first; DataSourceLoader then applies the grid's
            // paging, sorting and filtering from loadOptions to the in-memory list.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(result, loadOptions)), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.HolidayProfile, Operations = Operation.Read)]
        public ActionResult GetHolidayProfilesSimple(DataSourceLoadOptions loadOptions)
        {
            // Same default-id resolution as in GetHolidayProfiles, including the fallback to 1.
            int defaultHolidayProfileId = 1;
            string keyDefaultHolidayProfile = timecardDB.viewSettingsKeyname.Select(t => t.KeyDefaultHolidayProfile).First();
            int? defaultSetting = timecardDB.tblSETTINGS.Where(t => t.Key == keyDefaultHolidayProfile).Select(t => t.IntValue).FirstOrDefault();
            if (defaultSetting.HasValue && defaultSetting.Value > 0)
            {
                defaultHolidayProfileId = defaultSetting.Value;
            }

            List<SimpleListView> result = new List<SimpleListView>();
            // Sorting descending on the boolean puts the default profile first, and the rest
            // follow by ascending id. With default 3 and ids 1, 2, 3, the order is 3, 1, 2. Sort
            // options passed in loadOptions can still reorder the list afterwards.
            result.AddRange(timecardDB.tblHOLIDAY_PROFILE
                .Where(t => t.Deleted == false)
                .OrderByDescending(t => t.Id == defaultHolidayProfileId)
                .ThenBy(t => t.Id)
                .Select(t => new SimpleListView()
                {
                    Id = t.Id,
                    Name = t.Name,
                })
                .ToArray());

            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(result, loadOptions)), "application/json");
        }
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.HolidayProfile, Operations = Operation.Read)]
        public ActionResult GetDetails(int Id)
        {
            int defaultHolidayProfileId = 1;
            string keyDefaultHolidayProfile = timecardDB.viewSettingsKeyname.Select(t => t.KeyDefaultHolidayProfile).First();
            int? defaultSetting = timecardDB.tblSETTINGS.Where(t => t.Key == keyDefaultHolidayProfile).Select(t => t.IntValue).FirstOrDefault();
            if (defaultSetting.HasValue && defaultSetting.Value > 0)
            {
                defaultHolidayProfileId = defaultSetting.Value;
            }

            // These placeholder values, with Id -1, are what the caller receives when no profile
            // has the requested id. IsDefault keeps its type default in that case.
            HolidayProfileDetailsView result = new HolidayProfileDetailsView()
            {
                Id = -1,
                Name = string.Empty,
                Description = string.Empty,
                IsUsed = false,
            };

            // Unlike the list actions, this lookup does not filter on Deleted, so a soft-deleted
            // profile's details are still returned.
            var entity = timecardDB.tblHOLIDAY_PROFILE.AsNoTracking().Where(t => t.Id == Id).FirstOrDefault();
            if (entity != null)
            {
                result.Id = Id;
                result.Name = entity.Name;
                // A null description stays as the empty string set above.
                if (entity.Description != null)
                {
                    result.Description = entity.Description;
                }
                // IsUsed is true as soon as any schedule references this profile.
                result.IsUsed = entity.tblSCHEDULE.Any();
                result.IsDefault = Id == defaultHolidayProfileId;
            }

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.HolidayProfile, Operations = Operation.Insert | Operation.Update)]
        public ActionResult Update(HolidayProfileDetailsView holidayProfileDetails)
        {
            // The response echoes the requested Id, both on success and when the profile no longer
            // exists.
            ErrorResultView result = new ErrorResultView()
            {
                Code = 0,
                Text = "Das ausgewählte Feiertagsprofil wurde geändert.",
                Id = holidayProfileDetails.Id,
            };
            // Find returns a tracked entity, so the property assignments below are picked up by
            // the following SaveChanges.
            tblHOLIDAY_PROFILE entity = timecardDB.tblHOLIDAY_PROFILE.Find(holidayProfileDetails.Id);
            if (entity == null)
            {
                // Code 11 marks a missing profile here, while Delete uses code 1 for the same
                // situation.
                result.Code = 11;
                result.Text = "Das zu ändernde Feiertagsprofil existiert nicht mehr.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // Name and Description are overwritten exactly as posted, including with null.
            entity.Name = holidayProfileDetails.Name;
            entity.Description = holidayProfileDetails.Description;

            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Ändern des Feiertagsprofils", true);

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.HolidayProfile, Operations = Operation.Insert)]
        public ActionResult Create(string name, HolidayTemplateView[] holidays)
        {
            ErrorResultView result = new ErrorResultView()
            {
                Code = 0,
                Text = "Das neue Feiertagsprofil wurde hinzugefügt.",
            };

            // Holidays are added through the new profile's navigation collection, so the profile
            // and all its holidays are inserted in one SaveChanges call.
            tblHOLIDAY_PROFILE newHoliday = new tblHOLIDAY_PROFILE()
            {
                Name = name,
            };
            timecardDB.tblHOLIDAY_PROFILE.Add(newHoliday);

            // A null holidays array creates an empty profile.
            if (holidays != null)
            {
                foreach (HolidayTemplateView template in holidays)
                {
                    // The percentage follows the template type. Type 3 gives 50, type 5 gives 0,
                    // and any other type keeps 100.
                    int percent = 100;
                    switch (template.Type)
                    {
                        case 3:
                            percent = 50;
                            break;
                        case 5:
                            percent = 0;
                            break;
                    }
                    // Every holiday created from a template is stored as confirmed, with the
                    // template's type and religion copied as they are.
                    tblHOLIDAY newEntity = new tblHOLIDAY()
                    {
                        Name = template.Name,
                        Fix = template.Fix,
                        Confirmed = true,
                        CalendarDate = template.Date,
                        Percent = (Byte)percent,
                        eDenominationType = template.Religion,
                        eType = template.Type,
                    };
                    newHoliday.tblHOLIDAY.Add(newEntity);
                }
            }

            // The new Id is read only after this call, because the store generates the key during
            // the save.
            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Einfügen des Feiertagsprofils", true);

            // For xafView - Id
            result.Id = newHoliday.Id;

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.HolidayProfile, Operations = Operation.Delete)]
        public ActionResult Delete(int Id)
        {
            ErrorResultView result = new ErrorResultView()
            {
                Code = 0,
                Text = "Das ausgewählte Feiertagsprofil wurde gelöscht.",
            };
            // Find returns a tracked entity; that lets the Deleted state set below take effect on
            // save.
            tblHOLIDAY_PROFILE entity = timecardDB.tblHOLIDAY_PROFILE.Find(Id);

            if (entity == null)
            {
                // Code 1 tells the client the profile was already gone, and nothing is saved.
                result.Code = 1;
                result.Text = "Zu löschendes Feiertagsprofil existiert nicht mehr.";
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // Setting the entry state removes the row itself. Whatever happens to its holidays or
            // to referencing schedules is decided by the database and the model, not here.
            timecardDB.Entry(entity).State = System.Data.Entity.EntityState.Deleted;

            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Löschen des Feiertagsprofils", true);
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.HolidayProfile, Operations = Operation.Update)]
        public ActionResult SetDefault(int Id)
        {
            // The success result is built before the procedure runs and returned unchanged, so the
            // client sees code 0 whenever the call does not throw.
            ErrorResultView result = new ErrorResultView()
            {
                Code = 0,
                Text = "Das Standardfeiertagsprofil wurde gesetzt.",
            };

            timecardDB.uspSetDefaultHolidayProfile(Id);

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.HolidayProfile, Operations = Operation.Update)]
        public ActionResult GetHistoryUsage(int id, bool openPeriod)
        {
            List<HistoryUsageView> result = new List<HistoryUsageView>();

            // Both null arguments are passed straight to the procedure; its rows are then clipped
            // to the window computed below.
            var data = timecardDB.uspAffectedPersonsHolidayChange(id, null, null);
            // The default window runs from the start of 2000 to ten years after today.
            var historyFrom = new DateTime(2000, 1, 1);
            var historyUntil = DateTime.Today.AddYears(10);
            // For the open period the window is narrowed to the span from the day after the
            // closing date up to today. With closing date D, it runs from D+1 through today.
            if (openPeriod)
            {
                string keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
                // First() throws if no settings row exists for the close-date key; a null
                // DateValue leaves the default window in place.
                var closeDate = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.DateValue).First();
                if (closeDate != null)
                {
                    // historyUntil briefly holds the closing date, so historyFrom can be derived
                    // from it before the upper bound is reset to today.
                    historyUntil = closeDate.Value;
                    historyFrom = historyUntil.AddDays(1);
                    historyUntil = DateTime.Today;
                }
            }

            foreach (var item in data)
            {
                // Rows need both dates, a start no later than the end, and an overlap with the
                // window; all other rows are dropped.
                if (item.EndDate != null && item.StartDate != null && item.EndDate >= item.StartDate && item.EndDate >= historyFrom && item.StartDate <= historyUntil)
                {
                    // Overlap within history period

                    var from = item.StartDate.Value;
                    // Starts before the window are clamped to the window start.
                    if (historyFrom > from)
                    {
                        from = historyFrom;
                    }

                    DateTime? until = item.EndDate;
                    if (item.EndDate > historyUntil)
                    {
                        until = null;   // This is an error. We do not want the calculation reaching in to the future!
                    }

                    result.Add(new HistoryUsageView()
                    {
                        Id = item.Id ?? 0,
                        Firstname = item.FirstName,
                        Lastname = item.Surname,
                        Department = item.Department,
                        StartDate = from,
                        EndDate = until,
                    });
                }
            }

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }
    }
}
