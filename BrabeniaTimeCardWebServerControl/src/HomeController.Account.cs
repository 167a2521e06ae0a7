/*
 * Handles the account actions of the home controller: showing the password change page, changing
 * the password, choosing whom the user acts as deputy for, logging out and showing a
 * missing-rights page. The JSON actions return a serialized ErrorResultView whose Code is 0 on
 * success and a distinct number for each rejection. SetDeputy and both Logout actions work on the
 * Webclient object kept in Session["Webclient"]. SetDeputy stores the chosen deputy on that
 * object, and Logout resets its login state before the session is cleared, abandoned and signed
 * out of forms authentication.
 */
using Newtonsoft.Json;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Home;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Models;
using System;
using System.Data.Entity;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using System.Web.WebPages;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class HomeController : TcDbController
    {
        #region Views
        /// <summary>
        ///     Password Change
        /// </summary>
        public ActionResult ChangePassword(int? reset)
        {
            ViewBag.PageName = Home.Home.ChangePassword;
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            // A lifted comparison with null is false, so a missing reset parameter or a value of 0
            // or below means the page is not in reset mode.
            ViewBag.IsReset = reset > 0;
            // Finds the settings row whose Key equals the strong-password key name in the first
            // row of viewSettingsKeyname. If there is no such row or its BooleanValue is null, the
            // password rule defaults to on.
            ViewBag.UsePasswordrule = timecardDB.tblSETTINGS.AsNoTracking().Where(t => t.Key == timecardDB.viewSettingsKeyname.FirstOrDefault().KeyRequireStrongPassword).Select(t => t.BooleanValue).FirstOrDefault() ?? true;
            return View("ChangePassword");
        }

        #endregion Views

        #region Main Actions
        [HttpPost]
        public ActionResult SetPassword(string newPassword)
        {
            // Starts as the success result; each rejecting branch overwrites Code and Text before
            // returning early.
            var result = new ErrorResultView
            {
                Code = 0,
                Text = Home.Home.PasswordChanged
            };
            // A null or empty password is rejected with code 11 before any database access.
            if (string.IsNullOrEmpty(newPassword))
            {
                result.Code = 11;
                result.Text = Home.Home.ErrorPassword;
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }
            var userId = DbHelper.GetCurrentPersonId(timecardDB);
            // A locked user gets code 88, and the stored procedure below is not called.
            if (DbHelper.IsUserLocked(timecardDB, userId))
            {
                result.Code = 88;
                result.Text = Home.Home.ErrorUserLocked;
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }
            // The password change itself is done by this stored procedure for the resolved person
            // id.
            timecardDB.uspChangeUserPwd(userId, newPassword);
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [HttpGet]
        public ActionResult SetDeputy(int IdDeputy)
        {
            var result = new ErrorResultView
            {
                Code = 0,
                Text = Home.Home.DeputySet
            };
            var context = timecardDB;
            int CurrentPerson = -1;
            tblUSER currentTimecardUser = null;

            Webclient client = (Session["Webclient"] as Webclient);
            string username = client._timeCardUsername;

            // When the session holds no TimeCard user name, it is derived from the login name
            // according to the login mode. NoLDAP, LDAP and unknown modes match tblUSER.UserName.
            // Domain, 2FA and EntraUser modes match DomainUserName. EntraAdopt and EntraRegister
            // match EntraUserName. When a row is found, its UserName is used.
            if (username.IsEmpty())
            {
                switch (client._loginMode)
                {
                    case (int)DbMgr.LoginType.NoLDAPUser:
                    case (int)DbMgr.LoginType.LDAPUser:
                        if (!client._LoginUsername.IsEmpty())
                        {
                            currentTimecardUser = context.tblUSER.Where(t => t.UserName == client._LoginUsername).FirstOrDefault();
                            if (currentTimecardUser != null)
                            {
                                username = currentTimecardUser.UserName;
                            }
                        }
                        break;

                    case (int)DbMgr.LoginType.DomainUser:
                    case (int)DbMgr.LoginType.No2FA:
                    case (int)DbMgr.LoginType.With2FA:
                    case (int)DbMgr.LoginType.EntraUser:
                        if (!client._LoginUsername.IsEmpty())
                        {
                            currentTimecardUser = context.tblUSER.Where(t => t.DomainUserName == client._LoginUsername).FirstOrDefault();
                            if (currentTimecardUser != null)
                            {
                                username = currentTimecardUser.UserName;
                            }
                        }
                        break;

                    case (int)DbMgr.LoginType.EntraAdopt:
                    case (int)DbMgr.LoginType.EntraRegister:
                        if (!client._LoginUsername.IsEmpty())
                        {
                            currentTimecardUser = context.tblUSER.Where(t => t.EntraUserName == client._LoginUsername).FirstOrDefault();
                            if (currentTimecardUser != null)
                            {
                                username = currentTimecardUser.UserName;
                            }
                        }
                        break;

                    default:
                        if (!client._LoginUsername.IsEmpty())
                        {
                            currentTimecardUser = context.tblUSER.Where(t => t.UserName == client._LoginUsername).FirstOrDefault();
                            if (currentTimecardUser != null)
                            {
                                username = currentTimecardUser.UserName;
                            }
                        }
                        break;
                }
            }

            // Resolves the user by UserName to get the person id. If no user matches,
            // CurrentPerson stays -1, and the deputy query uses that value.
            currentTimecardUser = context.tblUSER.Where(t => t.UserName == username).FirstOrDefault();
            if (currentTimecardUser != null)
            {
                CurrentPerson = currentTimecardUser.refPerson;
            }

            // The deputy row must name the current person as deputy for IdDeputy, and today must
            // fall within From and To inclusive. For example, a row running From the 1st To the
            // 10th still qualifies on the 10th.
            var deputy = context.tblDEPUTY.Where(t => t.refPersonDeputy == CurrentPerson && t.refPerson == IdDeputy && t.From <= DateTime.Today && t.To >= DateTime.Today).FirstOrDefault();
            if (deputy == null)
            {
                result.Code = 10;
                result.Text = Home.Home.ErrorDeputyRole;
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // A deputy limited to absent days is refused with code 11 when HasAbsentDay reports
            // false for the represented person.
            if (deputy.OnlyAbsentDays && !HasAbsentDay(deputy.refPerson))
            {
                result.Code = 11;
                result.Text = Home.Home.ErrorDeputyAbsentDays;
                return Content(JsonConvert.SerializeObject(result), "application/json");
            }

            // The deputy is stored on the session client only after both checks pass, and its id
            // is returned in the result.
            client.setDeputy(IdDeputy);
            result.Id = IdDeputy;
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [HttpPost]
        public ActionResult Logout()
        {
            // Resets the client's database connection, validation flag, password, user names and
            // elevation before the session itself is discarded.
            Webclient client = (Session["Webclient"] as Webclient);
            client.InitDbConnection(null, null, null);
            client._isValidated = false;
            if (client._password != null)
            {
                client._password = null;
            }

            client._timeCardUsername = null;
            client._LoginUsername = null;
            client.Elevated = false;

            // Clear empties the session items at once, Abandon ends the session, and SignOut
            // removes the forms authentication ticket. The user is then sent to the Login action.
            Session.Clear();
            Session.Abandon();
            FormsAuthentication.SignOut();
            return RedirectToAction("Login", "Home");
        }

        /// <summary>
        /// This is the GET variant; the unused nullable parameter only gives it a signature
        /// distinct from the POST overload. Besides the same reset, it also expires the
        /// authentication cookies.
        /// </summary>
        [HttpGet]
        public ActionResult Logout(int? dummy)
        {
            Webclient client = (Session["Webclient"] as Webclient);
            client.InitDbConnection(null, null, null);
            client.InitDbConnection(null, null, null);
            client._isValidated = false;
            if (client._password != null)
            {
                client._password = null;
            }

            client._timeCardUsername = null;
            client._LoginUsername = null;
            client.Elevated = false;

            // Both cookies are scoped to the request host and given an expiry one day in the past,
            // which makes the browser delete them. Their value is replaced with "disabled".
            var cookieUri = Request.Url;
            var winAuthCookie = new HttpCookie("tCWinAuthData")
            {
                Domain = cookieUri.Host,
                Value = "disabled",
                Expires = DateTime.Now.AddDays(-1),
            };
            Response.Cookies.Add(winAuthCookie);

            var entraAuthCookie = new HttpCookie("tCEntraAuthData")
            {
                Domain = cookieUri.Host,
                Value = "disabled",
                Expires = DateTime.Now.AddDays(-1),
            };
            Response.Cookies.Add(entraAuthCookie);

            Session.Clear();
            Session.Abandon();
            FormsAuthentication.SignOut();
            return RedirectToAction("Login", "Home");
        }
        #endregion

        #region Other Actions

        /// <summary>
        ///     Display Missing Rights Page
        /// </summary>
        public ActionResult MissingRights(string function, string operation)
        {
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            // Null or empty inputs are turned into an empty string, so the view always receives a
            // non-null Function and Operation.
            if (string.IsNullOrEmpty(function))
            {
                ViewBag.Function = string.Empty;
            }
            else
            {
                ViewBag.Function = function;
            }

            if (string.IsNullOrEmpty(operation))
            {
                ViewBag.Operation = string.Empty;
            }
            else
            {
                ViewBag.Operation = operation;
            }
            return View("MissingRights");
        }
        #endregion
    }
}
