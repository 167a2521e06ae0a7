/*
 * Returns JSON lookup data for the absence-application screens. This covers a person's supervisors
 * and the supervisor grid, which merges absence and correction applications. It also returns a
 * person's private e-mail, the holiday-account unit, the calculated-time text, the joined history
 * comments and the persons selectable in the create dialog. Several actions read the session's
 * Webclient rights and pass them to DbHelper.GetAllowedPersons before querying timecardDB. Every
 * action writes its result with JsonConvert as application/json content. Grid endpoints pass their
 * in-memory lists through DataSourceLoader.Load, so the client's loadOptions do the paging,
 * sorting and filtering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using Newtonsoft.Json;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class AbsenceApplicationController : TcDbController
    {
        #region Public supervisor methods

        [TcUserAuthorizationFilter(Function = Function.AbsenceApplications, Operations = Operation.Read, Order = 0)]
        [HttpGet]
        public ActionResult GetSupervisors(int id)
        {
            List<SupervisorView> supervisor = new List<SupervisorView>();

            List<fctGetAllSupervisorsForPersonWithNames_Result> supervisorList = timecardDB.fctGetAllSupervisorsForPersonWithNames(id).OrderBy(supperior => supperior.queueNo).ToList();
            // Select with an index numbers the supervisors after sorting, and that position
            // becomes SupervisorView.Id instead of a database key. For example, supervisors with
            // queueNo 2, 1 and 3 get Ids 0, 1 and 2 in queue order 1, 2, 3. A null queueNo is sent
            // as 0.
            foreach (var supervisorResult in supervisorList.Select((value, i) => new { i, value }))
            {
                supervisor.Add(new SupervisorView()
                {
                    Id = supervisorResult.i,
                    Name = supervisorResult.value.SupervisorFirstname + " " + supervisorResult.value.SupervisorSurname,
                    Queue = supervisorResult.value.queueNo ?? 0
                });
            }
            return Content(JsonConvert.SerializeObject(supervisor), "application/json");
        }
        #endregion 
        /// <summary>
        /// Fills the caller-owned queue list instead of returning a new one. It returns true only
        /// when at least one supervisor record was found, and false with an empty queue when the
        /// person does not exist. isGlobalValidation becomes true if any matched supervisor record
        /// has GlobalValidation set.
        /// </summary>
        private static bool IsCorrAppSupervisorOf(TIMECARDEntities entity, int personId, int supervisorId, List<byte> queue, out bool isGlobalValidation)
        {
            // Clearing first means a reused list never keeps entries from an earlier call, even on
            // the early false return.
            queue.Clear();
            isGlobalValidation = false;
            var person = entity.tblPERSON
                .AsNoTracking()
                .Where(t => t.Id == personId)
                .FirstOrDefault();
            if (person == null)
            {
                return false;
            }
            // The profile valid today is used, and when there is none, 0 is passed to the stored
            // procedure as the profile id.
            var profile = DbHelper.GetTRecProfile(entity, person, DateTime.Today);
            int trecProfileId = 0;
            if (profile != null)
            {
                trecProfileId = profile.Id;
            }
            // ToList reads the whole stored-procedure result before the inner tblSUPERVISOR query
            // runs, so its reader is closed by then.
            foreach (var supervisor_id in entity.uspGetSupervisorFrom(supervisorId, trecProfileId, personId, true).ToList())
            {
                foreach (var supervisor in entity.tblSUPERVISOR.Where(t => t.Id == supervisor_id.Value))
                {
                    // Only the remainder modulo 3 is stored, so a ValidationQueueNo of 4 is added
                    // as 1 and 5 as 2.
                    queue.Add((byte)(supervisor.ValidationQueueNo % 3));
                    isGlobalValidation = isGlobalValidation || supervisor.GlobalValidation;
                }
            }
            return queue.Any();
        }

        #region Supervisor Grid methods

        [TcUserAuthorizationFilter(Function = Function.AbsenceApplications, Operations = Operation.Read, Order = 0)]
        public ActionResult GetAbsAppToDisplay(DataSourceLoadOptions loadOptions, DateTime dayStart)
        {
            var webClient = HttpContext.Session["Webclient"] as Webclient;
            bool isSuper = webClient.IsFunctionAllowed((Function)FunctionConst.AbsAppSupervisor, Operation.Read);
            List<int> allowedPersons = new List<int>();
            // Only users with read rights on AbsAppSupervisor get an allowed-persons list; for
            // everyone else the view queries receive an empty list.
            if (isSuper)
            {
                bool allowEdits = webClient.IsFunctionAllowed((Function)FunctionConst.AbsAppSupervisor, Operation.Write);
                bool allowDelete = webClient.IsFunctionAllowed((Function)FunctionConst.AbsAppSupervisor, Operation.Delete);
                allowedPersons = DbHelper.GetAllowedPersons(timecardDB, allowEdits, allowDelete, false);
            }

            var supervisorId = DbHelper.GetCurrentPersonId(timecardDB);
            var overview = new List<AbsenceApplicationView>();
            List<AbsenceApplicationView> absAppsToDisplay = AbsenceApplicationView.GetAbsAppsToDisplay(timecardDB, supervisorId, allowedPersons, false, dayStart.Date).ToList();
            // Starting at int.MaxValue keeps the first application from being taken for a
            // duplicate. Because the list is sorted by AppId, duplicates are adjacent, and only
            // the first of each run is kept: AppIds 5, 5, 7 become 5, 7.
            int lastAppId = int.MaxValue;
            foreach (var c in absAppsToDisplay.OrderBy(t => t.AppId))
            {
                // Remove duplicates, if i am global supervisor and my questionee uses my user slot as subsitute
                if (lastAppId != c.AppId)
                {
                    overview.Add(c);
                }
                lastAppId = c.AppId;
            }

            // Correction applications are appended after the absence applications, sorted in
            // descending order. lastAppId is reset so the last absence AppId cannot suppress a
            // correction that has the same number.
            List<AbsenceApplicationView> correctApps = AbsenceApplicationView.GetCorrApplicationToDisplay(timecardDB, supervisorId, allowedPersons, false, dayStart.Date).ToList();
            lastAppId = int.MaxValue;
            foreach (var c in correctApps.OrderByDescending(t => t.AppId))
            {
                // Remove duplicates, if i am global supervisor and my questionee uses my user slot as subsitute
                if (lastAppId != c.AppId)
                {
                    overview.Add(c);
                }
                lastAppId = c.AppId;
            }

            // Paging, sorting and filtering apply to the combined list in memory, not to the
            // database queries.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(overview, loadOptions)), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.AbsenceApplications, Operations = Operation.Read, Order = 0)]
        public ActionResult GetPersonEmailById(int personId)
        {
            string email = "";
            // The join keeps only the person's private address type. FirstOrDefault yields null
            // when the person has none, which is serialized as JSON null instead of an empty
            // string.
            var query = timecardDB.tblPERSON.Join(timecardDB.tblEMAIL, persons => persons.Id, mail => mail.refPerson, (persons, mail) => new { persons, mail }).Where(h => (h.persons.Id == personId && (h.mail.eMailAddressType == (int)EMailAddressType.ePrivate))).Select(h => h.mail.Email);
            if (query != null)
            {
                email = query.FirstOrDefault();
            }
            return Content(JsonConvert.SerializeObject(email), "application/json");
        }

        public ActionResult IsHolidayInHours(int personId)
        {
            // Only the first row of the stored procedure is used; with no rows the default value
            // is serialized.
            var ret =  timecardDB.uspHasHolidayAccountInHours(personId).FirstOrDefault();
           return Content(JsonConvert.SerializeObject(ret), "application/json");
        }

        public ActionResult GetCalcTime(int absAppId)
        {            
            // This tells GetCalcTimeText whether the id exists in the view of all absence
            // applications, including unfinished ones.
            var isAbsApp = timecardDB.viewABSAPP_ALL_WITH_NOT_FINISHED.Where(t => t.Id == absAppId).Any();
            var calcTimeText = AbsenceApplicationView.GetCalcTimeText(timecardDB, absAppId, isAbsApp);
            // The text travels in an ErrorResultView with Code 0 so the client can read it like
            // other results.
            var errorResult = new ErrorResultView() { Code = 0, Text = calcTimeText, Id = absAppId };
            return Content(JsonConvert.SerializeObject(errorResult), "application/json");
        }

        public ActionResult GetComment(int absAppId)
        {
            // History rows are read in Id order, so their descriptions are joined with "; " in
            // that order.
            List<tblABSAPP_HISTORY> Comments = timecardDB.tblABSAPP_HISTORY.Where(t => t.refAbsApp == absAppId).OrderBy(t => t.Id).ToList();
            string CommentText = string.Empty;
            int iCount = Comments.Count();
            if (iCount > 0)
            {
                foreach (tblABSAPP_HISTORY absapp_comment in Comments)
                {
                    // Skip empty values
                    if (!string.IsNullOrEmpty(absapp_comment.Description))
                    {
                        if (CommentText.Length > 0)
                        {
                            CommentText += "; ";
                        }
                        CommentText += absapp_comment.Description;
                        // Add authors only if more than one comment
                        // because the ultimative comment has always plausible to be the questionee's comment
                        if (iCount > 1) 
                        {
                            var person = absapp_comment.tblPERSON;
                            if (person != null)
                            {
                                CommentText += " (";
                                if (!string.IsNullOrEmpty(person.Title))
                                {
                                    CommentText += person.Title + " ";
                                }
                                CommentText += person.Firstname + " " + person.Surname + ")";
                            }
                            else
                            {
                                CommentText += "(unbekannte Person)";
                            }
                        }
                    }
                }
            }
            var errorResult = new ErrorResultView() { Code = 0, Text = CommentText, Id = absAppId };
            return Content(JsonConvert.SerializeObject(errorResult), "application/json");
        }
        #endregion
        #region Create and change dialog

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.AbsenceApplications, Operations = Operation.Read, Order = 0)]
        public ActionResult GetPersons(DataSourceLoadOptions loadOptions)
        {
            // The current user is excluded from the selectable persons.
            var userId = DbHelper.GetCurrentPersonId(timecardDB);
            var webClient = HttpContext.Session["Webclient"] as Webclient;
            bool allowEdits = webClient.IsFunctionAllowed((Function)FunctionConst.AbsenceApplications, Operation.Write);
            bool allowDelete = webClient.IsFunctionAllowed((Function)FunctionConst.AbsenceApplications, Operation.Delete);
            var allowedPersons = DbHelper.GetAllowedPersons(timecardDB, allowEdits, allowDelete, false);
            var persons = new List<PersonView>();

            foreach (var id in allowedPersons.Where(i => i != userId))
            {
                var department = "-";
                // Each allowed person is loaded with a separate query.
                var p = timecardDB.tblPERSON.First(t => t.Id == id);

                var employee = p.tblEMPLOYEE.FirstOrDefault();
                // Only persons whose first employee record uses the employee license are listed. A
                // termination date strictly before today skips the person, so someone terminating
                // today still appears.
                if (employee != null && (employee.UseEmployeeLicense == true))
                {
                    //check termination date
                    if (employee.DateOfTermination.HasValue)
                    {
                        if (employee.DateOfTermination.Value < DateTime.Today) continue;
                    }

                    // A department group in which the person is not a leader supplies the name,
                    // and the last such group enumerated wins. Without one, the department stays
                    // "-".
                    foreach (var pg in p.ltblPERSON_GROUPS)
                    {
                        if (pg.tblGROUP.Department && !pg.Leader)
                        {
                            department = pg.tblGROUP.Name;
                        }
                    }

                    // Name puts the surname first, and a missing PersonalNo becomes 0.
                    var pv = new PersonView()
                    {
                        Id = p.Id,
                        PersonNo = p.PersonalNo ?? 0,
                        PersonNoString = DbHelper.GetPersonalNoString(timecardDB, p.Id),
                        Firstname = p.Firstname,
                        Lastname = p.Surname,
                        Name = p.Surname + " " + p.Firstname,
                        Department = department
                    };
                    persons.Add(pv);
                }
            }
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(persons, loadOptions)), "application/json");
        }
        #endregion
    }
}
