/*
 * Serves the web endpoints for the absence application workflow: listing persons who can receive
 * messages, and creating, changing, cancelling, deleting, approving, rejecting, modifying and
 * undoing applications. Each action gathers context from the request, the session Webclient or the
 * current person id, and hands the real work to AbsenceApplicationDetailsView, which returns an
 * ErrorResultView. A non-zero Code is logged. In most actions a zero Code makes the action send
 * NotifyClientsAsync for the tblABSAPP and tblBOOKING types with the affected person id. Approve
 * and reject also recompute daily balances for the affected person from the detail's Begin up to a
 * configured number of days past today. Every action returns its result as JSON text serialized
 * with Newtonsoft rather than the MVC Json helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.AbsenceApplication;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// The controller class for everything concerning absence application handling.
    /// </summary>
    public partial class AbsenceApplicationController : TcDbController
    {
        /// <summary>
        /// Returns all persons possible for absence applications.
        /// </summary>
        /// <param name="loadOptions"></param>
        /// <returns>
        /// JSON that consist of Person informations.
        /// </returns>
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.MESSAGE_EMAIL, Operations = Operation.READ, Order = 0)]
        public ActionResult GetPersonsForMessageList(DataSourceLoadOptions loadOptions)
        {
            // Inner join of persons to their e-mail rows, keeping only rows with eMailAddressType
            // 1 and a non-null address; a person with several such rows appears once per row, and
            // a person with none is left out.
            List<PersonView> lstPersonView =
                (
                    from person in timecardDB.tblPERSON
                    join mail in timecardDB.tblEMAIL on person.Id equals mail.refPerson
                    where mail.Email != null && mail.eMailAddressType == 1
                    orderby person.Surname
                    select new PersonView
                    {
                        // The display name is built as surname, comma, space, first name, and the
                        // list is ordered by surname only.
                        Id = person.Id,
                        Name = person.Surname + ", " + person.Firstname
                    }
                ).ToList();

            // DataSourceLoader applies the client grid's paging, sorting and filtering options to
            // the already materialized list, so the whole filtered person set is loaded before
            // those options take effect.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(lstPersonView, loadOptions)), "application/json");
        }

        /// <summary>
        /// Creates a new AbsenceApplication.
        /// </summary>
        /// <param name="absenceDetails">The details for an absence application.</param>
        /// <returns>
        /// Zero on success and an error code and text otherwise.
        /// </returns>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.MESSAGE_EMAIL, Operations = Operation.READ, Order = 0)]
        public ActionResult CreateAbsApp(AbsenceApplicationDetailsView absenceDetails)
        {
            // The session Webclient holds the caller's rights; its two flags widen the set of
            // persons the caller may create applications for.
            Webclient wc = Session["Webclient"] as Webclient;
            bool allPersons = wc.IsFunctionAllowed(Function.MESSAGE_EMAIL, Operation.ALL_PERSONS);
            bool withSubordinates = wc.IsFunctionAllowed(Function.MESSAGE_EMAIL, Operation.SUBORDINATES);
            // The allowed-person list is built before validation but is only checked at the end,
            // as the last of the six guards below.
            List<int> allowedPersons = DbHelper.GetAllowedPersons(timecardDB, allPersons, withSubordinates, false);

            // Stays the default result until a guard fails; each guard fills Code and Text and
            // returns at once, so only the first failing check is reported.
            ErrorResultView errorResultView = new ErrorResultView();

            // Loaded without change tracking because the person is only read here, for validation
            // and for the notification id.
            tblPERSON personData =
                timecardDB.tblPERSON.AsNoTracking()
                    .Where(t => t.Id == absenceDetails.PersonId)
                    .FirstOrDefault();

            // Guards run in a fixed order with codes 11 to 16: person exists, has an employee row,
            // uses an employee license, From is not before RecordingBegin, has a supervisor at
            // From, and is in the caller's allowed list. For example, a person with no employee
            // row whom the caller may not edit gets 12, never 16.
            if (personData == null)
            {
                errorResultView.Code = 11;
                errorResultView.Text = AbsenceApplication.AbsenceApplication.PersonNotFound;
                return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
            }

            // Only the first employee row of the person is checked for license and recording
            // begin.
            tblEMPLOYEE employeeData = personData.tblEMPLOYEE.FirstOrDefault();

            if (employeeData == null)
            {
                errorResultView.Code = 12;
                errorResultView.Text = AbsenceApplication.AbsenceApplication.ErrorNotEmployee;
                return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
            }

            if (employeeData.UseEmployeeLicense == false)
            {
                errorResultView.Code = 13;
                errorResultView.Text = AbsenceApplication.AbsenceApplication.ErrorNoLicense;
                return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
            }

            // A From equal to RecordingBegin passes; only a From strictly earlier than
            // RecordingBegin gives code 14.
            if (employeeData.RecordingBegin > absenceDetails.From)
            {
                errorResultView.Code = 14;
                errorResultView.Text = AbsenceApplication.AbsenceApplication.ErrorBeforeRecordingBegin;
                return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
            }

            // The supervisor check is evaluated at the application's start date, not today.
            if (DbHelper.HasNoSupervisor(timecardDB, personData, absenceDetails.From))
            {
                errorResultView.Code = 15;
                errorResultView.Text = AbsenceApplication.AbsenceApplication.ErrorNoSupervisor;
                return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
            }

            if (allowedPersons.Contains(absenceDetails.PersonId) == false)
            {
                errorResultView.Code = 16;
                errorResultView.Text = AbsenceApplication.AbsenceApplication.ErrorCreateRights;
                return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
            }

            // The result from the details view replaces the default, so its Code decides between
            // logging and client notification.
            errorResultView = absenceDetails.CreateAbsApp(timecardDB);

            if (errorResultView.Code != 0)
                log.Error(errorResultView.Text);
            else
            {
                // Each tuple pairs a type name with a person id, telling connected clients which
                // kind of data for which person to refresh; the same pattern repeats in the other
                // actions.
                List<Tuple<string, int>> clientObjects = new List<Tuple<string, int>>();
                clientObjects.Add(new Tuple<string, int>(typeof(tblABSAPP).ToString(), personData.Id));
                clientObjects.Add(new Tuple<string, int>(typeof(tblBOOKING).ToString(), personData.Id));
                timecardDB.NotifyClientsAsync(clientObjects);
            }

            return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
        }

        /// <summary>
        /// Creates a change absenceApplication.
        /// </summary>
        /// <param name="absenceDetails">The details for an absence application change.</param>
        /// <returns>
        /// Zero on success and an error code and text otherwise.
        /// </returns>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.MESSAGE_EMAIL, Operations = Operation.READ, Order = 0)]
        public ActionResult CreateChangeAbsApp(AbsenceApplicationDetailsView absenceDetails)
        {
            // The acting person is taken from the current login, not from the posted details, and
            // is passed on as the one who requests the change.
            int currentPersonId = DbHelper.GetCurrentPersonId(timecardDB);

            // AbsenceId and HalfDay come from the same posted object but are passed as separate
            // arguments.
            ErrorResultView errorResultView = absenceDetails.CreateChangeAbsApp(timecardDB, currentPersonId, absenceDetails.AbsenceId, absenceDetails.HalfDay);

            if (errorResultView.Code != 0)
                log.Error(errorResultView.Text);
            else
            {
                List<Tuple<string, int>> clientObjects = new List<Tuple<string, int>>();
                clientObjects.Add(new Tuple<string, int>(typeof(tblABSAPP).ToString(), absenceDetails.PersonId));
                clientObjects.Add(new Tuple<string, int>(typeof(tblBOOKING).ToString(), absenceDetails.PersonId));
                timecardDB.NotifyClientsAsync(clientObjects);
            }

            return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
        }

        /// <summary>
        /// Creates a cancle absenceApplication.
        /// </summary>
        /// <param name="id">Id of the tblABSAPP object that must be cancled.</param>
        /// <param name="description">Reason for cancling</param>
        /// <returns>
        /// Zero on success and an error code and text otherwise.
        /// </returns>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.MESSAGE_EMAIL, Operations = Operation.READ, Order = 0)]
        public ActionResult CreateCancelAbsApp(int id, int personId, string description)
        {
            ErrorResultView errorResultView = new ErrorResultView();

            // The license flag comes from viewEMPLOYEE; DefaultIfEmpty(false) turns a person with
            // no employee row into an unlicensed one instead of making First() throw. The code
            // returned here is 12, which CreateAbsApp uses for a missing employee row.
            if (timecardDB.viewEMPLOYEE.Where(t => t.pID == personId).Select(t => t.UseEmployeeLicense).DefaultIfEmpty(false).First() == false)
            {
                errorResultView.Code = 12;
                errorResultView.Text = AbsenceApplication.AbsenceApplication.ErrorNoLicense;
                return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
            }

            int currentPersonId = DbHelper.GetCurrentPersonId(timecardDB);

            // Cancellation works on the application id plus the acting person and reason; the
            // posted personId is used only for the license check and the notifications.
            errorResultView = AbsenceApplicationDetailsView.CreateCancelAbsApp(timecardDB, id, currentPersonId, description);

            if (errorResultView.Code != 0)
                log.Error(errorResultView.Text);
            else
            {
                List<Tuple<string, int>> clientObjects = new List<Tuple<string, int>>();
                // Clients are notified with the personId from the request, not with a value read
                // back from the cancelled application.
                clientObjects.Add(new Tuple<string, int>(typeof(tblABSAPP).ToString(), personId));
                clientObjects.Add(new Tuple<string, int>(typeof(tblBOOKING).ToString(), personId));
                timecardDB.NotifyClientsAsync(clientObjects);
            }

            return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
        }

        /// <summary>
        /// Delete the selected approved absence application.
        /// </summary>
        /// <param name="id"></param>
        /// <returns>
        /// Zero on success and an error code and text otherwise.
        /// </returns>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.MESSAGE_EMAIL, Operations = Operation.DELETE, Order = 0)]
        public ActionResult DeleteAbsApp(int id)
        {
            ErrorResultView errorResultView;
            int personId;
            // DeleteAbsApp reports the owner of the deleted application through personId, which is
            // the only source of the person id for the notifications below.
            errorResultView = AbsenceApplicationDetailsView.DeleteAbsApp(timecardDB, id, out personId);

            if (errorResultView.Code != 0)
                log.Error(errorResultView.Text);
            else
            {
                List<Tuple<string, int>> clientObjects = new List<Tuple<string, int>>();
                clientObjects.Add(new Tuple<string, int>(typeof(tblBOOKING).ToString(), personId));
                clientObjects.Add(new Tuple<string, int>(typeof(tblABSAPP).ToString(), personId));
                timecardDB.NotifyClientsAsync(clientObjects);
            }

            return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
        }

        /// <summary>
        /// Approve selected absence application
        /// </summary>
        /// <param name="id"></param>
        /// <returns>
        /// Zero on success and an error code and text otherwise.
        /// </returns>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.MESSAGE_EMAIL, Operations = Operation.APPROVE, Order = 0)]
        public ActionResult ApproveAbsApp(int id, string description)
        {
            Webclient wc = Session["Webclient"] as Webclient;
            // Approval scope is read from the MESSAGE_ALL_PERSONS function with the APPROVE
            // operation, while the filter above checks MESSAGE_EMAIL; the flag is passed on so
            // ApproveAbsApp can decide how far the approver may act.
            bool allPersons = wc.IsFunctionAllowed(Function.MESSAGE_ALL_PERSONS, Operation.APPROVE);

            ErrorResultView errorResultView;
            errorResultView = AbsenceApplicationDetailsView.ApproveAbsApp(timecardDB, id, allPersons, description);

            if (errorResultView.Code != 0)
                log.Error(errorResultView.Text);

            // The id is looked up as a tblABSAPP_DETAILS key, and the person comes from the
            // detail's parent tblABSAPP.refPerson.
            var newworkFlow = timecardDB.tblABSAPP_DETAILS.Where(t => t.Id == id).FirstOrDefault();
            if (newworkFlow != null)
            {
                // The number of future days is read from the settings row whose key matches
                // KeyBalanceFuture from the first viewSettingsKeyname row; a missing row or a null
                // IntValue gives 30. With IntValue 14, balances are recalculated from the detail's
                // Begin through today plus 14 days.
                int noOfDays = timecardDB.tblSETTINGS.Where(sett => sett.Key.Equals(timecardDB.viewSettingsKeyname.FirstOrDefault().KeyBalanceFuture)).Select(t => t.IntValue).FirstOrDefault() ?? 30;

                // The stored procedure recalculates balances before clients are notified, so a
                // refresh triggered by the notification sees the new balances.
                timecardDB.uspCalculateDailyBalance(newworkFlow.tblABSAPP.refPerson, newworkFlow.Begin, DateTime.Today.AddDays(noOfDays), false);
                List<Tuple<string, int>> clientObjects = new List<Tuple<string, int>>();
                clientObjects.Add(new Tuple<string, int>(typeof(tblABSAPP).ToString(), newworkFlow.tblABSAPP.refPerson));
                clientObjects.Add(new Tuple<string, int>(typeof(tblBOOKING).ToString(), newworkFlow.tblABSAPP.refPerson));
                timecardDB.NotifyClientsAsync(clientObjects);
            }

            return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
        }

        /// <summary>
        /// Reject selected absence application
        /// </summary>
        /// <param name="id"></param>
        /// <returns>
        /// Zero on success and an error code and text otherwise.
        /// </returns>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.MESSAGE_EMAIL, Operations = Operation.APPROVE, Order = 0)]
        public ActionResult RejectAbsApp(int id, string description)
        {
            Webclient wc = Session["Webclient"] as Webclient;
            bool allPersons = wc.IsFunctionAllowed(Function.MESSAGE_ALL_PERSONS, Operation.APPROVE);

            ErrorResultView errorResultView;
            // Initialized only to satisfy the declaration; RejectAbsApp always assigns it through
            // the out parameter.
            int personId = 0;

            errorResultView = AbsenceApplicationDetailsView.RejectAbsApp(timecardDB, id, allPersons, description, out personId);

            if (errorResultView.Code != 0)
                log.Error(errorResultView.Text);
            else
            {
                // Unlike approval, the balance recalculation here runs only after a successful
                // rejection and only if the detail row still exists.
                var newworkFlow = timecardDB.tblABSAPP_DETAILS.Where(t => t.Id == id).FirstOrDefault();
                if (newworkFlow != null)
                {
                    // Same future-days rule as in ApproveAbsApp: the KeyBalanceFuture setting, or
                    // 30 when it is absent or null.
                    int noOfDays = timecardDB.tblSETTINGS.Where(sett => sett.Key.Equals(timecardDB.viewSettingsKeyname.FirstOrDefault().KeyBalanceFuture)).Select(t => t.IntValue).FirstOrDefault() ?? 30;

                    timecardDB.uspCalculateDailyBalance(newworkFlow.tblABSAPP.refPerson, newworkFlow.Begin, DateTime.Today.AddDays(noOfDays), false);
                }
                // Notifications are sent on success even when the detail row is not found, using
                // the person id returned by RejectAbsApp.
                List<Tuple<string, int>> clientObjects = new List<Tuple<string, int>>();
                clientObjects.Add(new Tuple<string, int>(typeof(tblABSAPP).ToString(), personId));
                clientObjects.Add(new Tuple<string, int>(typeof(tblBOOKING).ToString(), personId));
                timecardDB.NotifyClientsAsync(clientObjects);
            }
            return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
        }

        /// <summary>
        /// Modifiy selected approved absence application
        /// </summary>
        /// <param name="absenceDetails"></param>
        /// <returns>
        /// Zero on success and an error code and text otherwise.
        /// </returns>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.MESSAGE_EMAIL, Operations = Operation.EDIT, Order = 0)]
        public ActionResult ModifyAbsApp(AbsenceApplicationDetailsView absenceDetails)
        {
            ErrorResultView errorResultView = new ErrorResultView();

            // Same license check as in CreateCancelAbsApp: a person without an employee row counts
            // as unlicensed and gets code 12.
            if (timecardDB.viewEMPLOYEE.Where(t => t.pID == absenceDetails.PersonId).Select(t => t.UseEmployeeLicense).DefaultIfEmpty(false).First() == false)
            {
                errorResultView.Code = 12;
                errorResultView.Text = AbsenceApplication.AbsenceApplication.ErrorNoLicense;
                return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
            }

            // The current login is recorded as the person making the modification.
            int currentPersonId = DbHelper.GetCurrentPersonId(timecardDB);

            // Modification targets an approved application identified by AbsenceId; the HalfDay
            // flag is passed separately from the details object.
            errorResultView = absenceDetails.ModifyAbsApp(timecardDB, currentPersonId, absenceDetails.AbsenceId, absenceDetails.HalfDay);

            if (errorResultView.Code != 0)
                log.Error(errorResultView.Text);
            else
            {
                List<Tuple<string, int>> clientObjects = new List<Tuple<string, int>>();
                clientObjects.Add(new Tuple<string, int>(typeof(tblABSAPP).ToString(), absenceDetails.PersonId));
                clientObjects.Add(new Tuple<string, int>(typeof(tblBOOKING).ToString(), absenceDetails.PersonId));
                timecardDB.NotifyClientsAsync(clientObjects);
            }

            return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
        }

        /// <summary>
        /// Undo the details (doing only when initial absence has been changed).
        /// </summary>
        /// <param name="detailsId"></param>
        /// <returns>
        /// Zero on success and an error code and text otherwise.
        /// </returns>
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.MESSAGE_EMAIL, Operations = Operation.EDIT, Order = 0)]
        public ActionResult UndoAbsApp(int detailsId)
        {
            // Undo works on a detail id, not on an application id; the owning person is returned
            // through the out parameter for the notifications.
            int currentPersonId = DbHelper.GetCurrentPersonId(timecardDB);

            ErrorResultView errorResultView;
            int personId;
            // Only personId from UndoAbsApp is used for notifying clients, so a failed undo sends
            // no notification.
            errorResultView = AbsenceApplicationDetailsView.UndoAbsApp(timecardDB, detailsId, currentPersonId, out personId);

            if (errorResultView.Code != 0)
                log.Error(errorResultView.Text);
            else
            {
                List<Tuple<string, int>> clientObjects = new List<Tuple<string, int>>();
                clientObjects.Add(new Tuple<string, int>(typeof(tblABSAPP).ToString(), personId));
                clientObjects.Add(new Tuple<string, int>(typeof(tblBOOKING).ToString(), personId));
                timecardDB.NotifyClientsAsync(clientObjects);
            }

            return Content(JsonConvert.SerializeObject(errorResultView), "application/json");
        }
    }
}
