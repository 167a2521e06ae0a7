/*
 * Sign-in is handled by two anonymous MVC actions that both depend on the Webclient kept in
 * Session["Webclient"]. LoginAPI takes a user name plus either a password or a token and
 * authenticates through that Webclient, writing the names and password into it. It answers on
 * every return path with a JSON ErrorResultView whose numeric Code tells the client the outcome: 0
 * is success, 1 is success with a required password change, and other codes are failures. Login
 * reads the login-mode settings and either redirects the browser to Windows or Microsoft Entra ID
 * authentication or renders the login page.
 */
using Newtonsoft.Json;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Home;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;


using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    using Home = Brabenia.TimeCard.Home.Home;

    /// <summary>
    /// Controller for handling requests for the home-page
    /// </summary>
    public partial class HomeController : TcDbController
    {

        /// <summary>
        /// Login API
        /// </summary>
        /// <param name="user">Username</param>
        /// <param name="password">Password</param>
        /// <param name="token">Token</param>
        /// <returns></returns>
        [HttpPost]
        [AllowAnonymous]
        [BrabeniaUserAgentFilter]
        [ValidateInput(false)]
        public ActionResult LoginAPI(string user, string password, string token)
        {
            // Code 0 with empty text is only the starting value. Each exit overwrites both fields
            // before the same object is serialized as the response.
            ErrorResultView error = new ErrorResultView()
            {
                Code = 0,
                Text = String.Empty
            };

            // This check runs before the session check, so a request without a user name gets code
            // 10 even when no session exists.
            if (String.IsNullOrEmpty(user))
            {
                error.Code = 10;
                error.Text = Home.UsernameMissing;
                return Content(JsonConvert.SerializeObject(error), "application/json");
            }

            // The Webclient carries the connection credentials and login state for this session.
            // Without it nothing can be authenticated, so the call ends with code 11.
            Webclient wcSession = Session["Webclient"] as Webclient;
            if (wcSession == null)
            {
                error.Code = 11;
                error.Text = Home.ErrorSessionManagement;
                return Content(JsonConvert.SerializeObject(error), "application/json");
            }

            try
            {
                // Any existing forms-authentication cookie is cleared first, so a failed attempt
                // leaves the caller signed out rather than still signed in as an earlier user.
                FormsAuthentication.SignOut();

                // This context has no user identity and is used here only for the token path's
                // user lookup. It is disposed before the public context below is opened.
                using (ContextTIMECARD db = wcSession.CreateNoUserCtx())
                {
                    // Either credential is enough. When both are sent, the password wins because
                    // its branch is tested first.
                    if (string.IsNullOrEmpty(password) && string.IsNullOrEmpty(token))
                    {
                        error.Code = 12;
                        error.Text = Home.PasswordMissing;
                        return Content(JsonConvert.SerializeObject(error), "application/json");
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(password))
                        {
                            // In the four LDAP modes the session receives the mapped TimeCard user
                            // name, the typed login name and the password, so isLDAPPasswordRight
                            // can check them. A false result is raised as
                            // InvalidPasswordException, which the catch below turns into code 21.
                            UserLoginData userLoginData = GetUserLoginData(user, wcSession);
                            if (userLoginData.LoginMode == LoginModes.W2KLDAP_local || userLoginData.LoginMode == LoginModes.W2KLDAP_domain ||
                                userLoginData.LoginMode == LoginModes.ADFSLDAP_local || userLoginData.LoginMode == LoginModes.ADFSLDAP_domain)
                            {
                                wcSession._timeCardUsername = userLoginData.TimeCardUsername;
                                wcSession._LoginUsername = user;
                                wcSession._password = password;
                                if (!isLDAPPasswordRight(wcSession))
                                {
                                    throw new InvalidPasswordException();
                                }
                            }
                            else
                            {
                                // In every other mode the typed name serves as both names, and
                                // InitDbConnection gets the password with no token. Exceptions it
                                // throws are mapped to codes by the catch blocks below.
                                wcSession._timeCardUsername = user;
                                wcSession._LoginUsername = user;
                                wcSession.InitDbConnection(user, password, null);
                            }

                        }
                        else if (!string.IsNullOrEmpty(token))
                        {
                            // For token login the given name is matched against EntraUserName and
                            // swapped for the stored UserName. When no row matches, code 27 is
                            // returned before any connection attempt.
                            string userLogin = db.tblUSER.Where(t => t.EntraUserName == user).Select(t => t.UserName).FirstOrDefault();
                            if(string.IsNullOrEmpty(userLogin))
                            {
                                error.Code = 27;
                                error.Text = Home.UserUnknown;
                                return Content(JsonConvert.SerializeObject(error), "application/json");
                            }
                            // From here on, user holds the internal user name, so the TOTP lookup,
                            // the auth cookie and the log lines all use it.
                            user = userLogin;
                            wcSession._timeCardUsername = user;
                            wcSession._LoginUsername = user;
                            wcSession.InitDbConnection(user, string.Empty, token);
                        }
                    }
                }

                using (CtxTcPublic dbPublic = wcSession.CreatePublicCtx())
                {
                    // The TOTP check reads through the public context of the session that was just
                    // initialised.
                    var dbSetting = dbPublic.tblUSER.Where(t => t.UserName == user).FirstOrDefault();
                    if (dbSetting != null)
                    {
                        var tblUserTOTP = dbSetting.tblUSER_TOTP.FirstOrDefault();
                        // This endpoint takes no second factor, so a user with a required,
                        // non-empty TOTP secret is refused with code 14. The stored password is
                        // cleared, and no auth cookie has been issued yet.
                        if (tblUserTOTP != null && !string.IsNullOrEmpty(tblUserTOTP.Secret) && tblUserTOTP.Required)
                        {
                            wcSession._password = null;
                            error.Code = 14;
                            error.Text = Home.LoginTOTPNotSupported;
                            return Content(JsonConvert.SerializeObject(error), "application/json");
                        }
                    }

                    // The login data is loaded and the password removed from the session before
                    // the cookie is issued. Passing false to SetAuthCookie makes it a session
                    // cookie rather than a persistent one.
                    wcSession.LoggedUserData = dbPublic.viewLOGINDATA.FirstOrDefault();
                    wcSession._password = null;
                    FormsAuthentication.SetAuthCookie(user, false);

                    try
                    {
                        // Only users who may assign report definitions and have a non-blank
                        // TimeCard user name register the report storage extension, and that
                        // registration is global. If this throws, code 13 is returned, although
                        // the auth cookie has already been set by then.
                        if (wcSession.IsFunctionAllowed(Function.ReportDefinition, Operation.Assign) && !String.IsNullOrWhiteSpace(wcSession._timeCardUsername))
                        {
                            // Hock of report design storage for the ReportDesigner Saving. Ensure user rights . 
                            DevExpress.XtraReports.Web.Extensions.ReportStorageWebExtension.RegisterExtensionGlobal(new ReportDesigner.TimeCardReportStorageWebExtension(wcSession._timeCardUsername));
                        }
                    }
                    catch (Exception ex)
                    {
                        error.Code = 13;
                        error.Text = Home.ErrorReportStorage;
                        return Content(JsonConvert.SerializeObject(error), "application/json");
                    }

                    // Every request header is logged, with multiple values joined by ", ". For
                    // example, two Accept values a and b are written as "a, b".
                    HttpBrowserCapabilitiesBase userAgent = Request.Browser;
                    foreach (var header in Request.Headers)
                    {
                        string[] headerValues = Request.Headers.GetValues(header.ToString());

                        string values = string.Empty;
                        foreach (var value in headerValues)
                        {
                            if (values.Length > 0)
                            {
                                values += ", ";
                            }
                            values += value;
                        }

                        // Cookie and Authorization values are replaced by *** so that session
                        // cookies and credentials are not written to the log.
                        if (string.Equals(header.ToString(), "Cookie", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(header.ToString(), "Authorization", StringComparison.OrdinalIgnoreCase))
                        {
                            values = "***";
                        }

                        log.Info(m => m("Header: " + header.ToString() + ": " + values));
                    }
                    log.Info(m => m("UserAgent: " + Request.UserAgent));                    

                    log.Info(m => m("Browser: " + userAgent.Browser));
                    log.Info(m => m("Version: " + userAgent.Version));

                    // The person id is read through the public context of the logged-in session
                    // and appears in the login log line.
                    int personId = DbHelper.GetCurrentPersonId(dbPublic);
                    log.Info(m => m($">>>>> Login of user {user} Id: {personId} via API"));

                    // This check applies only to password logins with ids above CLASSIFIER.DEVICE.
                    // A local account flagged PasswordReseted that has no Entra or domain name
                    // gets code 1. The login still counts as successful, but the client is told to
                    // change the password. Token logins skip the check.
                    if (personId > (int)CLASSIFIER.DEVICE && !string.IsNullOrEmpty(password))
                    {
                        tblUSER userCheck = dbPublic.tblUSER.AsNoTracking().Where(t => t.refPerson == personId).FirstOrDefault();
                        if (userCheck != null && userCheck.PasswordReseted && userCheck.EntraUserName == null && userCheck.DomainUserName == null)
                        {
                            error.Code = 1;
                            error.Text = "Login OK, Password reset required";
                            return Content(JsonConvert.SerializeObject(error), "application/json");
                        }
                    }

                    // Reaching this point means authentication, the TOTP check and report storage
                    // registration all passed.
                    error.Code = 0;
                    error.Text = "Login OK";
                    return Content(JsonConvert.SerializeObject(error), "application/json");
                }
            }
            catch (InvalidTokenException)
            {
                // Each known login exception has its own code from 20 to 25. Anything not matched
                // lands in the final catch as code 26.
                error.Code = 20;
                error.Text = Home.LoginTokenInvalid;
                return Content(JsonConvert.SerializeObject(error), "application/json");
            }
            catch (InvalidPasswordException)
            {
                error.Code = 21;
                error.Text = Home.PasswordWrong;
                return Content(JsonConvert.SerializeObject(error), "application/json");
            }
            catch (InvalidUserException)
            {
                error.Code = 22;
                error.Text = Home.UserUnknown;
                return Content(JsonConvert.SerializeObject(error), "application/json");
            }
            catch (LoginLockedException)
            {
                error.Code = 23;
                error.Text = Home.LoginInvalidCount;
                return Content(JsonConvert.SerializeObject(error), "application/json");
            }
            catch (LoginDateRangeException)
            {
                error.Code = 24;
                error.Text = Home.UserAccountExpired;
                return Content(JsonConvert.SerializeObject(error), "application/json");
            }
            catch (LoginException)
            {
                error.Code = 25;
                error.Text = Home.LoginFailed;
                return Content(JsonConvert.SerializeObject(error), "application/json");
            }
            catch (Exception)
            {
                // Any other failure, such as a database error during the lookups above, returns
                // code 26 and a try-later message.
                error.Code = 26;
                error.Text = Home.LoginTryLater;
                return Content(JsonConvert.SerializeObject(error), "application/json");
            }
        }
        /// <summary>
        /// Login 
        /// </summary>
        /// <param name="returnUrl">Page URL</param>
        /// <returns></returns>
        [AllowAnonymous]
        [BrabeniaUserAgentFilter]
        public ActionResult Login(string returnUrl)
        {
            // Port 4448 is the fallback for the Windows authentication URL when no port setting
            // with an integer value is stored.
            int winAuthPort = 4448;
            bool doWinAuth = false;
            bool doEntraAuth = false;
            string errorMessage = String.Empty;

            // When no Webclient is present, the error is logged and the plain login page is shown
            // with that message.
            Webclient wcSession = Session["Webclient"] as Webclient;
            if (wcSession == null)
            {
                log.Error(Home.ErrorSessionManagement);
                errorMessage = Home.ErrorSessionManagement;
            }
            else
            {
                using (ContextTIMECARD db = wcSession.CreateNoUserCtx())
                {
                    // Setting keys come by name from viewSettingsKeyname, and their values are
                    // read from tblSETTINGS or through uspGetSettings.
                    var keyLoginMode = db.viewSettingsKeyname.FirstOrDefault().KeyLoginMode;
                    var iLoginMode = db.tblSETTINGS.Where(t => t.Key == keyLoginMode).Select(t => t.IntValue).FirstOrDefault();

                    var keyWinAuth = db.viewSettingsKeyname.FirstOrDefault().KeyWinAuthActive;
                    var bWinAuth = db.tblSETTINGS.Where(t => t.Key == keyWinAuth).Select(t => t.BooleanValue).FirstOrDefault();
                                       
                    // Windows authentication applies only when the login mode is NTAuthentication
                    // and the flag is true. A null flag counts as off.
                    if (iLoginMode == (int)LoginModes.NTAuthentication && bWinAuth == true)
                    {
                        doWinAuth = (bool)bWinAuth;

                        var winAuthPortSetting = db.uspGetSettings(db.viewSettingsKeyname.FirstOrDefault().KeyWinAuthPort);
                        var firstSetting = winAuthPortSetting.FirstOrDefault();
                        if (firstSetting != null)
                        {
                            if (firstSetting.IntValue != null)
                            {
                                winAuthPort = (int)firstSetting.IntValue;
                            }
                        }
                        
                        string WinAuthURL = string.Empty;
                        Uri uri = Request.Url;
                        WinAuthURL = uri.Scheme + "://" + uri.Host + ":" + winAuthPort.ToString() + "?ReturnUrl=";
                        
                        if (!String.IsNullOrEmpty(returnUrl))
                        {
                            WinAuthURL += returnUrl.Replace("&", "%26");
                        }
                        // The URL is kept both in ViewBag, for the rendered page, and in the
                        // session.
                        ViewBag.WinAuthURL = WinAuthURL;
                        wcSession._winAUthURL = WinAuthURL;

                        // The browser is redirected automatically only when the tCWinAuthData
                        // cookie holds exactly "enabled". Otherwise the page is rendered with the
                        // link.
                        HttpCookie winAuthCookie = Request.Cookies.Get("tCWinAuthData");
                        if (winAuthCookie != null)
                        {
                            if (!string.IsNullOrWhiteSpace(winAuthCookie.Value) && winAuthCookie.Value.Equals("enabled") && doWinAuth)
                            {
                                return Redirect(WinAuthURL);
                            }
                        }
                    }

                    // Login with Microsoft Entra ID
                    if (iLoginMode == (int)LoginModes.MicrosoftEntraIdAuthentication)
                    {
                        // Entra ID login builds its target through GetEntraURL from the same
                        // returnUrl.
                        doEntraAuth = true;

                        var entraAuthPortSetting = db.uspGetSettings(db.viewSettingsKeyname.FirstOrDefault().KeyEntraAuthPort);
                        var firstSetting = entraAuthPortSetting.FirstOrDefault();
                        if (firstSetting != null)
                        {
                            if (firstSetting.IntValue != null)
                            {
                                winAuthPort = (int)firstSetting.IntValue;
                            }
                        }

                        string entraURL = GetEntraURL(returnUrl);

                        Uri uri = Request.Url;
                        // An "enabled" tCEntraAuthData cookie triggers a single redirect. A
                        // replacement cookie valued "disabled" and expiring yesterday is sent so
                        // the browser drops it, and the next visit renders the page instead of
                        // redirecting again.
                        HttpCookie winAuthCookie = Request.Cookies.Get("tCEntraAuthData");
                        if (winAuthCookie != null)
                        {
                            if (!string.IsNullOrWhiteSpace(winAuthCookie.Value) && winAuthCookie.Value.Equals("enabled") && doEntraAuth)
                            {
                                // Expire tCEntraAuthData
                                HttpCookie updCookie = new HttpCookie("tCEntraAuthData");
                                updCookie.Domain = uri.Host;
                                updCookie.Value = "disabled";
                                updCookie.Expires = DateTime.Now.AddDays(-1d);
                                this.Response.Cookies.Add(updCookie);

                                return Redirect(entraURL);
                            }
                        }
                    }
                }
            }
            // When no redirect happens, the login page is rendered with the error message, which
            // stays empty unless the session was missing, and with the original returnUrl.
            return ViewLoginHtml(String.Empty, errorMessage, returnUrl);
        }
    }
}
