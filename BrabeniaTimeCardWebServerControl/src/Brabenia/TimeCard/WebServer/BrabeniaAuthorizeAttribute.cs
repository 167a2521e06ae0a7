using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Brabenia.TimeCard.WebServer
{
    /// <summary>
    /// Lets a request through only for a signed-in user whose session still holds the user's
    /// database connection and rights; others are sent to the sign-in page (scripts get 401).
    /// </summary>
    public class BrabeniaAuthorizeAttribute : AuthorizeAttribute
    {
        protected override bool AuthorizeCore(HttpContextBase httpContext)
        {
            var webclient = httpContext.Session?["Webclient"] as Webclient;
            return base.AuthorizeCore(httpContext)
                && webclient != null
                && !string.IsNullOrEmpty(webclient._timeCardUsername)
                && webclient.rightsManager != null;
        }

        protected override void HandleUnauthorizedRequest(AuthorizationContext filterContext)
        {
            var request = filterContext.HttpContext.Request;
            if (request.IsAjaxRequest())
            {
                filterContext.Result = new HttpStatusCodeResult(401);
                return;
            }
            filterContext.Result = new RedirectToRouteResult(new RouteValueDictionary
            {
                { "controller", "Home" },
                { "action", "Login" },
                { "returnUrl", request.RawUrl },
            });
        }
    }
}
