using Common.Logging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.DbMgr.Entities;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Library;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System.Data.SqlClient;
using System.Data.Entity.Core.Objects;
using System.Web;
using System.Web.Mvc;
using Webclient;
using Webclient.Models;


namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class HomeController : TcDbController
    {
    }
}
