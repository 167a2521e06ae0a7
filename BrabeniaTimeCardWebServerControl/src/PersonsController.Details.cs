using System.Threading.Tasks;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class PersonsController : TcDbController
    {
        /// <summary>
        /// The persons page under the address the menu links.
        /// </summary>
        public Task<ActionResult> Details(int? id)
        {
            return Index(id, null);
        }

        /// <summary>
        /// The details of a person as JSON, the values of a new person without an id.
        /// </summary>
        [HttpGet]
        public ActionResult GetDetails(int? Id)
        {
            return GetPersonDetailsIntern(Id);
        }
    }
}
