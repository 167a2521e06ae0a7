/*
 * Serves the home area's mobile app setup pages, the missing-licence page and JSON endpoints that
 * manage the current person's favorites. App and App2 both read the server address from the
 * settings row whose key name comes from viewSettingsKeyname, falling back to a fixed URL. App2
 * also packs the login details into a JSON init code for the view. The favorite endpoints keep one
 * tblUSERSETTINGS row per person and favorite under a key such as "Favorite.5.Info", using
 * IntValue as the state and StringValue as the info text. Each POST handler replies with an
 * ErrorResultView serialized as JSON that echoes the id it handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Brabenia.TimeCard.WebServer.Data;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Security;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using System.Net.Http;
using Brabenia.TimeCard.Core.Totp;
using Brabenia.TimeCard.Home;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.EntityFramework;

namespace Brabenia.TimeCard.WebServer.Controllers
{
	public partial class HomeController : TcDbController
	{
		#region App
		public ActionResult App()
		{
			// The settings key is not fixed here but looked up through viewSettingsKeyname, so the
			// matching tblSETTINGS row is found by that name.
			string keyDomainName = timecardDB.viewSettingsKeyname.FirstOrDefault().KeyDomainName;
			tblSETTINGS Domain_Name = timecardDB.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyDomainName));

			string domainname_value = "https://timecard.example:1234";
			if (Domain_Name != null)
			{
				domainname_value = Domain_Name.StringValue;
			}

			if (!domainname_value.EndsWith("/")) domainname_value += "/";
			domainname_value += "Timerecording";

			ViewBag.Url = domainname_value;
			ViewBag.PageName = Home.Home.AppSetup;
			ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
			return View();
		}
		#endregion

		#region App2
		public ActionResult App2()
		{
			// First() throws if viewLOGINDATA returns no row, so this page expects a logged-in
			// context.
			viewLOGINDATA login = timecardDB.viewLOGINDATA.First();

			int person_id = DbHelper.GetCurrentPersonId(timecardDB);

			string keyDomainName = timecardDB.viewSettingsKeyname.FirstOrDefault().KeyDomainName;
			tblSETTINGS Domain_Name = timecardDB.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyDomainName));

			string domainname_value = "https://timecard.example:1234";
			if (Domain_Name != null)
			{
				domainname_value = Domain_Name.StringValue;
			}

			// Stays LOCAL, with loginName left as the login's UserName, unless the login mode and
			// the user's stored names pick LDAP or OIDC below.
			string loginType = "LOCAL";

			string OIDC_URL = null;
			string OIDC_ClientID = null;

			string loginName = login.UserName;
			string keyLoginMode = timecardDB.viewSettingsKeyname.FirstOrDefault().KeyLoginMode;
			tblSETTINGS sLogin_Mode = timecardDB.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyLoginMode));
			bool requiresSecret = false;
			if (sLogin_Mode != null)
			{
				if (sLogin_Mode.IntValue.HasValue)
				{
					// Mode 2 switches to LDAP only if the user has a DomainUserName, and mode 3 to
					// OIDC only if it has an EntraUserName; otherwise either mode falls back to
					// LOCAL.
					if (sLogin_Mode.IntValue.Value > 1)
					{
						tblUSER user = timecardDB.tblUSER.Where(t => t.refPerson == person_id).FirstOrDefault();

						if (sLogin_Mode.IntValue.Value == 2 && user != null && !String.IsNullOrEmpty(user.DomainUserName))
						{
							loginName = user.DomainUserName;
							requiresSecret = false;
							loginType = "LDAP";
						}
						if (sLogin_Mode.IntValue.Value == 3 && user != null && !String.IsNullOrEmpty(user.EntraUserName))
						{
							loginName = user.EntraUserName;
							requiresSecret = true;
							loginType = "OIDC";
						}
					}
				}
			}
			// Only the OIDC path carries a per-person secret; LOCAL and LDAP leave totp null in
			// the generated code.
			string totp = null;
			if (requiresSecret)
			{
				totp = timecardDB.tblUSERSETTINGS.Where(t => t.Key == oidcLoginSecret && t.refPerson == person_id).Select(t => t.StringValue).FirstOrDefault();
				// Once created, the secret is reused on later visits; a new one is generated and
				// saved only when the stored value is missing or empty.
				if (String.IsNullOrEmpty(totp))
				{
					totp = Base32.Random(20);
					// The row is queried again because the earlier query selected only
					// StringValue, and a row with an empty value still exists and must be updated
					// rather than duplicated.
					tblUSERSETTINGS totpSettings = timecardDB.tblUSERSETTINGS.Where(t => t.Key == oidcLoginSecret && t.refPerson == person_id).FirstOrDefault();
					if (totpSettings == null)
					{
						totpSettings = new tblUSERSETTINGS() { Key = oidcLoginSecret, refPerson = person_id };
						timecardDB.tblUSERSETTINGS.Add(totpSettings);
					}
					totpSettings.StringValue = totp;
					ErrorResultView errorResult = new ErrorResultView() { Code = 0, Text = String.Empty };
					DbHelper.SaveChanges(timecardDB, errorResult, String.Empty, true);
				}
				string entraClientID_GO = timecardDB.viewSettingsKeyname.FirstOrDefault().KeyTimeCardGOAppID;
				OIDC_ClientID = timecardDB.tblSETTINGS.Where(t => t.Key == entraClientID_GO).Select(t => t.StringValue).FirstOrDefault();
				OIDC_URL = "https://login.microsoftonline.com/organizations/v2.0";
			}

			// The login block is nested inside timeCard, inside AppCode, which gives the JSON
			// shape the view receives through ViewBag.InitCode.
			var login_code = new LoginCode()
			{
				tC_URL = domainname_value,
				tC_User = loginName,
				tC_TOTP = totp,
				Login_Type = loginType,
				OIDC_URL = OIDC_URL,
				OIDC_ClientID = OIDC_ClientID
			};

			var tcCode = new TimecardCode()
			{
				login = login_code
			};
			var theCode = new AppCode()
			{
				timeCard = tcCode
			};
			var json = JsonConvert.SerializeObject(theCode, Formatting.None);

			bool totpRequired = false;
			// DefaultIfEmpty(0) yields 0 when the person has no tblUSER row, so the TOTP check is
			// skipped and totpRequired stays false.
			int userId = timecardDB.tblUSER.Where(t => t.refPerson == login.PersonId).Select(t => t.Id).DefaultIfEmpty(0).FirstOrDefault();
			if (userId > 0)
			{
				tblUSER_TOTP userTOTP = timecardDB.tblUSER_TOTP.Where(t => t.refUser == userId).FirstOrDefault();
				// TOTP counts as required only when the flag is set and a non-empty secret is
				// stored; a Required flag without a secret gives false.
				if (userTOTP != null && userTOTP.Required && !String.IsNullOrEmpty(userTOTP.Secret))
				{
					totpRequired = true;
				}
				else
				{
					totpRequired = false;
				}
			}

			ViewBag.TOTPRequired = totpRequired;
			ViewBag.InitCode = json;
			ViewBag.PageName = Home.Home.AppSetup;
			ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
			return View();
		}
		#endregion

		#region NoLicence
		public ActionResult NoLicence()
		{
			ViewBag.PageName = Home.Home.MissingLicense;
			ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
			return View();
		}
		#endregion

		#region Favorites

		[HttpPost]
		[TcUserAuthorizationFilter(Function = Function.NTFC_HOMEPAGEFAVORITESETTINGS, Operations = Operation.MODIFY, Order = 0)]
		public ActionResult ChangeFavorite(int id, string info, int state)
		{
			ErrorResultView errorResult = new ErrorResultView()
			{
				Code = 0,
				Text = Home.Home.FavoriteChanged
			};

			// For example, id 5 gives the key "Favorite.5.Info".
			string key = "Favorite." + id.ToString() + ".Info";

			int person_id = DbHelper.GetCurrentPersonId(timecardDB);
			tblUSERSETTINGS changeFavorite = timecardDB.tblUSERSETTINGS.Where(t => t.refPerson == person_id && t.Key == key).FirstOrDefault();
			// A missing row is created with empty text, so a favorite can be changed even if it
			// was never stored before.
			if (changeFavorite == null)
			{
				changeFavorite = new tblUSERSETTINGS()
				{
					refPerson = person_id,
					StringValue = String.Empty,
					Key = key
				};
				timecardDB.tblUSERSETTINGS.Add(changeFavorite);
			}
			// The literal "#nochange#" lets the caller update only the state and keep the stored
			// text; any other value replaces it with newlines, carriage returns and tabs removed.
			if (info != "#nochange#")
			{
				changeFavorite.StringValue = info.Replace("\n", string.Empty).Replace("\r", string.Empty).Replace("\t", string.Empty);
			}
			changeFavorite.IntValue = state;

			DbHelper.SaveChanges(timecardDB, errorResult, Home.Home.ErrorAddUpdateFavorites, true);

			errorResult.Id = id;

			return Content(JsonConvert.SerializeObject(errorResult), "application/json");
		}

		[HttpPost]
		[TcUserAuthorizationFilter(Function = Function.NTFC_HOMEPAGEFAVORITESETTINGS, Operations = Operation.MODIFY, Order = 0)]
		public ActionResult DeleteFavorite(int Id, bool IsHomepage)
		{
			ErrorResultView errorResult = new ErrorResultView() 
			{ 
				Code = 0, 
				Text=Home.Home.FavoriteDeleted
			};

			// IsHomepage picks the prefix, so Id 3 gives "Favorite.3.Info" for the homepage and
			// "Setting.3.Info" otherwise.
			string key = (IsHomepage? "Favorite." : "Setting.") + Id.ToString() + ".Info";

			int person_id = DbHelper.GetCurrentPersonId(timecardDB);
			tblUSERSETTINGS deleteSetting = timecardDB.tblUSERSETTINGS.Where(t => t.refPerson == person_id && t.Key == key).FirstOrDefault();
			// A row is created even when none exists, so the deleted state (IntValue 0) is stored
			// for favorites that had no row yet.
			if (deleteSetting == null)
			{
				deleteSetting = new tblUSERSETTINGS()
				{
					refPerson = person_id,
					Key = key
				};
				timecardDB.tblUSERSETTINGS.Add(deleteSetting);
			}
			deleteSetting.IntValue = 0;

			DbHelper.SaveChanges(timecardDB, errorResult, Home.Home.ErrorDeleteFavorite, true);

			errorResult.Id = Id;

			return Content(JsonConvert.SerializeObject(errorResult), "application/json");
		}

		[HttpPost]
		[TcUserAuthorizationFilter(Function = Function.NTFC_HOMEPAGEFAVORITESETTINGS, Operations = Operation.MODIFY, Order = 0)]
		public ActionResult AddFavorite(int? Id, int state)
		{
			ErrorResultView errorResult = new ErrorResultView()
			{
				Code = 0,
				Text = Home.Home.FavoriteAdded
			};

			// Code 10 means no id was sent and code 11 means no row exists; in both cases nothing
			// is saved.
			if (!Id.HasValue)
			{
				errorResult.Code = 10;
				errorResult.Text = Home.Home.FavoriteMissing;
				return Content(JsonConvert.SerializeObject(errorResult), "application/json");
			}

			string key = "Favorite." + Id.ToString() + ".Info";

			int person_id = DbHelper.GetCurrentPersonId(timecardDB);
			tblUSERSETTINGS addFavorite = timecardDB.tblUSERSETTINGS.Where(t => t.refPerson == person_id && t.Key == key).FirstOrDefault();
			// Unlike ChangeFavorite, this only updates an existing row and never creates one.
			if (addFavorite != null)
			{
				addFavorite.IntValue = state;
			}
			else
			{
				errorResult.Code = 11;
				errorResult.Text = Home.Home.FavoriteMissing;
				return Content(JsonConvert.SerializeObject(errorResult), "application/json");
			}

			DbHelper.SaveChanges(timecardDB, errorResult, Home.Home.FavoriteAddFailed, true);

			errorResult.Id = Id.Value;
			return Content(JsonConvert.SerializeObject(errorResult), "application/json");
		}

		[HttpGet]
		[TcUserAuthorizationFilter(Function = Function.NTFC_HOMEPAGEFAVORITESETTINGS, Operations = Operation.READ, Order = 0)]
		public ActionResult GetDeletedFavorites(DataSourceLoadOptions loadOptions, int category)
		{
			List<FavoriteView> favList = new List<FavoriteView>();

			string key = "Favorite.";

			int person_id = DbHelper.GetCurrentPersonId(timecardDB);
			// AsNoTracking suits this read-only query; only "Favorite." rows with IntValue 0, the
			// value DeleteFavorite writes, are loaded.
			List<tblUSERSETTINGS> settings = timecardDB.tblUSERSETTINGS.AsNoTracking().
				Where(t => t.refPerson == person_id && t.Key.StartsWith(key) && t.IntValue == 0).
				ToList();
			foreach (tblUSERSETTINGS setting in settings)
			{
				string[] keyParts = setting.Key.Split('.');
				// Only keys of the form "Favorite.<id>.Info" are used, so "Favorite.7.Info" yields
				// id 7; int.Parse throws if the middle part is not a whole number.
				if (keyParts.Length == 3 && keyParts[2] == "Info")
				{
					int favoriteId = int.Parse(keyParts[1]);
					// The whole settings list is passed along with the id, so CreateFavorite can
					// see the other loaded rows.
					var action = CreateFavorite((Favorite)favoriteId, settings, 0, "", "");
					if (action.Category == category)
					{
						favList.Add(action);
					} 
					else if (action.Category == 21)
					{
						favList.Add(action);
					}
				}
			}
			// DataSourceLoader applies the grid's paging, sorting and filtering from loadOptions
			// to the in-memory list before it is serialized.
			return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(favList, loadOptions)), "application/json");
		}
		#endregion
	}
}
