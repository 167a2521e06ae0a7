/*
 * Returns the person page view and a JSON list of access groups, which is always an empty array
 * because nothing is added to the list before it is serialized.
 */
using System.Collections.Generic;
using System.Web.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Models;

namespace Brabenia.TimeCard.WebServer.Controllers.ZuKo
{
    public class ACPersonController : TcDbController
    {
        public ActionResult Index()
        {
            return View();
        }

        [HttpGet]
        public ActionResult GetGroups()
        {
            var list = new List<ACAccessGroupView>();
            return Content(JsonConvert.SerializeObject(list), "application/json");
        }
    }
}
