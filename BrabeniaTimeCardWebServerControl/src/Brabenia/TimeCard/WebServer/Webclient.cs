/*
 * Holds the per-session state of the web application: login identity, locale, deputy selection,
 * license state and the user's rights. The instance is stored in the ASP.NET session and is
 * reached through App. _timeCardUsername has to be set before CreateCtx or the password-based
 * InitDbConnection is used. The InitDbConnection overloads load the login row, choose the locale
 * and build rightsManager through InitRightsManager. The Create...Ctx methods then open database
 * contexts that carry the session user and, when one is active, the deputy id.
 */
using NLog;
using NLog.Config;
using NLog.Targets;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.General;
using Brabenia.TimeCard.Home;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Data.Entity.Core;
using System.Linq;
using System.Web.SessionState;
using TcCore.DbConnectionString;
using static Brabenia.TimeCard.EntityFramework.TIMECARDEntities;
using Duende.IdentityModel.OidcClient;
using System.Net.Http;
using Brabenia.TimeCard.WebServer.Helper;
using TcCore.ExchangeSync;
using Microsoft.Kiota.Abstractions;

namespace Brabenia.TimeCard.WebServer
{
    [Serializable]
    public sealed class Webclient : Core.Application
    {
        public static Webclient App
        {
            // Returns null when the session has no Webclient entry or the entry is of another
            // type, because of the as cast; it needs a current HttpContext.
            get { return System.Web.HttpContext.Current.Session["Webclient"] as Webclient; }
        }
        /// <summary>
        /// rightsManager is left out of session serialization, so after a session restore it is
        /// null. IsFunctionAllowed then throws until InitDbConnection or InitRightsManager rebuilds
        /// it.
        /// </summary>
        [NonSerialized]
        public Security.UserRightsManager rightsManager;

        public viewLOGINDATA LoggedUserData { get; set; }

        public LicenseState licstate;

        private viewLOGINDATA LoginData { get; set; }

        public string _timeCardUsername;
        public string _LoginUsername;
        public string _password;
        public string _locale;
        public bool _isValidated;
        public int _loginMode;
        public string _winAUthURL;
        public string _entraIDURL;
        public bool _isContactPerson = false;
        public string _partnerSupportLink;
        public int _failedLogins = 0;

        public OidcClient _datevClient = null;
        public AuthorizeState _datevState = null;
        public Helper.DatevTokenState _datevTokens = null;
        public HttpClient _datevApiClient;
        public int _datevWageExportClientId;
        private static readonly object _lock = new object();
        public bool Elevated;

        public int deputyId = 0;

        /// <summary>
        /// A deputy counts as active only for a positive deputyId, and only then do the
        /// Create...Ctx methods pass it to each new context.
        /// </summary>
        public bool isDeputy
        {
            get
            {
                if (deputyId > 0)
                    return true;
                return false;
            }
        }

        public string VersionFromReg = "";

        public Webclient() : base("Webclient")
        {
            // This runs before _timeCardUsername is assigned, so it uses CreateNoUserCtx, which
            // skips the empty-username check that CreateCtx makes.
            RefreshLicenceStateLicenceState();
            Core.ApplicationProperties appProps = new ApplicationProperties();
            VersionFromReg = appProps.Get(Settings.TcBOBVersion);
        }

        public void RefreshLicenceStateLicenceState()
        {
            using (ContextTIMECARD ctx = CreateNoUserCtx())
            {
                licstate = ctx.GetLicenseState(ExchangeSyncLicence.HasValidCalLicence());
            }
        }

        public override NLog.Logger InitLogManager(string logDir, string logLevel)
        {
            LogLevel nLogLevel = LogLevel.Error;
            try
            {
                // Verzeichnis für die Logdateien erstellen, falls nicht vorhanden
                if (!System.IO.Directory.Exists(logDir))
                {
                    System.IO.Directory.CreateDirectory(logDir);
                }

              
                // The level name is compared case-insensitively with NLog's level names; any other
                // value, "Error" included, keeps the LogLevel.Error default.
                if (logLevel.ToUpper().Equals(LogLevel.Debug.ToString().ToUpper()))
                {
                    nLogLevel = LogLevel.Debug;
                }
                else if (logLevel.ToUpper().Equals(LogLevel.Info.ToString().ToUpper()))
                {
                    nLogLevel = LogLevel.Info;
                }
                else if (logLevel.ToUpper().Equals(LogLevel.Warn.ToString().ToUpper()))
                {
                    nLogLevel = LogLevel.Warn;
                }
                else if (logLevel.ToUpper().Equals(LogLevel.Fatal.ToString().ToUpper()))
                {
                    nLogLevel = LogLevel.Fatal;
                }
                else if (logLevel.ToUpper().Equals(LogLevel.Trace.ToString().ToUpper()))
                {
                    nLogLevel = LogLevel.Trace;
                }

                //Einstellung für die Dateien
                string fileName = System.IO.Path.Combine(logDir, this.Name + ".${shortdate}.txt");
                // Archived files go to an archived subfolder. A log file is rolled each day or
                // when it grows above about 10 MB, and archives older than 30 days are removed.
                string fileNameArchive = System.IO.Path.Combine(System.IO.Path.Combine(logDir, "archived"), this.Name + ".{#####}.txt");

                LoggingConfiguration config = new LoggingConfiguration();
                FileTarget logFile = new FileTarget()
                {
                    FileName = fileName,
                    Layout = new NLog.Layouts.SimpleLayout("${longdate}|${uppercase:${level}}|${logger}|${message} ${exception:format=tostring}"),
                    ArchiveFileName = fileNameArchive,
                    ArchiveAboveSize = 10000000, // 10MB
                    ArchiveSuffixFormat = "_{1:yyyyMMdd}_{0:00}",
                    KeepFileOpen = false,
                    ArchiveEvery = FileArchivePeriod.Day,
                    MaxArchiveDays = 30,
                };
                config.AddTarget("FileTarget", logFile);

                var rule = new LoggingRule("*", nLogLevel, logFile);
                config.LoggingRules.Add(rule);

                // After this point NLog throws its own logging errors instead of hiding them.
                LogManager.ThrowExceptions = true;
                LogManager.Configuration = config;
                LogManager.ReconfigExistingLoggers();
            }
            catch (Exception)
            {
            }
            // Any failure during configuration, such as a null logLevel or a directory that cannot
            // be created, is swallowed. The banner below still goes through whatever configuration
            // is active, and it is logged at Fatal so that it appears at every level.
            NLog.Logger log = LogManager.GetLogger(this.GetType().Name);
            log.Fatal("Start-------------------------------------------------------");
            log.Fatal("LogLevel: {0}", nLogLevel);
            log.Fatal("Version: {0}", TcCore.utils.Versioning.FullVersion);
            return log;
        }

        public void InitDbConnection(string user, string user_pwd, string token = null)
        {

            // Clears any deputy so a new login starts with the user's own rights; an empty user
            // gets an empty UserRightsManager and no database access.
            deputyId = 0;
            if (string.IsNullOrEmpty(user))
            {
                rightsManager = new UserRightsManager();
                return;
            }

            // CreateCtx throws unless _timeCardUsername is already set.
            using (ContextTIMECARD ctx = CreateCtx())
            {
                ctx.SetUser(user, user_pwd, token);

                LoginData = ctx.viewLOGINDATA.FirstOrDefault();
                // If no person row matches, FirstOrDefault returns 0 for refRegion, and the region
                // lookup then also yields 0.
                int refRegion = ctx.tblPERSON.Where(t => t.Id == LoginData.PersonId).Select(t => t.refRegion).FirstOrDefault();

                int regionID = ctx.tblREGION.Where(t => t.Id == refRegion).Select(t => t.LCID).FirstOrDefault();

                // LCID 1031 is German (Germany) and 1033 is English (United States); any other
                // value leaves _locale unchanged.
                if (regionID == 1031)
                {
                    _locale = "de";
                }

                if (regionID == 1033)
                {
                    _locale = "en";
                }

                rightsManager = new UserRightsManager();
                InitRightsManager(LoginData.UserName, LoginData.PersonId, false, ctx);
            }
        }

        public void InitDbConnection(string user, bool isValidated)
        {
            deputyId = 0;
            if (string.IsNullOrEmpty(user))
            {

                rightsManager = new UserRightsManager();
                return;
            }

            ContextTIMECARD ctx = null;
            try
            {
                ctx = CreateCtx();
                ctx.SetCurrentUser(user);

                LoginData = ctx.viewLOGINDATA.FirstOrDefault();
                int refRegion = ctx.tblPERSON.Where(t => t.Id == LoginData.PersonId).Select(t => t.refRegion).FirstOrDefault();

                int regionID = ctx.tblREGION.Where(t => t.Id == refRegion).Select(t => t.LCID).FirstOrDefault();

                if (regionID == 1031)
                {
                    _locale = "de";
                }

                if (regionID == 1033)
                {
                    _locale = "en";
                }

                Elevated = false;
                rightsManager = new UserRightsManager();
                InitRightsManager(LoginData.UserName, LoginData.PersonId, false, ctx);
            } catch (Exception ex)
            {
                return;
            }
            finally
            {
                if (ctx != null)
                    ctx.Dispose();
            }
        }

        public void InitRightsManager(string userName, int personId, bool elevated, ContextTIMECARD ctx)
        {
            // Replaces any earlier rights with a fresh manager before the static helper fills it
            // for the given person, so rights from an earlier person do not remain.
            rightsManager = new UserRightsManager();
            Elevated = elevated;
            UserRightsManager.InitRightsManagerForPerson(ctx, rightsManager, userName, personId, elevated);
        }

        public void setDeputy(int IdDeputy)
        {
            // deputyId is set first so that the context created next already carries it.
            deputyId = IdDeputy;

            // Zugriffrechte updaten.
            using (ContextTIMECARD ctx = CreateCtx())
            {
                var loginData = ctx.viewLOGINDATA.FirstOrDefault();

                // When the login row has no deputy person, deputyId stays set but the rights are
                // not changed.
                if (loginData.PersonDeputyId.HasValue)
                {
                    var personId = loginData.PersonDeputyId.Value;

                    var userName = ctx.tblUSER.Where(t => t.refPerson == personId).Select(t => t.UserName).FirstOrDefault();

                    Elevated = false;
                    InitRightsManager(userName, personId, false, ctx);
                    log.Info("User switched role to deputy of " + userName);
                }
            }
        }


        public bool IsFunctionAllowed(Function function, Operation operations)
        {
            if (rightsManager != null)
            {
                return rightsManager.IsFunctionAllowed(function, operations);
            }
            else
            {
                log.Info("RightsManager not initialized, Session not longer valid.");
                throw new Exception(General.General.LoginNotValid);
            }
        }



        internal ContextTIMECARD CreateCtx()
        {
            if (string.IsNullOrEmpty(_timeCardUsername))
            {
                log.Info("_username is null");
                throw new Exception(Home.Home.ErrorSessionManagement);
            }

            // Each context is bound to the session user and, when a deputy is active, to the
            // deputy id; callers dispose it, as the using blocks here do.
            ContextTIMECARD ctx = new ContextTIMECARD(ConnectionString, false);
            ctx.SetCurrentUser(_timeCardUsername);
            if (isDeputy)
                ctx.deputyId = deputyId;
            return ctx;
        }

        /// <summary>
        /// A context of the database that works for no user.
        /// </summary>
        public TIMECARDEntities CreateTIMECARDEntitiesPlain()
        {
            return new TIMECARDEntities(ConnectionString);
        }

        internal ContextTIMECARD CreateNoUserCtx()
        {
            ContextTIMECARD ctx = new ContextTIMECARD(ConnectionString, false);
            ctx.SetCurrentUser(_timeCardUsername);
            if (isDeputy)
                ctx.deputyId = deputyId;
            return ctx;
        }

        internal CtxTcPublic CreatePublicCtx()
        {
            CtxTcPublic ctx = new CtxTcPublic(ConnectionString, false);
            ctx.SetCurrentUser(_timeCardUsername);
            if (isDeputy)
                ctx.deputyId = deputyId;
            return ctx;
        }

        public ContextTIMECARD CreateAgentCtx()
        {
            // Works like CreateCtx, but it uses the agent connection string from
            // InitConnectionAsAgent and does not check the username.
            ContextTIMECARD ctx = new ContextTIMECARD(InitConnectionAsAgent(), false);
            ctx.SetCurrentUser(_timeCardUsername);
            if (isDeputy)
                ctx.deputyId = deputyId;
            return ctx;
        }

        public override Brabenia.TimeCard.Core.ApplicationProperties InitConfig()
        {
            try
            {
                Config = new ApplicationProperties();
                return Config;
            }
            catch (Exception ex)
            {
                // On failure the error is written to the console and null is returned instead of
                // an exception.
                Console.WriteLine("Installationsfehler. Programm kann nicht gestartet werden. " + ex.Message);
                return null;
            }
        }


        public override string InitConnection()
        {
            string serverName = Config.Get(Settings.TcServerAddress);
            // The password is read from the secret settings with a null default; the five values
            // are passed to CreateConnection by position in the order shown.
            string serverPwd = Config.Get(SecretSettings.Password, null);
            string userName = Config.Get(Settings.TcDatabase);
            string userPwd = Config.Get(Settings.TcUserName);
            string initialDb = Config.Get(Settings.TcInitialDb);
            return ContextTIMECARD.CreateConnection(
                                serverName,
                                serverPwd,
                                userName,
                                userPwd,
                                initialDb
                                );
        }

        public string InitConnectionAsAgent()
        {
            // The agent login name is fixed, and its password comes from the secret settings, with
            // a fallback default when none is stored.
            string admin = "BrabeniaAgent";
            string pwd = Config.Get(SecretSettings.AgentPassword, "<agent-password>");
            return ContextTIMECARD.CreateConnection(Config.Get(Settings.TcServerAddress), pwd,
                admin, Config.Get(Settings.TcUserName), Config.Get(Settings.TcInitialDb));
        }

        public string InitConnectioneEAU()
        {
            bool usegma = true;
            return ConnectionStringFactory.CreateEAUConnection(
                Config.Get(Settings.TcServerAddress),
                Config.Get(SecretSettings.Password, null),
                usegma,
                Config.Get(Settings.TcDatabase),
                Config.Get(Settings.TcUserName),
                Config.Get(Settings.EAUDbName));
        }
    }
}
