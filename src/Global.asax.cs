using System.Web.Routing;
using Microsoft.AspNet.Identity.Owin;

namespace BackEndTemplate
{
    public class MvcApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            RouteConfig.RegisterRoutes(RouteTable.Routes);
            // Each request's OWIN context gets its own user manager.
            OwinContextExtensions.CreatePerOwinContext(ApplicationUserManager.Create);
        }
    }
}
