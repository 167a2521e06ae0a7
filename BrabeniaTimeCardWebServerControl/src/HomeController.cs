/*
 * Serves the home controller's basic endpoints and the sign-in for Windows domain or Entra ID
 * users. It redirects the index to the homepage and shows error pages as HTML or as JSON. It
 * returns version numbers as JSON. LoginFromWinAuth finds the user by domain or Entra name and
 * checks the given key against a code computed from a secret and timestamp stored in that person's
 * user settings. On success it copies login data onto the session's Webclient. It then either
 * shows the TOTP page or calls LoggingIn, which opens the user's connection, issues the forms
 * cookie and redirects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using Brabenia.TimeCard.WebServer.Filter;
using Newtonsoft.Json;
using TcCore.utils;
using Brabenia.TimeCard.WebServer.Models;
using System.Diagnostics;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Core.Totp;
using Duende.IdentityModel.OidcClient;
using Brabenia.TimeCard.DbMgr;
using Microsoft.Kiota.Abstractions;


namespace Brabenia.TimeCard.WebServer.Controllers
{
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public partial class HomeController : TcDbController
    {
        private const string oidcLoginSecret = "timecard.oidc.secret";

        [BrabeniaUserAgentFilter]
        public ActionResult Index()
        {
            return RedirectToAction("Homepage", "Home");
        }
        public ActionResult Launch()
        {
            return View();
        }

        [AllowAnonymous]
        public ActionResult Error(string Error)
        {
            // The Error parameter takes precedence; when it is null or empty, the route value
            // named Error is shown instead, which may itself be null.
            if (string.IsNullOrEmpty(Error))
            {
                ViewBag.ErrorMessage = RouteData.Values["Error"];
            }
            else
            {
                ViewBag.ErrorMessage = Error;
            }
            return View();
        }
        [AllowAnonymous]
        public ActionResult ErrorAjax(string Error)
        {
            // The code is fixed at 99 and the Id at 0 for every error; only Text varies and may be
            // null.
            var result = new ErrorResultView
            {
                Code = 99,
                Id = 0,
                Text = Error
            };
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [AllowAnonymous]
        [BrabeniaUserAgentFilter]
        public ActionResult Version()
        {
            
            var result = new VersionView
            {
                Version = Versioning.Version
            };

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        [AllowAnonymous]
        [BrabeniaUserAgentFilter]
        public ActionResult MinAppVersion()
        {
            // This minimum is a constant and does not follow Versioning.Version.
            var result = new VersionView
            {
                Version = "1.0.0"
            };

            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// loginMode 2 matches the user on DomainUserName and 3 on EntraUserName. With any other
        /// mode no user is looked up, and the attempt fails at the validation check further down.
        /// key must be positive.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        [BrabeniaUserAgentFilter]
        public ActionResult LoginFromWinAuth(int key, String username, int loginMode, String ReturnUrl, String errorMessage)
        {
            ViewBag.Image = "login02.jpg";
            ViewBag.IsApp = IsApp;
            bool validationResult = false;


            // set error message
            if (!String.IsNullOrEmpty(errorMessage))
            {
                // A supplied error message ends the request before the user name or ReturnUrl is
                // looked at.
                return ViewLoginHtml(string.Empty, errorMessage, string.Empty);
            }
            // if username is not filled a error message will be shown
            if (string.IsNullOrEmpty(username))
            {
                return ViewLoginHtml(Home.Home.UsernameMissing, string.Empty, string.Empty);
            }

            ViewBag.Username = username;

            // if no return url exists don't show a return url
            if (!string.IsNullOrEmpty(ReturnUrl))
            {
                // Only "%26" is turned back into "&"; other escapes stay as they are. LoggingIn
                // later falls back to the homepage for a null or non-local URL.
                ReturnUrl = ReturnUrl.Replace("%26", "&");
                ViewBag.ReturnUrl = ReturnUrl;
            }

            for (int retrycount = 0; retrycount < 5; retrycount++)
            {
                if (retrycount > 0) log.Debug("Wiederholung " + retrycount + " Anmeldeversuch " + username);
                // The Webclient must already be in the session; this action refuses the login
                // rather than creating one.
                Webclient webclient = (Session["Webclient"] as Webclient);
                if (webclient == null)
                {
                    log.Error(Home.Home.ErrorSessionManagement);
                    return ViewLoginHtml(string.Empty, Home.Home.ErrorSessionManagement, ReturnUrl);
                }

                try
                {
                    // Signing out first means a forms cookie from an earlier sign-in does not
                    // outlive a failed attempt.
                    FormsAuthentication.SignOut();

                    // A context without a user is used because the user is not known yet.
                    // LoggingIn is called inside this block, so this context is still open while
                    // LoggingIn opens its own.
                    using (ContextTIMECARD ctx = webclient.CreateNoUserCtx())  //-------- CREATE CONTEXT -----------
                    {
                        //Login nur über Username 
                        tblUSER userLogin = null;
                                               
                        if (loginMode == 2)
                        {
                            // With no ordering, if several rows share a domain name, the first one
                            // the database returns is used.
                            userLogin = ctx.tblUSER.Where(t => t.DomainUserName == username).FirstOrDefault();

                            if (key > 0 && userLogin != null)
                            {
                                string secret = "WINAUTH_TOTP_SECRET_PLACEHOLDER";

                                string secretSetting = "SecretWinAuth";

                                // The default lies a year in the future, outside the 30-second
                                // window below. A person without a stored timestamp therefore
                                // cannot pass.
                                DateTime secretTimeStamp = (DateTime.Now.AddYears(1));

                                // The secret and timestamp come from the person's settings row
                                // with key SecretWinAuth. Mode 3 reads the same key.
                                tblUSERSETTINGS secretAuthenticationTableSetting = ctx.tblUSERSETTINGS.Where(x => x.refPerson == userLogin.refPerson && x.Key == secretSetting).FirstOrDefault();

                                if (secretAuthenticationTableSetting != null)
                                {
                                    secret = secretAuthenticationTableSetting.StringValue;
                                    if (secretAuthenticationTableSetting.TimestampValue.HasValue)
                                    {
                                        secretTimeStamp = secretAuthenticationTableSetting.TimestampValue.Value;
                                    }

                                }

                                // The stored timestamp is compared as it is with the current UTC
                                // time. With now at 12:00:00 UTC, a stored 11:59:40 passes and
                                // 11:59:20 fails. A timestamp stored in local time is off by the
                                // zone offset.
                                DateTime now = (DateTime.Now).ToUniversalTime();

                                if (secretTimeStamp >= now.AddSeconds(-30) && secretTimeStamp <= now.AddSeconds(30))
                                {
                                    int pin;
                                    // The code is computed for the stored timestamp, not for the
                                    // current time. If parsing fails, pin stays 0, which cannot
                                    // equal key because key is positive here.
                                    Int32.TryParse(new Totp(secret, "timeCard", 1, Digest.Sha256, 6).At(secretTimeStamp), out pin);

                                    if ((key == pin))
                                    {
                                        validationResult = true;
                                    }
                                }
                            }
                            else
                            {

                                log.Error("Windows Authentifizierung ist fehlgeschlagen!");
                                return ViewLoginHtml(username, "Windows Authentifizierung ist fehlgeschlagen.", ReturnUrl);
                            }

                        }

                        if (loginMode == 3)
                        {
                            // Mode 3 repeats the mode 2 check against EntraUserName. Only a
                            // successful match also sets the tCEntraAuthData cookie.
                            userLogin = ctx.tblUSER.Where(t => t.EntraUserName == username).FirstOrDefault();

                            if (key > 0 && userLogin != null)
                            {
                                string secret = "WINAUTH_TOTP_SECRET_PLACEHOLDER";

                                string secretSetting = "SecretWinAuth";

                                DateTime secretTimeStamp = (DateTime.Now.AddYears(1));

                                tblUSERSETTINGS secretAuthenticationTableSetting = ctx.tblUSERSETTINGS.Where(x => x.refPerson == userLogin.refPerson && x.Key == secretSetting).FirstOrDefault();

                                if (secretAuthenticationTableSetting != null)
                                {
                                    secret = secretAuthenticationTableSetting.StringValue;
                                    if (secretAuthenticationTableSetting.TimestampValue.HasValue)
                                    {
                                        secretTimeStamp = secretAuthenticationTableSetting.TimestampValue.Value;
                                    }

                                }

                                DateTime now = (DateTime.Now).ToUniversalTime();

                                if (secretTimeStamp >= now.AddSeconds(-30) && secretTimeStamp <= now.AddSeconds(30))
                                {
                                    int pin;
                                    Int32.TryParse(new Totp(secret, "timeCard", 1, Digest.Sha256, 6).At(secretTimeStamp), out pin);

                                    if ((key == pin))
                                    {
                                        validationResult = true;

                                        System.Uri uri = Request.Url;
                                        // The cookie is bound to the request's host and lasts 300
                                        // days.
                                        var cookie = new HttpCookie("tCEntraAuthData");
                                        cookie.Domain = uri.Host;
                                        cookie.Value = "enabled";
                                        cookie.Expires = DateTime.Now.AddDays(300);
                                        Response.Cookies.Add(cookie);
                                    }
                                }
                            }
                            else
                            {

                                log.Error("Entra ID Authentifizierung ist fehlgeschlagen! Entra ID Benutzer ist unbekannt." + username);
                                Response.Cookies.Remove("tCEntraAuthData");
                                return ViewLoginHtml(username, "Entra ID Authentifizierung ist fehlgeschlagen! Entra ID Benutzer ist unbekannt. " + username, ReturnUrl);
                            }

                        }


                        // This rejects wrong codes, timestamps outside the window, and modes other
                        // than 2 or 3, where userLogin stays null.
                        if (!validationResult || userLogin == null)
                        {
                            log.Error("Windows oder Entra ID Authentifizierung ist fehlgeschlagen! " + username);
                            return ViewLoginHtml(username, "Windows oder Entra ID Authentifizierung ist fehlgeschlagen.", ReturnUrl);
                        }

                        // LoggingIn signs in with _timeCardUsername from GetUserLoginData, not
                        // with the username received here.
                        UserLoginData userLoginData = GetUserLoginData(username, webclient);
                        webclient._loginMode = userLoginData.LoginMode;
                        webclient._timeCardUsername = userLoginData.TimeCardUsername;
                        webclient._LoginUsername = userLoginData.LoginUsername;
                        webclient._isValidated = validationResult;

                        //check totp
                        tblUSER_TOTP totp = userLogin.tblUSER_TOTP.FirstOrDefault();

                        // A TOTP row diverts to the LoginTOTP view only when it is Required and
                        // has a secret. LoggingIn is not called then, so no forms cookie is issued
                        // in this request.
                        if (totp != null)
                        {
                            if (totp.Required && !string.IsNullOrEmpty(totp.Secret))
                            {
                                return View("LoginTOTP");
                            }
                        }

                        log.Debug("WinAuth or Entra ID Login Success");
                        // LoggingIn loads the login data, clears the stored password, sets the
                        // cookie and redirects to the password change or to ReturnUrl.
                        return LoggingIn(webclient, webclient._timeCardUsername, ReturnUrl);
                    }   // --------- CONTEXT DISPOSE ------------

                }
                catch (Exception ax)
                {
                    // Any exception ends the attempt with the Entra ID message, in mode 2 as well.
                    log.Error(Home.Home.ErrorReportStorage, ax);
                    return ViewLoginHtml(username, "Fehler beim Login über Entra ID", ReturnUrl);
                }

            }   //  for (int retrycount

            log.Fatal(Home.Home.LoginTryLater);
            return ViewLoginHtml(username, Home.Home.LoginTryLater, ReturnUrl);
        }
    }

}
