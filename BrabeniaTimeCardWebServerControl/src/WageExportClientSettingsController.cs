/*
 * Serves the wage export client settings page and the JSON endpoints behind it: listing, reading
 * one record, deleting, and creating or updating. Index prepares the page with permission flags
 * taken from the session's Webclient. The list, detail, delete and update actions then each return
 * JSON built from the shared timecardDB context. Delete and update answer with an ErrorResultView
 * whose Code, Text and Id tell the page what happened and which record to select.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Data.Models;
using Newtonsoft.Json;
using DevExtreme.AspNet.Mvc;
using System.Data.Entity;
using DevExtreme.AspNet.Data;
using Brabenia.TimeCard.WebServer.Security;

namespace Brabenia.TimeCard.WebServer.Controllers
{
	/// <summary>
	/// Class-level filters apply to every action; each action adds its own function and operation
	/// check on top.
	/// </summary>
	[BrabeniaAuthorize]
	[PerformanceTestFilter]
	public class WageExportClientSettingsController : TcDbController
	{
		#region MainView

		#region Index
		/// <summary>
		///  Ersetzt die View den Main-Content durch eine andere View.
		/// </summary>
		[TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.CORE_WAGE_EXPORT_CLIENT, Operations = Brabenia.TimeCard.WebServer.Security.Operation.READ)]
		public ActionResult Index()
		{
			ViewBag.PageName = "Mandant für Lohnexport";
			ViewBag.Name = DbHelper.GetCurrentPersonName(this.timecardDB);
			// Reads the Webclient object stored in session under "Webclient" to derive the create,
			// update and delete flags the view uses to enable its editing controls.
			Webclient webclient = base.HttpContext.Session["Webclient"] as Webclient;
			ViewBag.IsInsertAllowed = webclient.IsFunctionAllowed(Brabenia.TimeCard.WebServer.Security.Function.CORE_WAGE_EXPORT_CLIENT, Operation.CREATE);
			ViewBag.IsUpdateAllowed = webclient.IsFunctionAllowed(Brabenia.TimeCard.WebServer.Security.Function.CORE_WAGE_EXPORT_CLIENT, Operation.UPDATE);
			ViewBag.IsDeleteAllowed = webclient.IsFunctionAllowed(Brabenia.TimeCard.WebServer.Security.Function.CORE_WAGE_EXPORT_CLIENT, Operation.DELETE);
			return View();
		}
		#endregion
		#endregion

		#region Server functions
		[HttpGet]
		[TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.CORE_WAGE_EXPORT_CLIENT, Operations = Brabenia.TimeCard.WebServer.Security.Operation.READ)]
		public ActionResult GetWageExportClients(DataSourceLoadOptions loadOptions) {
			List<WageExportClientSettingsView> wageExportClientSettingsView = null;
			// Only Id and Name are projected for the list, and ToList runs the query before
			// DataSourceLoader sees the rows.
			wageExportClientSettingsView = timecardDB.tblWAGEEXPORTCLIENT.Select(t => new WageExportClientSettingsView {
				Id = t.Id,
				Name = t.Name
			}).ToList();

			// DataSourceLoader applies the grid's load options, such as paging, sorting and
			// filtering, to the in-memory list before it is serialized.
			return this.Content(JsonConvert.SerializeObject(DataSourceLoader.Load(wageExportClientSettingsView, loadOptions)), "application/json");
		}

		[HttpGet]
		[TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.CORE_WAGE_EXPORT_CLIENT, Operations = Brabenia.TimeCard.WebServer.Security.Operation.READ)]
		public ActionResult GetWageExportClientDetails(int Id)
		{
			// Defaults with Id -1 and empty strings are returned when no row matches, so the
			// client always gets a full object rather than null.
			WageExportClientSettingsView wageExportClientDetailView = new WageExportClientSettingsView {
				Id = -1,
				Name = string.Empty,
				ClientNumber = string.Empty,
				ConsultantNumber = string.Empty,
				ClientIDExport = string.Empty,
				ClientSecretExport = string.Empty,
				EMail = string.Empty
            };
			// AsNoTracking loads the row read-only, since this action never saves changes.
			tblWAGEEXPORTCLIENT wageExportClient = timecardDB.tblWAGEEXPORTCLIENT
                .AsNoTracking()
				.Where(t => t.Id == Id)
			    .FirstOrDefault();
			if (wageExportClient != null)
			{
				wageExportClientDetailView.Id = Id;
				wageExportClientDetailView.Name = wageExportClient.Name;
				wageExportClientDetailView.ClientNumber = wageExportClient.ClientNumber;
				wageExportClientDetailView.ClientIDExport = wageExportClient.ClientIDExport;
				wageExportClientDetailView.ClientSecretExport = wageExportClient.ClientSecretExport;
                wageExportClientDetailView.ConsultantNumber = wageExportClient.ConsultantNumber;
                wageExportClientDetailView.EMail = wageExportClient.EMail;
				// Flags the client as referenced when any wage export profile points to this Id.
				wageExportClientDetailView.IsUsedInProfile = timecardDB.tblWAGEEXPORTPROFILE.Where(t => t.refWageExportClient == Id).Any();
			}
			return this.Content(JsonConvert.SerializeObject(wageExportClientDetailView), "application/json");
		}

		[HttpGet]
		[TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.CORE_WAGE_EXPORT_CLIENT, Operations = Brabenia.TimeCard.WebServer.Security.Operation.DELETE)]
		public ActionResult Delete(int Id)
		{
			// Starts as the success answer; Code 1 replaces it when the record is already gone.
			Brabenia.TimeCard.WebServer.Models.ErrorResultView errorResultView = new Brabenia.TimeCard.WebServer.Models.ErrorResultView {
				Code = 0,
				Text = "Der ausgewählte Mandant wurde gelöscht.",
				Id = 0
			};

			// Find looks up by primary key; for example, Id 7 with no matching row yields Code 1
			// and skips the delete.
			tblWAGEEXPORTCLIENT wageExportClient = this.timecardDB.tblWAGEEXPORTCLIENT.Find(Id);
			if (wageExportClient == null)
			{
				errorResultView.Code = 1;
				errorResultView.Text = "Zu löschender Mandant existiert nicht mehr.";
			}
			else
			{
				// Marks the entity as deleted; DbHelper.SaveChanges receives the result object and
				// an error text for this delete.
				this.timecardDB.Entry(wageExportClient).State = System.Data.Entity.EntityState.Deleted;
				DbHelper.SaveChanges(this.timecardDB, errorResultView, "Fehler beim Löschen des Mandanten", true);
			}

			// After the delete, the Id of whichever client the query returns first is sent back so
			// the page has a record to show next; it stays 0 when none remain.
			tblWAGEEXPORTCLIENT wageExportClientCurrent = this.timecardDB.tblWAGEEXPORTCLIENT.FirstOrDefault<tblWAGEEXPORTCLIENT>();
			if (wageExportClientCurrent != null)
			{
				errorResultView.Id = wageExportClientCurrent.Id;
			}
			return this.Content(JsonConvert.SerializeObject(errorResultView), "application/json");
		}

		[HttpPost]
		[TcUserAuthorizationFilter(Function = Brabenia.TimeCard.WebServer.Security.Function.CORE_WAGE_EXPORT_CLIENT, Operations = Brabenia.TimeCard.WebServer.Security.Operation.CREATE | Brabenia.TimeCard.WebServer.Security.Operation.UPDATE)]
		public ActionResult UpdateWageExportClient(Brabenia.TimeCard.WebServer.Models.WageExportClientSettingsView WageExportClientDetails)
		{
			// The answer's Id starts as the posted Id and is overwritten with the entity's Id
			// after saving.
			Brabenia.TimeCard.WebServer.Models.ErrorResultView errorResultView = new Brabenia.TimeCard.WebServer.Models.ErrorResultView {
				Code = 0,
				Text = "Der ausgewählte Mandant wurde geändert.",
				Id = WageExportClientDetails.Id
            };

			tblWAGEEXPORTCLIENT tblWageExportClient = this.timecardDB.tblWAGEEXPORTCLIENT.Find(WageExportClientDetails.Id);
			// An Id with no matching row is handled as an insert: a new entity with Id -1 and
			// empty fields is added to the context and the answer text is changed to the added
			// message.
			if (tblWageExportClient == null)
			{
				tblWageExportClient = new tblWAGEEXPORTCLIENT {
				    Id = -1,
				    Name = string.Empty,
				    ClientNumber = string.Empty,
                    ConsultantNumber = string.Empty,
                    ClientIDExport = string.Empty,
                    ClientSecretExport = string.Empty,
                    EMail = string.Empty
                };
				this.timecardDB.tblWAGEEXPORTCLIENT.Add(tblWageExportClient);

				errorResultView.Text = "Das Lohnexportprofil wurde hinzugefügt.";
			}

			// A null or empty name answers with Code 11 and returns before any save.
			if (WageExportClientDetails.Name == null || WageExportClientDetails.Name.Length == 0)
			{
				errorResultView.Code = 11;
				errorResultView.Text = "Die Bezeichnung des Mandanten fehlt.";
				return this.Content(JsonConvert.SerializeObject(errorResultView), "application/json");
			}

			// A name such as one of 51 characters answers with Code 12; exactly 50 passes.
			if (WageExportClientDetails.Name.Length > 50)
			{
				errorResultView.Code = 12;
				errorResultView.Text = "Die Bezeichnung des Mandanten darf maximal 50 Zeichen lang sein.";
				return this.Content(JsonConvert.SerializeObject(errorResultView), "application/json");
			}

			// Posted values overwrite all editable fields, including optional ones that may be
			// null.
			tblWageExportClient.Name = WageExportClientDetails.Name;
			tblWageExportClient.ClientNumber = WageExportClientDetails.ClientNumber;
            tblWageExportClient.ConsultantNumber = WageExportClientDetails.ConsultantNumber;
            tblWageExportClient.ClientIDExport = WageExportClientDetails.ClientIDExport;
            tblWageExportClient.ClientSecretExport = WageExportClientDetails.ClientSecretExport;
            tblWageExportClient.EMail = WageExportClientDetails.EMail;

            // Inserts or updates share one SaveChanges call with a combined error text.
            DbHelper.SaveChanges(this.timecardDB, errorResultView, "Fehler beim Einfügen oder Ändern des Mandanten", true);

            // Reads the Id back from the saved entity so that an insert reports its stored key
            // instead of the posted one.
            errorResultView.Id = tblWageExportClient.Id;

			return this.Content(JsonConvert.SerializeObject(errorResultView), "application/json");
		}
		#endregion

	}
}
