// Reemplazo de Microsoft.AspNet.WebApi.Cors, que NuGet no sirve aqui: solo el atributo que usa el servicio,
// agrega las cabeceras Access-Control-Allow-* a la respuesta de una peticion con Origin.
using System.Linq;
using System.Web.Http.Filters;

namespace System.Web.Http.Cors
{
    public class EnableCorsAttribute : ActionFilterAttribute
    {
        string origins;
        string headers;
        string methods;

        public EnableCorsAttribute(string origins, string headers, string methods)
        {
            this.origins = origins;
            this.headers = headers;
            this.methods = methods;
        }

        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            var origin = actionExecutedContext.Request.Headers.Contains("Origin") ? actionExecutedContext.Request.Headers.GetValues("Origin").First() : null;
            var response = actionExecutedContext.Response;
            if (origin == null || response == null || (origins != "*" && !origins.Split(',').Contains(origin)))
                return;

            response.Headers.Add("Access-Control-Allow-Origin", origins == "*" ? "*" : origin);
            response.Headers.Add("Access-Control-Allow-Headers", headers);
            response.Headers.Add("Access-Control-Allow-Methods", methods);
        }
    }
}
