/*
 * Serves the region management page and its JSON endpoints. The page action reads the session's
 * web client to set insert, update and delete flags for the view. Two list endpoints copy region
 * rows into view models and pass them to DevExtreme's DataSourceLoader, which applies the client's
 * load options. A detail endpoint returns default values when no row matches, and the delete and
 * update endpoints report their outcome through an ErrorResultView with a numeric code, where 0
 * means success. Every action uses the inherited timecardDB context, and writes go through
 * DbHelper.SaveChanges, which receives the result object and an error text.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web;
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
    /// These class-level attributes apply to every action, including the two list endpoints that
    /// carry no function-specific filter of their own.
    /// </summary>
    [BrabeniaAuthorize]
    [PerformanceTestFilter]

    public class RegionController : TcDbController
    {
        [TcUserAuthorizationFilter(Function = Function.FN_WEB_REGIONS,
                                   Operations = Operation.OP_VIEW,
                                   Order = 0)]
        public ActionResult Index()
        {
            ViewBag.PageName = "Region";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            // Requires the session to hold a Webclient under this key; the as-cast yields null
            // otherwise, and the calls below would then throw.
            Webclient webClient = Session["Webclient"] as Webclient;
            // All three flags are checked for the same function the page filter uses, one flag per
            // write operation.
            ViewBag.IsInsertAllowed = webClient.IsFunctionAllowed(Function.FN_WEB_REGIONS, Operation.OP_INSERT);
            ViewBag.IsUpdateAllowed = webClient.IsFunctionAllowed(Function.FN_WEB_REGIONS, Operation.OP_UPDATE);
            ViewBag.IsDeleteAllowed = webClient.IsFunctionAllowed(Function.FN_WEB_REGIONS, Operation.OP_DELETE);
            return View();
        }

        [HttpGet]
        public ActionResult GetRegions(DataSourceLoadOptions loadOptions)
        {
            var regionList = new List<RegionView>();

            // Enumerating the DbSet loads every region into memory, so the filtering, sorting and
            // paging in loadOptions run on the list, not in the database.
            foreach (var region in timecardDB.tblREGION)
            {
                var regionView = new RegionView
                {
                    Id = region.Id,
                    IsActive = region.Active,
                    Name = region.Name,
                };

                regionList.Add(regionView);
            }

            // Serialized with Newtonsoft and returned as raw content with an explicit JSON content
            // type.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(regionList, loadOptions)), "application/json");
        }

        [HttpGet]
        public ActionResult GetActiveRegions(DataSourceLoadOptions loadOptions)
        {
            var regionList = new List<RegionView>();

            // Same mapping as GetRegions, but the Active condition is part of the query, so
            // inactive rows are never loaded.
            foreach (var region in timecardDB.tblREGION.Where(t => t.Active))
            {
                var regionView = new RegionView
                {
                    Id = region.Id,
                    IsActive = region.Active,
                    Name = region.Name,
                };

                regionList.Add(regionView);
            }

            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(regionList, loadOptions)), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.FN_REGIONS,
                                   Operations = Operation.OP_VIEW,
                                   Order = 0)]
        [HttpGet]
        public ActionResult GetRegionDetails(int Id)
        {
            // These defaults are returned unchanged when no region has the given Id. Id -1 matches
            // no row in Update, so saving this view inserts a new region.
            var regionView = new RegionDetailsView
            {
                Id = -1,
                Name = string.Empty,
                Description = string.Empty,
                LCID = 1031, //german (Germany) 
                DateFormat = 1,
                AmPm = false,
                StartOfWeek = 1,
                Active = true,
            };

            var regionObj = timecardDB.tblREGION.Where(t => t.Id == Id).FirstOrDefault();

            if (regionObj != null)
            {
                regionView.Id = regionObj.Id;
                regionView.Name = regionObj.Name;
                regionView.Description = regionObj.Description;
                regionView.LCID = regionObj.LCID;
                regionView.DateFormat = regionObj.eDateFormat;
                regionView.AmPm = regionObj.AmPm;
                regionView.StartOfWeek = regionObj.eStartOfWeek;
                regionView.Active = regionObj.Active;
                // True when any person references this region; Delete refuses such a region with
                // code 1.
                regionView.IsUsed = regionObj.tblPERSON.Any();
            }

            return Content(JsonConvert.SerializeObject(regionView), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.FN_REGIONS,
                                   Operations = Operation.OP_DELETE,
                                   Order = 0)]
        [HttpGet]
        public ActionResult Delete(int Id)
        {
            // Stays at code 0 with the deleted text unless a check below or the save call changes
            // it.
            var errorResult = new ErrorResultView
            {
                Code = 0,
                Text = Region.Region.RegionDeleted
            };
            
            // The usage check runs before the existence check. An unknown Id with no referencing
            // persons falls through to code 2, and a used region gets code 1.
            if (timecardDB.tblPERSON.Where(t => t.refRegion == Id).Any())
            {
                errorResult.Code = 1;
                errorResult.Text = Region.Region.RegionIsUsed;
                return Content(JsonConvert.SerializeObject(errorResult), "application/json");
            }

            var regionObj = timecardDB.tblREGION.Where(t => t.Id == Id).FirstOrDefault();

            if (regionObj == null)
            {
                errorResult.Code = 2;
                errorResult.Text = Region.Region.RegionNotExists;
                return Content(JsonConvert.SerializeObject(errorResult), "application/json");
            }

            // Only marks the entity; the row is removed when DbHelper.SaveChanges runs below.
            timecardDB.Entry(regionObj).State = EntityState.Deleted;

            DbHelper.SaveChanges(timecardDB, errorResult, Region.Region.RegionDeleteError, true);

            return Content(JsonConvert.SerializeObject(errorResult), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.FN_REGIONS,
                                   Operations = Operation.OP_INSERT | Operation.OP_UPDATE,
                                   Order = 0)]
        [HttpPost]
        public ActionResult Update(RegionDetailsView regionDetails)
        {
            var errorView = new ErrorResultView
            {
                Code = 0,
                Text = Region.Region.RegionUpdated
            };

            // No match, for example Id -1 from the detail defaults, turns this call into an
            // insert.
            var regionObj = timecardDB.tblREGION.Where(t => t.Id == regionDetails.Id).FirstOrDefault();

            if (regionObj == null)
            {
                // The new entity joins the context before validation. The early returns below skip
                // the save call, so an invalid insert is not saved by this method.
                regionObj = new tblREGION();
                timecardDB.tblREGION.Add(regionObj);
                errorView.Text = Region.Region.RegionAdded;
            }

            if (string.IsNullOrEmpty(regionDetails.Name))
            {
                errorView.Code = 11;
                errorView.Text = Region.Region.RegionNameMissing;
                return Content(JsonConvert.SerializeObject(errorView), "application/json");
            }

            // Name and description share a 200-character limit. Codes 11, 12 and 14 tell the
            // client which field failed and why.
            if (regionDetails.Name.Length > 200)
            {
                errorView.Code = 12;
                errorView.Text = Region.Region.RegionNameTooLong;
                return Content(JsonConvert.SerializeObject(errorView), "application/json");
            }

            regionObj.Name = regionDetails.Name;

            // A null or empty description is stored as null, and its length is checked only when
            // text is present.
            if (!string.IsNullOrEmpty(regionDetails.Description))
            {
                if (regionDetails.Description.Length > 200)
                {
                    errorView.Code = 14;
                    errorView.Text = Region.Region.RegionDescriptionTooLong;
                    return Content(JsonConvert.SerializeObject(errorView), "application/json");
                }

                regionObj.Description = regionDetails.Description;
            }
            else
            {
                regionObj.Description = null;
            }

            regionObj.LCID = regionDetails.LCID;
            regionObj.eDateFormat = regionDetails.DateFormat;
            regionObj.AmPm = regionDetails.AmPm;
            regionObj.eStartOfWeek = regionDetails.StartOfWeek;
            regionObj.Active = regionDetails.Active;

            DbHelper.SaveChanges(timecardDB, errorView, Region.Region.RegionUpdateError, true);

            // Read after the save call so that a key filled in during the save appears in the
            // response.
            errorView.Id = regionObj.Id;
            return Content(JsonConvert.SerializeObject(errorView), "application/json");
        }
    }
}
