/*
 * Serves the login settings page: one action renders the page with the caller's create, update and
 * delete rights, one returns the stored login settings as JSON, and one writes posted settings
 * back. Settings are key/value rows in tblSETTINGS, and their key names come from the first row of
 * viewSettingsKeyname. Index, GetSettings and UpdateSettings take the current Webclient from the
 * session, either to check rights or to open an agent database context. Two further actions test
 * posted LDAP or Entra ID credentials without storing them, and one rewrites the LDAP connection
 * string and membership provider credentials in Web.config. JSON answers other than GetSettings
 * use ErrorResultView, which has a numeric Code and a German Text.
 */
using Microsoft.Graph;
using Newtonsoft.Json;
using NLog;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Xml;

namespace Brabenia.TimeCard.WebServer.Controllers
{
  /// <summary>
  /// Every action requires Read, or Create or Update, on Function._100 through
  /// TcUserAuthorizationFilter. The timecardDB context and the log logger used below are inherited
  /// from TcDbController.
  /// </summary>
  public class SettingsLoginController : TcDbController
  {
    [TcUserAuthorizationFilter(Function = Function._100, Operations = Operation.Read)]
    public ActionResult Index()
    {
      ViewBag.PageName = "Einstellungen";
      ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);

      // The session Webclient holds the logged-in user's rights. The three permission checks are
      // handed to the view through ViewBag.
      var webClient = (Webclient)HttpContext.Session["Webclient"];

      ViewBag.IsInsertAllowed = webClient.IsFunctionAllowed(Function._100, Operation.Create);
      ViewBag.IsUpdateAllowed = webClient.IsFunctionAllowed(Function._100, Operation.Update);
      ViewBag.IsDeleteAllowed = webClient.IsFunctionAllowed(Function._100, Operation.Delete);

      return View();
    }

    /// <summary>
    /// Builds a SettingsLoginView from tblSETTINGS rows and returns it as JSON. A missing row
    /// yields an empty string, false or 0, so the page always receives a complete object, even on a
    /// database without these settings.
    /// </summary>
    [HttpGet]
    [TcUserAuthorizationFilter(Function = Function._100, Operations = Operation.Read)]
    public ActionResult GetSettings()
    {
      SettingsLoginView settings = new SettingsLoginView();
      // Starts true and is cleared below when the domain-name setting is missing or empty. It then
      // forces the reported LoginMode.
      settings.WebserverUrlKnown = true;
      var currentWebClient = (Webclient)HttpContext.Session["Webclient"];
      // Secrets are only sent to users who could also change them. Read-only users get empty
      // strings for the LDAP password and the Entra app secret.
      bool mayEditSettings = currentWebClient.IsFunctionAllowed(Function._100, Operation.Create) || currentWebClient.IsFunctionAllowed(Function._100, Operation.Update);
      using (TIMECARDEntities dbService = currentWebClient.CreateAgentCtx())
      {
        // Each key name is read from the first row of viewSettingsKeyname with its own query, and
        // the value is then looked up in tblSETTINGS by that key.
        string keyStrongPassword = dbService.viewSettingsKeyname.FirstOrDefault().KeyRequireStrongPassword;
        string keyWinAuthActive = dbService.viewSettingsKeyname.FirstOrDefault().KeyWinAuthActive;
        string keyLDAPPath = dbService.viewSettingsKeyname.FirstOrDefault().KeyLDAPPath;
        string keyWinAuthPort = dbService.viewSettingsKeyname.FirstOrDefault().KeyWinAuthPort;
        string keyAzureAppID = dbService.viewSettingsKeyname.FirstOrDefault().KeyEntraAppId;
        string keyAzureAppSecret = dbService.viewSettingsKeyname.FirstOrDefault().KeyEntraAppSecret;
        string keyLoginMode = dbService.viewSettingsKeyname.FirstOrDefault().KeyLoginMode;
        string keyLDAPAuth = dbService.viewSettingsKeyname.FirstOrDefault().KeyLDAPAuth;
        string keyLDAPUser = dbService.viewSettingsKeyname.FirstOrDefault().KeyLDAPUser;
        string keyLDAPPassword = dbService.viewSettingsKeyname.FirstOrDefault().KeyLDAPPassword;
        string keyAzureAuthPort = dbService.viewSettingsKeyname.FirstOrDefault().KeyEntraAuthPort;
        string keyAzureTenantId = dbService.viewSettingsKeyname.FirstOrDefault().KeyEntraTenantId;
        string KeyTimeCardGOAppId = dbService.viewSettingsKeyname.FirstOrDefault().KeyTimeCardGOAppID;

        // The domain-name key and its setting, like WinAuthActive below, are read through the
        // inherited timecardDB context instead of the agent context dbService.
        string keyDomainName = timecardDB.viewSettingsKeyname.FirstOrDefault().KeyDomainName;
        var wcUrlSetting = timecardDB.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyDomainName));
        if (wcUrlSetting == null || string.IsNullOrEmpty(wcUrlSetting.StringValue))
        {
          settings.WebserverUrlKnown = false;
        }
        var strongPasswordSetting = dbService.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyStrongPassword));
        if (strongPasswordSetting == null)
          settings.StrongPassword = false;
        else
          settings.StrongPassword = strongPasswordSetting.BooleanValue.GetValueOrDefault();

        // Projecting to BooleanValue makes FirstOrDefault return a null bool? in two cases: when
        // no row exists and when the row holds no boolean. Either case gives false.
        var winAuthActiveSetting = timecardDB.tblSETTINGS.Where(t => t.Key.Equals(keyWinAuthActive)).Select(t => t.BooleanValue).FirstOrDefault();
        settings.WinAuthActive = winAuthActiveSetting != null && winAuthActiveSetting.Value;

        var infoLDAPPath = dbService.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyLDAPPath));
        if (infoLDAPPath == null)
          settings.LDAPConnectionString = "";
        else
          settings.LDAPConnectionString = infoLDAPPath.StringValue;

        var winAuthPortSetting = dbService.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyWinAuthPort));
        if (winAuthPortSetting == null)
          settings.PortWinAuth = 0;
        else
          settings.PortWinAuth = winAuthPortSetting.IntValue.Value;

        var azurePortSetting = dbService.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyAzureAuthPort));
        if (azurePortSetting == null)
          settings.PortEntraAuth = 0;
        else
          settings.PortEntraAuth = azurePortSetting.IntValue.Value;

        var loginModeSetting = dbService.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyLoginMode));
        // Without a known web server URL the stored mode is ignored and 1 is reported. For
        // example, a stored mode 3 with an empty domain-name value still returns 1.
        if (loginModeSetting == null || !settings.WebserverUrlKnown)
          settings.LoginMode = 1;
        else
          settings.LoginMode = loginModeSetting.IntValue.Value;

        var ldapAuthActiveSetting = dbService.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyLDAPAuth));
        if (ldapAuthActiveSetting == null)
          settings.LDAPAuthActive = false;
        else
          settings.LDAPAuthActive = ldapAuthActiveSetting.BooleanValue.GetValueOrDefault();

        var ldapUserSetting = dbService.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyLDAPUser));
        if (ldapUserSetting == null)
          settings.LDAPUsername = "";
        else
          settings.LDAPUsername = ldapUserSetting.StringValue;

        var ldapPasswordSetting = dbService.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyLDAPPassword));
        // An empty password in the answer means either that no row exists or that the caller lacks
        // Create and Update rights. The two cases are not distinguished.
        if (ldapPasswordSetting == null || !mayEditSettings)
          settings.LDAPPassword = "";
        else
          settings.LDAPPassword = ldapPasswordSetting.StringValue;

        var azureAppIDSetting = dbService.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyAzureAppID));
        if (azureAppIDSetting == null)
          settings.AzureAppID = "";
        else
          settings.AzureAppID = azureAppIDSetting.StringValue;

        var timecardGOAppIDSetting = dbService.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(KeyTimeCardGOAppId));
        if (timecardGOAppIDSetting == null)
          settings.TimeCardGOAppID = "";
        else
          settings.TimeCardGOAppID = timecardGOAppIDSetting.StringValue;

        var azureAppSecretSetting = dbService.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyAzureAppSecret));
        if (azureAppSecretSetting == null || !mayEditSettings)
          settings.AzureAppSecret = "";
        else
          settings.AzureAppSecret = azureAppSecretSetting.StringValue;



        var azureTenantIDSetting = dbService.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyAzureTenantId));
        if (azureTenantIDSetting == null)
          settings.AzureTenantID = "";
        else
          settings.AzureTenantID = azureTenantIDSetting.StringValue;
      }

      return Content(JsonConvert.SerializeObject(settings), "application/json");
    }

    [HttpPost]
    [TcUserAuthorizationFilter(Function = Function._100,
                    Operations = Operation.Create | Operation.Update)]
    public ActionResult UpdateSettings(SettingsLoginView settings)
    {
      //Inititalize Result Message
      ErrorResultView configResult = new ErrorResultView();
      configResult.Code = 0;
      configResult.Text = "Die Einstellungen wurden erfolgreich geändert.";

      try
      {
        // All writes go through this agent context and are only persisted by
        // SaveChangesWithoutNotify at the end. An early return leaves before that call.
        using (ContextTIMECARD dbService = ((Webclient)HttpContext.Session["Webclient"]).CreateAgentCtx())
        {
          string keyStrongPassword = dbService.viewSettingsKeyname.FirstOrDefault().KeyRequireStrongPassword;
          string keyLoginMode = dbService.viewSettingsKeyname.FirstOrDefault().KeyLoginMode;
          string keyWinAuth = dbService.viewSettingsKeyname.FirstOrDefault().KeyWinAuthActive;
          string keyPortWinAuth = dbService.viewSettingsKeyname.FirstOrDefault().KeyWinAuthPort;
          string keyAzureAppID = dbService.viewSettingsKeyname.FirstOrDefault().KeyEntraAppId;
          string keyAzureAppSecret = dbService.viewSettingsKeyname.FirstOrDefault().KeyEntraAppSecret;
          string keyAzurePortAuth = dbService.viewSettingsKeyname.FirstOrDefault().KeyEntraAuthPort;
          string keyAzureTenantID = dbService.viewSettingsKeyname.FirstOrDefault().KeyEntraTenantId;
          string keyLDAPPath = dbService.viewSettingsKeyname.FirstOrDefault().KeyLDAPPath;
          string keyLDAPAuth = dbService.viewSettingsKeyname.FirstOrDefault().KeyLDAPAuth;
          string keyLDAPUser = dbService.viewSettingsKeyname.FirstOrDefault().KeyLDAPUser;
          string keyLDAPPassword = dbService.viewSettingsKeyname.FirstOrDefault().KeyLDAPPassword;
          string KeyTimeCardGOAppID = dbService.viewSettingsKeyname.FirstOrDefault().KeyTimeCardGOAppID;


          // Strong password and login mode are written in every mode. The remaining keys are
          // written only for mode 2 or mode 3, so any other mode leaves the Windows, LDAP and
          // Entra rows untouched.
          EntityFramework.tblSETTINGS.InsertOrCreate(keyStrongPassword, settings.StrongPassword, dbService);
          EntityFramework.tblSETTINGS.InsertOrCreate(keyLoginMode, settings.LoginMode, dbService);

          if (settings.LoginMode == 2)
          {
            EntityFramework.tblSETTINGS.InsertOrCreate(keyWinAuth, settings.WinAuthActive, dbService);
            EntityFramework.tblSETTINGS.InsertOrCreate(keyPortWinAuth, settings.PortWinAuth, dbService);

            // The currently stored LDAP values are loaded, with empty or false for missing rows,
            // so that only values the user actually changed are written below.
            string currentLDAPPath = dbService.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyLDAPPath)) != null ? dbService.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyLDAPPath)).StringValue : "";
            bool currentLDAPAuth = dbService.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyLDAPAuth)) != null ? dbService.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyLDAPAuth)).BooleanValue.GetValueOrDefault() : false;
            string currentLDAPUser = dbService.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyLDAPUser)) != null ? dbService.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyLDAPUser)).StringValue : "";
            string currentLDAPPassword = dbService.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyLDAPPassword)) != null ? dbService.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyLDAPPassword)).StringValue : "";

            if (settings.LDAPConnectionString != currentLDAPPath)
            {
              //Setting is corrupt
              if (!settings.LDAPConnectionString.StartsWith("LDAP://"))
              {
                // This return skips SaveChangesWithoutNotify, so the strong password and login
                // mode passed to InsertOrCreate above are not saved either.
                configResult.Code = 21;
                configResult.Text = "Achtung: Die LDAP URL muss mit 'LDAP://' beginnen. Die Einstellungen wurden nicht gespeichert.";
                return Content(JsonConvert.SerializeObject(configResult), "application/json");
              }
              else
              {
                EntityFramework.tblSETTINGS.InsertOrCreate(keyLDAPPath, settings.LDAPConnectionString, dbService);
                // 999 marks that at least one LDAP value was changed. Text keeps the success
                // message.
                configResult.Code = 999;
              }
            }
            if (settings.LDAPAuthActive != currentLDAPAuth)
            {
              EntityFramework.tblSETTINGS.InsertOrCreate(keyLDAPAuth, settings.LDAPAuthActive, dbService);
              configResult.Code = 999;
            }
            if (settings.LDAPUsername != currentLDAPUser)
            {
              EntityFramework.tblSETTINGS.InsertOrCreate(keyLDAPUser, settings.LDAPUsername, dbService);
              configResult.Code = 999;
            }
            if (settings.LDAPPassword != currentLDAPPassword)
            {
              EntityFramework.tblSETTINGS.InsertOrCreate(keyLDAPPassword, settings.LDAPPassword, dbService);
              configResult.Code = 999;
            }
          }
          else if (settings.LoginMode == 3)
          {
            // In mode 3 all five Entra ID values are written unconditionally, including empty
            // strings posted by the page.
            EntityFramework.tblSETTINGS.InsertOrCreate(keyAzurePortAuth, settings.PortEntraAuth, dbService);
            EntityFramework.tblSETTINGS.InsertOrCreate(keyAzureAppID, settings.AzureAppID, dbService);
            EntityFramework.tblSETTINGS.InsertOrCreate(keyAzureAppSecret, settings.AzureAppSecret, dbService);
            EntityFramework.tblSETTINGS.InsertOrCreate(keyAzureTenantID, settings.AzureTenantID, dbService);
            EntityFramework.tblSETTINGS.InsertOrCreate(KeyTimeCardGOAppID, settings.TimeCardGOAppID, dbService);
          }

          //Save Settings
          dbService.SaveChangesWithoutNotify();
        }
      }
      catch (System.Exception)
      {
        // Any exception, whether from a query, InsertOrCreate or saving, replaces the result with
        // Code 12 and a generic text.
        configResult.Code = 12;
        configResult.Text = "Beim Speichern der Einstellungen ist ein Fehler aufgetreten.";
      }
      return Content(JsonConvert.SerializeObject(configResult), "application/json");
    }

    /// <summary>
    /// Rewrites the ADConnectionString entry and the AspNetActiveDirectoryMembershipProvider
    /// credentials in the application's Web.config. It returns no result to the caller.
    /// </summary>
    [HttpPost]
    [TcUserAuthorizationFilter(Function = Function._100,
                    Operations = Operation.Create | Operation.Update)]
    public void UpdateWebConfigLDAPConnection(string connection, string username, string password)
    {
      // Mono's configuration API drops a provider's parameters and other sections when it saves, so Web.config is changed as XML.
      XmlDocument wObj = new XmlDocument { PreserveWhitespace = true };
      // PreserveWhitespace keeps the file's layout when it is saved back to the same path.
      wObj.Load(Server.MapPath("~/Web.config"));

      //1. Update Connectionstring
      var section = (XmlElement)wObj.SelectSingleNode("/configuration/connectionStrings/add[@name='ADConnectionString']");
      // get value from connection string
      var membershipSettings = (XmlElement)wObj.SelectSingleNode("/configuration/system.web/membership/providers/add[@name='AspNetActiveDirectoryMembershipProvider']");
      // GetAttribute returns an empty string for a missing attribute. A posted empty username
      // therefore counts as unchanged, while a posted null differs and leads to RemoveAttribute,
      // which does nothing if the attribute is absent.
      string currentConnectionUsername = membershipSettings.GetAttribute("connectionUsername");
      string currentConnectionPassword = membershipSettings.GetAttribute("connectionPassword");
      // update value of connection string
      if (currentConnectionUsername != username)
      {
        // A null or empty value removes the attribute entirely instead of storing an empty one.
        // The password below follows the same rule.
        if (username == null || username.Equals(""))
          membershipSettings.RemoveAttribute("connectionUsername");
        else
          membershipSettings.SetAttribute("connectionUsername", username);
      }
      if (currentConnectionPassword != password)
      {
        if (password == null || password.Equals(""))
          membershipSettings.RemoveAttribute("connectionPassword");
        else
          membershipSettings.SetAttribute("connectionPassword", password);
      }

      //2. Update LDAP connection string
      if (section.GetAttribute("connectionString") != connection)
        section.SetAttribute("connectionString", connection);

      //3. Save web.config
      wObj.Save(Server.MapPath("~/Web.config"));

    }


    /// <summary>
    /// Parses server and port from the posted LDAP URL and tries an SSL bind with them, without
    /// storing anything. Every failure returns Code 1 with a reason, and success returns Code 0.
    /// </summary>
    [HttpPost]
    [TcUserAuthorizationFilter(Function = Function._100, Operations = Operation.Create | Operation.Update)]
    public ActionResult TestLDAPConnection(SettingsLoginView settingsLogin)
    {

      ErrorResultView configResult = new ErrorResultView();
      configResult.Code = 0;
      configResult.Text = "Verbindung zum LDAP Server konnte aufgebaut werden.";

      //Check if LDAP connection string corresponds to format
      string ldapServer = "";
      int ldapPort = 0;
      string LDAPPathExtracted = "";
      string ldapPath = settingsLogin.LDAPConnectionString;
      string ldapSplit1 = "LDAP://";
      string ldapSplit2 = ":";
      if (ldapPath.Contains(ldapSplit1))
      {
        LDAPPathExtracted = ldapPath.Split(new string[] { ldapSplit1 }, StringSplitOptions.None)[1];
        //Check if sting contains port
        if (!LDAPPathExtracted.Contains(ldapSplit2))
        {
          configResult.Code = 1;
          configResult.Text = "Die Verbindung zum LDAP Server war nicht erfolgreich: Im Verbindungsstring ist kein Port angegeben";
          return Content(JsonConvert.SerializeObject(configResult), "application/json");
        }
        // The server name is everything before the first colon, so dc01:636/DC=corp gives dc01.
        ldapServer = LDAPPathExtracted.Split(new string[] { ldapSplit2 }, StringSplitOptions.None)[0];

      }
      else
      {
        configResult.Code = 1;
        configResult.Text = "Die Verbindung zum LDAP Server war nicht erfolgreich: Der Verbindungsstring beginnt nicht mit \"LDAP://\"";
        return Content(JsonConvert.SerializeObject(configResult), "application/json");
      }


      string LDAPPathPort = LDAPPathExtracted;
      string ldapSplit3 = ":";
      string ldapSplit4 = "/";
      if (LDAPPathPort.Contains(ldapSplit3))
      {
        // Index 1 is the text between the first and second colon, for example 636/DC=corp.
        string ldapPortNonSplit = LDAPPathPort.Split(new string[] { ldapSplit3 }, StringSplitOptions.None)[1];
        if (!ldapPortNonSplit.Contains(ldapSplit4))
        {
          configResult.Code = 1;
          configResult.Text = "Die Verbindung zum LDAP Server war nicht erfolgreich: Im Verbindungsstring ist kein Port angegeben";
          return Content(JsonConvert.SerializeObject(configResult), "application/json");
        }

        ldapPort = Int32.Parse(ldapPortNonSplit.Split(new string[] { ldapSplit4 }, StringSplitOptions.None)[0]);

      }
      else
      {
        configResult.Code = 1;
        configResult.Text = "Die Verbindung zum LDAP Server war nicht erfolgreich: Der Verbindungsstring beinhaltet keinen \":\" zur Angabe eines Ports";
        return Content(JsonConvert.SerializeObject(configResult), "application/json");
      }


      try
      {
        LdapConnection connection = new LdapConnection(new LdapDirectoryIdentifier(ldapServer, ldapPort));
        // Without LDAP authentication, or when the username or password is null, the bind uses the
        // process's default network credentials.
        NetworkCredential credential = CredentialCache.DefaultNetworkCredentials;

        if (settingsLogin.LDAPAuthActive && settingsLogin.LDAPPassword != null && settingsLogin.LDAPUsername != null)
        {
          credential = new NetworkCredential(settingsLogin.LDAPUsername, settingsLogin.LDAPPassword);
        }

        // SSL, LDAP version 3 and Negotiate authentication are set regardless of which port was
        // given.
        connection.SessionOptions.SecureSocketLayer = true;
        connection.SessionOptions.ProtocolVersion = 3;
        connection.Credential = credential;
        connection.AuthType = System.DirectoryServices.Protocols.AuthType.Negotiate;

        // Bind performs the actual connection and authentication. The message of any error, such
        // as an unreachable server or rejected credentials, is appended to the answer text.
        connection.Bind();
      }
      catch (Exception e)
      {
        configResult.Code = 1;
        configResult.Text = "Die Verbindung zum LDAP Server war nicht erfolgreich: " + e.Message;
        return Content(JsonConvert.SerializeObject(configResult), "application/json");
      }

      return Content(JsonConvert.SerializeObject(configResult), "application/json");
    }

    /// <summary>
    /// Authenticates to Microsoft Graph with the posted tenant ID, app ID and secret, pages through
    /// all users and reports how many there are. Code 0 means success and Code 100 means failure.
    /// </summary>
    [HttpPost]
    [TcUserAuthorizationFilter(Function = Function._100, Operations = Operation.Create | Operation.Update)]
    public async System.Threading.Tasks.Task<ActionResult> TestEntraConnection(SettingsLoginView settings)
    {

      ErrorResultView result = new ErrorResultView();
      result.Code = 0;
      // Code 0 is paired with a failure text here. The inner catch below sets Code 100, and the
      // check after the call tests Code, not Text.
      result.Text = "Die Verbindung zu Entra ID war nicht erfolgreich.";
      List<SimpleListView> usernames = new List<SimpleListView>();

      try
      {
        // The .default scope requests the application permissions already granted to the app
        // registration, as the client-credentials flow requires.
        string[] scopes = { "https://graph.microsoft.com/.default" };
        string tenantId = settings.AzureTenantID;
        string clientId = settings.AzureAppID;
        string clientSecret = settings.AzureAppSecret;


        var options = new Azure.Identity.ClientSecretCredentialOptions
        {
          AuthorityHost = Azure.Identity.AzureAuthorityHosts.AzurePublicCloud,
        };

        // AzurePublicCloud fixes the login authority, so only tenants in the public cloud can be
        // reached with these options.
        var clientSecretCredential = new Azure.Identity.ClientSecretCredential(
            tenantId, clientId, clientSecret, options);

        var graphClient = new GraphServiceClient(clientSecretCredential, scopes);

        // The first page is fetched on a thread-pool task and read through .Result, which blocks
        // this request until it completes. The lambda records a failure in the captured result and
        // returns null instead of throwing.
        Microsoft.Graph.Models.UserCollectionResponse users = System.Threading.Tasks.Task.Run(async () =>
        {
          try
          {
            return await graphClient.Users.GetAsync();
          }
          catch (Exception e)
          {
            log.Fatal("Error getting entry users: " + JsonConvert.SerializeObject(e));
            result.Code = 100;
            result.Text = "Keine Verbindung zu Entra ID möglich: " + e.Message;
            return null;
          }
        }).Result;


        // A Code other than 0 can only come from the inner catch, and it means users is null.
        // Paging is skipped in that case.
        if (result.Code != 0)
        {
          return Content(JsonConvert.SerializeObject(result), "application/json");
        }

        var userList = new List<Microsoft.Graph.Models.User>();

        // The page iterator follows the next-page links from the first response and passes every
        // user to the callback. Returning true keeps the iteration going until the last page.
        var pageIterator = Microsoft.Graph.PageIterator<Microsoft.Graph.Models.User, Microsoft.Graph.Models.UserCollectionResponse>
        .CreatePageIterator(
            graphClient,
            users,
            (user) =>
            {
              userList.Add(user);
              return true;
            }
        );

        await pageIterator.IterateAsync();

        int id = 1;
        foreach (Microsoft.Graph.Models.User user in userList)
        {
          SimpleListView entry = new SimpleListView();
          entry.Name = user.UserPrincipalName.ToLower();
          entry.Id = id;
          usernames.Add(entry);
          id++;
        }

        result = new ErrorResultView();
        result.Code = 0;
        // The count covers the users collected from all pages, not only from the first response.
        result.Text = "Die Verbindung zu Entra ID war erfolgreich. Es sind " + Convert.ToString(userList.Count) + " User in Entra ID angelegt";
        return Content(JsonConvert.SerializeObject(result), "application/json");



      }
      catch (Exception e)
      {
        // Errors outside the inner lambda, such as a failure while paging, are also reported with
        // Code 100, with the exception message on a new line.
        return Content(JsonConvert.SerializeObject(new ErrorResultView()
        {
          Code = 100,
          Text = "Die Verbindung zu Entra ID war nicht erfolgreich: \n" + e.Message
        }), "application/json");

      }

    }

  }
}
