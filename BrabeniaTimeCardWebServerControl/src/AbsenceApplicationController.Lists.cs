/*
 * Serves JSON data for the absence-application screens. Most actions read the session's Webclient
 * for the user's rights, query the timecard database through DbHelper, view-model helpers or
 * stored procedures, and return Json.NET output. The list actions wrap their results in
 * DevExtreme's DataSourceLoader, so the grid's paging, sorting and filtering options are applied
 * on the server. Person visibility follows one pattern: a right on a function enables the lookup,
 * and that function's OtherMasks and Exit operations become the supervisor and deputy restrictions
 * passed to DbHelper.GetAllowedPersons. SetDataOverview previews a request without saving it, and
 * GetAbsAppToApprove merges open correction applications into the absence list.
 */
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.AbsenceApplication;
using Brabenia.TimeCard.CorrectionApplication;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.General;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using Brabenia.TimeCard.Timerecording;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web.Mvc;
using TcUICore.Helpers;
using TC_Text = Brabenia.TimeCard.Timerecording.Timerecording;
using TC_General = Brabenia.TimeCard.General.General;
using TC_AbsenceApplication = Brabenia.TimeCard.AbsenceApplication.AbsenceApplication;
using TC_CorrectionApplication = Brabenia.TimeCard.CorrectionApplication.CorrectionApplication;


namespace Brabenia.TimeCard.WebServer.Controllers
{
	// Controller für Antragsverwaltung / Prozess zum Beantragen von Abwesenheiten
	public partial class AbsenceApplicationController : TcDbController
	{
		/// <summary>
		/// Returns the history entries of one application for the grid, limited to the current
		/// person and the persons the history right makes visible.
		/// </summary>
		[TcUserAuthorizationFilter(Function = Function.TimeCard_AbsenceApplication, Operations = Operation.Read)]
		public ActionResult AbsAppHistory(int appId, DataSourceLoadOptions loadOptions)
		{
			// The session's Webclient holds the logged-in user's rights and is queried for every
			// permission check below.
			Webclient webclient = HttpContext.Session["Webclient"] as Webclient;

			// alle Personen, für die man die Historie einsehen darf
			bool isPersonHistoryAllowed = webclient.IsFunctionAllowed(Function.TimeCard_AbsenceApplication_History, Operation.Read);
			// Stays empty when the user lacks the history read right, so GetAbsAppsHistory is then
			// given only the current person id and an empty list of other persons.
			List<int> allowedPersonId = new List<int>();
			if (isPersonHistoryAllowed)
			{
				// The OtherMasks and Exit operations of the history function serve as flags that
				// narrow GetAllowedPersons to supervisor or deputy relations.
				bool onlySupersivor = webclient.IsFunctionAllowed(Function.TimeCard_AbsenceApplication_History, Operation.OtherMasks);
				bool onlyDeputy = webclient.IsFunctionAllowed(Function.TimeCard_AbsenceApplication_History, Operation.Exit);
				allowedPersonId = DbHelper.GetAllowedPersons(timecardDB, onlySupersivor, onlyDeputy);
			}

			// alle Einträge der Historie bereitstellen
			int currentPersonId = DbHelper.GetCurrentPersonId(timecardDB);
			// GetAbsAppsHistory is an instance method, so an empty view object is created only to
			// call it.
			List<AbsenceApplicationHistoryView> absAppHistoryEntries = new AbsenceApplicationHistoryView().GetAbsAppsHistory(timecardDB, appId, currentPersonId, allowedPersonId);

			// Daten als JSON-String zurückgeben
			return Content(JsonConvert.SerializeObject(DevExtreme.AspNet.Data.DataSourceLoader.Load(absAppHistoryEntries, loadOptions)), "application/json");
		}

		/// <summary>
		/// ChildActionOnly lets MVC render this action only from within a view, not from a direct
		/// request.
		/// </summary>
		[ChildActionOnly]
		[TcUserAuthorizationFilter(Function = Function.TimeCard_AbsenceApplication, Operations = Operation.Read)]
		public ActionResult AbsAppDetailOverview()
		{
			// Name der aktuell eingeloggten Person in ViewBag packen
			ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
			ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
			return PartialView();
		}

		//Prüfung, ob neue Abwesenheit gebucht werden kann
		[HttpPost]
		[TcUserAuthorizationFilter(Function = Function.TimeCard_AbsenceApplication, Operations = Operation.Read)]
		public ActionResult CheckFreeTime(string bookingAbsenceView)
		{
			// The client posts the booking as a JSON string, which is deserialized here instead of
			// being bound by the model binder.
			Brabenia.TimeCard.WebServer.Models.AbsenceApplicationDetailsView bookingAbs =
				JsonConvert.DeserializeObject<Brabenia.TimeCard.WebServer.Models.AbsenceApplicationDetailsView>(bookingAbsenceView);

			Brabenia.TimeCard.WebServer.Models.ErrorResultView okResult = new Brabenia.TimeCard.WebServer.Models.ErrorResultView();
			okResult.Code = 0;
			okResult.Text = TC_Text.AbsenceBookingAdded;

			// Stays empty when the absence does not meet the check below, so the client receives
			// an empty JSON array.
			List<SimpleListView> returnOToBookQuestions = new List<SimpleListView>();

			Webclient webclient = HttpContext.Session["Webclient"] as Webclient;
			// Abfrage erst bei Abwesenheitsgrund "Anrechnung von Arbeitszeit"
			if (timecardDB.tblABSENCE.Any(t => t.Id == bookingAbs.AbsenceId && t.WeightingType == 1))
			{
				// setDays builds the day string that is passed to checkAbsenceIsValid as its days
				// argument.
				string cdays = bookingAbs.setDays();

				int person = bookingAbs.PersonId;
				int houres = 0;
				int mins = 0;
				// Hours and minutes are zero, so from keeps the time of bookingAbs.From unchanged.
				DateTime from = new DateTime();
				from = bookingAbs.From.AddHours(houres);
				from = from.AddMinutes(mins);
				DateTime to = bookingAbs.To;
				// Pushing to to 23:59 of its date makes the check cover the last requested day.
				// For example, To = 5 May 00:00 becomes 5 May 23:59.
				to = to.AddHours(23);
				to = to.AddMinutes(59);
				bool isOnLeisureTime = bookingAbs.OnLeisureTime;
				int Factor = bookingAbs.Factor;
				int Duration = bookingAbs.DurationInt;

				// Each row from the stored procedure becomes an Id/Name pair, with confAbsApp cast
				// to int as Id and confAbsence as Name.
				returnOToBookQuestions = timecardDB.checkAbsenceIsValid(person, from, to, isOnLeisureTime, cdays, Factor, Duration).Select(
					t => new SimpleListView
					{
						Id = (int)t.confAbsApp,
						Name = t.confAbsence
					}).ToList();
			}
			// JSON-String zurückgeben
			return Content(JsonConvert.SerializeObject(returnOToBookQuestions), "application/json");

		}

		// Abwesenheitsantrag detailliert anzeigen / bearbeiten
		[HttpPost]
		[TcUserAuthorizationFilter(Function = Function.TimeCard_AbsenceApplication, Operations = Operation.Read)]
		public ActionResult SetDataOverview(AbsenceApplicationDetailsView absenceDetails)
		{
			// Manual selects the hour-based duration text instead of the day count further down.
			bool IsManual = absenceDetails.Manual;
			float fullday = 0f;
			float halfday = 0f;
			int absDurationSec = 0;

			// Art der Abwesenheit
			tblABSENCE absence = timecardDB.tblABSENCE.Where(t => t.Id == absenceDetails.AbsenceId).FirstOrDefault();
			// An unknown absence id returns a placeholder with AbsenceId -1 before any person
			// lookup or booking generation.
			if (absence == null)
			{
				var absAppView = new AbsenceApplicationView()
				{
					AbsenceName = "-",
					AbsenceId = -1,
					IsHoliday = false,
					HolidayBan = false
				};

				// Nichts übermittelt.
				return Content(JsonConvert.SerializeObject(absAppView), "application/json");
			}
			ViewBag.AbsenceName = absence.Name;

			// Name der Person
			tblPERSON person = timecardDB.tblPERSON.Find(absenceDetails.PersonId);
			ViewBag.PersonName = person.Firstname + ", " + person.Surname;

            // IsHoliday is true only for absences whose eType equals 10.
            AbsenceApplicationView absAppO = new AbsenceApplicationView
            {
                AbsenceName = absence.Name,
                AbsenceId = absence.Id,
                IsHoliday = (absence.eType == 10),
				HolidayBan = false
			};
            // A name prefix goes between first name and surname. Trim removes the leading space
            // when Title is empty.
            if (string.IsNullOrEmpty(person.NamePrefix))
            {
                absAppO.PersonName = (person.Title + " " + person.Firstname + " " + person.Surname).Trim();
            }
            else
            {
                absAppO.PersonName = (person.Title + " " + person.Firstname + " " + person.NamePrefix + " " + person.Surname).Trim(); ;
            }
			// The sort key puts the surname first, so sorting by it orders persons by surname.
			absAppO.PersonNameSort = person.Surname + " " + person.Firstname;


			List<DayWithInfo> dayNotes = new List<DayWithInfo>();

			// From dates not later than this threshold count as unset. Then no temporary bookings
			// are generated, the counters stay zero and the text becomes "0" days.
			DateTime minDate = new DateTime(1900, 1, 1, 0, 0, 7);
			if (absenceDetails.From > minDate) // es ist ein Datum gesetzt
			{
				// Kalendereinträge erzeugen (noch nicht gespeichert, nur in Memory)
				uspGenerateAbsAppBookings_Result[] tempBookings = tblABSAPP.GetTempAbsAppBookings(timecardDB,
					absenceDetails.PersonId,
					absenceDetails.AbsenceId,
					absenceDetails.From,
					absenceDetails.To,
					absenceDetails.GetWeekMask(),
					absenceDetails.GetDurationInSec(),
					absenceDetails.Factor,
					absenceDetails.OnHolidays,
					absenceDetails.OnLeisureTime
				);

				fullday = 0f;
				absDurationSec = 0;
				// Every generated booking becomes a calendar note in the absence's colour, and its
				// duration state adds to the day counters.
				for (int i = 0; i < tempBookings.Length; i++)
				{
					DayWithInfo calnote = new DayWithInfo { RGB = absence.RGB, BookingTime = tempBookings[i].BookingTime, IsRequested = true };
					dayNotes.Add(calnote);

					switch (tempBookings[i].eDurationState)
					{
						case 4:
							fullday++; //Vollarbeitstag
							break;
						case 3: //halber Arbeitstag
							halfday++;
							break;
						case 2: //Faktor
							// Duration holds the factor times 100, so a Duration of 50 adds half a
							// day and fullday may become fractional, such as 2.5.
							fullday += 0.01f * tempBookings[i].Duration.Value;// 100 * Faktor
							break;
						case 1: //eDurationState.AbsoluteTime
							if (tempBookings[i].Duration.HasValue)
							{
								// Each absolute-time booking overwrites absDurationSec, so the
								// text below shows the value of the last such booking times the
								// day count.
								absDurationSec = tempBookings[i].Duration.Value; //Zahlensequenz
								fullday++;
							}
							break;
					}
				}
			}

			// Kalendereinträge der GUI übergeben
			absAppO.TempAbsAppBookings = dayNotes;

			// Sanduhr für Dauer
			string calctime = string.Empty;
			// Example: with Manual set, fullday = 2 and absDurationSec = 5400, the text is "2 x
			// 01:30 h". TotalHours is cast, so durations over 24 hours still print as hours.
			if (fullday > 0)
			{
				if (IsManual)
				{
					//Stundenerfassung!
					TimeSpan ts = TimeSpan.FromSeconds(absDurationSec);
					calctime = fullday.ToString() + " x " + string.Format("{0:D2}:{1:D2}", (int)ts.TotalHours, ts.Minutes) + " h";
				}
				else
				{
					//Purer Unsinn mit Arbeitstag Singular, Plural.
					calctime = fullday.ToString() + " " + (fullday == 1 ? TC_General.Day : TC_General.Days);
				}
			}
			// Half days are appended after the full-day text, separated by a comma, for example "3
			// Days, 1 x" followed by the half-day label.
			if (halfday > 0)
			{
				if (calctime.Length > 0) { calctime += ", "; }
				calctime += halfday.ToString() + " x " + TC_AbsenceApplication.HalfDay;
			}
			if ((fullday + halfday) == 0)
			{
				// es wurden ggfs. Bereiche eingegeben an denen nie ein Arbeitstag gesetzt ist (Freizeittag, Weekend etc.)
				calctime = "0 " + TC_General.Days;
			}
			// Half days count half, so 3 full days and 1 half day give a Value of 3.5.
			absAppO.Value = fullday + (halfday / 2);
			absAppO.CalcTime = calctime;


			// Urlaubssperre?
			DateTime day_from = absenceDetails.From.Date;
			// The upper bound is midnight after the To date and is exclusive. A request from 3 May
			// to 5 May therefore checks bookings from 3 May 00:00 up to, but not including, 6 May
			// 00:00.
			DateTime day_to = absenceDetails.To.Date.AddDays(1); // To-Datum muss mit eingeschlossen sein				
			// HolidayBan is true if the person has at least one booking with eType 32 in that
			// range.
			absAppO.HolidayBan = timecardDB.tblBOOKING.Where(t => t.BookingTime >= day_from && t.BookingTime < day_to && t.refPerson == person.Id && t.eType == 32).Any();

            return Content(JsonConvert.SerializeObject(absAppO), "application/json");
		}

		// Liste der Anträge, die zur Löschung bereitstehen
		[TcUserAuthorizationFilter(Function = Function.TimeCard_AbsenceApplication, Operations = Operation.Delete)]
		public ActionResult GetAbsAppToDelete(DataSourceLoadOptions loadOptions, DateTime dayStart)
		{
			// Only the date part of dayStart is passed on, so the time of day has no effect on the
			// query.
			List<AbsenceApplicationView> allAbsAppList = AbsenceApplicationView.GetAbsAppsToDelete(timecardDB, dayStart.Date);

			// Sichtbarkeit einschränken
			// HierarchieSupervisor: Nur Anträge, bei denen gerade ich der Supervisor bin
			// ObererHierarchieSupervisor, Deputy: Nur Anträge, für die zutreffender Supervisor ist

			// zugeordnet über die Rechte der Anträge
			Webclient webclient = HttpContext.Session["Webclient"] as Webclient;
			// The Delete right on the history function decides whether the second, history-based
			// person set is loaded at all.
			bool isPersonHistoryAllowed = webclient.IsFunctionAllowed(Function.TimeCard_AbsenceApplication_History, Operation.Delete);
			bool onlySupervisor = webclient.IsFunctionAllowed(Function.TimeCard_AbsenceApplication, Operation.OtherMasks);
			bool onlyDeputy = webclient.IsFunctionAllowed(Function.TimeCard_AbsenceApplication, Operation.Exit);
			// This set is always computed from the rights on the application function itself, even
			// without any history right.
			List<int> allowedPersonIds = DbHelper.GetAllowedPersons(timecardDB, onlySupervisor, onlyDeputy);

			// Supervisor über die Rechte der Antragshistorie
			List<int> supervisorPersonIds = new List<int>();
			if (isPersonHistoryAllowed)
			{
				bool onlySupervisorHistory = webclient.IsFunctionAllowed(Function.TimeCard_AbsenceApplication_History, Operation.OtherMasks);
				bool onlyDeputyHistory = webclient.IsFunctionAllowed(Function.TimeCard_AbsenceApplication_History, Operation.Exit);
				supervisorPersonIds = DbHelper.GetAllowedPersons(timecardDB, onlySupervisorHistory, onlyDeputyHistory);
			}

			var results = new List<AbsenceApplicationView>();
			foreach (var absApp in allAbsAppList)
			{
				// An application is kept if its person is in either set. If both sets are empty,
				// the result is empty.
				if (allowedPersonIds.Contains(absApp.PersonId) || supervisorPersonIds.Contains(absApp.PersonId))
				{
					results.Add(absApp);
				}
			}

			return Content(JsonConvert.SerializeObject(DevExtreme.AspNet.Data.DataSourceLoader.Load(results, loadOptions)), "application/json");
		}

		// Liste der Anträge, die zur Stornierung bereitstehen
		[TcUserAuthorizationFilter(Function = Function.TimeCard_AbsenceApplication, Operations = Operation.Read)]
		public ActionResult GetAbsAppForCancellation(DataSourceLoadOptions loadOptions)
		{
			// Only applications of the logged-in person are offered for cancellation.
			int CurrentPersonId = DbHelper.GetCurrentPersonId(timecardDB);

			List<AbsenceApplicationView> allAbsAppList = AbsenceApplicationView.GetAbsAppsForCancellation(timecardDB, CurrentPersonId);

			return Content(JsonConvert.SerializeObject(DevExtreme.AspNet.Data.DataSourceLoader.Load(allAbsAppList, loadOptions)), "application/json");
		}

		// Liste der Anträge, die zur Änderung bereitstehen
		[TcUserAuthorizationFilter(Function = Function.TimeCard_AbsenceApplication, Operations = Operation.Modify)]
		public ActionResult GetAbsAppForModification(DataSourceLoadOptions loadOptions)
		{
			int CurrentPersonId = DbHelper.GetCurrentPersonId(timecardDB);

			// As with cancellation, the list is scoped to the logged-in person. The Modify right
			// on the action gates it.
			List<AbsenceApplicationView> allAbsAppList = AbsenceApplicationView.GetAbsAppsForModification(timecardDB, CurrentPersonId);

			return Content(JsonConvert.SerializeObject(DevExtreme.AspNet.Data.DataSourceLoader.Load(allAbsAppList, loadOptions)), "application/json");
		}

		// Liste der Anträge, um sich selber Zeit gutzuschreiben
		[TcUserAuthorizationFilter(Function = Function.TimeCard_AbsenceApplication, Operations = Operation.Read)]
		public ActionResult GetAbsAppToChange(DataSourceLoadOptions loadOptions)
		{
			int currentPersonId = DbHelper.GetCurrentPersonId(timecardDB);

			// Abwesenheitsanträge, die der Antragsteller selber veranlassen kann
			//
			// Aufgabe T2079 (Umsetzen von Delta auf Full) nur einblenden, wenn	
			// - die letzte Queue aktiv ist
			// - der Antragsteller auch der Supervisor ist
			// - und es gibt min. ein Tag mit dem eDurationState = delta
			List<AbsenceApplicationView> allAbsAppList = AbsenceApplicationView.GetAbsAppsToChange(timecardDB, currentPersonId);

			// The selection rules from the comment above are applied inside GetAbsAppsToChange.
			return Content(JsonConvert.SerializeObject(DevExtreme.AspNet.Data.DataSourceLoader.Load(allAbsAppList, loadOptions)), "application/json");
		}

		// Liste der Anträge, die zu bestätigen/abzulehnen sind
		public ActionResult GetAbsAppToApprove(DataSourceLoadOptions loadOptions)
		{
			// Has no authorization filter. Access is checked in code below, and an exception is
			// thrown when neither insert right is held.
			Webclient webclient = HttpContext.Session["Webclient"] as Webclient;

			// Berechtigung, alle Personen einzusehen?
			bool allPersonAccess = webclient.IsFunctionAllowed(Function.TimeCard_AbsenceApplication_History, Operation.Insert);
			// alle zur Eingabe des Abwesenheitsgrund erlaubten Personen
			List<int> allowedPersons = new List<int>();
			// With the history Insert right, the visible persons are restricted by the deputy and
			// superior flags of the history function.
			if (allPersonAccess)
			{
				bool onlyDeputy = webclient.IsFunctionAllowed(Function.TimeCard_AbsenceApplication_History, Operation.Exit);
				bool onlySuperior = webclient.IsFunctionAllowed(Function.TimeCard_AbsenceApplication_History, Operation.OtherMasks);
				allowedPersons = DbHelper.GetAllowedPersons(timecardDB, onlySuperior, onlyDeputy);
			}

			// The rights check runs after the person list has been built. Without it, the request
			// fails with the localized ErrorApproveRights message.
			if (!allPersonAccess && !webclient.IsFunctionAllowed(Function.TimeCard_AbsenceApplication, Operation.Insert))
			{
				throw new Exception(TC_AbsenceApplication.ErrorApproveRights);
			}

			int currentPersonId = DbHelper.GetCurrentPersonId(timecardDB);

			// alle Abwesenheitsanträge, die der Supervisor behandeln kann
			// - kein vollständiger Antrag
			// - nur die letzte Queue muss betrachtet werden
			List<AbsenceApplicationView> allAbsAppList = AbsenceApplicationView.GetAbsAppsToApprove(timecardDB, currentPersonId, allPersonAccess, allowedPersons);

			// alle offenen Korrekturenanträge, die der Supervisor behandeln kann
			foreach (tblCORRAPP corrApp in timecardDB.tblCORRAPP.Where(t => t.Finished == false).ToList())
			{
				// With full person access, corrections of persons outside the allowed set are
				// skipped.
				if (allPersonAccess && !allowedPersons.Contains(corrApp.refPerson))
					continue;

				// With full person access, IsCorrAppSupervisorOf is not called, so allAppQueues
				// stays true and activeQueues stays empty. Every queue then passes, and the status
				// receives -1 as its active queue.
				bool allAppQueues = true;
				List<byte> activeQueues = new List<byte>();
				if (allPersonAccess ||
					IsCorrAppSupervisorOf(timecardDB, corrApp.refPerson, currentPersonId, activeQueues, out allAppQueues))
				{
					int queue = corrApp.Queue;
					// ein Supervisor der Queue ?
					if (allAppQueues || activeQueues.Contains((byte)queue))
					{
						// Corrections whose person record is missing are left out of the list.
						tblPERSON person = timecardDB.tblPERSON.Where(t => t.Id == corrApp.refPerson).FirstOrDefault();
						if (person == null)
							continue;

						// The most recent history entry by ActionTime supplies the action type
						// used for AppTyp, AppState and the status text.
						tblCORRAPP_HISTORY corrAppAction = corrApp.tblCORRAPP_HISTORY.OrderBy(t => t.ActionTime).LastOrDefault();

						// AppId and DetailsId are negated, so a correction row carries the
						// opposite sign of an application with the same numeric id. Period shows
						// the balance date as day.month.year.
						allAbsAppList.Add(
							new AbsenceApplicationView
							{
								// damit die Korrekturen in der Übersicht nach den Abwesenheiten stehen
								AppId = -(corrApp.Id),
								AppTyp = corrAppAction.eActionType,
								CalcTime = string.Empty,
								DetailsId = -(corrAppAction.Id),
								AbsenceName = string.Empty,
								From = corrApp.BalanceDate,
								Period = corrApp.BalanceDate.ToString("dd.MM.yyyy"),
								PersonId = corrApp.refPerson,
								PersonName = person.Firstname + " " + person.Surname,
								PersonNameSort = person.Surname + " " + person.Firstname,
								Status = AbsenceApplicationView.GetStatusAsStringOLD(corrApp.Queue, activeQueues.Contains((byte)queue) ? corrApp.Queue : -1, corrAppAction.eActionType, corrApp.Finished, true),
								AppState = corrAppAction.eActionType,
								Typ = TC_CorrectionApplication.CorrApp,
								TempAbsAppBookings = null,
								Queue = corrApp.Queue							// weggekapselt um Datenbankaufrufe einzusparen
							});
					}
				}
			}

			// Absence applications and corrections are paged and sorted together as one list by
			// the DataSourceLoader.
			return Content(JsonConvert.SerializeObject(DevExtreme.AspNet.Data.DataSourceLoader.Load(allAbsAppList, loadOptions)), "application/json");
		}
	}
}
