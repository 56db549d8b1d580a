/*
 * Registers the Web API routes and configuration once when the application starts.
 */
using System.Web;
using System.Web.Http;

namespace services.mvc.file
{
    public class WebApiApplication : HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(WebApiConfig.Register);
        }
    }
}
