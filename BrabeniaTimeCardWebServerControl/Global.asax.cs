using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Brabenia.TimeCard.WebServer
{
    /// <summary>
    /// The start of the web application: routes and what the controllers need registered.
    /// </summary>
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            RegisterRoutes(RouteTable.Routes);
        }

        /// <summary>
        /// Every browser session gets its client object, which signs in later.
        /// </summary>
        protected void Session_Start()
        {
            Session["Webclient"] = new Webclient();
        }

        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Home", action = "Index", id = UrlParameter.Optional });
        }
    }
}
