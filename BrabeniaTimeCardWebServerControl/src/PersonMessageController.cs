/*
 * Serves the signed-in person's postbox: a page, a grid data source of their messages filtered by
 * read state, and actions that mark one or all messages read. Every query is limited to the
 * current person id from DbHelper, so a message of another person behaves as missing. The update
 * actions answer with an ErrorResultView whose Code starts at 0 with a success text.
 */
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using PersonMessages = Brabenia.TimeCard.PersonMessage.PersonMessage;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    [BrabeniaAuthorize]
    public class PersonMessageController : TcDbController
    {
        #region methods

        /// <summary>
        /// The page requires both Read and Update rights, while each data action below checks only
        /// the one it uses.
        /// </summary>
        [TcUserAuthorizationFilter(Function = Security.Function.Postbox, Operations = Security.Operation.Read | Security.Operation.Update)]
        public ActionResult Index()
        {
            ViewBag.PageName = PersonMessages.PostboxHeader;
            ViewBag.Name = Data.Models.DbHelper.GetCurrentPersonName(base.timecardDB);
            return View();
        }

        [TcUserAuthorizationFilter(Function = Security.Function.Postbox, Operations = Security.Operation.Read)]
        [HttpGet]
        public ActionResult GetPersonMessages(DataSourceLoadOptions loadOptions, bool showNew, bool showRead)
        {
            var output = new List<PersonMessageView>();
            int personId = Data.Models.DbHelper.GetCurrentPersonId(base.timecardDB);
            // AsEnumerable loads all of the person's messages, and the read-state filter then runs
            // in memory.
            var messages = base.timecardDB.tblPERSONMESSAGE.Where(t => t.refPerson == personId).AsEnumerable();
            foreach (tblPERSONMESSAGE msg in messages)
            {
                // A message passes if it is unread and showNew is set, or read and showRead is
                // set. With both flags false the list is empty.
                if (showNew && !msg.ReadDate.HasValue) { }
                else if (showRead && msg.ReadDate.HasValue) { }
                else continue;
                var u = new PersonMessageView { Id = msg.Id, Date = msg.Date, Subject = msg.Subject, Text = msg.Text, IsRead = msg.ReadDate.HasValue, DateRead = msg.ReadDate };
                output.Add(u);
            }
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(output, loadOptions)), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Security.Function.Postbox, Operations = Security.Operation.Update)]
        [HttpGet]
        public ActionResult SetRead(int Id)
        {
            var statusResult = new ErrorResultView { Code = 0, Text = PersonMessages.MessageSetRead };
            int personId = Data.Models.DbHelper.GetCurrentPersonId(base.timecardDB);
            // Matching on refPerson as well as Id means that an id belonging to another person
            // gives the not-existing result.
            var messages = base.timecardDB.tblPERSONMESSAGE.Where(t => t.refPerson == personId && t.Id == Id).FirstOrDefault();

            // Result codes: 2 when not found, 1 when already read, otherwise 0. An already-read
            // message keeps its first ReadDate.
            if (messages == null)
            {
                statusResult.Code = 2;
                statusResult.Text = PersonMessages.ErrorMessageNotExisting;
            }
            else if (!messages.ReadDate.HasValue)
            {
                messages.ReadDate = System.DateTime.Now;
                // The status object and the update error text are handed to DbHelper.SaveChanges
                // along with the pending change.
                Data.Models.DbHelper.SaveChanges(base.timecardDB, statusResult, PersonMessages.ErrorUpdateMessage, true);
            }
            else
            {
                statusResult.Code = 1;
                statusResult.Text = PersonMessages.ErrorMessageAlreadyRead;
            }
            
            return Content(JsonConvert.SerializeObject(statusResult), "application/json");
        }

        [TcUserAuthorizationFilter(Function = Security.Function.Postbox, Operations = Security.Operation.Update)]
        [HttpGet]
        public ActionResult SetReadAll()
        {
            var statusResult = new ErrorResultView { Code = 0, Text = PersonMessages.AllMessagesSetRead };
            int personId = Data.Models.DbHelper.GetCurrentPersonId(base.timecardDB);
            // Only unread messages are loaded, so the ReadDate of already-read ones is not
            // overwritten. With none found, SaveChanges is still called and the success text is
            // returned.
            var messages = base.timecardDB.tblPERSONMESSAGE.Where(t => t.refPerson == personId && t.ReadDate == null).ToList();
            // DateTime.Now is read once per message, so the timestamps set in one call can differ
            // slightly.
            foreach (tblPERSONMESSAGE msg in messages) msg.ReadDate =  System.DateTime.Now;
            Data.Models.DbHelper.SaveChanges(base.timecardDB, statusResult, PersonMessages.ErrorUpdateMessage, true);
            return Content(JsonConvert.SerializeObject(statusResult), "application/json");
        }
        #endregion
    }
}
