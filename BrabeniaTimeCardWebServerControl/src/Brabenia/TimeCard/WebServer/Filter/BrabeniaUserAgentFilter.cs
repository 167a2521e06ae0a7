/*
 * Parses each request's User-Agent with UAParser before the action runs, logs browser and OS, and
 * throws an exception with a German message for Internet Explorer or for a browser below a minimum
 * major version. Every exception from these checks goes to the single catch at the end, which logs
 * it and returns. No result is set, so the action runs in either case.
 */
using System;
using System.Web.Mvc;
using Brabenia.TimeCard.WebServer.Security;
using Common.Logging;
using UAParser;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.WebServer.Controllers;

namespace Brabenia.TimeCard.WebServer.Filter
{
    public class BrabeniaUserAgentFilter : ActionFilterAttribute
    {
        private static readonly ILog log = LogManager.GetLogger(nameof(BrabeniaUserAgentFilter));
        
        public override void OnActionExecuting(ActionExecutingContext actionContext)
        {
            try
            {
                var agent = actionContext.RequestContext.HttpContext.Request.UserAgent;
                var p = Parser.GetDefault();
                if (agent != null)
                {
                    ClientInfo c = p.Parse(agent);
                    // The lambda is evaluated only when Info logging is enabled, so the message
                    // string is built lazily.
                    log.Info(m => m("Explorer: " + c.UA.Family + " " + c.UA.Major + "." + c.UA.Minor + " OS: " + c.OS.Family + " " + c.OS.Major + "." + c.OS.Minor + " Family: " + c.UA.Family));                   
                    // Android devices get no check at all, and on iOS only Safari families are
                    // tested; any other iOS browser falls through without a test.
                    if (c.OS.Family == "Android")
                    {

                    }
                    else if (c.OS.Family == "iOS")
                    {
                        // IndexOf matches any family containing Safari, such as Mobile Safari, and
                        // is case-sensitive.
                        if (c.UA.Family.IndexOf("Safari") >= 0)
                        {
                            log.Info(m => m("Safari Explorer detected"));
                            // Convert.ToInt32 turns a null major into 0, so a Safari with no
                            // parsed version counts as older than 11; a non-numeric major throws
                            // FormatException, which the catch logs.
                            var version = Convert.ToInt32(c.UA.Major);
                            log.Info(m => m("Version " + version));
                            if (version < 11)
                            {
                                log.Info(m => m("Old version of Safari Explorer detected on iOS"));
                                throw new Exception("Sie verwenden eine zu alte Version des Safari Browser. timeCard kann auf diesem Browser nicht ausgeführt werden.");
                            }
                        }
                    }
                    else
                    {
                        // Each else-if tests family and version together, so Chrome 78 gives 78 <
                        // 79 and throws, while Chrome 79 falls on to the Safari and Edge tests,
                        // which its family does not match.
                        if (c.UA.Family == "IE" )
                        {
                            throw new Exception("Der Internetexplorer wird von dieser Anwendung nicht unterstützt.");
                        }
                        else if (c.UA.Family == "Chrome" && Convert.ToInt32(c.UA.Major) < 79)
                        {
                            throw new Exception("Bitte führen sie ein Update Ihres Chrome Browsers durch.");
                        }
                        else if (c.UA.Family == "Firefox" && Convert.ToInt32(c.UA.Major) < 72)
                        {
                            throw new Exception("Bitte führen sie ein Update Ihres Firefox Browsers durch.");
                        }
                        else if (c.UA.Family.IndexOf("Safari") >= 0)
                        {
                            log.Info(m => m("Safari Explorer detected"));
                            var version = Convert.ToInt32(c.UA.Major);
                            log.Info(m => m("Version " + version));
                            if (version < 11)
                            {
                                log.Info(m => m("Old version of Safari Explorer detected"));
                                throw new Exception("Bitte führen sie ein Update Ihres Safari Browsers durch.");
                            }
                        }
                        else if (c.UA.Family == "Edge" && Convert.ToInt32(c.UA.Major) < 16)
                        {
                            throw new Exception("Bitte führen sie ein Update Ihres Edge Browsers durch.");
                        }
                    }
                }
                else
                {
                    log.Info(m => m("useragent is null"));
                }
            }
            catch (Exception ex)
            {
                // The whole exception is serialized to JSON for the fatal log, including the
                // rejections thrown above; nothing is rethrown.
                log.Fatal("Error parsing useragent: " + Newtonsoft.Json.JsonConvert.SerializeObject(ex));
            }
     

        }
    }
}
