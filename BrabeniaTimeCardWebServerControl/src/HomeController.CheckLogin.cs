/*
 * Handles the sign-in form posts of the time card web server: each action takes the Webclient
 * stored in Session["Webclient"], puts the posted password on it, checks it locally or by LDAP and
 * then branches on the client's login mode. Depending on the mode it logs in directly inside a
 * public context, shows the TOTP view, or returns the login page with a message. Exceptions thrown
 * inside the retry block are logged and the attempt is repeated up to five times with a 100 ms
 * pause, then a "try later" page is shown. The session Webclient must be placed there by an
 * earlier step. LoginData reports the current person as JSON.
 */
using Common.Logging;
using Newtonsoft.Json;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Home;
using Brabenia.TimeCard.WebServer.Models;
using System;
using System.Data.SqlClient;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
	using Home = Brabenia.TimeCard.Home.Home;

	public partial class HomeController : TcDbController
	{
		/// <summary>
		/// Shape of a login description for Newtonsoft serialization; properties marked
		/// NullValueHandling.Ignore are left out of the JSON when null, while tC_URL and tC_User
		/// are always written, as null if unset.
		/// </summary>
		private class LoginCode 
		{ 
			public string tC_URL { get; set; } 
			public string tC_User { get; set; } 
			[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
			public string tC_TOTP { get; set; } 
			[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
			public string Login_Type { get; set; } 
			[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
			public string OIDC_URL { get; set; } 
			[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
			public string OIDC_ClientID { get; set; } 
		}
		/// <summary>
		/// Wrappers that nest a LoginCode as timeCard.login when an AppCode is serialized.
		/// </summary>
		private class TimecardCode { public LoginCode login { get; set; } }
		private class AppCode { public TimecardCode timeCard { get; set; } }

		/// <summary>
		/// Static, so one instance is shared by all requests and controller instances in the
		/// application domain.
		/// </summary>
		private static Brabenia.TimeCard.Core.ApplicationProperties properties = new Brabenia.TimeCard.Core.ApplicationProperties();

		[AllowAnonymous]
		[HttpPost]
		public ActionResult CheckLoginPassword(Brabenia.TimeCard.WebServer.Models.LoginUser user, string returnUrl)
		{
			Random random = new Random(DateTime.Now.Millisecond);

            ViewBag.ReturnUrl = returnUrl;
			ViewBag.Image = "login02.jpg";
			ViewBag.IsApp = IsApp;
            string errorLoginSession = string.Empty;
			int loginType = 0;

			// Up to five attempts; a new iteration starts only when the switch below throws, since
			// every other path returns.
			for (int retry = 0; retry < 5; retry++)
			{
				if (retry > 0) log.Debug("Wiederholung " + retry.ToString() + " Anmeldeversuch " + user.Username);

				Webclient webclient = Session["Webclient"] as Webclient;
				// Without a session client loginType stays 0, so the switch falls to default and
				// returns the login page with the session error on the first pass.
				if (webclient == null)
				{
					log.Error(Home.ErrorSessionManagement);
					errorLoginSession = Home.ErrorSessionManagement;
                }
				else
				{
					if (webclient._LoginUsername != null) ViewBag.Username = webclient._LoginUsername; 
					webclient._password = user.Password;

					// Only LoginLockedException is handled here; this check lies outside the retry
					// try, so any other exception from CheckPassword leaves the action.
					try
					{
						if (!CheckPassword(webclient))
						{
							ViewBag.Message = Home.PasswordWrong;
							return View("LoginPassword");
						}
					}
					catch (LoginLockedException)
					{
						return ViewLoginHtml(string.Empty, Home.LoginInvalidCount, string.Empty);
					}

					loginType = webclient._loginMode;
				}

                try
                {
				    // Mode 1 logs in straight away and mode 2 needs a TOTP code next; any other
				    // mode, e.g. LDAP mode 3, returns the login page with errorLoginSession, which
				    // is empty when a client existed.
				    switch (loginType)
				    {
                        case 1: // normal login
					    using (webclient.CreatePublicCtx())
					    {
						    return LoggingIn(webclient, webclient._timeCardUsername, returnUrl);
					    }

					    case 2: // 2FA / TOTP
						    // Leaves the posted password on the session client while the TOTP view
						    // is shown.
						    webclient._password = user.Password;
						    return View("LoginTOTP");
				    }

					return ViewLoginHtml(string.Empty, errorLoginSession, string.Empty);
                }
                catch (Exception e)
                {
                    ErrorLog(log, "Benutzeranmeldung fehlgeschlagen.", e);
		            // Short pause before the next attempt re-reads the session and checks the
		            // password again.
		            Thread.Sleep(100);
                }
			}

			return ViewLoginHtml(string.Empty, Home.LoginTryLater, string.Empty);
		}

		[AllowAnonymous]
		[HttpPost]
		public ActionResult CheckLoginApp(Brabenia.TimeCard.WebServer.Models.LoginUser user, string returnUrl)
		{
			string errorLoginSession = string.Empty;

            for (int retry = 0; retry < 5; retry++)
            {
                if (retry > 0) log.Debug("Wiederholung " + retry.ToString() + " Anmeldeversuch " + user.Username);

				Webclient webclient = Session["Webclient"] as Webclient;
				// Unlike the form action, this sets no ViewBag values and returns at once when the
				// session holds no client.
				if (webclient == null)
				{
					log.Error(Home.ErrorSessionManagement);
					errorLoginSession = Home.ErrorSessionManagement;
					return ViewLoginHtml(string.Empty, errorLoginSession, string.Empty);
                }

				// The whole check sits in the retry try here, so any exception from CheckPassword
				// or isLDAPPasswordRight, other than a locked login, is logged and retried.
				try
				{
					webclient._password = user.Password;
					// Modes 1 and 2 use the local password check; modes 3 to 6 check against LDAP
					// inside their own case instead.
					if (webclient._loginMode == 1 || webclient._loginMode == 2)
					{
						try
						{
							if (!CheckPassword(webclient)) return ViewLoginHtml(string.Empty, Home.PasswordWrong, string.Empty);
						}
						catch (LoginLockedException)
						{
							return ViewLoginHtml(string.Empty, Home.LoginInvalidCount, string.Empty);
						}
					}
					switch (webclient._loginMode)
					{
						case 1: // normal login
							using (webclient.CreatePublicCtx())
							{
								return LoggingIn(webclient, webclient._timeCardUsername, returnUrl);
							}

						case 2: // 2FA / TOTP
							using (webclient.CreatePublicCtx())
							{
							    return View("LoginTOTP");
                            }


						case 3: // normal login with LDAP
							if (!isLDAPPasswordRight(webclient)) return ViewLoginHtml(string.Empty, Home.PasswordWrong, string.Empty);

							using (webclient.CreatePublicCtx())
							{
								return LoggingIn(webclient, webclient._timeCardUsername, returnUrl);
							}

						// Modes 4 and 6 verify the LDAP password and then ask for a TOTP code;
						// modes 3 and 5 log in directly.
						case 4: // normal login with external LDAP
							if (!isLDAPPasswordRight(webclient)) return ViewLoginHtml(string.Empty, Home.PasswordWrong, string.Empty);
						    return View("LoginTOTP");

						case 6: // normal login with external LDAP and username without login
							if (!isLDAPPasswordRight(webclient)) return ViewLoginHtml(string.Empty, Home.PasswordWrong, string.Empty);
						    return View("LoginTOTP");

						case 5: // normal login with LDAP and username without login
							if (!isLDAPPasswordRight(webclient)) return ViewLoginHtml(string.Empty, Home.PasswordWrong, string.Empty);

							using (webclient.CreatePublicCtx())
							{
								return LoggingIn(webclient, webclient._timeCardUsername, returnUrl);
							}

						// Any other mode shows the sign-in page again without an error text.
						default:
							return ViewLoginHtml(string.Empty, errorLoginSession, string.Empty);
					}
                }
				catch (Exception e)
                {
                    ErrorLog(log, "Benutzeranmeldung fehlgeschlagen.", e);
                    Thread.Sleep(100);
                }
            }

			return ViewLoginHtml(string.Empty, Home.LoginTryLater, string.Empty);
		}

		[AllowAnonymous]
		[HttpPost]
		public ActionResult CheckLoginLDAPPassword(Brabenia.TimeCard.WebServer.Models.LoginUser user, string returnUrl)
		{
			Random random = new Random(DateTime.Now.Millisecond);

            ViewBag.ReturnUrl = returnUrl;
			ViewBag.Image = "login02.jpg";
			ViewBag.IsApp = IsApp;
			int loginType = 0;
            string errorLoginSession = string.Empty;

			for (int retry = 0; retry < 5; retry++)
			{
                if (retry > 0) log.Debug("Wiederholung " + retry.ToString() + " Anmeldeversuch " + user.Username);

				Webclient webclient = Session["Webclient"] as Webclient;
				if (webclient == null)
				{
					log.Error(Home.ErrorSessionManagement);
					errorLoginSession = Home.ErrorSessionManagement;
                }
				else
				{
					webclient._password = user.Password;

					// The LDAP check runs outside the retry try, so its exceptions are not
					// retried; a wrong password returns at once.
					if (!isLDAPPasswordRight(webclient)) return ViewLoginHtml(string.Empty, Home.PasswordWrong, string.Empty);

					loginType = webclient._loginMode;
				}

                try
                {
				    // Only LDAP modes 3 to 6 are accepted here; modes 1 and 2 and the 0 left by a
				    // missing session fall to default.
				    switch (loginType)
				    {
					    case 3: // normal login with LDAP
						    using (webclient.CreatePublicCtx())
						    {
							    return LoggingIn(webclient, webclient._timeCardUsername, returnUrl);
						    }

					    case 4: // normal login with external LDAP
						    webclient._password = user.Password;
						    return View("LoginTOTP");

					    case 6: // normal login with external LDAP and username without login
						    webclient._password = user.Password;
						    return View("LoginTOTP");

					    case 5: // normal login with LDAP and username without login
						    using (webclient.CreatePublicCtx())
						    {
							    return LoggingIn(webclient, webclient._timeCardUsername, returnUrl);
						    }

					    default:
						    return ViewLoginHtml(string.Empty, errorLoginSession, string.Empty);
				    }
                }
                catch (Exception e)
                {
                    ErrorLog(log, "Benutzeranmeldung fehlgeschlagen.", e);
		            Thread.Sleep(100);
                }
			}

            // Logged at fatal level after five attempts that all threw.
            log.Fatal(Home.LoginTryLater);
			return ViewLoginHtml(string.Empty, Home.LoginTryLater, string.Empty);
		}

		[HttpGet]
		public ActionResult LoginData()
		{
			// Code 0 with the current person's id and name, read through DbHelper from timecardDB,
			// serialized by Newtonsoft and returned as application/json.
			ErrorResultView result = new ErrorResultView();

			result.Code = 0;
			result.Id = Brabenia.TimeCard.WebServer.Data.Models.DbHelper.GetCurrentPersonId(timecardDB);
			result.Text = Brabenia.TimeCard.WebServer.Data.Models.DbHelper.GetCurrentPersonName(timecardDB);

			return Content(Newtonsoft.Json.JsonConvert.SerializeObject(result), "application/json");
		}
	}
}
