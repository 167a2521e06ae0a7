/*
 * Three GET actions build lists of groups as Id and Name pairs and return them as JSON, after
 * DevExtreme load options (filter, sort, paging) are applied to the in-memory list by
 * DataSourceLoader.Load. The first two join groups to person-group links and keep active,
 * non-generated groups that have at least one leader link. They differ only in the Department
 * flag: departments in one, ordinary groups in the other. The third walks message-profile rows
 * that reference a group and looks each referenced group up separately.
 */
using DevExtreme.AspNet.Data;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Models;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class PersonsController : TcDbController
    {
        [HttpGet]
        public ActionResult GetSupervisorDepartments(DevExtreme.AspNet.Mvc.DataSourceLoadOptions loadOptions)
        {
            List<SimpleListView> dbReadResults = null;

            var data = from grou in timecardDB.tblGROUP.AsNoTracking()
                       join pgrou in timecardDB.ltblPERSON_GROUPS on grou.Id equals pgrou.refGroup
                       select new 
                       {
                           grou.Id,
                           grou.Name,
                           grou.Department,
                           grou.Active,
                           grou.Generated,
                           pgrou.Leader,
                           pgrou.IsDefault
                       };

            // Distinct runs after projecting to Id and Name, so one group joined to several
            // leader rows appears only once in the list.
            dbReadResults = data.Where(t => t.Department && !t.Generated && t.Active && t.Leader).Select(t => new { t.Id, t.Name }).Distinct().OrderBy(t => t.Name).Select(t => new SimpleListView { Id = t.Id, Name = t.Name }).ToList();

            // ToList above runs the database query first, so the load options act on the
            // materialized, name-sorted list rather than on SQL.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(dbReadResults, loadOptions)), "application/json");
        }

        [HttpGet]
        public ActionResult GetSupervisorGroups(DevExtreme.AspNet.Mvc.DataSourceLoadOptions loadOptions)
        {
            List<SimpleListView> dbReadResults = null;

            var data = from grou in timecardDB.tblGROUP.AsNoTracking()
                       join pgrou in timecardDB.ltblPERSON_GROUPS on grou.Id equals pgrou.refGroup
                       select new
                       {
                           grou.Id,
                           grou.Name,
                           grou.Department,
                           grou.Active,
                           grou.Generated,
                           pgrou.Leader,
                           pgrou.IsDefault
                       };

            // Same query as the departments list with the Department test negated.
            dbReadResults = data.Where(t => !t.Department && !t.Generated && t.Active && t.Leader).Select(t => new { t.Id, t.Name }).Distinct().OrderBy(t => t.Name).Select(t => new SimpleListView { Id = t.Id, Name = t.Name }).ToList();

            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(dbReadResults, loadOptions)), "application/json");
        }

        [HttpGet]
        public ActionResult GetApplicationGroups(DevExtreme.AspNet.Mvc.DataSourceLoadOptions loadOptions)
        {
            // Holds every group id already accepted, inactive ones included, so a group referenced
            // by several profiles is queried and listed once.
            List<int> availableItemIds = new List<int>();
            List<SimpleListView> dbReadResults = new List<SimpleListView>();

            // получение подотчетных сотрудникам групп
            foreach (var pmGroup in timecardDB.ltblPERSON_MESSAGEPROFILE.Where(t => t.refGroup.HasValue))
            {
                if (!availableItemIds.Contains(pmGroup.refGroup.Value))
                {
                    // One database query per new id. Example: profiles referencing groups 5, 5 and
                    // 7, with 7 inactive, give two lookups and a result of only group 5.
                    var grou = timecardDB.tblGROUP.Where(t => t.Id == pmGroup.refGroup.Value && !t.Generated && !t.Department).FirstOrDefault();

                    // Null for generated, department or missing groups; their ids are not
                    // recorded, so each further reference queries them again.
                    if (grou != null)
                    {
                        availableItemIds.Add(grou.Id);

                        if (grou.Active)
                        {
                            var result = new SimpleListView
                            {
                                Id = grou.Id,
                                Name = grou.Name
                            };

                            dbReadResults.Add(result);
                        }
                    }
                }
            }

            // Items keep the order of the message-profile rows, since this list is not sorted by
            // name before loading.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(dbReadResults, loadOptions)), "application/json");
        }
    }
}
