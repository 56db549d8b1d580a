/*
 * Turns on attribute routing for the service's Web API routes.
 */
using System.Web.Http;

namespace services.mvc.file
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.MapHttpAttributeRoutes();
        }
    }
}
