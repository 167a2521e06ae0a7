/*
 * Times each MVC action through to the end of its result: OnActionExecuting stores a started
 * stopwatch in the request's Items, and OnResultExecuted reads it back and logs the controller,
 * the action and the elapsed milliseconds.
 */
using System.Diagnostics;
using System.Web.Mvc;
using Common.Logging;

namespace Brabenia.TimeCard.WebServer
{
    /// <summary>
    /// Logs how long each action and its result took (debug level).
    /// </summary>
    public class PerformanceTestFilterAttribute : ActionFilterAttribute
    {
        private static readonly ILog log = LogManager.GetLogger(nameof(PerformanceTestFilterAttribute));
        private const string StopwatchKey = "PerformanceTestFilter.Stopwatch";

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // The stopwatch is kept per request in HttpContext.Items, so concurrent requests each
            // keep their own.
            filterContext.HttpContext.Items[StopwatchKey] = Stopwatch.StartNew();
        }

        public override void OnResultExecuted(ResultExecutedContext filterContext)
        {
            // Nothing is logged when no stopwatch is stored for this request.
            if (filterContext.HttpContext.Items[StopwatchKey] is Stopwatch watch)
            {
                var route = filterContext.RouteData.Values;
                // The lambda defers formatting until debug logging is enabled.
                log.Debug(m => m("{0}/{1}: {2} ms", route["controller"], route["action"], watch.ElapsedMilliseconds));
            }
        }
    }
}
