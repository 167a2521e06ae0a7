/*
 * Serves the current person's deputy rules: a page with the selectable persons, grid data of rules
 * still active, and JSON actions to add and delete a rule. Each action resolves the current person
 * through DbHelper and works on the shared timecardDB context. Add checks its inputs in a fixed
 * order and stops at the first failure, each with its own result code. Add stores the end as the
 * last second of the chosen day, and both listing and overlap checks compare against that stored
 * value.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web.Mvc;
using DevExtreme.AspNet.Mvc;
using DevExtreme.AspNet.Data;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer;
using Brabenia.TimeCard.WebServer.Filter;
using Newtonsoft.Json;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using Brabenia.TimeCard.WebServer.Data.Models;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    [BrabeniaAuthorize, PerformanceTestFilter]
    public class DeputyController : TcDbController
    {
        /// <summary>
        /// GET: Deputy (the own deputy rules and the persons to choose a deputy from)
        /// </summary>
        [TcUserAuthorizationFilter(Function = Function.Deputies, Operations = Operation.Read, Order = 0)]
        public ActionResult Index()
        {
            ViewBag.PageName = Home.Home.DeputyTitle;
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            // The list includes the current person; choosing them is refused later by Add with
            // code 3.
            ViewBag.Persons = timecardDB.tblPERSON.Where(t => !t.Deleted && !t.Hidden).OrderBy(t => t.Surname).ThenBy(t => t.Firstname).Select(t => new SimpleListView { Id = t.Id, Name = t.Surname + ", " + t.Firstname }).ToArray();
            return View();
        }

        /// <summary>
        /// GET: Deputy/GetDeputies
        /// </summary>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.Deputies, Operations = Operation.Read, Order = 0)]
        public ActionResult GetDeputies(DataSourceLoadOptions loadOptions)
        {
            List<DeputyView> lsViews = new List<DeputyView>();

            int currentPersionId = DbHelper.GetCurrentPersonId(timecardDB);

            // To holds the last second of its day, so a rule ending today still passes the
            // comparison with today's midnight.
            foreach (tblDEPUTY item in timecardDB.tblDEPUTY.Where(t => t.To >= System.DateTime.Today && t.refPerson == currentPersionId))
            {
                // One lookup per rule.
                tblPERSON deputyPerson = timecardDB.tblPERSON.Find(item.refPersonDeputy);
				DeputyView view = new DeputyView
				{
					Id = item.Id,
					From = item.From.Date,
					To = item.To.Date,
					Surname = deputyPerson.Surname,
					Firstname = deputyPerson.Firstname,
                    OnlyAbsentDays = item.OnlyAbsentDays,
				};
				lsViews.Add(view);  
            }


            // DataSourceLoader applies the grid's paging, sorting and filtering from loadOptions
            // to the in-memory list before Json.NET serializes it.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(lsViews, loadOptions)), "application/json");
        }

        /// <summary>
        /// POST: Deputy/Add
        /// </summary>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.Deputies, Operations = Operation.Create, Order = 0)]
        public ActionResult Add(DeputyDetailsView deputyDetails)
        {
            ErrorResultView result = new ErrorResultView
            {
                Code = (int)ErrorCode.Success,
                Text = "Es wurde eine neue Stellvertreterregel hinzugefügt."
            };

            int currentPersionId = DbHelper.GetCurrentPersonId(timecardDB);

			// Today is midnight, so a start on the current day is allowed, and only earlier days
			// fail.
			if (deputyDetails.From < System.DateTime.Today)
			{
				result.Code = 1;
				result.Text = "Der Startzeitpunkt darf nicht in der Vergangenheit liegen.";
				return Content(JsonConvert.SerializeObject(result), "application/json");
			}
			if (deputyDetails.To < deputyDetails.From)
			{
				result.Code = 2;
				result.Text = "Der Endezeitpunkt darf nicht vor dem Startzeitpunkt liegen.";
				return Content(JsonConvert.SerializeObject(result), "application/json");
			}

			if (deputyDetails.DeputyId == currentPersionId)
			{
				result.Code = 3;
				result.Text = "Sie dürfen nicht sich selbst als Stellvertreter ernennen.";
				return Content(JsonConvert.SerializeObject(result), "application/json");
			}

			// Runs after the self check, so choosing oneself reports code 3 even though the person
			// exists.
			if (timecardDB.tblPERSON.Find(deputyDetails.DeputyId) == null)
			{
				result.Code = 4;
				result.Text = "Es wurde kein gültiger Stellvertreter gewählt.";
				return Content(JsonConvert.SerializeObject(result), "application/json");
			}

			// Extends the end to the last second of the chosen day: an end on some day at 14:00
			// becomes 23:59:59 of that same day, making the end day inclusive.
			DateTime to = deputyDetails.To.Date.AddDays(1).AddSeconds(-1);

			// Two ranges overlap when the stored rule ends after the new start and starts no later
			// than the new end. The comparison on To is strict, so a stored rule ending exactly at
			// the new From does not count. Rules already in the past are checked as well.
			if (timecardDB.tblDEPUTY.Where(t => t.refPerson == currentPersionId && t.To > deputyDetails.From && t.From <= to).Count() > 0)
			{
				result.Code = 5;
				result.Text = "Für diesen Zeitraum wurde bereits eine Stellvertreterregel definiert.";
				return Content(JsonConvert.SerializeObject(result), "application/json");
			}


			tblDEPUTY tblDeputy = new tblDEPUTY
            {
                refPerson = currentPersionId,
                refPersonDeputy = deputyDetails.DeputyId,
                From = deputyDetails.From,
                To = to,
                OnlyAbsentDays = deputyDetails.OnlyAbsentDays,
			};

            timecardDB.tblDEPUTY.Add(tblDeputy);
            DbHelper.SaveChanges(timecardDB, result, "Fehler beim Anlegen der neuen Stellvertreterregel", true);
			// The id is read from the entity after the save call and returned, so the client can
			// refer to the new rule.
			result.Id = tblDeputy.Id;

			return Content(JsonConvert.SerializeObject(result), "application/json");
        }

		/// <summary>
		/// GET: Deputy/Delete
		/// </summary>
		[TcUserAuthorizationFilter(Function = Function.Deputies, Operations = Operation.Delete, Order = 0)]
		[HttpGet]
		public ActionResult Delete(int? Id)
		{
			ErrorResultView result = new ErrorResultView
			{
				Code = (int)ErrorCode.Success,
				Text = "Die ausgewählte Stellvertreterregel wurde gelöscht."
			};

			int currentPersionId = DbHelper.GetCurrentPersonId(timecardDB);

			tblDEPUTY tblDeputy = timecardDB.tblDEPUTY.Find(Id);

			// A rule owned by another person gets the same answer as a missing one, so only the
			// owner can delete it.
			if (tblDeputy == null || tblDeputy.refPerson != currentPersionId)
			{
				result.Code = 1;
				result.Text = "Zu löschende Stellvertreterregel existiert nicht mehr.";
			}
			else
			{
				// The entity is marked Deleted on the tracked entry, and the removal goes to the
				// database through DbHelper.SaveChanges.
				timecardDB.Entry(tblDeputy).State = EntityState.Deleted;
				DbHelper.SaveChanges(timecardDB, result, "Fehler beim Löschen der Stellvertreterregel", true);
			}

			return Content(JsonConvert.SerializeObject(result), "application/json");
		}

		internal class GroupPersonGroup
		{
			public tblGROUP grp { get; set; }
			public ltblPERSON_GROUPS grpPersonGroups { get; set; }
		}
	}

	/// <summary>
	/// Data holder for an item with an id, a display name, an image source and a disabled flag.
	/// </summary>
	public class TerminalItem
	{
		public int ID { get; set; }
		public string Name { get; set; }
		public string ImageSrc { get; set; }
		public bool disabled { get; set; }
	}
}
