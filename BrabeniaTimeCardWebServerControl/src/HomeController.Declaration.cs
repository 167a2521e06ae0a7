using Common.Logging;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System.Data.SqlClient;
using System.Data.Entity.Core.Objects;
using System.Web;
using System.Web.Mvc;


namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class HomeController : TcDbController
    {
    }
}
