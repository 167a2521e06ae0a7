/*
 * Handles correction applications, which are requests to change one day of a person's record: its
 * bookings, its break rule, its evaluation window or its working-time profile. Create and
 * AZProfile render the request pages, and CheckAvailableRequest, GetLastProject and
 * GetCorrAppSettings return JSON that those pages use. CreateCorrApp validates a request and
 * stores it as an unfinished tblCORRAPP with its detail rows and a Create history entry. Approve
 * and Reject take the id of a history entry, load that entry's application, and then apply it,
 * move it to the next approval queue, or close it. After a change they recalculate daily balances
 * through stored procedures and raise user notifications; each JSON answer starts as Code 0 with a
 * success text.
 */
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
	/// <summary>
	/// BrabeniaAuthorize and PerformanceTestFilter apply to every action. Actions without a
	/// TcUserAuthorizationFilter, such as CreateCorrApp, Approve, Reject and GetDetails, check
	/// their rights themselves through the session's Webclient.
	/// </summary>
	[BrabeniaAuthorize]
	[PerformanceTestFilter]
	//****************************************************************************
	public class CorrectionApplicationController : TcDbController
	{
    #region Actions
		/// <summary>
		/// Guards the request page with the read right on the user's own correction applications.
		/// </summary>
		[TcUserAuthorizationFilter(Function = Function.CORRAPP_WORKINGTIMES_UOWN, Operations = Operation.Read)]
		[HttpGet]
		//----------------------------------------------------------------------------
		public ActionResult Create(string date)
		{
			// Without a date the page opens on today. A given date goes through DateTime.Parse
			// with the current culture, so a string it cannot read throws instead of falling back
			// to today.
			DateTime day = DateTime.Today;
			if (date != null)
			{
				day = DateTime.Parse(date);
			}
			// Uses the same key as SessionData.WEBCLIENT. The Webclient holds the user's function
			// rights and is dereferenced without a null check, so the session must already hold
			// one.
			Webclient wc = HttpContext.Session["Webclient"] as Webclient;
			// Date uses a fixed yyyy-MM-dd form with the invariant culture, so it reads the same
			// under any UI culture. DateLong is the culture's long form, meant for display.
			ViewBag.Date = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
			ViewBag.DateLong = day.ToLongDateString();
			ViewBag.PageName = CorrectionApplication.CorrectionApplication.SubmitCorrectionApplicationHeader;
			ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
			ViewBag.PersonId = DbHelper.GetCurrentPersonId(timecardDB);
			ViewBag.IsApp = IsApp;
			// Project bookings are offered only when the user may create project bookings for
			// themselves.
			ViewBag.IsProjectBookingAllowed = wc.IsFunctionAllowed(Function.TIMERECORDING_BOOKINGTIMES_PROJECTS_UOWN, Operation.Create);
			// True as soon as one active work operation exists; the page uses it to decide whether
			// work operations can be chosen at all.
			ViewBag.HasWorkOperations = timecardDB.tblWORK_OPERATIONS.AsNoTracking().Where(t => t.Active).Any();
			// Colour of the first absence whose eType is 13. If there is none, FirstOrDefault
			// yields 0 and the colour becomes 000000. X06 writes the int as six hex digits, so
			// 16711680 becomes FF0000.
			int phColor = timecardDB.tblABSENCE.Where(t => t.eType == 13).Select(t => t.RGB).FirstOrDefault();
			ViewBag.PHColor = phColor.ToString("X06");
			return View();
		}

		/// <summary>
		/// The working-profile request page needs the read right on all correction applications,
		/// not only on the user's own.
		/// </summary>
		[TcUserAuthorizationFilter(Function = Function.CORRAPP_WORKINGTIMES_ALL, Operations = Operation.Read)]
		[HttpGet]
		//----------------------------------------------------------------------------
		public ActionResult AZProfile(string date)
		{
			// Date handling is the same as in Create: today by default, otherwise DateTime.Parse
			// with the current culture.
			DateTime day = DateTime.Today;
			if (date != null)
			{
				day = DateTime.Parse(date);
			}
			ViewBag.Date = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
			ViewBag.DateLong = day.ToLongDateString();
			ViewBag.PageName = CorrectionApplication.CorrectionApplication.SubmitCorrectionAZProfileHeader;
			ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
			ViewBag.PersonId = DbHelper.GetCurrentPersonId(timecardDB);
			ViewBag.IsApp = IsApp;
			// Each feature flag is one tblSETTINGS row found by key. A missing row and a null
			// BooleanValue both count as switched off.
			bool? corrAppEval = timecardDB.tblSETTINGS.Where(t => t.Key == "timecard.corrapp.eval").Select(t => t.BooleanValue).FirstOrDefault();
			ViewBag.HasCorrAppEval = corrAppEval.HasValue && corrAppEval.Value;
			bool? corrAppPause = timecardDB.tblSETTINGS.Where(t => t.Key == "timecard.corrapp.pause").Select(t => t.BooleanValue).FirstOrDefault();
			ViewBag.HasCorrAppPause = corrAppPause.HasValue && corrAppPause.Value;
			bool? corrAppAZProfil = timecardDB.tblSETTINGS.Where(t => t.Key == "timecard.corrapp.azprofil").Select(t => t.BooleanValue).FirstOrDefault();
			// The profile option also needs at least one working profile marked AllowedCorrApp, so
			// it stays hidden while there is nothing to offer.
			ViewBag.HasCorrAppAZProfil = corrAppAZProfil.HasValue && corrAppAZProfil.Value && timecardDB.tblWORKING_PROFILE.Where(t => t.AllowedCorrApp).Any();
			int phColor = timecardDB.tblABSENCE.Where(t => t.eType == 13).Select(t => t.RGB).FirstOrDefault();
			ViewBag.PHColor = phColor.ToString("X06");
			return View();
		}


		/// <summary>
		/// Returns JSON telling the client whether a correction can be requested for person id on
		/// the date, and within which booking window.
		/// </summary>
		[TcUserAuthorizationFilter(Function = Function.RAISE_BOOKINGTIMES_ALL, Operations = Operation.Read)]
		[HttpGet]
		//----------------------------------------------------------------------------
		public ActionResult CheckAvailableRequest(int id, string date)
		{
			Webclient wc = HttpContext.Session["Webclient"] as Webclient;
			// The Leader and RecordingAdmin operations widen the set of persons that
			// GetAllowedPersons returns. A person outside that set raises an exception instead of
			// a JSON answer.
			bool isSupervisor = wc.IsFunctionAllowed(Function.RAISE_BOOKINGTIMES_ALL, Operation.Leader);
			bool isRecordingAdmin = wc.IsFunctionAllowed(Function.RAISE_BOOKINGTIMES_ALL, Operation.RecordingAdmin);
			List<int> persons = DbHelper.GetAllowedPersons(timecardDB, isSupervisor, isRecordingAdmin, false);
			if (!persons.Contains(id))
			{
				throw new Exception(Timerecording.Timerecording.ErrorViewingBookingData);
			}

			// The defaults describe today with a midnight-to-midnight booking window and no
			// blocking condition; each field is overwritten below.
			CorrAppDateView clientData = new CorrAppDateView()
			{
				personId = id,
				Date = DateTime.Today,
				IsCorrAppAvailable = false,
				IsBookingtimeRangeShifted = false,
				IsMonthClosed = false,
				IsBeforeRecordingBegin = false,
				BookingtimeStart = DateTime.Today,
				BookingtimeEnd = DateTime.Today.AddDays(1)
			};

			DateTime date1 = DateTime.Today;
			if (date != null)
			{
				date1 = DateTime.Parse(date);
			}
			clientData.Date = date1;

			// An unfinished application for the same person and balance day marks the day as
			// having an open request. CreateCorrApp refuses such a day with code 1008.
			if (timecardDB.tblCORRAPP.Where(t => !t.Finished && t.BalanceDate == date1.Date && t.refPerson == id).Any())
			{
				clientData.IsCorrAppAvailable = true;
			}

			tblPERSON person = timecardDB.tblPERSON.Where(t => t.Id == id).FirstOrDefault();
			if (person != null)
			{
				// Only the first employee record is checked. Without one, or without the person,
				// IsBeforeRecordingBegin stays false.
				tblEMPLOYEE empl = person.tblEMPLOYEE.FirstOrDefault();
				if (empl != null)
				{
					clientData.IsBeforeRecordingBegin = date1 < empl.RecordingBegin;
				}
			}

			// The name of the closing-date setting comes from viewSettingsKeyname. Both First
			// calls throw if the view row or the setting row is missing.
			string keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
			DateTime? monthEnd = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.DateValue).First();
			// A null close date means nothing counts as closed. Otherwise every date up to and
			// including the close date is reported as closed.
			clientData.IsMonthClosed = monthEnd.HasValue && date1 <= monthEnd.Value;

			DateTime limitStart;
			DateTime limitEnd;
			// GetBookingTimeLimits returns the person's booking window for the day, which need not
			// run from midnight to midnight.
			DbHelper.GetBookingTimeLimits((TIMECARDEntities)timecardDB, id, date1, out limitStart, out limitEnd);
			clientData.BookingtimeStart = limitStart;
			clientData.BookingtimeEnd = limitEnd;
			// The range counts as shifted when either end differs from the calendar day. Limits of
			// 06:00 to 06:00 the next day make the start differ from date1, which is at midnight,
			// so the flag is true. A date string with a time part also sets it.
			clientData.IsBookingtimeRangeShifted = date1 != limitStart || date1.AddDays(1) != limitEnd;
			return Content(JsonConvert.SerializeObject(clientData), "application/json");
		}

		//****************************************************************************
		private bool HasNoSupervisorCorrApp(tblPERSON person, DateTime? requestedDay = null)
		{
			// Returns true when no one could approve the person's application. The requested day,
			// or today by default, is used only in the department lookup below.
			DateTime day = DateTime.Today;
			if (requestedDay != null)
			{
				day = requestedDay.Value;
			}
			//----------------------------------------------------------------------------
			if (person == null)
			{
				// A null person is treated as a caller error. CreateCorrApp passes its
				// FirstOrDefault result straight in, so an unknown current person ends here with
				// an exception.
				throw new ArgumentException("Argument cannot be null", "person");
			}
			// A person without an employee record returns false, so this check never blocks them.
			if (!person.tblEMPLOYEE.Any())
			{
				return false;
			}
			//----------------------------------------------------------------------------
			// Leiter in Anwendungsgruppe
			if (timecardDB.ltblPERSON_APPLICATIONGROUPS.Where(t => t.refPerson == person.Id).Any())
			{
				// If the person belongs to several application groups, only the first group found
				// is used.
				int applGroup = timecardDB.ltblPERSON_APPLICATIONGROUPS.Where(t => t.refPerson == person.Id).Select(t => t.refGroup).FirstOrDefault();
				//----------------------------------------------------------------------------
				foreach (tblSUPERVISOR supervisor in timecardDB.tblSUPERVISOR.Where(t => t.refApplGroup == applGroup && t.ValidationQueueNo >= 3 && t.ValidationQueueNo < 6))
				{
					// Only the group's supervisor rows with queue numbers 3 to 5 are examined. A
					// row that names a person counts as a supervisor at once.
					if (supervisor.refPerson.HasValue)
					{
						return false;
					}
					else if (supervisor.refGroup.HasValue)
					{
						// A row that names a group counts only if that group has a leader
						// membership that is not a default one.
						if (timecardDB.tblGROUP.Where(t => t.Id == supervisor.refGroup.Value).FirstOrDefault().ltblPERSON_GROUPS
							.Where(s => s.Leader && !s.IsDefault).Any())
						{
							return false;
						}
					}
					else
					{
						//----------------------------------------------------------------------------
						// Abteilungsleiter
						string departmentCode;
						// A row that names neither falls back to the person's department on the
						// requested day. That department must have a non-default leader. A
						// departmentId of 0 or less means no department was found.
						int departmentId = DbHelper.GetDepartment(timecardDB, person.Id, day, out departmentCode);
						if (departmentId > 0)
						{
							if (timecardDB.tblGROUP.Where(t => t.Id == departmentId).FirstOrDefault().ltblPERSON_GROUPS
								.Where(s => s.Leader && !s.IsDefault).Any())
							{
								return false;
							}
						}
					}
				}
				// Reached when no row in queues 3 to 5 qualifies, including when the group has no
				// such rows. The person is then reported as having no supervisor.
				return true;
			}
			//----------------------------------------------------------------------------
			// Ansonsten die App-Profile & Gruppen checken
			tblTREC_PROFILE oTRecProfile = DbHelper.GetTRecProfile((TIMECARDEntities)timecardDB, person, DateTime.Today);
			if (oTRecProfile == null)
			{
				// With no profile there is no supervisor list to consult, so the person counts as
				// having none.
				return true;
			}
			// Any profile supervisor that names a person, or a group with any leader, means a
			// supervisor exists. In this branch default leader memberships also count.
			foreach (tblSUPERVISOR supervisor in oTRecProfile.tblSUPERVISOR)
			{
				if (supervisor.tblPERSON != null)
				{
					return false;
				}
				tblGROUP depGroup = supervisor.tblGROUP;
				if (depGroup != null)
				{
					if (depGroup.ltblPERSON_GROUPS.Where(s => s.Leader).Any())
					{
						return false;
					}
				}
			}
			return true;
			//----------------------------------------------------------------------------
		}
		//****************************************************************************
		private bool CanHandleCorrApp(Webclient wc, tblCORRAPP corrApp)
		{
			// Grants handling in three ways. The applicant may handle their own application. An
			// approving admin may handle it when the applicant is among their allowed persons. A
			// supervisor may handle it when uspGetSupervisorFrom finds the current user for the
			// applicant's profile on the balance day.
			int currentPersonId = DbHelper.GetCurrentPersonId(timecardDB);
			if (corrApp.refPerson == currentPersonId)
			{
				return true;
			}
			// The Create operation on the approve function marks an admin. Their Leader and
			// RecordingAdmin operations decide which persons GetAllowedPersons includes.
			if (wc.IsFunctionAllowed(Function.CORRAPP_WORKINGTIMES_APPROVE, Operation.Create) &&
				DbHelper.GetAllowedPersons(timecardDB, wc.IsFunctionAllowed(Function.CORRAPP_WORKINGTIMES_APPROVE, Operation.Leader), wc.IsFunctionAllowed(Function.CORRAPP_WORKINGTIMES_APPROVE, Operation.RecordingAdmin), false).Contains(corrApp.refPerson))
			{
				return true;
			}
			tblTREC_PROFILE trecProfile = DbHelper.GetTRecProfile((TIMECARDEntities)timecardDB, corrApp.tblPERSON, corrApp.BalanceDate.Date);
			// Without a time-recording profile, 0 is passed as the profile id.
			int trecProfileId = trecProfile != null ? trecProfile.Id : 0;
			// Any row returned by the stored procedure grants access. ToList runs the procedure
			// before Any is checked.
			return timecardDB.uspGetSupervisorFrom(currentPersonId, trecProfileId, corrApp.refPerson, true).ToList().Any();
		}
		//****************************************************************************
		[HttpPost]
		//----------------------------------------------------------------------------
		public ActionResult CreateCorrApp(CorrAppRequestView request)
		{
			//----------------------------------------------------------------------------
			ErrorResultView corrResult = new ErrorResultView()
			{
				Code = 0,
				Text = CorrectionApplication.CorrectionApplication.SubmitSuccess,
				Id = 0
			};
			//----------------------------------------------------------------------------
			Webclient wc = HttpContext.Session["Webclient"] as Webclient;
			// Either read right is enough to submit. A failed check answers with code 1001 and
			// returns before anything is added to the context.
			if (!wc.IsFunctionAllowed(Function.CORRAPP_WORKINGTIMES_ALL, Operation.Read) && 
				!wc.IsFunctionAllowed(Function.CORRAPP_WORKINGTIMES_UOWN, Operation.Read))
			{
				corrResult.Code = 1001;
				corrResult.Text = CorrectionApplication.CorrectionApplication.MissingRightsCorrApp;
				return Content(JsonConvert.SerializeObject(corrResult), "application/json");
			}
			int myPersonId = DbHelper.GetCurrentPersonId(timecardDB);
			// Applicants may only apply for themselves. The PersonId sent by the client must equal
			// the current person, otherwise the answer is code 1002.
			if (myPersonId != request.PersonId)
			{
				corrResult.Code = 1002;
				corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorInvalidPerson;
				return Content(JsonConvert.SerializeObject(corrResult), "application/json");
			}
			// Only one open application is allowed per person and day. It is compared on
			// request.Date.Date, so a time part in the request does not matter.
			if (timecardDB.tblCORRAPP.Where(t=> !t.Finished && t.BalanceDate == request.Date.Date && t.refPerson == myPersonId).Any())
			{
				corrResult.Code = 1008;
				corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorOpenRequest;
				return Content(JsonConvert.SerializeObject(corrResult), "application/json");
			}
			//----------------------------------------------------------------------------
			// Prüfung auf Leiter ohne Leiter
			tblPERSON person = timecardDB.tblPERSON.Where(t => t.Id == myPersonId).FirstOrDefault();
			// When HasNoSupervisorCorrApp finds no one to approve, the request is refused with
			// 1011 before it is stored. A current person missing from tblPERSON makes that call
			// throw.
			if (HasNoSupervisorCorrApp(person, request.Date))
			{
				corrResult.Code = 1011;
				corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorHasNoSupervisor;
				return Content(JsonConvert.SerializeObject(corrResult), "application/json");
			}
			//----------------------------------------------------------------------------
			tblCORRAPP eCorrApp = new tblCORRAPP()
			{
				refPerson = myPersonId,
				BalanceDate = request.Date,
				eCorrType = request.Type,
				Queue = 0,
				Finished = false
			};
			//----------------------------------------------------------------------------
			switch ((CorrAppType)eCorrApp.eCorrType)
			{
				// The application is created with Queue 0, and Approve compares that value with
				// the supervisors' queue numbers. For booking corrections each requested change
				// becomes one ltblCORRAPP_BOOKING row; a null list stores an application with no
				// booking rows.
				case CorrAppType.Bookings:
					if (request.CorrAppBookings != null)
					{
						DateTime limitStart;
						DateTime limitEnd;
						// The window is computed once for the request day. It limits the times of
						// created and updated bookings; deleted bookings are not checked against
						// it.
						DbHelper.GetBookingTimeLimits((TIMECARDEntities)timecardDB, request.PersonId, request.Date.Date, out limitStart, out limitEnd);
						foreach (CorrAppBookingView booking in request.CorrAppBookings)
						{
							// The absence, project, work operation and Begin fields start as null
							// and are filled in per booking type below.
							ltblCORRAPP_BOOKING corrAppBooking = new ltblCORRAPP_BOOKING()
							{
								eChangeType = booking.ChangeType,
								BookingTime = booking.Bookingtime,
								Description = booking.Description,
								refAbsence = null,
								refProject = null,
								refWorkoperations = null,
								Begin = null
							};
							// A Create has no refBooking. Update and Delete must name an existing
							// booking of the applicant. Any other change type passes this switch
							// without setting refBooking.
							switch ((CorrAppChangeType)corrAppBooking.eChangeType)
							{
								case CorrAppChangeType.Create:
									// The window includes its start and excludes its end. With
									// limits of 00:00 to 00:00 the next day, 23:59 is accepted and
									// the next day's 00:00 is refused with 1009.
									if (corrAppBooking.BookingTime < limitStart || corrAppBooking.BookingTime >= limitEnd)
									{
										corrResult.Code = 1009;
										corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorBookingTime;
										return Content(JsonConvert.SerializeObject(corrResult), "application/json");
									}
									corrAppBooking.refBooking = null;
									break;
								case CorrAppChangeType.Update:
									// An updated booking's new time must lie in the same window,
									// otherwise the answer is 1010.
									if (corrAppBooking.BookingTime < limitStart || corrAppBooking.BookingTime >= limitEnd)
									{
										corrResult.Code = 1010;
										corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorBookingTime;
										return Content(JsonConvert.SerializeObject(corrResult), "application/json");
									}
									// Because refPerson is checked as well as the id, a request
									// cannot name a booking of another person; such a booking gets
									// 1006 as if it did not exist.
									if (!timecardDB.tblBOOKING.Where(t => t.Id == booking.BookingId && t.refPerson == myPersonId).Any())
									{
										corrResult.Code = 1006;
										corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorBookingChangeNotExisting;
										return Content(JsonConvert.SerializeObject(corrResult), "application/json");
									}
									corrAppBooking.refBooking = booking.BookingId;
									break;
								case CorrAppChangeType.Delete:
									// A booking to delete must also exist and belong to the
									// applicant, otherwise the answer is 1007.
									if (!timecardDB.tblBOOKING.Where(t => t.Id == booking.BookingId && t.refPerson == myPersonId).Any())
									{
										corrResult.Code = 1007;
										corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorBookingDeleteNotExisting;
										return Content(JsonConvert.SerializeObject(corrResult), "application/json");
									}
									corrAppBooking.refBooking = booking.BookingId;
									break;
							}
							// The client's booking-type codes are mapped to the BookingType values
							// stored in eType. GetDetails maps them back to the same codes.
							switch (booking.BookingType)
							{
								case 1: // Kommt
									corrAppBooking.eType = (byte)BookingType.SingleClockingIn;
									break;
								case 2: // Geht
									corrAppBooking.eType = (byte)BookingType.SingleClockingOut;
									break;
								case 3: // Projekt beginnen
									// Starting a project needs the id of an active project,
									// otherwise the answer is 1005.
									if (booking.ProjectId == null || !timecardDB.tblPROJECT.Where(t => t.Id == booking.ProjectId.Value && t.Active).Any())
									{
										corrResult.Code = 1005;
										corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorInvalidProject;
										return Content(JsonConvert.SerializeObject(corrResult), "application/json");
									}
									int? workoperationId = null;
									// The work operation is first taken if it exists. It is then
									// cleared again unless active work operations exist at all and
									// the chosen one is active, so an unknown or inactive id ends
									// as null without an error.
									if (booking.WorkoperationId != null)
									{
										tblWORK_OPERATIONS workOperation = timecardDB.tblWORK_OPERATIONS.Where(t => t.Id == booking.WorkoperationId.Value).FirstOrDefault();
										if (workOperation != null)
										{
											workoperationId = workOperation.Id;
										}
									}
									corrAppBooking.refWorkoperations = workoperationId;
									if (!timecardDB.tblWORK_OPERATIONS.AsNoTracking().Where(t => t.Active).Any()
										|| booking.WorkoperationId == null
										|| !timecardDB.tblWORK_OPERATIONS.Where(t => t.Id == booking.WorkoperationId.Value && t.Active).Any())
									{
										corrAppBooking.refWorkoperations = null;
									}
									corrAppBooking.eType = (byte)BookingType.ProjectStarting;
									corrAppBooking.refProject = booking.ProjectId;
									corrAppBooking.Begin = true;
									break;
								case 4: // Projekt beenden
									// Ending a project does not check the project. It is stored
									// with the same eType, ProjectStarting, but with Begin false;
									// GetDetails uses Begin to tell a start (3) from an end (4).
									int? workoperationId2 = null;
									if (booking.WorkoperationId != null)
									{
										tblWORK_OPERATIONS workOperation = timecardDB.tblWORK_OPERATIONS.Where(t => t.Id == booking.WorkoperationId.Value).FirstOrDefault();
										if (workOperation != null)
										{
											workoperationId2 = workOperation.Id;
										}
									}
									corrAppBooking.refProject = booking.ProjectId;
									corrAppBooking.refWorkoperations = workoperationId2;
									corrAppBooking.eType = (byte)BookingType.ProjectStarting;
									corrAppBooking.Begin = false;
									break;
								case 9: // Abwesend beginnen
									// When an absence booking is deleted, its absence is copied
									// from the booking being removed, so no AbsenceId is needed.
									// For any other change the chosen absence must exist and allow
									// absence booking, otherwise the answer is 1017.
									if(corrAppBooking.eChangeType == (byte)CorrAppChangeType.Delete)
									{
										tblBOOKING oBooking = timecardDB.tblBOOKING.Where(t => t.Id == booking.BookingId).FirstOrDefault();
										if (oBooking != null)
										{
											tblABSENCE_BOOKING oABO = oBooking.tblABSENCE_BOOKING.FirstOrDefault();
											if (oABO != null)
											{
												corrAppBooking.refAbsence = oABO.refAbsence;
											}
										}
									}
									else
									{
										if (booking.AbsenceId == null || !timecardDB.tblABSENCE.Where(t => t.Id == booking.AbsenceId.Value && t.AllowedAbsBooking).Any())
										{
											corrResult.Code = 1017;
											corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorInvalidAbsence;
											return Content(JsonConvert.SerializeObject(corrResult), "application/json");
										}
										corrAppBooking.refAbsence = booking.AbsenceId.Value;
									}
									corrAppBooking.eType = (byte)BookingType.AbsenceStarting;
									corrAppBooking.Begin = false;
									break;
								case 17: // Abwesend beenden
									// Ending an absence follows the same rule as starting one,
									// with code 1018 and eType AbsenceEnding.
									if (corrAppBooking.eChangeType == (byte)CorrAppChangeType.Delete)
									{
										tblBOOKING oBooking = timecardDB.tblBOOKING.Where(t => t.Id == booking.BookingId).FirstOrDefault();
										if (oBooking != null)
										{
											tblABSENCE_BOOKING oABO = oBooking.tblABSENCE_BOOKING.FirstOrDefault();
											if (oABO != null)
											{
												corrAppBooking.refAbsence = oABO.refAbsence;
											}
										}
									}
									else
									{
										if (booking.AbsenceId == null || !timecardDB.tblABSENCE.Where(t => t.Id == booking.AbsenceId.Value && t.AllowedAbsBooking).Any())
										{
											corrResult.Code = 1018;
											corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorInvalidAbsence;
											return Content(JsonConvert.SerializeObject(corrResult), "application/json");
										}
										corrAppBooking.refAbsence = booking.AbsenceId.Value;
									}
									corrAppBooking.eType = (byte)BookingType.AbsenceEnding;
									corrAppBooking.Begin = false;
									break;
								default:
									// Any other booking-type code rejects the whole request with
									// 1004. Rows built for earlier bookings are dropped with it,
									// because nothing has been added to the context yet.
									corrResult.Code = 1004;
									corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorInvalidType;
									return Content(JsonConvert.SerializeObject(corrResult), "application/json");
							}
							// The rows are gathered on the new application and are saved together
							// with it.
							eCorrApp.ltblCORRAPP_BOOKING.Add(corrAppBooking);
						}
					}
					break;

				case CorrAppType.BreakRule:
					// A break-rule request must carry Breakrule; .Value on a null value throws.
					ltblCORRAPP_BREAKRULE corrBreakrule = new ltblCORRAPP_BREAKRULE()
					{
						NoPauseRule = request.Breakrule.Value
					};
					eCorrApp.ltblCORRAPP_BREAKRULE.Add(corrBreakrule);
					break;

				case CorrAppType.Evaluation:
					// Evaluation limits are read as HHmm or HH:mm. Any other length, or text that
					// Int32.Parse rejects, leaves the value null. Both "0730" and "07:30" give
					// 07:30.
					TimeSpan? from = null;
					TimeSpan? to = null;
					if (!string.IsNullOrEmpty(request.From))
					{
						try
						{
							if (request.From.Length == 4)
							{
								// Only the hour is range-checked. TimeSpan carries extra minutes
								// into the hour, so "0775" gives 08:15.
								int hour = Int32.Parse(request.From.Substring(0, 2));
								int minute = Int32.Parse(request.From.Substring(2, 2));
								if (hour >= 0 && hour < 24)
								{
									// A From of 00:00 is stored as null, the same as no start.
									// GetDetails later shows a null From as 00:00.
									if(hour!=0 || minute!=0)
									{
										from = new TimeSpan(hour, minute, 0);
									}
								}
							}
							else if (request.From.Length == 5)
							{
								int hour = Int32.Parse(request.From.Substring(0, 2));
								// With five characters the separator at index 2 is skipped and not
								// checked, so "07.30" also reads as 07:30.
								int minute = Int32.Parse(request.From.Substring(3, 2));
								if (hour >= 0 && hour < 24)
								{
									if (hour != 0 || minute != 0)
									{
										from = new TimeSpan(hour, minute, 0);
									}
								}
							}
						}
						catch { }
					}
					// To is parsed the same way, but 00:00 is kept as a value instead of becoming
					// null.
					if (!string.IsNullOrEmpty(request.To))
					{
						try
						{
							if (request.To.Length == 4)
							{
								int hour = Int32.Parse(request.To.Substring(0, 2));
								int minute = Int32.Parse(request.To.Substring(2, 2));
								if (hour >= 0 && hour < 24)
								{
									to = new TimeSpan(hour, minute, 0);
								}
							}
							else if (request.To.Length == 5)
							{
								int hour = Int32.Parse(request.To.Substring(0, 2));
								int minute = Int32.Parse(request.To.Substring(3, 2));
								if (hour >= 0 && hour < 24)
								{
									to = new TimeSpan(hour, minute, 0);
								}
							}
						}
						catch { }
					}
					// The request must carry Evaluation; .Value on a null value throws.
					ltblCORRAPP_EVALUATION corrEvaluation = new ltblCORRAPP_EVALUATION()
					{
						Evaluation = request.Evaluation.Value,
						From = from,
						To = to
					};

					eCorrApp.ltblCORRAPP_EVALUATION.Add(corrEvaluation);
					break;

				case CorrAppType.AZProfile:
					// The working profile must exist, otherwise the answer is 1003. Its
					// AllowedCorrApp flag is not checked here.
					if (request.WorkingProfile == null || !timecardDB.tblWORKING_PROFILE.Where(t => t.Id == request.WorkingProfile.Value).Any())
					{
						corrResult.Code = 1003;
						corrResult.Text = CorrectionApplication.CorrectionApplication.InvalidWorkingProfile;
						return Content(JsonConvert.SerializeObject(corrResult), "application/json");
					}
					ltblCORRAPP_WORKING_PROFILE corrWorkingProfile = new ltblCORRAPP_WORKING_PROFILE()
					{
						refWorkingProfile = request.WorkingProfile.Value
					};
					eCorrApp.ltblCORRAPP_WORKING_PROFILE.Add(corrWorkingProfile);
					break;

			}
			//----------------------------------------------------------------------------
			tblCORRAPP_HISTORY corrComment = new tblCORRAPP_HISTORY()
			{
				refPerson = myPersonId,
				ActionTime = DateTime.Now,
				eActionType = (byte)CorrAppActionType.Create,
				Description = request.Description
			};
			// The Create history entry holds the applicant's text. GetDetails shows the newest
			// entry's text as the comment and the oldest entry's time as the creation time.
			eCorrApp.tblCORRAPP_HISTORY.Add(corrComment);
			// Adding the root entity also adds the detail rows and the history entry attached to
			// it.
			timecardDB.tblCORRAPP.Add(eCorrApp);
			//----------------------------------------------------------------------------
			DbHelper.SaveChanges(timecardDB, corrResult, CorrectionApplication.CorrectionApplication.ErrorCreateCorrApp, true);
			// eCorrApp.Id is read after the save has given it a value. The applicant is notified
			// with CARD_CHANGED.
			timecardDB.uspGenerateUserNotifications(eCorrApp.refPerson, (int)NotificationType.CARD_CHANGED, eCorrApp.Id, string.Empty);
			// For a day before today, balances are recalculated from that day up to today plus the
			// number of days in the setting named by KeyBalanceFuture. With no value the offset is
			// 30, so the end is today + 30.
			if (request.Date < DateTime.Today)
			{
				int offsetHoliday = timecardDB.tblSETTINGS.Where(sett => sett.Key.Equals(timecardDB.viewSettingsKeyname.FirstOrDefault().KeyBalanceFuture)).Select(t => t.IntValue).FirstOrDefault() ?? 30;
				timecardDB.uspCalculateDailyBalance(myPersonId, request.Date, DateTime.Today.AddDays(offsetHoliday), false);
			}
			// Notifies connected clients that this person's tblCORRAPP and tblBOOKING data
			// changed. Each change is a pair of the entity type name and the person id.
			timecardDB.NotifyClientsAsync(new List<Tuple<string, int>> { new Tuple<string, int>(typeof(tblCORRAPP).ToString(), person.Id),
																	 new Tuple<string, int>(typeof(tblBOOKING).ToString(), person.Id) });
			return Content(JsonConvert.SerializeObject(corrResult), "application/json");
		}

		[HttpPost]
		//----------------------------------------------------------------------------
		public ActionResult Approve(int id, string description)
		{
			//----------------------------------------------------------------------------
			ErrorResultView corrResult = new ErrorResultView()
			{
				Code = 0,
				Text = CorrectionApplication.CorrectionApplication.ApproveSuccess,
				Id = 0
			};
			//----------------------------------------------------------------------------
			Webclient wc = HttpContext.Session["Webclient"] as Webclient;
			// Approving needs an Update right on correction applications; a failure answers with
			// code 1. The id is that of a history entry, and the application is reached through
			// it.
			if (!wc.IsFunctionAllowed(Function.CORRAPP_WORKINGTIMES_ALL, Operation.Update) &&
				!wc.IsFunctionAllowed(Function.CORRAPP_WORKINGTIMES_UOWN, Operation.Update))
			{
				corrResult.Code = 1;
				corrResult.Text = CorrectionApplication.CorrectionApplication.MissingRightsCorrApp;
				return Content(JsonConvert.SerializeObject(corrResult), "application/json");
			}
			//----------------------------------------------------------------------------
			tblCORRAPP_HISTORY oCorrAppHist = timecardDB.tblCORRAPP_HISTORY.Where(t => t.Id == id).FirstOrDefault();
			if (oCorrAppHist == null)
			{
				corrResult.Code = 1101;
				corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorInvalidCorrApp;
				return Content(JsonConvert.SerializeObject(corrResult), "application/json");
			}
			tblCORRAPP oCorrApp = oCorrAppHist.tblCORRAPP;
			// A finished application cannot be approved again (1102).
			if (oCorrApp.Finished)
			{
				corrResult.Code = 1102;
				corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorInvalidCorrApp;
				return Content(JsonConvert.SerializeObject(corrResult), "application/json");
			}
			// myPersonId is the applicant, not the approver; the approver is myPersonId2 below.
			// The applicant must exist, have an employee record and use an employee licence, and
			// each failure returns 1103.
			int myPersonId = oCorrApp.refPerson;
			tblPERSON myPerson = timecardDB.tblPERSON.Where(t => t.Id == myPersonId).FirstOrDefault();
			if (myPerson == null)
			{
				corrResult.Code = 1103;
				corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorNoEmployeeLicense;
				return Content(JsonConvert.SerializeObject(corrResult), "application/json");
			}
			tblEMPLOYEE myEmployee = myPerson.tblEMPLOYEE.FirstOrDefault();
			if (myEmployee == null)
			{
				corrResult.Code = 1103;
				corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorNoEmployeeLicense;
				return Content(JsonConvert.SerializeObject(corrResult), "application/json");
			}
			if (!myEmployee.UseEmployeeLicense)
			{
				corrResult.Code = 1103;
				corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorNoEmployeeLicense;
				return Content(JsonConvert.SerializeObject(corrResult), "application/json");
			}
			// A balance day before the applicant's recording begin is refused with 1109.
			if (myEmployee.RecordingBegin > oCorrApp.BalanceDate)
			{
				corrResult.Code = 1109;
				corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorRecordingbegin;
				return Content(JsonConvert.SerializeObject(corrResult), "application/json");
			}
			// The close date must exist, otherwise the answer is 1104 with MonthEndNotFound.
			// Balance days up to and including it are also refused with 1104.
			string keyCloseDate = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).First();
			DateTime? monthEnd = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.DateValue).First();
			if (!monthEnd.HasValue)
			{
				corrResult.Code = 1104;
				corrResult.Text = Timerecording.Timerecording.MonthEndNotFound;
				return Content(JsonConvert.SerializeObject(corrResult), "application/json");
			}
			if (oCorrApp.BalanceDate <= monthEnd)
			{
				corrResult.Code = 1104;
				corrResult.Text = Timerecording.Timerecording.BeforeMonthEnd;
				return Content(JsonConvert.SerializeObject(corrResult), "application/json");
			}

			// The approval history entry is written in the name of the current user.
			int myPersonId2 = DbHelper.GetCurrentPersonId(timecardDB);
			tblCORRAPP_HISTORY corrComment = new tblCORRAPP_HISTORY()
			{
				refPerson = myPersonId2,
				ActionTime = DateTime.Now,
				eActionType = (byte)CorrAppActionType.Approve,
				Description = description
			};
			oCorrApp.tblCORRAPP_HISTORY.Add(corrComment);
			tblSUPERVISOR supervisor = null;
			//----------------------------------------------------------------------------
			bool isAdmin = wc.IsFunctionAllowed(Function.CORRAPP_WORKINGTIMES_APPROVE, Operation.Create);
			// oldQueue will hold the highest queue number in the approval chain. It stays -1 for
			// admins, who skip the queue logic.
			int oldQueue = -1;
			// Admins approve in one step, but only for persons that GetAllowedPersons yields under
			// their Leader and RecordingAdmin operations; any other applicant gets 1106.
			if (isAdmin)
			{
				bool hasRecordingAdminMultiUserRead = wc.IsFunctionAllowed(Function.CORRAPP_WORKINGTIMES_APPROVE, Operation.Leader);
				bool hasRecordingAdminSingleUserUpdate = wc.IsFunctionAllowed(Function.CORRAPP_WORKINGTIMES_APPROVE, Operation.RecordingAdmin);
				List<int> allowedPersons = DbHelper.GetAllowedPersons(timecardDB, hasRecordingAdminMultiUserRead, hasRecordingAdminSingleUserUpdate, false);
				if (!allowedPersons.Contains(myPersonId))
				{
					corrResult.Code = 1106;
					corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorApproveNotAllowed;
					return Content(JsonConvert.SerializeObject(corrResult), "application/json");
				}
			}
			else
			{
				// Other users must be supervisors of the applicant according to
				// uspGetSupervisorFrom, using the time-recording profile valid on the balance day
				// (0 if none). No result means 1106.
				tblTREC_PROFILE trecProfile = DbHelper.GetTRecProfile((TIMECARDEntities)timecardDB, myPerson, oCorrApp.BalanceDate.Date);
				int trecProflieId = 0;
				if(trecProfile != null)
				{
					trecProflieId = trecProfile.Id;
				}
				List<int?> supervisorIds = timecardDB.uspGetSupervisorFrom(myPersonId2, trecProflieId, myPerson.Id, true).ToList();
				if (!supervisorIds.Any())
				{
					corrResult.Code = 1106;
					corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorApproveNotAllowed;
					return Content(JsonConvert.SerializeObject(corrResult), "application/json");
				}
				// Of the returned supervisor rows, the last one that is global, or whose queue
				// number modulo 3 equals the application's Queue, is used. With Queue 1, rows
				// numbered 1 or 4 match.
				foreach (int supervisor_id in supervisorIds)
				{
					foreach (tblSUPERVISOR tmpSuper in timecardDB.tblSUPERVISOR.Where(t => t.Id == supervisor_id))
					{
						if (tmpSuper.GlobalValidation || tmpSuper.ValidationQueueNo % 3 == oCorrApp.Queue)
						{
							supervisor = tmpSuper;
						}
					}
				}
				// A supervisor without a matching row at the current queue position gets 1112.
				if (supervisor == null)
				{
					corrResult.Code = 1112;
					corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorApproveQueue;
					return Content(JsonConvert.SerializeObject(corrResult), "application/json");
				}
				// With an application group, the last step is the highest queue number among the
				// group's rows 3 to 5. A group without such rows uses the highest of 0 to 2. Rows
				// 3 and 4 give oldQueue 4.
				if(supervisor.refApplGroup != null)
				{
					if (!timecardDB.tblSUPERVISOR.Where(t => t.refApplGroup == supervisor.refApplGroup && t.ValidationQueueNo >= 3 && t.ValidationQueueNo <= 5).Any())
					{
						oldQueue = timecardDB.tblSUPERVISOR.Where(t => t.refApplGroup == supervisor.refApplGroup && t.ValidationQueueNo >= 0 && t.ValidationQueueNo <= 2).OrderByDescending(t => t.ValidationQueueNo).Select(t => t.ValidationQueueNo).FirstOrDefault();
                    }
                    else
					{
						oldQueue = timecardDB.tblSUPERVISOR.Where(t => t.refApplGroup == supervisor.refApplGroup && t.ValidationQueueNo >= 3 && t.ValidationQueueNo <= 5).OrderByDescending(t => t.ValidationQueueNo).Select(t => t.ValidationQueueNo).FirstOrDefault();
					}
				}
				else
				{
					// Without an application group, the last step is the highest queue number
					// among the supervisors of the applicant's profile.
					oldQueue = timecardDB.tblSUPERVISOR.Where(t => t.refTrecProfile == trecProfile.Id).OrderByDescending(t => t.ValidationQueueNo).Select(t => t.ValidationQueueNo).FirstOrDefault();
				}

			}
			//----------------------------------------------------------------------------
			if (isAdmin || supervisor.GlobalValidation || supervisor.ValidationQueueNo % 3 == oldQueue % 3)
			{
				// Reached when the approver is an admin, a global supervisor, or at the last step,
				// meaning their queue number modulo 3 equals oldQueue modulo 3; otherwise the
				// application is forwarded. With oldQueue 4, a row 3 at Queue 0 forwards (0 ≠ 1),
				// and a row 4 at Queue 1 applies the change.
				switch ((CorrAppType)oCorrApp.eCorrType)
				{
					case CorrAppType.Bookings:
						// The rows are copied with ToList first because the loop adds before-image
						// rows to the same collection.
						foreach (ltblCORRAPP_BOOKING corrAppBooking in oCorrApp.ltblCORRAPP_BOOKING.ToList())
						{
							// If a booking of the applicant lies less than 30 seconds either side
							// of the requested time, the time moves to 2 seconds after the latest
							// such booking. A request for 08:00:00 with an existing 08:00:10
							// becomes 08:00:12.
							DateTime time = corrAppBooking.BookingTime;
							DateTime time1 = time.AddSeconds(-30);
							DateTime time2 = time.AddSeconds(30);
							if (timecardDB.tblBOOKING.AsNoTracking().Where(t => t.refPerson == oCorrApp.refPerson 
								&& t.BookingTime > time1 && t.BookingTime < time2).Count() > 0)
							{
								DateTime timeNearby = timecardDB.tblBOOKING.Where(t => t.refPerson == oCorrApp.refPerson
															&& t.BookingTime > time1 && t.BookingTime < time2)
															.OrderByDescending(t => t.BookingTime).Select(t => t.BookingTime).FirstOrDefault();
								time = timeNearby.AddSeconds(2);
							}
							switch ((CorrAppChangeType)corrAppBooking.eChangeType)
							{
								case CorrAppChangeType.Create:
									// The new booking belongs to the applicant and is marked as a
									// manual entry.
									tblBOOKING booking = new tblBOOKING()
									{
										BookingTime = time,
										eSubSystem = (byte)BookingSubsystem.MANUAL,
										eType = corrAppBooking.eType,
										refPerson = myPersonId
									};
									// The booking text is "#CORRAPP# <id> <description>", trimmed
									// and cut to 200 characters. With an empty description,
									// "#CORRAPP# 42 " trims to "#CORRAPP# 42".
									string bookingHistory = "#CORRAPP# " + oCorrApp.Id + " " + corrAppBooking.Description;
									bookingHistory = bookingHistory.Trim();
									if (bookingHistory.Length > 200)
									{
										bookingHistory = bookingHistory.Substring(0, 200);
									}
									tblBOOKING_EXT bookingHistoryExt = new tblBOOKING_EXT()
									{
										Description = bookingHistory
									};
									booking.tblBOOKING_EXT.Add(bookingHistoryExt);
									timecardDB.tblBOOKING.Add(booking);
									// Absence bookings get an absence row with no duration set.
									// IsWorkingTime comes from the absence, or false if it no
									// longer exists. refAbsence must be set for these types.
									if (booking.eType == (byte)BookingType.AbsenceStarting ||
										booking.eType == (byte)BookingType.AbsenceEnding)
									{
										bool IswokingTime = timecardDB.tblABSENCE.Where(t => t.Id == corrAppBooking.refAbsence.Value)
															.Select(t => t.IsWorkingTime).DefaultIfEmpty(false).FirstOrDefault();
										tblABSENCE_BOOKING absBooking = new tblABSENCE_BOOKING()
										{
											refAbsence = corrAppBooking.refAbsence.Value,
											IsWorkingTime = IswokingTime,
											Duration = 0,
											eDurationState = (byte)DurationState.NoDurationSet,
											StartTime = null
										};
										booking.tblABSENCE_BOOKING.Add(absBooking);
									}
									// A project row takes Begin and the project from the
									// application row. The work operation is kept only if it still
									// exists.
									if (booking.eType == (byte)BookingType.ProjectStarting)
									{
										int? wrokOperationId = null;
										if(corrAppBooking.refWorkoperations!=null)
										{
											tblWORK_OPERATIONS workOperation = timecardDB.tblWORK_OPERATIONS.Where(t => t.Id == corrAppBooking.refWorkoperations).FirstOrDefault();
											if (workOperation != null)
											{
												wrokOperationId = workOperation.Id;
											}
										}
										tblPROJECT_BOOKING projectBooking = new tblPROJECT_BOOKING()
										{
											Begin = corrAppBooking.Begin.Value,
											refProject = corrAppBooking.refProject.Value,
											refWorkOperations = wrokOperationId
										};
										booking.tblPROJECT_BOOKING.Add(projectBooking);
									}
									// The save runs for each created booking so that its Id can be
									// stored in refBooking. It also saves everything added so far,
									// including the approval history entry.
									DbHelper.SaveChanges(timecardDB, corrResult, CorrectionApplication.CorrectionApplication.ErrorApproveRequest, true);
									corrAppBooking.refBooking = booking.Id;
									break;
								case CorrAppChangeType.Update:
									// An update keeps a before-image row with change type Change.
									// It records the booking's old time, type, absence and
									// project, so the application shows what was replaced.
									ltblCORRAPP_BOOKING corrBefore = new ltblCORRAPP_BOOKING() { 
										eChangeType = (byte)CorrAppChangeType.Change,
										refBooking = corrAppBooking.refBooking
									};
									// A booking that has disappeared aborts with 1111. Bookings
									// created earlier in this loop stay saved, because each Create
									// already called SaveChanges.
									tblBOOKING oBooking = timecardDB.tblBOOKING.Where(t => t.Id == corrAppBooking.refBooking).FirstOrDefault();
									if (oBooking == null)
									{
										corrResult.Code = 1111;
										corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorBookingChangeNotExisting;
										return Content(JsonConvert.SerializeObject(corrResult), "application/json");
									}
									corrBefore.BookingTime = oBooking.BookingTime;
									corrBefore.eType = oBooking.eType;
									// The existing booking takes the corrected time and type and
									// is marked as manual.
									oBooking.BookingTime = time;
									oBooking.eType = corrAppBooking.eType;
									oBooking.eSubSystem = (byte)BookingSubsystem.MANUAL;
									// The first extension row gets the same "#CORRAPP#" text; it
									// is created when missing and replaces any earlier
									// description.
									tblBOOKING_EXT bookingHistoryExt1 = oBooking.tblBOOKING_EXT.FirstOrDefault();
									if(bookingHistoryExt1 == null)
									{
										bookingHistoryExt1 = new tblBOOKING_EXT()
										{
											Description = string.Empty
										};
										oBooking.tblBOOKING_EXT.Add(bookingHistoryExt1);
									}
									bookingHistoryExt1.Description = "#CORRAPP# " + oCorrApp.Id + " " + corrAppBooking.Description;
									bookingHistoryExt1.Description = bookingHistoryExt1.Description.Trim();
									if (bookingHistoryExt1.Description.Length > 200)
									{
										bookingHistoryExt1.Description = bookingHistoryExt1.Description.Substring(0, 200);
									}
									// The before-image reads the absence from the old absence row
									// before that row may be changed below.
									tblABSENCE_BOOKING absBooking1 = oBooking.tblABSENCE_BOOKING.FirstOrDefault();
									if (absBooking1 != null)
									{
										corrBefore.refAbsence = absBooking1.refAbsence;
									}
									// When the new type is an absence type, the absence row is
									// created or reset to the requested absence with no duration.
									if (oBooking.eType == (byte)BookingType.AbsenceStarting ||
										oBooking.eType == (byte)BookingType.AbsenceEnding)
									{
										bool IswokingTime = timecardDB.tblABSENCE.Where(t => t.Id == corrAppBooking.refAbsence.Value)
																	.Select(t => t.IsWorkingTime).DefaultIfEmpty(false).FirstOrDefault();
										if(absBooking1 == null)
										{
											absBooking1 = new tblABSENCE_BOOKING();
											oBooking.tblABSENCE_BOOKING.Add(absBooking1);
										}
										absBooking1.refAbsence = corrAppBooking.refAbsence.Value;
										absBooking1.IsWorkingTime = IswokingTime;
										absBooking1.Duration = 0;
										absBooking1.eDurationState = (byte)DurationState.NoDurationSet;
										absBooking1.StartTime = null;
									}
									// If the booking had a project row, the before-image gets that
									// row's project and the requested work operation, if that
									// operation still exists.
									tblPROJECT_BOOKING projectBooking1 = oBooking.tblPROJECT_BOOKING.FirstOrDefault();
									if(projectBooking1!=null)
									{
										int? wrokOperationId = null;
										if (corrAppBooking.refWorkoperations != null)
										{
											tblWORK_OPERATIONS workOperation = timecardDB.tblWORK_OPERATIONS.Where(t => t.Id == corrAppBooking.refWorkoperations).FirstOrDefault();
											if (workOperation != null)
											{
												wrokOperationId = workOperation.Id;
											}
										}
										corrBefore.refProject = projectBooking1.refProject;
										corrBefore.refWorkoperations = wrokOperationId;
									}
									// When the new type is ProjectStarting, the project row is
									// created if missing and set to the requested Begin, project
									// and existing work operation.
									if (oBooking.eType == (byte)BookingType.ProjectStarting)
									{
										if (projectBooking1 == null)
										{
											projectBooking1 = new tblPROJECT_BOOKING();
											oBooking.tblPROJECT_BOOKING.Add(projectBooking1);
										}
										projectBooking1.Begin = corrAppBooking.Begin.Value;
										projectBooking1.refProject = corrAppBooking.refProject.Value;
										int? wrokOperationId = null;
										if (corrAppBooking.refWorkoperations != null)
										{
											tblWORK_OPERATIONS workOperation = timecardDB.tblWORK_OPERATIONS.Where(t => t.Id == corrAppBooking.refWorkoperations).FirstOrDefault();
											if (workOperation != null)
											{
												wrokOperationId = workOperation.Id;
											}
										}
										projectBooking1.refWorkOperations = wrokOperationId;
									}
									oCorrApp.ltblCORRAPP_BOOKING.Add(corrBefore);
									break;
								case CorrAppChangeType.Delete:
									// A deletion keeps a before-image row with change type Remove,
									// holding the old time, type, absence, project and work
									// operation. A missing booking aborts with 1110.
									ltblCORRAPP_BOOKING corrBefore1 = new ltblCORRAPP_BOOKING()
									{
										eChangeType = (byte)CorrAppChangeType.Remove,
										refBooking = corrAppBooking.refBooking
									};
									tblBOOKING oBooking1 = timecardDB.tblBOOKING.Where(t => t.Id == corrAppBooking.refBooking).FirstOrDefault();
									if (oBooking1 == null)
									{
										corrResult.Code = 1110;
										corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorBookingDeleteNotExisting;
										return Content(JsonConvert.SerializeObject(corrResult), "application/json");
									}
									corrBefore1.BookingTime = oBooking1.BookingTime;
									corrBefore1.eType = oBooking1.eType;
									tblABSENCE_BOOKING absBooking2 = oBooking1.tblABSENCE_BOOKING.FirstOrDefault();
									if (absBooking2 != null)
									{
										corrBefore1.refAbsence = absBooking2.refAbsence;
									}
									tblPROJECT_BOOKING projectBooking2 = oBooking1.tblPROJECT_BOOKING.FirstOrDefault();
									if (projectBooking2 != null)
									{
										corrBefore1.refProject = projectBooking2.refProject;
										corrBefore1.refWorkoperations = projectBooking2.refWorkOperations;
									}
									oCorrApp.ltblCORRAPP_BOOKING.Add(corrBefore1);
									// The booking is removed only after its data has been copied
									// into the before-image.
									timecardDB.tblBOOKING.Remove(oBooking1);
									break;
							}
						}
						break;
					case CorrAppType.BreakRule:
						// The break rule acts only when NoPauseRule is true and the day's window
						// has no BreakBookingWithoutDuration booking yet. A false rule approves
						// without changing any booking.
						ltblCORRAPP_BREAKRULE breakRule = oCorrApp.ltblCORRAPP_BREAKRULE.FirstOrDefault();
						if (breakRule != null)
						{
							if (breakRule.NoPauseRule)
							{
								DateTime limitStart;
								DateTime limitEnd;
								DbHelper.GetBookingTimeLimits((TIMECARDEntities)timecardDB, myPersonId, oCorrApp.BalanceDate, out limitStart, out limitEnd);
								if (!timecardDB.tblBOOKING.Where(t => t.refPerson == myPersonId
																	&& t.BookingTime >= limitStart
																	&& t.BookingTime < limitEnd
																	&& t.eType == (int)BookingType.BreakBookingWithoutDuration).Any())
								{
									// AddHours(18).AddSeconds(-1) puts the system booking at
									// 17:59:59 on the balance day.
									tblBOOKING newBooking = new tblBOOKING()
									{
										BookingTime = oCorrApp.BalanceDate.Date.AddHours(18).AddSeconds(-1),
										eType = (int)BookingType.BreakBookingWithoutDuration,
										refPerson = myPersonId,
										eSubSystem = (int)BookingSubsystem.SYSTEM
									};
									// The extension row records the approver as the executing
									// person and the application id.
									tblBOOKING_EXT extBooking = new tblBOOKING_EXT()
									{
										refExecutingPerson = DbHelper.GetCurrentPersonId(timecardDB),
										Description = "#CORRAPP# " + oCorrApp.Id
									};
									newBooking.tblBOOKING_EXT.Add(extBooking);
									timecardDB.tblBOOKING.Add(newBooking);
								}
							}
						}
						break;
					case CorrAppType.Evaluation:
						ltblCORRAPP_EVALUATION evaluationRule = oCorrApp.ltblCORRAPP_EVALUATION.FirstOrDefault();
						// Applies only when Evaluation is above 0. Existing OCTIntervall bookings
						// in the day's window are marked deleted and replaced by one new system
						// booking at 17:59:59.
						if (evaluationRule != null && evaluationRule.Evaluation > 0)
						{
							DateTime limitStart;
							DateTime limitEnd;
							DbHelper.GetBookingTimeLimits((TIMECARDEntities)timecardDB, myPersonId, oCorrApp.BalanceDate, out limitStart, out limitEnd);
							foreach (tblBOOKING booking in timecardDB.tblBOOKING.Where(t => t.refPerson == myPersonId
																															&& t.BookingTime >= limitStart
																															&& t.BookingTime < limitEnd
																															&& t.eType == (int)BookingType.OCTIntervall).ToList())
							{
								timecardDB.Entry(booking).State = System.Data.Entity.EntityState.Deleted;
							}

							tblBOOKING newBooking = new tblBOOKING()
							{
								BookingTime = oCorrApp.BalanceDate.Date.AddHours(18).AddSeconds(-1),
								eType = (int)BookingType.OCTIntervall,
								refPerson = myPersonId,
								eSubSystem = (int)BookingSubsystem.SYSTEM
							};
							tblBOOKING_EXT extBooking = new tblBOOKING_EXT()
							{
								refExecutingPerson = DbHelper.GetCurrentPersonId(timecardDB),
								Description = "#CORRAPP# " + oCorrApp.Id
							};
							newBooking.tblBOOKING_EXT.Add(extBooking);

							// From and To are moved back by the day-begin offset in hours and
							// wrapped into 0 to 24 hours. With an offset of 6, 07:30 becomes 01:30
							// and 03:00 becomes -03:00 and then 21:00. Null limits stay null.
							int begin = DbHelper.GetBeginnAddHours((TIMECARDEntities)timecardDB, myPersonId, oCorrApp.BalanceDate);
							TimeSpan offset = new TimeSpan(begin, 0, 0);
							TimeSpan? from = evaluationRule.From;
							TimeSpan? to = evaluationRule.To;
							var h24 = new TimeSpan(1, 0, 0, 0, 0);
							var h0 = new TimeSpan(0, 0, 0, 0, 0);

							if (from != null)
							{
								from -= offset;
								if (from > h24)
								{
									from -= h24;
								}
								if (from < h0)
								{
									from += h24;
								}
							}
							if (to != null)
							{
								to -= offset;
								if (to > h24)
								{
									to -= h24;
								}
								if (to < h0)
								{
									to += h24;
								}
							}
							tblBOOKING_EVAL evaluation = new tblBOOKING_EVAL()
							{
								From = from,
								To = to
							};
							newBooking.tblBOOKING_EVAL.Add(evaluation);
							timecardDB.tblBOOKING.Add(newBooking);
						}
						break;
					case CorrAppType.AZProfile:
						// A working-profile change needs the profile to still exist. If it does,
						// the applicant needs a time-recording profile on that day, otherwise the
						// answer is 1116.
						ltblCORRAPP_WORKING_PROFILE workingProfile = oCorrApp.ltblCORRAPP_WORKING_PROFILE.FirstOrDefault();
						if (workingProfile != null)
						{
							tblWORKING_PROFILE wp = timecardDB.tblWORKING_PROFILE.Where(t => t.Id == workingProfile.refWorkingProfile).FirstOrDefault();
							tblTREC_PROFILE trProfile = null;
							if (myPerson != null && wp != null)
							{
								trProfile = DbHelper.GetTRecProfile((TIMECARDEntities)timecardDB, myPerson, oCorrApp.BalanceDate.Date);
								if (trProfile == null)
								{
									corrResult.Code = 1116;
									corrResult.Text = Timerecording.Timerecording.NoPrivateTRProfile;
									return Content(JsonConvert.SerializeObject(corrResult), "application/json");
								}
								// The new profile's target type must match that of the newest
								// scheduled profile, or BOOKINGTIMES when there is none; otherwise
								// the answer is 1108.
								int checktTarget = (int)TargetType.BOOKINGTIMES;
								tblSCHEDULE schedule = DbHelper.GetLastCreatedSchedule((TIMECARDEntities)timecardDB, trProfile.Id, oCorrApp.BalanceDate.Date, (int)ScheduleTask.WORKING_PROFILE);
								if (schedule != null)
								{
									tblWORKING_PROFILE lastWp = schedule.tblWORKING_PROFILE.FirstOrDefault();
									if (lastWp != null)
									{
										checktTarget = lastWp.eTargetType;
									}
								}
								if (wp.eTargetType != checktTarget)
								{
									corrResult.Code = 1108;
									corrResult.Text = Timerecording.Timerecording.ErrorWrongTRType;
									return Content(JsonConvert.SerializeObject(corrResult), "application/json");
								}
								// The day's profile is removed only once the checks have passed.
								timecardDB.uspRemoveDailyWorkingProfile(myPersonId, oCorrApp.BalanceDate, oCorrApp.BalanceDate);
								// A one-day schedule, running from BalanceDate to BalanceDate,
								// links the requested profile. For finished applications
								// GetDetails skips such one-day schedules when it shows the
								// current profile.
								tblSCHEDULE tmpSchedule = new tblSCHEDULE()
								{
									refTRecProfile = trProfile.Id,
									Created = DateTime.Now,
									ValidFrom = oCorrApp.BalanceDate,
									ValidTo = oCorrApp.BalanceDate,
									eScheduleTask = (byte)ScheduleTask.WORKING_PROFILE
								};
								tmpSchedule.tblWORKING_PROFILE.Add(wp);
								timecardDB.tblSCHEDULE.Add(tmpSchedule);
							}
						}
						break;
				}
				// Marking the application finished is saved together with all pending booking and
				// schedule changes in one call.
				oCorrApp.Finished = true;
				DbHelper.SaveChanges(timecardDB, corrResult, CorrectionApplication.CorrectionApplication.ErrorApproveRequest, true);
				// A balance day that is not in the future triggers a recalculation from the day
				// before it up to today.
				if (oCorrApp.BalanceDate <= DateTime.Today)
				{
					timecardDB.uspCalculateDailyBalance(myPersonId, oCorrApp.BalanceDate.AddDays(-1), DateTime.Today, false);
				}
				timecardDB.NotifyClientsAsync(new List<Tuple<string, int>> { new Tuple<string, int>(typeof(tblCORRAPP).ToString(), myPerson.Id),
																	 new Tuple<string, int>(typeof(tblBOOKING).ToString(), myPerson.Id) });
				// The applicant is notified that the change was accepted.
				timecardDB.uspGenerateUserNotifications(oCorrApp.refPerson, (int)NotificationType.CARD_CHANGING_ACCEPTED, oCorrApp.Id, string.Empty);
			}
			else
			{
				// Forwarding moves Queue up by one, so the supervisor at the next position matches
				// through the modulo-3 comparison. Nothing else changes, and the applicant is
				// notified of the forwarding.
				oCorrApp.Queue = oCorrApp.Queue + 1;
				DbHelper.SaveChanges(timecardDB, corrResult, CorrectionApplication.CorrectionApplication.ErrorApproveRequest, true);
				timecardDB.uspGenerateUserNotifications(oCorrApp.refPerson, (int)NotificationType.CARD_CHANGING_FORWARDED, oCorrApp.Id, string.Empty);
			}
			//----------------------------------------------------------------------------
			return Content(JsonConvert.SerializeObject(corrResult), "application/json");
		}

		//----------------------------------------------------------------------------
		[HttpPost]
		public ActionResult Reject(int id, string description)
		{
			//----------------------------------------------------------------------------
			ErrorResultView corrResult = new ErrorResultView()
			{
				Code = 0,
				Text = CorrectionApplication.CorrectionApplication.RejectSuccess,
				Id = 0
			};
			//----------------------------------------------------------------------------
			Webclient wc = HttpContext.Session["Webclient"] as Webclient;
			// Rejecting needs the same Update rights as approving. The id is again a history
			// entry's id, and the application is reached through it.
			if (!wc.IsFunctionAllowed(Function.CORRAPP_WORKINGTIMES_ALL, Operation.Update) &&
				!wc.IsFunctionAllowed(Function.CORRAPP_WORKINGTIMES_UOWN, Operation.Update))
			{
				corrResult.Code = 1;
				corrResult.Text = CorrectionApplication.CorrectionApplication.MissingRightsCorrApp;
				return Content(JsonConvert.SerializeObject(corrResult), "application/json");
			}
			tblCORRAPP_HISTORY oCorrAppHist = timecardDB.tblCORRAPP_HISTORY.Where(t => t.Id == id).FirstOrDefault();
			if (oCorrAppHist == null)
			{
				corrResult.Code = 1201;
				corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorInvalidCorrApp;
				return Content(JsonConvert.SerializeObject(corrResult), "application/json");
			}
			tblCORRAPP oCorrApp = oCorrAppHist.tblCORRAPP;
			if (oCorrApp.Finished)
			{
				corrResult.Code = 1202;
				corrResult.Text = CorrectionApplication.CorrectionApplication.ErrorInvalidCorrApp;
				return Content(JsonConvert.SerializeObject(corrResult), "application/json");
			}
			// Unlike Approve, Reject also asks CanHandleCorrApp, so the applicant, an approving
			// admin or a supervisor may reject. Anyone else gets code 1.
			if (!CanHandleCorrApp(wc, oCorrApp))
			{
				corrResult.Code = 1;
				corrResult.Text = CorrectionApplication.CorrectionApplication.MissingRightsCorrApp;
				return Content(JsonConvert.SerializeObject(corrResult), "application/json");
			}
			// A rejection only adds a Reject history entry in the current user's name and closes
			// the application; no bookings are touched.
			int myPersonId = DbHelper.GetCurrentPersonId(timecardDB);
			tblCORRAPP_HISTORY corrComment = new tblCORRAPP_HISTORY()
			{
				refPerson = myPersonId,
				ActionTime = DateTime.Now,
				eActionType = (byte)CorrAppActionType.Reject,
				Description = description
			};
			oCorrApp.tblCORRAPP_HISTORY.Add(corrComment);
			oCorrApp.Finished = true;
			DbHelper.SaveChanges(timecardDB, corrResult, CorrectionApplication.CorrectionApplication.ErrorRejectRequest, true);
			// As in Approve, a balance day that is not in the future triggers a recalculation from
			// the day before it up to today.
			if (oCorrApp.BalanceDate <= DateTime.Today)
			{
				timecardDB.uspCalculateDailyBalance(myPersonId, oCorrApp.BalanceDate.AddDays(-1), DateTime.Today, false);
			}
			timecardDB.uspGenerateUserNotifications(oCorrApp.refPerson, (int)NotificationType.CARD_CHANGING_REJECTED, oCorrApp.Id, string.Empty);
			return Content(JsonConvert.SerializeObject(corrResult), "application/json");
		}




		/// <summary>
		/// Returns the details of an application. Every failed check returns the placeholder view
		/// with Id -1 instead of an error.
		/// </summary>
		[HttpGet]
		//----------------------------------------------------------------------------
		public ActionResult GetDetails(int id)
		{
			//----------------------------------------------------------------------------
			CorrAppDetailsView details = new CorrAppDetailsView()
			{
				Id = -1,
				Comment = String.Empty,
				BalanceDate = new DateTime(1900,1,1),
				PersonId = -1,
				CurrentWorkingProfileId = -1,
				WorkingProfileId = -1,
				WorkingProfileName = string.Empty,
				From = string.Empty,
				To = string.Empty,
				CorrAppBookings = null,
				CorrAppHistory = null
			};
			Webclient wc = HttpContext.Session["Webclient"] as Webclient;
			// Either read right is enough; CanHandleCorrApp then limits access to the applicant,
			// approving admins and supervisors.
			if (!wc.IsFunctionAllowed(Function.CORRAPP_WORKINGTIMES_ALL, Operation.Read) &&
				!wc.IsFunctionAllowed(Function.CORRAPP_WORKINGTIMES_UOWN, Operation.Read))
			{
				return Content(JsonConvert.SerializeObject(details), "application/json");
			}
			tblCORRAPP corrApp = timecardDB.tblCORRAPP.Where(t => t.Id == id).FirstOrDefault();
			if (corrApp == null)
			{
				return Content(JsonConvert.SerializeObject(details), "application/json");
			}
			if (!CanHandleCorrApp(wc, corrApp))
			{
				return Content(JsonConvert.SerializeObject(details), "application/json");
			}
			// The newest history entry gives the comment and the oldest gives the creation time.
			// Both are null only when the application has no history.
			tblCORRAPP_HISTORY history1 = corrApp.tblCORRAPP_HISTORY.OrderByDescending(t => t.ActionTime).FirstOrDefault();
			if (history1 == null)
			{
				return Content(JsonConvert.SerializeObject(details), "application/json");
			}
			tblCORRAPP_HISTORY history2 = corrApp.tblCORRAPP_HISTORY.OrderBy(t => t.ActionTime).FirstOrDefault();
			if (history2 == null)
			{
				return Content(JsonConvert.SerializeObject(details), "application/json");
			}
			//----------------------------------------------------------------------------
			// Details
			details.Id = id;
			details.CorrType = corrApp.eCorrType;
			details.BalanceDate = corrApp.BalanceDate.Date;
			details.Comment = history1.Description;
			details.Name = corrApp.tblPERSON.Firstname + " " + corrApp.tblPERSON.Surname;
			details.CreateTime = history2.ActionTime;
			details.PersonId = corrApp.refPerson;
			tblPERSON person = timecardDB.tblPERSON.Where(t => t.Id == corrApp.refPerson).FirstOrDefault();
			if (person != null)
			{
				tblTREC_PROFILE trecProfile = DbHelper.GetTRecProfile((TIMECARDEntities)timecardDB, person, corrApp.BalanceDate.Date);
				if (trecProfile != null)
				{
					DateTime day = corrApp.BalanceDate.Date;
					tblSCHEDULE schedule = null;
					// For finished applications, one-day schedules such as those added by an
					// approved profile change are left out. The profile shown is then the one from
					// the newest longer schedule. Open applications use the newest schedule of any
					// length that covers the day.
					if (corrApp.Finished)
					{
						schedule = timecardDB.tblSCHEDULE.Where(t => t.refTRecProfile == trecProfile.Id
																&& t.eScheduleTask == (int)ScheduleTask.WORKING_PROFILE
																&& t.ValidFrom <= day
																&& (t.ValidTo == null || t.ValidTo.Value >= day)
																&& t.ValidFrom != t.ValidTo).OrderByDescending(t => t.Created).FirstOrDefault();
					}
					else
					{
						schedule = timecardDB.tblSCHEDULE.Where(t => t.refTRecProfile == trecProfile.Id
																&& t.eScheduleTask == (int)ScheduleTask.WORKING_PROFILE
																&& t.ValidFrom <= day
																&& (t.ValidTo == null || t.ValidTo.Value >= day)).OrderByDescending(t => t.Created).FirstOrDefault();
					}
					if (schedule != null)
					{
						tblWORKING_PROFILE workingProfile = schedule.tblWORKING_PROFILE.FirstOrDefault();
						if (workingProfile != null)
						{
							details.CurrentWorkingProfileId = workingProfile.Id;
						}
					}
				}
			}
			//----------------------------------------------------------------------------
			switch ((CorrAppType)details.CorrType)
			{
				case CorrAppType.Bookings:
					List<CorrAppBookingView> bookings = new List<CorrAppBookingView>();
					// Booking rows are mapped back to the client's codes. Types not listed keep
					// the default code 1.
					foreach (ltblCORRAPP_BOOKING corrAppBooking in corrApp.ltblCORRAPP_BOOKING)
					{
						string text = string.Empty;
						CorrAppBookingView correctionBooking = new CorrAppBookingView()
						{
							AbsenceId = corrAppBooking.refAbsence,
							AbsenceName = string.Empty,
							Begin = null,
							BookingId = corrAppBooking.refBooking,
							Bookingtime = corrAppBooking.BookingTime,
							BookingType = 1,
							ChangeType = corrAppBooking.eChangeType,
							ProjectId = null,
							WorkoperationId = null
						};
						string absenceName = string.Empty;
						if (corrAppBooking.refAbsence != null)
						{
							absenceName = timecardDB.tblABSENCE.Where(t => t.Id == corrAppBooking.refAbsence.Value).Select(t => t.Name).DefaultIfEmpty(string.Empty).FirstOrDefault();
						}
						switch ((BookingType)corrAppBooking.eType)
						{
							case BookingType.SingleClockingIn:
								correctionBooking.BookingType = 1;
								break;
							case BookingType.SingleClockingOut:
								correctionBooking.BookingType = 2;
								break;
							case BookingType.AbsenceEnding:
								correctionBooking.BookingType = 17;
								correctionBooking.AbsenceName = absenceName;
								break;
							case BookingType.AbsenceStarting:
								correctionBooking.BookingType = 9;
								correctionBooking.AbsenceName = absenceName;
								break;
							case BookingType.ProjectStarting:
								// A project row with Begin true is shown as a start (3); one with
								// Begin false or null is shown as an end (4).
								if(corrAppBooking.Begin != null && corrAppBooking.Begin.Value)
								{
									correctionBooking.BookingType = 3;
									correctionBooking.Begin = true;
								}
								else
								{
									correctionBooking.BookingType = 4;
									correctionBooking.Begin = false;
								}
								correctionBooking.ProjectId = corrAppBooking.refProject;
								correctionBooking.WorkoperationId = corrAppBooking.refWorkoperations;
								// The text becomes "Project: <name>, Workoperation: <name>
								// <description>". Each part appears only when its entity or the
								// description exists, and the result is trimmed.
								tblPROJECT project = timecardDB.tblPROJECT.Where(t => t.Id == correctionBooking.ProjectId).FirstOrDefault();
								if (project != null)
								{
									text = Timerecording.Timerecording.Project + ": " + project.Name;
								}
								tblWORK_OPERATIONS operation = timecardDB.tblWORK_OPERATIONS.Where(t => t.Id == correctionBooking.WorkoperationId).FirstOrDefault();
								if (operation != null)
								{
									if(text.Length > 0)
									{
										text += ", ";
									}
									text += Timerecording.Timerecording.Workoperation + ": " + operation.Name;
								}
								break;
						}
						if (text.Length > 0)
						{
							text += " ";
						}
						if (!string.IsNullOrEmpty(corrAppBooking.Description))
						{
							text += corrAppBooking.Description;
						}
						correctionBooking.Description = text.Trim();
						bookings.Add(correctionBooking);
					}
					details.CorrAppBookings = bookings.ToArray();
					break;

				case CorrAppType.Evaluation:
					ltblCORRAPP_EVALUATION evaluationRule = corrApp.ltblCORRAPP_EVALUATION.FirstOrDefault();
					if (evaluationRule != null)
					{
						// A null From shows as 00:00 and a null To as 24:00, so an open limit
						// reads as the edge of the day.
						details.From = "00:00";
						details.To = "24:00";
						if (evaluationRule.From != null)
						{
							details.From = evaluationRule.From.Value.ToString(@"hh\:mm");
						}
						if (evaluationRule.To != null)
						{
							details.To = evaluationRule.To.Value.ToString(@"hh\:mm");
						}
					}
					break;

				case CorrAppType.AZProfile:
					ltblCORRAPP_WORKING_PROFILE workingProfile = corrApp.ltblCORRAPP_WORKING_PROFILE.FirstOrDefault();
					if (workingProfile != null)
					{
						details.WorkingProfileId = workingProfile.refWorkingProfile;
						details.WorkingProfileName = workingProfile.tblWORKING_PROFILE.Name;
					}
					break;
			}
			List<CorrAppHistoryView> history = new List<CorrAppHistoryView>();
			// Each history entry carries the acting person's name, which stays empty when that
			// person no longer exists.
			foreach(tblCORRAPP_HISTORY h in corrApp.tblCORRAPP_HISTORY)
			{
				string name = string.Empty;
				tblPERSON personHist = timecardDB.tblPERSON.Where(t => t.Id == h.refPerson).FirstOrDefault();
				if(personHist!=null)
				{
					name = personHist.Firstname + " " + personHist.Surname;
				}
				CorrAppHistoryView view = new CorrAppHistoryView()
				{
					Id = h.Id,
					Name = name,
					ActionType = h.eActionType,
					ActionTime = h.ActionTime,
					Description = string.IsNullOrEmpty(h.Description) ? string.Empty : h.Description
				};
				history.Add(view);
			}
			details.CorrAppHistory = history.ToArray();
			return Content(JsonConvert.SerializeObject(details), "application/json");
		}

		/// <summary>
		/// Returns the project to preset for a person's day. IsCrossOver comes from the working
		/// profile of the newest schedule. ProjectId is filled only when project auto-end is off
		/// and the last project booking before the day was a start.
		/// </summary>
		[TcUserAuthorizationFilter(Function = Function.RAISE_BOOKINGTIMES_ALL, Operations = Operation.Read)]
		[HttpGet]
		//----------------------------------------------------------------------------
		public ActionResult GetLastProject(int Id, string date)
		{
			Webclient wc = HttpContext.Session["Webclient"] as Webclient;
			bool isSupervisor = wc.IsFunctionAllowed(Function.RAISE_BOOKINGTIMES_ALL, Operation.Leader);
			bool isRecordingAdmin = wc.IsFunctionAllowed(Function.RAISE_BOOKINGTIMES_ALL, Operation.RecordingAdmin);
			// The same person-access check as in CheckAvailableRequest; a person outside the
			// allowed set raises an exception.
			List<int> persons = DbHelper.GetAllowedPersons(timecardDB, isSupervisor, isRecordingAdmin, false);
			if (!persons.Contains(Id))
			{
				throw new Exception(Timerecording.Timerecording.ErrorViewingBookingData);
			}

			DateTime day = DateTime.Today;
			if (date != null)
			{
				day = DateTime.Parse(date);
			}

			LastProjectView selectedProject = new LastProjectView()
			{
				Id = Id,
				Date = day.Date,
				ProjectId = null,
				WorkoperationId = null,
				IsCrossOver = false
			};

			tblPERSON person = timecardDB.tblPERSON.Where(t => t.Id == Id).FirstOrDefault();
			if (person != null)
			{
				tblTREC_PROFILE trecProfile = DbHelper.GetTRecProfile((TIMECARDEntities)timecardDB, person, day.Date);
				if (trecProfile != null)
				{
					tblSCHEDULE schedule = DbHelper.GetLastCreatedSchedule((TIMECARDEntities)timecardDB, trecProfile.Id, day.Date, (int)ScheduleTask.WORKING_PROFILE);
					if (schedule != null)
					{
						tblWORKING_PROFILE workingProfile = schedule.tblWORKING_PROFILE.FirstOrDefault();
						if (workingProfile != null)
						{
							selectedProject.IsCrossOver = workingProfile.CrossOver;
						}
					}
				}
			}

			string keyAutoend = timecardDB.viewSettingsKeyname.Select(t => t.KeyPrjAutoend).First();
			// A missing setting row or a null value counts as true, so auto-end is assumed on and
			// no project is carried over.
			if (timecardDB.tblSETTINGS.Where(t => t.Key == keyAutoend).Select(t => t.BooleanValue).FirstOrDefault() ?? true)
			{
				return Content(JsonConvert.SerializeObject(selectedProject), "application/json");
			}
			//----------------------------------------------------------------------------
			tblBOOKING projectBooking = timecardDB.tblBOOKING.Where(t => t.refPerson == Id && t.eType == (int)BookingType.ProjectStarting && t.BookingTime < day.Date).OrderByDescending(t => t.BookingTime).FirstOrDefault();
			if (projectBooking == null)
			{
				return Content(JsonConvert.SerializeObject(selectedProject), "application/json");
			}
			tblPROJECT_BOOKING projectBooking2 = projectBooking.tblPROJECT_BOOKING.FirstOrDefault();
			if (projectBooking2 == null)
			{
				return Content(JsonConvert.SerializeObject(selectedProject), "application/json");
			}
			// If that booking ended a project, there is nothing to carry over.
			if (!projectBooking2.Begin)
			{
				return Content(JsonConvert.SerializeObject(selectedProject), "application/json");
			}
			selectedProject.ProjectId = projectBooking2.refProject;
			selectedProject.WorkoperationId = projectBooking2.refWorkOperations;
			//----------------------------------------------------------------------------
			return Content(JsonConvert.SerializeObject(selectedProject), "application/json");
		}

		[TcUserAuthorizationFilter(Function = Function.CORRAPP_WORKINGTIMES_ALL, Operations = Operation.Read)]
		//----------------------------------------------------------------------------
		public ActionResult GetCorrAppSettings()
		{
			// Reads the five correction-application flags; a missing row or a null value counts as
			// off.
			CorrAppSettingsView settings = new CorrAppSettingsView();

			// The settings are read while the disposable returned by the session Webclient's
			// CreateAgentCtx is in scope.
			using ((HttpContext.Session["Webclient"] as Webclient).CreateAgentCtx())
			{
				bool? corrApp = timecardDB.tblSETTINGS.Where(t => t.Key == "timecard.web.hascorrapp").Select(t => t.BooleanValue).FirstOrDefault();
				settings.HasCorrApp = corrApp.HasValue && corrApp.Value;
				bool? corrAppBookings = timecardDB.tblSETTINGS.Where(t => t.Key == "timecard.corrapp.bookings").Select(t => t.BooleanValue).FirstOrDefault();
				settings.HasCorrAppBookings = corrAppBookings.HasValue && corrAppBookings.Value;
				bool? corrAppEval = timecardDB.tblSETTINGS.Where(t => t.Key == "timecard.corrapp.eval").Select(t => t.BooleanValue).FirstOrDefault();
				settings.HasCorrAppEval = corrAppEval.HasValue && corrAppEval.Value;
				bool? corrAppPause = timecardDB.tblSETTINGS.Where(t => t.Key == "timecard.corrapp.pause").Select(t => t.BooleanValue).FirstOrDefault();
				settings.HasCorrAppPause = corrAppPause.HasValue && corrAppPause.Value;
				bool? corrAppAZProfil = timecardDB.tblSETTINGS.Where(t => t.Key == "timecard.corrapp.azprofil").Select(t => t.BooleanValue).FirstOrDefault();
				settings.HasCorrAppAZProfil = corrAppAZProfil.HasValue && corrAppAZProfil.Value;
			}
			return Content(JsonConvert.SerializeObject(settings), "application/json");
		}

	#endregion

	}
}
