using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using System.Web.Security;
using Common.Logging;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class HomeController : TcDbController
    {
        /// <summary>
        /// Ends a sign-in whose checks have passed: opens the user's connection and rights,
        /// issues the cookie, and goes on to the password change when the password was reset,
        /// else to the page asked for or the homepage.
        /// </summary>
        private ActionResult LoggingIn(Webclient webclient, string userName, string returnUrl)
        {
            webclient.InitDbConnection(userName, true);
            using (var ctx = webclient.CreatePublicCtx())
            {
                webclient.LoggedUserData = ctx.viewLOGINDATA.FirstOrDefault();
                webclient._password = null;
                FormsAuthentication.SetAuthCookie(userName, false);

                int personId = DbHelper.GetCurrentPersonId(ctx);
                if (personId > (int)CLASSIFIER.DEVICE && ctx.tblUSER.Any(t => t.refPerson == personId && t.PasswordReseted))
                    return Redirect(Url.Action("ChangePassword", "Home", new { sender = "1" }));
            }
            return Redirect(returnUrl == null || !Url.IsLocalUrl(returnUrl) ? Url.Action("Homepage", "Home") : returnUrl);
        }

        private static void ErrorLog(ILog log, string message, Exception ex)
        {
            log.Error(message, ex);
        }

        /// <summary>
        /// True when the person is absent today by a granted absence application.
        /// </summary>
        private bool HasAbsentDay(int personId)
        {
            DateTime today = DateTime.Today;
            return timecardDB.tblABSAPP.Any(t => t.refPerson == personId && t.Finished && t.Approved && t.Begin <= today && t.End >= today);
        }

        /// <summary>
        /// Writes the server's environment to the log after a sign-in.
        /// </summary>
        private void LogContext()
        {
            log.Info(m => m("Server {0}, {1}, CLR {2}, {3} MB", System.Environment.MachineName, System.Environment.OSVersion, System.Environment.Version, System.Environment.WorkingSet / (1024 * 1024)));
        }

        /// <summary>
        /// The persons the user stands in for today, to choose whom to act for.
        /// </summary>
        public ActionResult Deputy(string ReturnUrl)
        {
            int personId = DbHelper.GetCurrentPersonId(timecardDB);
            DateTime today = DateTime.Today;
            var represented = timecardDB.tblDEPUTY.Where(t => t.refPersonDeputy == personId && t.From <= today && t.To >= today).Select(t => t.refPerson);
            List<tblPERSON> persons = timecardDB.tblPERSON.Where(t => represented.Contains(t.Id)).OrderBy(t => t.Surname).ToList();
            ViewBag.ReturnUrl = ReturnUrl != null && Url.IsLocalUrl(ReturnUrl) ? ReturnUrl : Url.Action("Homepage", "Home");
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            return View(persons);
        }
    }
}
