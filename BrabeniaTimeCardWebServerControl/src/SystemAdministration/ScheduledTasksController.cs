/*
 * Serves the admin page for scheduled system tasks and the JSON endpoints its grid calls. Index
 * sets up the view with page titles and insert/update/delete flags from the session's Webclient.
 * The read endpoints load each tblSCHEDULED_TASK row and attach at most one mail, person-related,
 * report and system sub-task, each looked up by refSCHEDULED_TASK. Deletion refuses tasks flagged
 * as not user-alterable. Every action needs the ScheduledTasks function with the operation named
 * in its filter.
 */
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models.SystemAdministration;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers.SystemAdministration
{
    /// <summary>
    /// Class-level authorization applies to every action; each action's TcUserAuthorizationFilter
    /// then checks the specific operation.
    /// </summary>
    [BrabeniaAuthorize]
    public class ScheduledTasksController : TcDbController
    {
        [TcUserAuthorizationFilter(Function = Function.ScheduledTasks, Operations = Operation.Read)]
        public ActionResult Index()
        {
            ViewBag.PageName = "Automatische Systemaufgaben";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

            // The Webclient stored in session at login answers per-operation permission checks;
            // the three flags let the view show only the edit actions this user may perform.
            var webclient = HttpContext.Session["Webclient"] as Webclient;

            ViewBag.IsInsertAllowed = webclient.IsFunctionAllowed(Function.ScheduledTasks, Operation.Insert);
            ViewBag.IsUpdateAllowed = webclient.IsFunctionAllowed(Function.ScheduledTasks, Operation.Update);
            ViewBag.IsDeleteAllowed = webclient.IsFunctionAllowed(Function.ScheduledTasks, Operation.Delete);

            return View();
        }

        [TcUserAuthorizationFilter(Function = Function.ScheduledTasks, Operations = Operation.Read)]
        public ActionResult GetScheduledTasks(DataSourceLoadOptions loadOptions)
        {
            // All tasks are materialized first, then four lookups run per task, so a table of n
            // tasks costs 1 + 4n queries.
            var scheduledTasks = timecardDB.tblSCHEDULED_TASK.ToList();
            List<ScheduledTasksView> tasks = new List<ScheduledTasksView>();
            foreach (var task in scheduledTasks)
            {
                // FirstOrDefault keeps only the first matching sub-row of each kind, and a missing
                // one becomes a null property on the view model.
                var mail = timecardDB.tblSCHEDULED_MAIL.FirstOrDefault(x=>x.refSCHEDULED_TASK == task.Id);
                var person = timecardDB.tblPERSON_RELATED_TASK.FirstOrDefault(x => x.refSCHEDULED_TASK == task.Id);
                var report = timecardDB.tblSCHEDULED_REPORT.FirstOrDefault(x => x.refSCHEDULED_TASK == task.Id);
                var system = timecardDB.tblSCHEDULED_SYS_TASK.FirstOrDefault(x => x.refSCHEDULED_TASK == task.Id);

                // The report's display name comes from its tblREPORT_XTRA_STORAGE navigation
                // property, read while building the view model.
                tasks.Add(new ScheduledTasksView(task)
                {
                    MailTask = mail == null ? null : new ScheduledMail(mail),
                    PersonRelatedTask = person == null ? null : new PersonRelatedTask(person),
                    ReportTask = report == null ? null : new ScheduledReport(report, report.tblREPORT_XTRA_STORAGE.Name),
                    SystemTask = system == null ? null : new ScheduledSystemTask(system)
                });
            }

            // DataSourceLoader applies the grid's paging, sorting and filtering to the in-memory
            // list, not in SQL.
            var result = DataSourceLoader.Load(tasks, loadOptions);

            // Newtonsoft serializes the load result and the raw JSON is returned as content.
            return Content(JsonConvert.SerializeObject(result), "application/json");

        }

        [TcUserAuthorizationFilter(Function = Function.ScheduledTasks, Operations = Operation.Read)]
        public ActionResult GetScheduledTasksDetails(int id)
        {
            // An unknown id leaves details null, so the response body is the JSON literal null.
            var scheduledTask = timecardDB.tblSCHEDULED_TASK.FirstOrDefault(x=>x.Id == id);
            
            ScheduledTasksView details = null;

            if(scheduledTask != null)
            {
                var mail = timecardDB.tblSCHEDULED_MAIL.FirstOrDefault(x => x.refSCHEDULED_TASK == scheduledTask.Id);
                var person = timecardDB.tblPERSON_RELATED_TASK.FirstOrDefault(x => x.refSCHEDULED_TASK == scheduledTask.Id);
                var report = timecardDB.tblSCHEDULED_REPORT.FirstOrDefault(x => x.refSCHEDULED_TASK == scheduledTask.Id);
                var system = timecardDB.tblSCHEDULED_SYS_TASK.FirstOrDefault(x => x.refSCHEDULED_TASK == scheduledTask.Id);

                details = new ScheduledTasksView(scheduledTask)
                {
                    MailTask = mail == null ? null : new ScheduledMail(mail),
                    PersonRelatedTask = person == null ? null : new PersonRelatedTask(person),
                    ReportTask = report == null ? null : new ScheduledReport(report, report.tblREPORT_XTRA_STORAGE.Name),
                    SystemTask = system == null ? null : new ScheduledSystemTask(system)
                };
            }

            return Content(JsonConvert.SerializeObject(details), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Function.ScheduledTasks, Operations = Operation.Delete)]
        public ActionResult DeleteScheduledTask(int id)
        {
            var scheduledTask = timecardDB.tblSCHEDULED_TASK.FirstOrDefault(x => x.Id == id);
            // Tasks with UserAlterAllowed false are rejected with an exception whose message says
            // other features depend on them.
            if (!scheduledTask.UserAlterAllowed)
                throw new Exception("Diese Aufgabe kann von ihnen nicht verändert werde, da Sie für die Funktion von verschiedenen Features wichtig ist.");
            
            timecardDB.tblSCHEDULED_TASK.Remove(scheduledTask);
            // The variable is cleared after Remove, so after SaveChanges the response body is JSON
            // null.
            scheduledTask = null;
            timecardDB.SaveChanges();

            return Content(JsonConvert.SerializeObject(scheduledTask), "application/json");
        }
    }
}
