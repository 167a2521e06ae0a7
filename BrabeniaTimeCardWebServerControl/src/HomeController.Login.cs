/*
 * Handles the posted login form. It signs the user in to the database through the session's
 * Webclient and, when the user's TOTP record requires it, checks a one-time code. On success it
 * sets the forms authentication cookie and redirects to the booking terminal, a password change,
 * the deputy page or the return URL. The password is kept in webclient._password between the
 * password post and the token post, and cleared once login succeeds. Known login exceptions end
 * the request with a message. Any other exception retries the whole attempt, up to five times.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using Common.Logging;
using DevExpress.XtraReports.Web.Extensions;
using Newtonsoft.Json;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.ReportDesigner;
using Brabenia.TimeCard.WebServer.Security;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class HomeController : TcDbController
    {
        [HttpPost]
        [AllowAnonymous]
        [BrabeniaUserAgentFilter]
        [ValidateInput(false)]
        public ActionResult Login(LoginUser user, string ReturnUrl)
        {
            var rand = new Random((int)DateTime.Now.Millisecond);
            ViewBag.Image = "login02.jpg";
            ViewBag.IsApp = IsApp;

            ViewBag.WinAuthActive = false;
            ViewBag.EntraAuthActive = false;

            // An empty or null username stops here, before the session or database is touched.
            if (String.IsNullOrEmpty(user.Username) == true)
            {
                ViewBag.UsernameMessage = Brabenia.TimeCard.Home.Home.UsernameMissing;
                return View();
            }
            ViewBag.Username = user.Username;

            // Every path inside the loop returns, except the final generic catch, so only
            // unexpected exceptions lead to another pass; after five of them the loop ends with
            // the try-later message.
            for (int i = 0; i < 5; i++)
            {
                if (i > 0)
                    log.Debug("Wiederholung " + i.ToString() + " Anmeldeversuch " + user.Username);

                // The Webclient is read from the session on each pass; without it no database
                // context can be created, so the request ends instead of retrying.
                var webclient = Session["Webclient"] as Webclient;
                if (webclient == null)
                {
                    log.Error(Brabenia.TimeCard.Home.Home.ErrorSessionManagement);
                    ViewBag.Message = Brabenia.TimeCard.Home.Home.ErrorSessionManagement;
                    return View();
                }

                try
                {
                    // Any existing forms authentication cookie is dropped before the new
                    // credentials are checked, so a failed attempt leaves the user signed out.
                    FormsAuthentication.SignOut();
                    using (var ctx = webclient.CreateNoUserCtx())
                    {
                        log.Debug("timeCard Anmeldung " + user.Username);

                        string password = webclient._password;

                        // Login is refused only when there is neither a password stored from an
                        // earlier post nor a posted one.
                        if (String.IsNullOrEmpty(password) == true && String.IsNullOrEmpty(user.Password) == true)
                        {
                            log.Debug("Anmeldung nicht möglich, Passwort fehlt.");
                            ViewBag.UsernameMessage = Brabenia.TimeCard.Home.Home.PasswordMissing;
                            return View();
                        }

                        // On a first post with password and no token, the posted password is used.
                        // On a token-only post, with an empty password and a token, the password
                        // stored by the earlier post is kept. That stored value is what lets the
                        // token step reconnect.
                        if (String.IsNullOrEmpty(user.Password) == false || String.IsNullOrEmpty(user.Token))
                            password = user.Password;
                        webclient._password = password;

                        webclient._timeCardUsername = user.Username;
                        webclient._LoginUsername = user.Username;
                        log.Debug("Anmeldung an Datenbank");
                        // Runs inside the no-user context; the catch blocks below turn the known
                        // login exception types into user messages.
                        webclient.InitDbConnection(user.Username, password, null);
                    }
                    using (var timecardDB = webclient.CreatePublicCtx())
                    {
                        // With no matching user row the TOTP check is skipped and login continues.
                        var tbluser = timecardDB.tblUSER.Where(t => t.UserName == user.Username).FirstOrDefault();
                        if (tbluser != null)
                        {
                            var tbluserTotp = tbluser.tblUSER_TOTP.FirstOrDefault();
                            if (tbluserTotp != null)
                            {
                                var secret = tbluserTotp.Secret;
                                // A code is demanded only when a secret is stored and Required is
                                // true; an empty secret disables the check.
                                if (string.IsNullOrEmpty(secret) == false && tbluserTotp.Required == true)
                                {
                                    if (String.IsNullOrEmpty(user.Token))
                                    {
                                        // The token field is shown and ReturnUrl is kept for the
                                        // next post. webclient._password still holds the password,
                                        // so the user only has to enter the code.
                                        ViewBag.ShowToken = true;
                                        ViewBag.ReturnUrl = ReturnUrl;
                                        return View();
                                    }
                                    // Gültigen Token darf man nur einmal verwenden
                                    else if (tbluserTotp.LastToken == user.Token)
                                    {
                                        ViewBag.ShowToken = true;
                                        ViewBag.Message = Brabenia.TimeCard.Home.Home.TotpUsed;
                                        return View();
                                    }
                                    else
                                    {
                                        // Codes are computed for three instants, 30 seconds ago,
                                        // now and 30 seconds ahead. For example, at 12:00:45 UTC a
                                        // code computed for 12:00:15, 12:00:45 or 12:01:15 is
                                        // accepted.
                                        Brabenia.TimeCard.Core.Totp.Totp totp = new Brabenia.TimeCard.Core.Totp.Totp(secret, "timeCard", 30);
                                        string oldToken = totp.At(DateTime.Now.ToUniversalTime().AddSeconds(-30));
                                        string totalToken = totp.At(DateTime.Now.ToUniversalTime());

                                        string newToken = totp.At(DateTime.Now.ToUniversalTime().AddSeconds(+30));
                                        if (user.Token == oldToken || user.Token == totalToken || user.Token == newToken)
                                        {
                                            // Storing the accepted code as LastToken makes the
                                            // reuse check above reject it on a later login; the
                                            // fail counter is reset on each success.
                                            tbluserTotp.LastToken = user.Token;
                                            tbluserTotp.LastLogin = DateTime.Now;
                                            tbluserTotp.FailCounter = 0;
                                            timecardDB.SaveChanges();
                                        }
                                        else
                                        {
                                            ViewBag.ShowToken = true;
                                            ViewBag.Message = Brabenia.TimeCard.Home.Home.TotpWrong;
                                            // The fail count is the user's stored count of wrong
                                            // codes, so a new session continues it. The stored
                                            // procedure gets the running total for this user.
                                            tbluserTotp.FailCounter++;
                                            webclient._failedLogins = tbluserTotp.FailCounter;
                                            timecardDB.uspSetLoginFailure(user.Username, webclient._failedLogins);
                                            // The stored password stays in the session, so the
                                            // user can retry just the code.
                                            return View();
                                        }

                                    }
                                }
                            }

                        }

                        // The first row of viewLOGINDATA is cached on the Webclient for this
                        // session. The password is then removed from the session, since it is not
                        // needed after a successful login.
                        webclient.LoggedUserData = timecardDB.viewLOGINDATA.FirstOrDefault();
                        webclient._password = null;

                        // With RememberMe the cookie is persistent; otherwise it is a session
                        // cookie.
                        FormsAuthentication.SetAuthCookie(user.Username, user.RememberMe);

                        // Runs in the background; the redirect does not wait for it.
                        Task.Run(() => LogContext() );

                        try
                        {
                            if (webclient.IsFunctionAllowed(Function.CustomReportDesigner, Operation.Read) == true && String.IsNullOrWhiteSpace(webclient._timeCardUsername) == false)
                            {
                                // The report storage is registered globally, not per request; it
                                // works as the user of each request's session.
                                ReportStorageWebExtension.RegisterExtensionGlobal(new TimeCardReportStorageWebExtension(webclient._timeCardUsername));
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Debug(Brabenia.TimeCard.Home.Home.ErrorReportStorage, ex);
                            // The authentication cookie has already been set when this error view
                            // is returned.
                            return ViewLoginHtml(String.Empty, Brabenia.TimeCard.Home.Home.ErrorReportStorage, String.Empty);
                        }

                        var userAgent = Request.Browser;
                        // Requests from the timeCard7App browser skip the header logging,
                        // password-reset and deputy checks, and go straight to the booking
                        // terminal or a local ReturnUrl.
                        if (userAgent.Browser == "timeCard7App")
                            return Redirect(ReturnUrl == null || !Url.IsLocalUrl(ReturnUrl) ? Url.Action("Index", "BookingTerminal") : ReturnUrl);
                        

                        // Each header is logged with all its values joined by ", ". For example,
                        // Accept values "a" and "b" give "a, b". Cookie and Authorization are
                        // logged as "***" so their contents do not reach the log.
                        foreach (var header in Request.Headers)
                        {
                            var item = Request.Headers.GetValues(header.ToString());
                            var line = string.Empty;
                            foreach (var value in item)
                            {
                                if (line.Length > 0)
                                    line += ", ";
                                line += value;
                            }
                            var headerName = header.ToString();
                            if (headerName.Equals("Cookie", StringComparison.OrdinalIgnoreCase) || headerName.Equals("Authorization", StringComparison.OrdinalIgnoreCase))
                                line = "***";
                            log.Info(m => m("Header: " + header.ToString() + ": " + line));
                        }
                        log.Info(m => m("UserAgent.IsBot(): " + userAgent.Crawler));
                        log.Info(m => m("UserAgent.IsMobileDevice(): " + userAgent.IsMobileDevice));

                        var personId = DbHelper.GetCurrentPersonId(timecardDB);
                        log.Info(m => m("personId: " + personId));

                        // Only person ids above 1 are checked for a pending password reset.
                        if (personId > 1)
                        {
                            var isPasswordReseted = timecardDB.tblUSER.AsNoTracking()
                                .Where(o => o.refPerson == personId)
                                .Select(o => o.PasswordReseted).FirstOrDefault();
                            // A reset password forces the change-password page before anything
                            // else; sender is passed as "1".
                            if (isPasswordReseted == true)
                            {
                                log.Info(m => m("Password_Change"));
                                string sender = "1";
                                return Redirect(Url.Action("ChangePassword", "Home", new { sender }));
                            }
                        }

                        var id = DbHelper.GetCurrentPersonId(timecardDB);
                        bool needRedirect = false;
                        // Selects deputy entries naming the current person as deputy whose
                        // From..To range includes today, with both ends inclusive.
                        var deputy = timecardDB.tblDEPUTY.AsNoTracking().Where(t => t.refPersonDeputy == id 
                                                                        && t.From <= DateTime.Today 
                                                                        && t.To >= DateTime.Today);

                        foreach (var tbldeputy in deputy )
                        {
                            // An entry without OnlyAbsentDays always needs the deputy page. One
                            // with OnlyAbsentDays needs it only when the represented person has an
                            // absent day. A single such entry is enough.
                            if (!tbldeputy.OnlyAbsentDays || HasAbsentDay(tbldeputy.refPerson))
                            {
                                needRedirect = true;
                            }
                        }

                        if (needRedirect)
                        {
                            // ReturnUrl is passed on to the deputy page only when it is local;
                            // otherwise null is passed.
                            return Redirect(Url.Action("Deputy", "Home", new { ReturnUrl = Url.IsLocalUrl(ReturnUrl) ? ReturnUrl : null }));
                        }
                        else
                        {
                            // A missing or non-local ReturnUrl falls back to the homepage, so a
                            // user cannot be redirected off the site.
                            return Redirect(ReturnUrl == null || !Url.IsLocalUrl(ReturnUrl) ? Url.Action("Homepage", "Home") : ReturnUrl);
                        }
                    }
                }
                catch (InvalidPasswordException ex)             // falsches Kennwort
                {
                    // The specific login failures below return at once with their own message and
                    // are never retried.
                    ErrorLog(log, "Benutzeranmeldung fehlgeschlagen. (falsches Kennwort)", ex);
                    ViewBag.Message = Brabenia.TimeCard.Home.Home.PasswordWrong;
                    return View();
                }
                catch (InvalidUserException ex)                 // unbekannter Benutzer
                {
                    ErrorLog(log, "Benutzeranmeldung fehlgeschlagen. (falscher Benutzername)", ex);
                    ViewBag.Message = Brabenia.TimeCard.Home.Home.UserUnknown;
                    return View();
                }
                catch (LoginLockedException ex)                 // gesperrt
                {
                    ErrorLog(log, "Benutzeranmeldung fehlgeschlagen. (locked)", ex);
                    ViewBag.Message = Brabenia.TimeCard.Home.Home.LoginInvalidCount;
                    return View();
                }
                catch (LoginDateRangeException ex)              // außerhalb des Gültigkeitsbereiches
                {
                    ErrorLog(log, "Benutzeranmeldung fehlgeschlagen. (date range)", ex);
                    ViewBag.Message = Brabenia.TimeCard.Home.Home.UserAccountExpired;
                    return View();
                }
                catch (LoginException ex)                       // sonstiger Benutzerlogin Fehler
                {
                    ErrorLog(log, "Benutzeranmeldung fehlgeschlagen. (general)", ex);
                    ViewBag.Message = Brabenia.TimeCard.Home.Home.LoginFailed;
                    return View();
                }
                catch (Exception ex)
                {
                    // Any other exception is logged and retried after a 100 ms pause, up to the
                    // five passes of the loop.
                    ErrorLog(log, "Benutzeranmeldung fehlgeschlagen.", ex);
                    Thread.Sleep(100);
                }
            }

            // Reached only after all five passes ended in unexpected exceptions.
            ViewBag.Message = Brabenia.TimeCard.Home.Home.LoginTryLater;
            return View();
        }
    }
}
