using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class ApplicationMessageController : TcDbController
    {
        // GET: ApplicationMessage
        [TcUserAuthorizationFilter(Function = Function.ApplicationMessage, Operations = Operation.Read | Operation.Write, Order = 0)]
        public ActionResult Index()
        {
            ViewBag.PageName = "Meldungen";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            return View();
        }

        // GET: ApplicationMessage/GetApplicationMessages
        [TcUserAuthorizationFilter(Function = Function.ApplicationMessage, Operations = Operation.Read, Order = 0)]
        [HttpGet]
        public ActionResult GetApplicationMessages(DataSourceLoadOptions loadOptions, bool showNew, bool showRead, bool showDone, bool showInformations, bool showWarnings, bool showErrors)
        {
            List<ApplicationMessageView> list = new List<ApplicationMessageView>();
            list = (from message in timecardDB.tblAPPLICATIONMESSAGE
                    where
                    (
                        (showNew && message.eState == (int)ApplicationMessageState.statNew)
                        || (showRead && message.eState == (int)ApplicationMessageState.statRead)
                        || (showDone && message.eState == (int)ApplicationMessageState.statDone)
                    )
                    &&
                    (
                        (showInformations && message.eType == (int)ApplicationMessageType.typInformation)
                        || (showWarnings && message.eType == (int)ApplicationMessageType.typWarning)
                        || (showErrors && message.eType == (int)ApplicationMessageType.typError)
                    )
                    select new ApplicationMessageView
                    {
                        Id = (message.eState == (int)ApplicationMessageState.statDone ? -message.Id : message.Id),
                        Date = message.Date,
                        Text = message.Text,
                        Subject = message.Subject,
                        Typ = message.eType,
                        Status = message.eState,
                        StatusDate = message.StateDate,
                        StatusPerson = message.tblPERSON.Firstname + " " + message.tblPERSON.Surname
                    } into x
                    select x).ToList();

            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(list, loadOptions)), "application/json");
        }

        // GET: ApplicationMessage/SetRead
        [TcUserAuthorizationFilter(Function = Function.ApplicationMessage, Operations = Operation.Write, Order = 0)]
        [HttpGet]
        public ActionResult SetRead(int Id)
        {
            ErrorResultView errorResult = new ErrorResultView() { Code = 0, Text = "Die Meldung wurde auf gelesen gesetzt." };

            tblAPPLICATIONMESSAGE message = timecardDB.tblAPPLICATIONMESSAGE.Find(Id);
            if (message == null)
            {
                errorResult.Code = 2;
                errorResult.Text = "Zu ändernde Meldung existiert nicht mehr.";
            }
            else
            {
                if (message.eState == (int)ApplicationMessageState.statNew)
                {
                    message.eState = (int)ApplicationMessageState.statRead;
                    DbHelper.SaveChanges(timecardDB, errorResult, "Fehler beim Aktualisieren der Meldung", true);
                }
                else
                {
                    errorResult.Code = 1;
                    errorResult.Text = "Die Meldung wurde bereits gelesen.";
                }
            }
            return Content(JsonConvert.SerializeObject(errorResult), "application/json");
        }

        // GET: ApplicationMessage/SetReadAll
        [TcUserAuthorizationFilter(Function = Function.ApplicationMessage, Operations = Operation.Write, Order = 0)]
        [HttpGet]
        public ActionResult SetReadAll()
        {
            ErrorResultView errorResult = new ErrorResultView() { Code = 0, Text = "Die Meldung wurde auf gelesen gesetzt." };

            List<tblAPPLICATIONMESSAGE> list = (from t in timecardDB.tblAPPLICATIONMESSAGE where t.eState == (int)ApplicationMessageState.statNew select t).ToList();
            foreach (tblAPPLICATIONMESSAGE m in list)
            {
                m.eState = (int)ApplicationMessageState.statRead;
            }

            DbHelper.SaveChanges(timecardDB, errorResult, "Fehler beim Aktualisieren der Meldungen", true);

            return Content(JsonConvert.SerializeObject(errorResult), "application/json");
        }

        // GET: ApplicationMessage/SetDone
        [TcUserAuthorizationFilter(Function = Function.ApplicationMessage, Operations = Operation.Write, Order = 0)]
        [HttpGet]
        public ActionResult SetDone(int Id)
        {
            ErrorResultView errorResult = new ErrorResultView() { Code = 0, Text = "Die Meldung wurde auf erledigt gesetzt." };

            tblAPPLICATIONMESSAGE message = timecardDB.tblAPPLICATIONMESSAGE.Find(Id);
            if (message == null)
            {
                errorResult.Code = 1;
                errorResult.Text = "Zu ändernde Meldung existiert nicht mehr.";
            }
            else
            {
                message.eState = (int)ApplicationMessageState.statDone;
                message.StateDate = DateTime.Now;
                message.refStatePerson = DbHelper.GetCurrentPersonId(timecardDB);
                DbHelper.SaveChanges(timecardDB, errorResult, "Fehler beim Aktualisieren der Meldung", true);
            }
            return Content(JsonConvert.SerializeObject(errorResult), "application/json");
        }

        // GET: ApplicationMessage/SetDoneAll
        [TcUserAuthorizationFilter(Function = Function.ApplicationMessage, Operations = Operation.Write, Order = 0)]
        [HttpGet]
        public ActionResult SetDoneAll()
        {
            ErrorResultView errorResult = new ErrorResultView() { Code = 0, Text = "Die Meldung wurde auf gelesen gesetzt." };

            int currentPersonId = DbHelper.GetCurrentPersonId(timecardDB);
            List<tblAPPLICATIONMESSAGE> list = (from t in timecardDB.tblAPPLICATIONMESSAGE where t.eState != (int)ApplicationMessageState.statDone && t.eType != (int)ApplicationMessageType.typInformation select t).ToList();
            foreach (tblAPPLICATIONMESSAGE m in list)
            {
                m.eState = (int)ApplicationMessageState.statDone;
                m.StateDate = DateTime.Now;
                m.refStatePerson = currentPersonId;
            }

            DbHelper.SaveChanges(timecardDB, errorResult, "Fehler beim Aktualisieren der Meldungen", true);

            return Content(JsonConvert.SerializeObject(errorResult), "application/json");
        }

        // GET: ApplicationMessage/GetMessagesCounter
        [HttpGet]
        public ActionResult GetMessagesCounter()
        {
            int currentPersonId = DbHelper.GetCurrentPersonId(timecardDB);

            MessagesView m = new MessagesView()
            {
                NumberOfApplicationMessages = 0,
                NumberOfPersonMessages = 0
            };

            Webclient currentUser = HttpContext.Session["Webclient"] as Webclient;

            bool fManage = currentUser.IsFunctionAllowed(Function.ApplicationMessage, Operation.All);

            if (fManage)
            {
                m.NumberOfApplicationMessages = timecardDB.tblAPPLICATIONMESSAGE.Count(t => t.eState == (int)ApplicationMessageState.statNew);
            }

            if (fManage || currentUser.IsFunctionAllowed(Function.ApplicationMessage, Operation.Read))
            {
                m.NumberOfPersonMessages = timecardDB.tblPERSONMESSAGE.Count(t => t.ReadDate == null && t.refPerson == currentPersonId);
            }

            return Content(JsonConvert.SerializeObject(m), "application/json");
        }
    }
}
