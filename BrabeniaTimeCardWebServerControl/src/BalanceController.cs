/*
 * Serves the balance recalculation page and its JSON endpoints, all requiring Read on the
 * BalanceRecalculation function. RecalculateBalance renders the view with the latest Calculated
 * timestamp and whether a calculation is running. Update logs the request, then starts the
 * recalculation and turns failures into numeric codes. CalculateBalanceProgress polls one settings
 * row, and CancelBalanceProgress writes to that same row; the row's key is read from the first row
 * of viewSettingsKeyname.
 */
using Newtonsoft.Json;
using NLog;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using System;
using System.Data;
using System.Data.Entity.Validation;
using System.Linq;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{

	[BrabeniaAuthorize]
	[PerformanceTestFilter]

	public class BalanceController : TcDbController
	{

		[TcUserAuthorizationFilter(Function = Security.Function.BalanceRecalculation, Operations = Security.Operation.Read)]
		public ActionResult RecalculateBalance()
		{
			ViewBag.PageName = "Saldenberechnung";

			ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

			// Newest Calculated value across all daily balances; with an empty table
			// FirstOrDefault gives the type's default.
			ViewBag.LastUpdate = timecardDB.tblDAILY_BALANCE
				  .OrderByDescending(p => p.Calculated)
				  .Select(p => p.Calculated)
				  .FirstOrDefault();
			ViewBag.IsCurrentlyRunning = TcCore.Calculations.DataBaseFunctions.IsCalculationRunning(Webclient.App);

			return View();

		}


		[HttpGet]
		[TcUserAuthorizationFilter(Function = Security.Function.BalanceRecalculation, Operations = Security.Operation.Read)]
		public ActionResult CalculateBalanceProgress()
		{
			// These defaults are returned unchanged when the row is missing, its flag is null or
			// false.
			var result = new Models.CalculateBalanceProgessView
			{
				IsRunning = false,
				Count = 0,
				Total = 0,
				StartTime = DateTime.MinValue
			};

			var setting = timecardDB.tblSETTINGS.Where(sett => sett.Key.Equals(timecardDB.viewSettingsKeyname.FirstOrDefault().CalculationCurrentlyRunning)).FirstOrDefault();



			if (setting != null)
			{
				if (setting.BooleanValue != null)
				{
					result.IsRunning = (bool)setting.BooleanValue;
					if (result.IsRunning)
					{
						string txt = setting.StringValue;
						if (!string.IsNullOrEmpty(txt))
						{
							// StringValue is expected as "count|total", e.g. "40|120" gives Count
							// 40 and Total 120; any other token count leaves both at 0.
							var tokens = txt.Split('|');
							if (tokens.Length == 2)
							{
								int c;
								int t;
								// A failed parse sets the out value to 0, so "abc|5" yields Count
								// 0, Total 5.
								int.TryParse(tokens[0], out c);
								int.TryParse(tokens[1], out t);
								result.Count = c;
								result.Total = t;
							}
						}
						if (setting.TimestampValue != null)
						{
							result.StartTime = (DateTime)setting.TimestampValue;
						}
					}
				}
			}
			return Content(JsonConvert.SerializeObject(result), "application/json");

		}

		[HttpGet]
		[TcUserAuthorizationFilter(Function = Security.Function.BalanceRecalculation, Operations = Security.Operation.Read)]
		public ActionResult CancelBalanceProgress()
		{
			var result = new Models.ErrorResultView
			{
				Code = 0,
				Text = "Die Saldenberechnung wird abgebrochen."
			};
			// Uses its own context, disposed after saving, instead of the controller's timecardDB.
			using (TIMECARDEntities con = Webclient.App.CreateTIMECARDEntitiesPlain())
			{
				var setting = con.tblSETTINGS.Where(sett => sett.Key.Equals(con.viewSettingsKeyname.FirstOrDefault().CalculationCurrentlyRunning)).FirstOrDefault();
				if (setting != null)
				{
					// Sets IntValue to 1 on the row CalculateBalanceProgress reads; if the row is
					// absent nothing is written, yet the same message is still returned.
					setting.IntValue = 1;
					con.SaveChanges();
				}
			}
			return Content(JsonConvert.SerializeObject(result), "application/json");
		}
		[HttpPost]
		[TcUserAuthorizationFilter(Function = Security.Function.BalanceRecalculation, Operations = Security.Operation.Read)]
		public ActionResult Update()
		{
			var result = new Models.ErrorResultView
			{
				Code = 0,
				Text = "Die Arbeitszeitsalden wurden erfolgreich aktualisiert."
			};
			string errMsg = "Fehler beim Aktualisieren der Arbeitszeitsalden";

			// A failure while logging is only logged and does not stop the recalculation below.
			try
			{
				var user = DbHelper.GetCurrentPersonName(timecardDB);
				var s = $"Recalculate performed by User {user}";
				log.Fatal(s);
				using (TIMECARDEntities con = Webclient.App.CreateTIMECARDEntitiesPlain())
				{

					con.tblLOG.Add(new TimeCard.EntityFramework.tblLOG
					{
						Type = "string",
						Level = LogLevel.Fatal.ToString().ToUpper(),
						CallSite = "Webclient",
						Message = s,
						InnerException = "",
						AdditionalInfo = "RecalculateDailyBalances",
						StackTrace = "",
						LoggedOnDate = DateTime.Now
					});

					con.SaveChanges();
				}

			}
			catch (Exception ex)
			{
				log.Fatal(JsonConvert.SerializeObject(ex));

			}

			try
			{
				// Code 0 means started; 3 validation, 4 data, 5 already running, 2 anything else.
				TcCore.Calculations.DataBaseFunctions.RecalculateDailyBalancesAsync(Webclient.App, false);
			}
			catch (DbEntityValidationException eval)
			{
				result.Code = 3;
				result.Text = errMsg + ": ";
				// Appends every validation message back to back with no separator.
				foreach (var eve in eval.EntityValidationErrors)
				{
					foreach (var ve in eve.ValidationErrors)
					{
						result.Text += ve.ErrorMessage;
					}
				}
			}
			catch (DataException edat)
			{
				result.Code = 4;
				result.Text = errMsg + ": ";
				Exception inner = edat;
				// Walks to the innermost exception, whose message usually carries the database
				// error.
				while (inner.InnerException != null)
				{
					inner = inner.InnerException;
				}
				result.Text += inner.Message;
			}
			catch (TcCore.Calculations.CalculationCurrentlyRunningException)
			{
				result.Code = 5;
				result.Text = errMsg + ":  Eine andere Berechnung läuft bereits gerade.";
			}
			catch (Exception ex)
			{
				result.Code = 2;
				result.Text = errMsg + ": " + ex.Message;
			}

			return Content(JsonConvert.SerializeObject(result), "application/json");
		}


	}
}
