/*
 * Serves part of the Home page: it returns the database version history as JSON, counts open
 * requests, and runs the second login step that checks a one-time code. CheckLoginTOTP takes the
 * Webclient stored in the session and checks the first factor again according to its login mode,
 * using CheckPassword or isLDAPPasswordRight. It then compares the entered token with codes
 * computed for three moments around the current UTC time. A success or failure is written to the
 * user's TOTP row before the user is logged in or the login page is shown again. Exceptions lead
 * to a short pause and another pass, with at most five passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Remoting;
using System.Threading;
using System.Web.Mvc;
using System.Web.Security;
using System.Web.UI;
using Newtonsoft.Json;
using Brabenia.TimeCard.AbsenceApplication;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.Core.Totp;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.Home;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Models;


namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    ///     Die Controllerklasse für die Webseite Home.
    /// </summary>
    public partial class HomeController : TcDbController
    {              
        /// <summary>
        ///     holt die Versionshistory
        /// </summary>
        /// <returns>Liste der Versionen</returns>
        [HttpGet]
        public ActionResult GetVersionHistory()
        {
            var result = new List<VersionHistoryView>();
            // Takes the settings key name of the database version from the first row of the key
            // name view.
            var keyDbVersion = timecardDB.viewSettingsKeyname.Select(t => t.KeyDbVersion).FirstOrDefault();
            // DefaultIfEmpty(0) gives 0 when no settings row has that key, so the next query then
            // looks for event log entries with TablePk 0.
            var pk = timecardDB.tblSETTINGS.Where(t => t.Key == keyDbVersion).Select(t => t.Id).DefaultIfEmpty(0).FirstOrDefault();
            // Every event log entry written for that settings row, sorted by Id.
            var historyVersion = timecardDB.tblEVENTLOG.Where(t => t.TableName == "tblSETTINGS" && t.TablePk == pk).OrderBy(t => t.Id);
            foreach (var history in historyVersion)
            {
                // The Value of each event log entry becomes one version in the history.
                var model = new VersionHistoryView
                {
                    Id =                history.Id
                ,   ActionTime =        history.ActionTime
                ,   Version =           history.Value
                };
                result.Add(model);
            }

            // Serialized with Json.NET and returned as application/json; with no entries the
            // client gets an empty JSON array.
            return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Adds the current person's open absence applications from the not-finished view to their
        /// unfinished correction applications, e.g. 2 absence rows plus 1 correction gives 3.
        /// </summary>
        private int GetOpenRequestsCreated()
        {            
            var result = 0;
            var id = DbHelper.GetCurrentPersonId(timecardDB);
            result += timecardDB.viewABSAPP_ALL_WITH_NOT_FINISHED.Where(t => t.refPerson == id).Count();
            result += timecardDB.tblCORRAPP.Where(t => t.refPerson == id && !t.Finished).Count();
            return result;
        }

        /// <summary>
        ///     holt die Anzahl der zu genehmigenden Anträge
        /// </summary>
        /// <param name="forAll">True: für alle Personen, False: nur für diejenigen, für welche der Benutzer zuständig ist</param>
        /// <returns>Anzahl</returns>
        private int GetOpenRequestsToApprove(bool forAll)
        {
            var result = 0;
            var id = DbHelper.GetCurrentPersonId(timecardDB);
            // Checking Any first keeps Min from running over an empty view; the correction count
            // below is added either way.
            if (timecardDB.viewABSAPP_ALL_WITH_NOT_FINISHED.Any())
            {
                // passendes Datum bestimmen
                var date =  timecardDB.viewABSAPP_ALL_WITH_NOT_FINISHED.Min(selector => selector.Begin);
                // Absence requests are counted only when the earliest open begin lies before one
                // year from today; if it is 400 days ahead, this block adds nothing.
                if (date < DateTime.Today.AddYears(1))
                {
                    if (forAll)
                    {
                        // Counts rows of other people in the view, not distinct applications.
                        result += timecardDB.viewABSAPP_ALL_WITH_NOT_FINISHED.Where(t => t.refPerson != id).Count();
                    }
                    else
                    {
                        // Builds the display list for the current person from the earliest begin
                        // date on, keeps entries of other people that are ReadyToApprove, and
                        // counts distinct AppId values so an application spread over several rows
                        // counts once.
                        result += AbsenceApplicationView.GetAbsAppsToDisplay(timecardDB, id, new List<int>(), false, date)
                                                        .Where(t => t.Status == AbsenceApplication.AbsenceApplication.ReadyToApprove && t.PersonId != id)
                                                        .Select(t => t.AppId).Distinct().Count();
                    }
                }
            }

            // Correction applications use the same split; without forAll the display list starts
            // at DateTime.MinValue, so no date limit applies.
            if (forAll)
                result += timecardDB.tblCORRAPP.Where(t => t.refPerson != id && !t.Finished).Count();
            else
                result += AbsenceApplicationView.GetCorrApplicationToDisplay(timecardDB, id, new List<int>(), false, DateTime.MinValue)
                                                .Where(t => t.Status == AbsenceApplication.AbsenceApplication.ReadyToApprove && t.PersonId != id)
                                                .Select(t => t.AppId).Distinct().Count();
            return result;
        }
        
       
        /// <summary>
        /// Returns true only when a password is set and InitDbConnection finishes with it; only
        /// InvalidPasswordException is turned into false, and any other exception goes up to the
        /// caller.
        /// </summary>
        private bool CheckPassword(Webclient webclient)
        {
            var isValidated = false;
            try
            {
                if (webclient._password != null)
                {
                    webclient.InitDbConnection(webclient._timeCardUsername, webclient._password);
                    isValidated = true;
                }
            }
            catch (InvalidPasswordException)
            {
                isValidated = false;
            }

            return isValidated;
        }

        /// <summary>
        /// Checks the login username and password through the Membership provider; on success it
        /// marks the Webclient as validated and opens the database connection for the TimeCard
        /// username.
        /// </summary>
        private bool isLDAPPasswordRight(Webclient webclient)
        {            
            var isNoAuthenticationByLDAP = false;
            var username = webclient._LoginUsername;
            var password = webclient._password;
            try
            {
                isNoAuthenticationByLDAP = Membership.ValidateUser(username, password);
                log.Debug($"Login AD Validierung {username}: {isNoAuthenticationByLDAP}");
                if (isNoAuthenticationByLDAP)
                {
                    webclient._isValidated = isNoAuthenticationByLDAP;
                    log.Debug($"Domain Login erfolgreich {username}. Anmeldung an Datenbank wird versucht.");
                    // This connection runs inside the try block, so its failure also ends in the
                    // error message and a false result.
                    webclient.InitDbConnection(webclient._timeCardUsername, isNoAuthenticationByLDAP);
                }
            }
            catch (Exception ex)
            {
                // Any exception, from the provider or from the connection, is logged and shows a
                // generic Windows password message.
                log.Debug($"Error Login LDAP {username}: {ex}");
                ViewBag.Message = "Fehler bei der Anmeldung mit Windows-Kennwort";
                isNoAuthenticationByLDAP = false;
            }

            return isNoAuthenticationByLDAP;
        }

        /// <summary>
        /// ViewAction für die Anzeige, wenn der Benutzer TOTP verwendet
        /// </summary>
        /// <param name="user">Anmeldedaten mit Token</param>
        /// <param name="ReturnUrl">ursprünglich aufgerufene Seite</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpPost]
        public ActionResult CheckLoginTOTP(LoginUser user, string ReturnUrl)
        {
            ViewBag.ReturnUrl = ReturnUrl;
            ViewBag.Image = "login02.jpg";
            ViewBag.IsApp = IsApp;
            // Each pass reads the session again and checks everything again; only an exception or
            // a pass that returns nothing leads to the next pass.
            for (var step = 0; step < 5; step++)
            {
                if (step > 0)
                    log.Debug($"Wiederholung {step} Anmeldeversuch {user.Username}");
                var webclient = Session["Webclient"] as Webclient;
                // Without a Webclient in the session the login state is lost, so the login page is
                // shown with the session error.
                if (webclient == null)
                {
                    log.Error(Home.Home.ErrorSessionManagement);
                    return ViewLoginHtml(string.Empty, Home.Home.ErrorSessionManagement, string.Empty);
                }
                try
                {
                    var loginMode = webclient._loginMode;

                    var username = webclient._timeCardUsername;
                    var token = user.Token;
                    if (webclient._LoginUsername != null)
                        ViewBag.Username = webclient._LoginUsername;
                    using (var ctxTcPublic = webclient.CreatePublicCtx())
                    {
                        // Bestehender User
                        var userEntity = ctxTcPublic.tblUSER.Where(t => t.UserName == username).FirstOrDefault();
                        // The first factor must pass again before any token is looked at.
                        switch (loginMode)
                        {
                            case (int)LoginModes.lmTimeCard:
                                // TimeCard mode checks the stored password by opening the database
                                // connection with it.
                                if (!CheckPassword(webclient))
                                {
                                    //Protokolliere den Fehlversuch
                                    log.Debug(Home.Home.PasswordWrong + " user: " + username);
                                    ViewBag.Message = Home.Home.PasswordWrong;
                                    return View("LoginPassword");
                                }
                                break;
                            case (int)LoginModes.lmLDAP:
                                if (!isLDAPPasswordRight(webclient))
                                {
                                    log.Debug("Fehler bei der Windows Anmeldung über LDAP. user: " + username);
                                    return ViewLoginHtml(string.Empty, "Fehler bei der Windows Anmeldung über LDAP.", string.Empty);
                                }
                                break;
                            case (int)LoginModes.lmNTLM:
                                // NTLM mode accepts an earlier validation and falls back to the
                                // LDAP password check only when there was none.
                                if (!webclient._isValidated && !isLDAPPasswordRight(webclient))
                                {
                                    log.Debug("Fehler bei der Windows Authentifizierung. user: " + username);
                                    return ViewLoginHtml(string.Empty, "Fehler bei der Windows Authentifizierung.", string.Empty);
                                }
                                break;
                            case (int)LoginModes.lmOIDC:
                                // OIDC mode relies only on the validated flag set earlier.
                                if (!webclient._isValidated)
                                {
                                    log.Debug("Fehler bei der Entra Id Authentifizierung. user: " + username);
                                    return ViewLoginHtml(string.Empty, "Fehler bei der Entra Id Authentifizierung.", string.Empty);
                                }
                                break;
                            // Any other login mode value is refused.
                            default:
                                log.Debug("Fehler, der Benutzer hat keine TOTP Anmeldung hinterlegt. user: " + username);
                                userEntity = null;
                                return ViewLoginHtml(string.Empty, "Fehler, der Benutzer hat keine TOTP Anmeldung hinterlegt.", string.Empty);
                        }
                        if (userEntity != null)
                        {
                            // Force and check two factor login
                            var userTotp = userEntity.tblUSER_TOTP.FirstOrDefault();
                            if (userTotp != null)
                            {
                                var secret = userTotp.Secret;
                                // TOTP is enforced only when a secret is stored and Required is
                                // set; otherwise this pass returns nothing and the loop repeats
                                // until it ends with the general TOTP error.
                                if (!string.IsNullOrEmpty(secret) && userTotp.Required)
                                {
                                    // An empty token shows the TOTP page again with the wrong-code
                                    // message and does not raise the failure count.
                                    if (string.IsNullOrEmpty(token))
                                    {
                                        ViewBag.Message = Home.Home.TotpWrong;
                                        return View("LoginTOTP");
                                    }
                                    // A token equal to the last accepted one is refused, so one
                                    // code cannot be used for two logins.
                                    if (userTotp.LastToken == token)
                                    {
                                        ViewBag.Message = Home.Home.TotpUsed;
                                        return View("LoginTOTP");
                                    }
                                    // Each of the three codes takes its own DateTime.Now converted
                                    // to UTC, for 30 seconds earlier, now and 30 seconds later, so
                                    // a small clock difference between server and device still
                                    // matches.
                                    var totp = new Brabenia.TimeCard.Core.Totp.Totp(secret);
                                    var time = DateTime.Now;
                                    time = time.ToUniversalTime(); //UTC Zeit verwenden!
                                    var checkTokenMinus30 = totp.At(time.AddSeconds(-30));
                                    time = DateTime.Now;
                                    time = time.ToUniversalTime(); //UTC Zeit verwenden!
                                    var checkToken = totp.At(time);
                                    time = DateTime.Now;
                                    time = time.ToUniversalTime(); //UTC Zeit verwenden!
                                    var checkTokenPlus30 = totp.At(time.AddSeconds(30));
                                    if (token == checkTokenMinus30 || token == checkToken || token == checkTokenPlus30)
                                    {
                                        // Storing the token enables the reuse check above;
                                        // resetting FailCounter to 0 and saving happen before
                                        // LoggingIn takes over.
                                        userTotp.LastToken = token;
                                        userTotp.LastLogin = DateTime.Now;
                                        userTotp.FailCounter = 0;
                                        ctxTcPublic.SaveChanges();
                                        return LoggingIn(webclient, webclient._timeCardUsername, ReturnUrl);
                                    }
                                    // A wrong code raises the user's stored count of wrong codes
                                    // and passes it to the database as the running total, so
                                    // failures build up across sessions.
                                    userTotp.FailCounter++;
                                    webclient._failedLogins = userTotp.FailCounter;
                                    ctxTcPublic.uspSetLoginFailure(username, webclient._failedLogins);
                                    // After a wrong code the general login page is shown rather
                                    // than the TOTP page.
                                    return ViewLoginHtml("", Home.Home.TotpWrong, "");
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and, after a 100 ms pause, the next pass tries again
                    // with fresh session data and a new context.
                    ErrorLog(log, "Benutzeranmeldung fehlgeschlagen.", ex);
                    Thread.Sleep(100);
                }
            }
            // Reached after five passes that neither returned nor succeeded.
            return ViewLoginHtml(string.Empty, "Fehler bei der TOTP Anmeldung.", string.Empty);
        }

        /// <summary>
        /// ViewAction für die Anzeige, wenn der Benutzer über LDAP angemeldet wird
        /// </summary>
        /// <param name="username">Username</param>
        /// <param name="returnUrl">ursprünglich aufgerufene Seite</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpPost]
        public ActionResult ShowLoginWithLDAP(string username, string returnUrl)
        {
            // Only fills the same view data as the login pages and shows the LDAP password form
            // for the given username; no check happens here.
            ViewBag.ReturnUrl = returnUrl;
            ViewBag.Image = "login02.jpg";
            ViewBag.IsApp = IsApp;
            ViewBag.Username = username;

            return View("LoginLDAPPassword");
        }
    }
}
