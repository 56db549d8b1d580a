/*
 * After an action runs, replaces the response body with a gzip-compressed copy when the request
 * accepts gzip, keeping the content headers and adding gzip to Content-Encoding.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Web.Http.Filters;

namespace @global.helper.Api
{
    /// <summary>
    /// Comprime la respuesta con gzip cuando el cliente lo acepta
    /// </summary>
    public class CompressApiAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            HttpResponseMessage response = actionExecutedContext.Response;
            // Empty responses and requests whose Accept-Encoding lacks gzip are left as they are.
            if (response == null || response.Content == null || !actionExecutedContext.Request.Headers.AcceptEncoding.Any(x => x.Value == "gzip"))
                return;

            byte[] bytes = response.Content.ReadAsByteArrayAsync().Result;
            MemoryStream ms = new MemoryStream();
            // Disposing the gzip stream flushes its last block into ms, so ToArray must come after
            // this block.
            using (GZipStream gzip = new GZipStream(ms, CompressionMode.Compress))
            {
                gzip.Write(bytes, 0, bytes.Length);
            }

            ByteArrayContent content = new ByteArrayContent(ms.ToArray());
            // Content-Length is skipped because it describes the uncompressed body.
            foreach (var header in response.Content.Headers.Where(x => x.Key != "Content-Length"))
            {
                content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            content.Headers.ContentEncoding.Add("gzip");
            response.Content = content;
        }
    }
}
