/*
 * Sends one or more errors as a 400 Bad Request whose body is the error list, built on the stored
 * request when Web API executes the result.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace @global.helper.Api
{
    /// <summary>
    /// Respuesta con la lista de errores
    /// </summary>
    public class ErrorResult : IHttpActionResult
    {
        /// <summary>
        /// Error
        /// </summary>
        public class Error
        {
            public string token { get; set; }
            public int number { get; set; }
            public string type { get; set; }
            public string origin { get; set; }
            public string message { get; set; }
        }

        /// <summary>
        /// Kept by reference, so changes to the list before execution appear in the response.
        /// </summary>
        List<Error> l_errores;
        HttpRequestMessage request;

        public ErrorResult(List<Error> _errores, HttpRequestMessage _request)
        {
            l_errores = _errores;
            request = _request;
        }

        /// <summary>
        /// A single error becomes a one-element list, so the body has the same list shape as with
        /// several errors.
        /// </summary>
        public ErrorResult(Error _error, HttpRequestMessage _request) : this(new List<Error>() { _error }, _request)
        {
        }

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            // The response is built synchronously; the cancellation token is not used.
            return Task.FromResult(request.CreateResponse(HttpStatusCode.BadRequest, l_errores));
        }
    }
}
