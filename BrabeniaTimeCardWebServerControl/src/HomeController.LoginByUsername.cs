/*
 * Resolves a typed username into a login mode and sends the user to the matching sign-in page.
 * CheckLoginByUsername checks the input, takes the Webclient from session and calls
 * GetUserLoginData. That method reads the configured login mode and the Windows sign-in flag from
 * the settings tables, then matches the name against the domain, Entra or plain user name columns.
 * The resulting mode, TimeCard username and typed name are written onto the session Webclient
 * before any view is chosen. LoginPassword serves the password page with the same background image
 * and app flag.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using System.Web.SessionState;
using Brabenia.TimeCard.Home;
using Brabenia.TimeCard.WebServer.Models;
using System.Web.Hosting;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using System.Security.Cryptography;
using Microsoft.Kiota.Abstractions;



namespace Brabenia.TimeCard.WebServer.Controllers
{
    public partial class HomeController : TcDbController
    {
        #region Private Methods

        /// <summary>
        /// Returns mode 0, a null TimeCard username and person id 0 when no user matches; the
        /// caller treats mode 0 as unknown. Mode values are 1/2 password, 3/4 LDAP, 5/6 Windows or
        /// LDAP, and 7/8 Entra ID. Each even value is the odd one plus TOTP.
        /// </summary>
        private UserLoginData GetUserLoginData(string username, Webclient webclient)
        {
            // These starting values are the result for a name that matches no user.
            var timeCardLoginMode = 0;
            string timeCardUsername = null;
            int personId = 0;

            using (var ctx = webclient.CreateNoUserCtx())
            {
                // Setting keys are not fixed strings: they are read from the first row of
                // viewSettingsKeyname and then looked up in tblSETTINGS. A missing setting row
                // yields the default value, which fails the == true check below, so Windows
                // sign-in counts as off.
                var keyWinAuth = ctx.viewSettingsKeyname.FirstOrDefault().KeyWinAuthActive;
                var winAuthActive = ctx.tblSETTINGS.Where(t => t.Key == keyWinAuth).Select(t => t.BooleanValue).FirstOrDefault();

                var keySettingsLoginMode = ctx.viewSettingsKeyname.FirstOrDefault().KeyLoginMode;
                // Setting 2 selects domain names, 3 selects Entra names, and any other value,
                // including a missing row, falls to the plain UserName lookup in the default case.
                var loginMode = ctx.tblSETTINGS.Where(t => t.Key == keySettingsLoginMode).Select(t => t.IntValue).FirstOrDefault();

                switch (loginMode)
                {
                    case 2:
                        // In domain mode the typed text is first compared with DomainUserName, not
                        // UserName.
                        var tblUserModeB = ctx.tblUSER.Where(t => t.DomainUserName == username).FirstOrDefault();
                        if (tblUserModeB is not null) // yes, we have an entry in the table
                        {
                            timeCardLoginMode = 3; // LDAP-Authentication
                            personId = tblUserModeB.refPerson;

                            // check, if this user has TOTP required
                            tblUSER_TOTP tblUSER_TOTP = tblUserModeB.tblUSER_TOTP.FirstOrDefault();
                            // TOTP counts only when a TOTP row exists, Required is true and a
                            // Secret is stored. A required entry with an empty secret leaves the
                            // mode without TOTP.
                            if (tblUSER_TOTP is not null && tblUSER_TOTP.Required is true && String.IsNullOrEmpty(tblUSER_TOTP.Secret) is false) timeCardLoginMode = 4; // LDAP-Authentication + TOTP
                            if (winAuthActive == true)
                            {
                                // With Windows sign-in active, modes 3 and 4 are always replaced by
                                // 5 and 6, so LDAP modes 3 and 4 are only returned when Windows
                                // sign-in is off.
                                timeCardLoginMode = timeCardLoginMode == 4 ? 6 : 5; // LDAP- or Windows-Authentication (6: + TOTP)
                            } // if (winAuthActive == true)

                            // TimeCardUsername is always taken from the UserName column, even when
                            // the match came from the domain or Entra name.
                            timeCardUsername = tblUserModeB.UserName;
                        }
                        else // no, we have no entry in the table
                        {
                            // This fallback keeps password login open for local accounts while
                            // domain login is configured. For example, with setting 2, input
                            // "admin" has no DomainUserName match, but a row with UserName "admin"
                            // and null domain and Entra names gives mode 1.
                            tblUSER tblUser = ctx.tblUSER.Where(t => t.UserName == username).FirstOrDefault();
                            if (tblUser is not null && tblUser.DomainUserName is null && tblUser.EntraUserName is null) // username match only for users without domain or Entra login
                            {
                                timeCardLoginMode = 1; // Password
                                personId = tblUser.refPerson;

                                // check, if this user has TOTP required
                                tblUSER_TOTP tblUSER_TOTP = tblUser.tblUSER_TOTP.FirstOrDefault();
                                if (tblUSER_TOTP is not null && tblUSER_TOTP.Required is true && String.IsNullOrEmpty(tblUSER_TOTP.Secret) is false) timeCardLoginMode = 2; // Password + TOTP

                                timeCardUsername = tblUser.UserName;
                            }
                        }
                        break;

                    case 3:
                        // Entra mode compares against EntraUserName, and the Windows sign-in flag
                        // is not consulted here, so only modes 7 and 8 come from this match.
                        var tblUserModeC = ctx.tblUSER.Where(t => t.EntraUserName == username).FirstOrDefault();
                        if (tblUserModeC is not null) // yes, we have an entry in the table
                        {
                            timeCardLoginMode = 7; // EntraID-Authentication
                            personId = tblUserModeC.refPerson;

                            // check, if this user has TOTP required
                            tblUSER_TOTP tblUSER_TOTP = tblUserModeC.tblUSER_TOTP.FirstOrDefault();
                            if (tblUSER_TOTP is not null && tblUSER_TOTP.Required is true && String.IsNullOrEmpty(tblUSER_TOTP.Secret) is false) timeCardLoginMode = 8; // EntraID-Authentication + TOTP

                            timeCardUsername = tblUserModeC.UserName;
                        }
                        else // no, we have no entry in the table
                        {
                            // This is the same local-account fallback as in domain mode: an
                            // account linked to a domain or Entra name is reached only through
                            // that name.
                            tblUSER tblUser = ctx.tblUSER.Where(t => t.UserName == username).FirstOrDefault();
                            if (tblUser is not null && tblUser.DomainUserName is null && tblUser.EntraUserName is null) // username match only for users without domain or Entra login
                            {
                                timeCardLoginMode = 1; // Password
                                personId = tblUser.refPerson;

                                // check, if this user has TOTP required
                                tblUSER_TOTP tblUSER_TOTP = tblUser.tblUSER_TOTP.FirstOrDefault();
                                if (tblUSER_TOTP is not null && tblUSER_TOTP.Required is true && String.IsNullOrEmpty(tblUSER_TOTP.Secret) is false) timeCardLoginMode = 2; // Password + TOTP

                                timeCardUsername = tblUser.UserName;
                            }
                        }
                        break;

                    // Unlike the fallbacks above, this lookup does not check DomainUserName or
                    // EntraUserName, so any row whose UserName matches gets a password mode.
                    default:
                        // normal username from tbluser
                        var tblUserDefaultMode = ctx.tblUSER.Where(t => t.UserName == username).FirstOrDefault();
                        if (tblUserDefaultMode is not null)
                        {
                            timeCardLoginMode = 1; // Password
                            personId = tblUserDefaultMode.refPerson;

                            // check, if this user has TOTP required
                            tblUSER_TOTP tblUSER_TOTP = tblUserDefaultMode.tblUSER_TOTP.FirstOrDefault();
                            if (tblUSER_TOTP is not null && tblUSER_TOTP.Required is true && String.IsNullOrEmpty(tblUSER_TOTP.Secret) is false) timeCardLoginMode = 2; // Password + TOTP

                            timeCardUsername = tblUserDefaultMode.UserName;
                        }
                        break;

                }
            }

            // LoginUsername keeps the text as typed, while TimeCardUsername holds the stored
            // UserName, or null when nothing matched.
            return new UserLoginData()
            {
                LoginUsername = username,
                TimeCardUsername = timeCardUsername,
                LoginMode = timeCardLoginMode,
                LoginPersonId = personId
            };
        }

        #endregion Private Methods

        /// <summary>
        /// Handles the username step of login. Any exception during lookup or view selection is
        /// caught and shown on the login page together with the exception text.
        /// </summary>
        [HttpPost]
        [AllowAnonymous]
        public ActionResult CheckLoginByUsername(LoginUser user, string returnURL)
        {
            DateTime now = DateTime.Now;
            Random rand = new Random(now.Millisecond);

            // These are set before any early return, so every page returned here gets the image,
            // app flag and return URL.
            ViewBag.Image = "login02.jpg";
            ViewBag.IsApp = IsApp;
            ViewBag.ReturnUrl = returnURL;

            // check user input
            if (string.IsNullOrEmpty(user.Username))
            {
                log.Error(Brabenia.TimeCard.Home.Home.UsernameMissing);
                return ViewLoginHtml(Brabenia.TimeCard.Home.Home.UsernameMissing, String.Empty, returnURL);
            }

            ViewBag.Username = user.Username; // -> @ViewBag.Username is shown in all Login pages

            // get webclient from session
            Webclient webclient = Session["Webclient"] as Webclient;


            // check webclient
            if (webclient is null)
            {
                // Without a Webclient in session there is nowhere to store the login state, so the
                // attempt stops with the session error.
                log.Error(Brabenia.TimeCard.Home.Home.ErrorSessionManagement);
                return ViewLoginHtml(String.Empty, Brabenia.TimeCard.Home.Home.ErrorSessionManagement, returnURL);
            }

            try
            {
                // Any existing forms authentication ticket is removed before the new attempt, so a
                // previous identity does not stay signed in while the next login step runs.
                FormsAuthentication.SignOut();
                UserLoginData loginData = GetUserLoginData(user.Username, webclient);

                // These values are stored on every attempt, including mode 0 for an unknown name,
                // so earlier results in the session are overwritten.
                webclient._loginMode = loginData.LoginMode;
                webclient._timeCardUsername = loginData.TimeCardUsername;
                webclient._LoginUsername = loginData.LoginUsername;
                ViewBag.PersonId = loginData.LoginPersonId;

                // App requests go to CheckLoginApp after the Webclient is updated and skip the
                // mode-based view choice below.
                if (IsApp is true)
                {
                    return CheckLoginApp(user, returnURL);
                }

                switch (loginData.LoginMode)
                {
                    // Modes 1 and 2 share one view; the TOTP difference is carried only in
                    // webclient._loginMode.
                    case 1:
                        return View("LoginPassword");

                    case 2:
                        return View("LoginPassword");

                    case 3:
                        return View("LoginLDAPPassword");

                    // Windows sign-in modes show a choice page that receives the Windows
                    // authentication URL held on the Webclient.
                    case 5:
                        ViewBag.WinAuthURL = webclient._winAUthURL;
                        return View("LoginChooseWinAuth");

                    case 6:
                        ViewBag.WinAuthURL = webclient._winAUthURL;
                        return View("LoginChooseWinAuth");

                    case 4: // LDAP-Authentication + TOTP
                        return View("LoginLDAPPassword");

                    // The Entra URL is built once with GetEntraURL and cached on the Webclient.
                    // Later attempts in the same session reuse the cached URL even if returnURL
                    // differs.
                    case 7:
                        ViewBag.EntraAuthURL = webclient._entraIDURL;
                        if (webclient._entraIDURL is null)
                        {
                            webclient._entraIDURL = GetEntraURL(returnURL);
                            ViewBag.EntraAuthURL = webclient._entraIDURL;
                        }

                        return View("LoginEntraID");

                    case 8:
                        ViewBag.EntraAuthURL = webclient._entraIDURL;
                        if (webclient._entraIDURL is null)
                        {
                            webclient._entraIDURL = GetEntraURL(returnURL);
                            ViewBag.EntraAuthURL = webclient._entraIDURL;
                        }
                        return View("LoginEntraID");

                    // This branch is reached by mode 0, meaning no match or a name that does not
                    // fit the configured method, and by any other value.
                    default:
                        log.Fatal("Der eingegebene Benutzername ist unbekannt oder passt nicht zur hinterlegten Anmeldemethode.");
                        return ViewLoginHtml(String.Empty, "Der eingegebene Benutzername ist unbekannt oder passt nicht zur hinterlegten Anmeldemethode.", returnURL);
                }
            }
            catch (Exception exc)
            {
                // The full exception text goes both to the log and into the message shown on the
                // login page.
                log.Fatal("Folgender Fehler ist aufgetreten: " + exc.ToString());
                return ViewLoginHtml(String.Empty, "Folgender Fehler ist aufgetreten: " + exc.ToString(), returnURL);
            }
        }

        /// <summary>
        /// Renders the password view under its default name with the image and app flag. Unlike
        /// CheckLoginByUsername, it sets neither Username nor ReturnUrl.
        /// </summary>
        public ActionResult LoginPassword()
        {
            DateTime now = DateTime.Now;
            Random rand = new Random(now.Millisecond);

            ViewBag.Image = "login02.jpg";
            ViewBag.IsApp = IsApp;

            return View();
        }
    }
}
