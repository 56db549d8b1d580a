/*
 * Exposes HTTP endpoints, each reachable under both a v1/ and an api/ prefix, that move files in
 * and out of storage through ServiceFiles, serve Excel downloads and templates, render dynamic
 * formats as PDF or HTML, and queue print jobs. Uploads copy each posted file into a byte array
 * and hand it to ServiceFiles.Upload with a storage target and table, which Upload2 and ViewFile2
 * translate from short aliases such as Files, App, Temp and Blob. The three format endpoints share
 * one flow: the JSON body is deserialized into a DocumentoDynamicConfig, each of its queries runs
 * through its own ClientRequest, and the rows are keyed by query name for ServiceFormats.
 * SendPrinter reuses that body shape but stores it in a printer queue table through
 * SetDataToPrinterService, with up to three attempts. Most view and download endpoints turn any
 * failure into 404, while the others report errors through ErrorResult or a 400 error list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using global.helper.Api;
using domain.files;
using domain.client;
using domain.client.Helper;

namespace services.mvc.file.Controllers
{
    /// <summary>
    /// Servicio Pmp
    /// </summary>
    [CompressApi]
    [EnableCors("*", "*", "*")]
    public class ServiceController : ApiController
    {
        /// <summary>
        ///  Metodo Get
        /// </summary>
        /// <returns></returns>
        [Route("v1/Service")]
        [Route("api/Service")]
        public IHttpActionResult Get()
        {
            // Answers with a fixed JSON body whose message is "error"; the HTTP status is still
            // 200 because Json produces a success result.
            return Json(new { message = "error" });
        }

        /// <summary>
        /// Recibir archivo
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [Route("v1/Service/Upload/{id?}")]
        [Route("api/Service/Upload/{id?}")]
        [HttpPost]
        public IHttpActionResult Upload(string id = null)
        {
            // Errors are collected per file, so one failing file does not stop the rest from being
            // passed to ServiceFiles.Upload; if any file failed, the whole call answers with
            // ErrorResult even though the others were already handed over.
            List<ErrorResult.Error> l_errores = new List<ErrorResult.Error>();
            // Overwritten by each successful upload, so with several files only the last one's
            // result is returned; with no files at all the empty FileResult is returned through
            // Ok.
            FileResult fileResult = new FileResult();

            // Enumerating the files collection yields the form field names, which are then used to
            // index the collection for each posted file.
            foreach (string file in HttpContext.Current.Request.Files)
            {

                try
                {
                    HttpPostedFile hpf = HttpContext.Current.Request.Files[file];

                    // Marker passed to ServiceFiles.Upload; it stays "&" unless the route id is
                    // Temporal, which switches it to "*".
                    var temporal = "&";

                    byte[] uploadedFile = null;
                    // The whole file is read into memory before upload, so the byte array is as
                    // large as the posted file.
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        hpf.InputStream.CopyTo(memoryStream);
                        uploadedFile = memoryStream.ToArray();
                    }

                    if(id != null)
                    {
                        // With id Log one line is written to the log file per posted file, because
                        // the check sits inside the loop.
                        if(id == "Log")
                        {
                            @global.helper.Utils.WriteLogToFile(string.Format("Conexion entrante {0}.", System.DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt")), "");
                        }

                        if(id == "Temporal")
                        {
                            temporal = "*";
                        }
                    }

                    // Target SRVSQL_FILE, table W_ARCHIVO, the request URI, a null argument, the
                    // label Sin-Asignar and false are fixed here; only the marker depends on id.
                    fileResult = ServiceFiles.Upload(uploadedFile, hpf.FileName, Request.RequestUri.AbsoluteUri, null, "Sin-Asignar", false, temporal, "SRVSQL_FILE", "W_ARCHIVO");
                }
                catch (Exception ex)
                {
                    // Only the exception message is kept; the file name is not recorded, so the
                    // caller cannot tell which file failed.
                    l_errores.Add(new ErrorResult.Error
                    {
                        message = ex.Message
                    });
                }

            }
            if (l_errores.Count != 0)
            {
                return new ErrorResult(l_errores, Request);
            }

            return Ok(fileResult);
        }

        /// <summary>
        /// Subir archivo
        /// </summary>
        /// <param name="destino"></param>
        /// <param name="table"></param>
        /// <param name="temporal"></param>
        /// <param name="log"></param>
        /// <returns></returns>
        [Route("v1/Service/Upload2/{destino?}/{table?}/{temporal?}/{log?}")]
        [Route("Api/Service/Upload2/{destino?}/{table?}/{temporal?}/{log?}")]
        [HttpPost]
        public IHttpActionResult Upload2(string destino = "Files", string table = "App", string temporal = "N", string log = "N")
        {
            // Same per-file flow as Upload, but target, table, marker and logging come from
            // optional route segments; omitted segments take the defaults Files, App, N and N.
            List<ErrorResult.Error> l_errores = new List<ErrorResult.Error>();
            FileResult fileResult = new FileResult();

            foreach (string file in HttpContext.Current.Request.Files)
            {

                try
                {
                    HttpPostedFile hpf = HttpContext.Current.Request.Files[file];

                    var temporalV = "&";

                    byte[] uploadedFile = null;
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        hpf.InputStream.CopyTo(memoryStream);
                        uploadedFile = memoryStream.ToArray();
                    }

                    // Aliases are mapped in place: Files becomes SRVSQL_FILE and App becomes
                    // SRVSQL, and any other value passes through unchanged. The mapped value
                    // persists for later files in the loop, and since neither mapped name matches
                    // an alias, mapping it again changes nothing.
                    if (destino != null)
                    {
                        if (destino == "Files")
                            destino = "SRVSQL_FILE";

                        if (destino == "App")
                            destino = "SRVSQL";
                    }

                    // Example: App becomes W_ARCHIVO, Temp becomes W_ARCHIVO_TEMP and Blob becomes
                    // W_ARCHIVO_BLOB; a value such as W_OTRA is used exactly as given.
                    if (table != null)
                    {
                        if (table == "App")
                            table = "W_ARCHIVO";

                        if (table == "Temp")
                            table = "W_ARCHIVO_TEMP";

                        if (table == "Blob")
                            table = "W_ARCHIVO_BLOB";
                    }

                    // Only the exact value Temporal sets the marker to "*"; the default N, or
                    // anything else, leaves "&".
                    if (temporal != null)
                    {
                        if (temporal == "Temporal")
                            temporalV = "*";
                    }


                    // Logging happens only for the exact value Log, once per posted file.
                    if (log != null)
                    {
                        if (log == "Log")
                            @global.helper.Utils.WriteLogToFile(string.Format("Conexion entrante {0}.", System.DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt")), "");
                    }

                    fileResult = ServiceFiles.Upload(uploadedFile, hpf.FileName, Request.RequestUri.AbsoluteUri, null, "Sin-Asignar", false, temporalV, destino, table);
                }
                catch (Exception ex)
                {
                    l_errores.Add(new ErrorResult.Error
                    {
                        message = ex.Message
                    });
                }

            }
            if (l_errores.Count != 0)
            {
                return new ErrorResult(l_errores, Request);
            }

            return Ok(fileResult);
        }

        /// <summary>
        /// Ver archivo
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [Route("v1/Service/ViewFile/{id}")]
        [Route("api/Service/ViewFile/{id}")]
        [HttpPost]
        [HttpGet]
        public HttpResponseMessage ViewFile(string id)
        {

            // The response starts as 200 and is replaced by a bare 404 if any step throws,
            // including a failed lookup, a null result or a null file name reaching ToUpper.
            var response = Request.CreateResponse(HttpStatusCode.OK);
            try
            {

                // Always reads from SRVSQL_FILE and table W_ARCHIVO; ViewFile2 is the variant with
                // a selectable target and table.
                FileResult fileResult = ServiceFiles.Download(id, "SRVSQL_FILE", "W_ARCHIVO");
                var fileName = fileResult.nameFile;

                // GetExtension keeps the dot, so a name like informe.pdf yields .pdf, which the
                // uppercase comparisons below match as .PDF.
                var fileExtension = Path.GetExtension(fileName);
                var existContent = false;

                response.Content = new ByteArrayContent(fileResult.content);

                ContentDispositionHeaderValue contentDisposition = null;

                // TryParse builds an inline disposition from the raw name; if the name does not
                // parse as a header value, for example with unquoted spaces, no disposition is set
                // here.
                if (ContentDispositionHeaderValue.TryParse("inline; filename=" + fileName, out contentDisposition))
                {
                    response.Content.Headers.ContentDisposition = contentDisposition;
                }

                // Only PDF, JPG and PNG receive a content type so a browser can show them inline;
                // the checks are independent, at most one can match, and a .jpeg extension is not
                // among them.
                if (fileExtension.ToUpper().Equals(".PDF"))
                {
                    response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
                    existContent = true;
                }
                if (fileExtension.ToUpper().Equals(".JPG"))
                {
                    response.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                    existContent = true;
                }
                if (fileExtension.ToUpper().Equals(".PNG"))
                {
                    response.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                    existContent = true;
                }


                // Any other extension replaces the inline disposition with an attachment carrying
                // the stored name and the length from FileResult, so datos.xlsx is downloaded
                // rather than displayed.
                if (!existContent)
                {
                    response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                    response.Content.Headers.ContentDisposition.FileName = fileResult.nameFile;
                    response.Content.Headers.ContentLength = fileResult.length;
                }

            }
            catch
            {
                response = Request.CreateResponse(HttpStatusCode.NotFound);
            }
            return response;
        }

        /// <summary>
        /// Ver archivo 2
        /// </summary>
        /// <param name="id"></param>
        /// <param name="destino"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        [Route("v1/Service/ViewFile2/{id}/{destino?}/{table?}")]
        [Route("api/Service/ViewFile2/{id}/{destino?}/{table?}")]
        [HttpPost]
        [HttpGet]
        public HttpResponseMessage ViewFile2(string id = "", string destino = "Files", string table = "App")
        {

            // Same as ViewFile except that target and table come from the route and pass through
            // the same alias mapping as Upload2.
            var response = Request.CreateResponse(HttpStatusCode.OK);
            try
            {

                if (destino != null)
                {
                    if (destino == "Files")
                        destino = "SRVSQL_FILE";

                    if (destino == "App")
                        destino = "SRVSQL";
                }

                if (table != null)
                {
                    if (table == "App")
                        table = "W_ARCHIVO";

                    if (table == "Temp")
                        table = "W_ARCHIVO_TEMP";

                    if (table == "Blob")
                        table = "W_ARCHIVO_BLOB";
                }

                // An unmapped or empty alias is passed to Download as given; id defaults to an
                // empty string.
                FileResult fileResult = ServiceFiles.Download(id, destino, table);
                var fileName = fileResult.nameFile;

                var fileExtension = Path.GetExtension(fileName);
                var existContent = false;

                response.Content = new ByteArrayContent(fileResult.content);

                ContentDispositionHeaderValue contentDisposition = null;

                if (ContentDispositionHeaderValue.TryParse("inline; filename=" + fileName, out contentDisposition))
                {
                    response.Content.Headers.ContentDisposition = contentDisposition;
                }

                if (fileExtension.ToUpper().Equals(".PDF"))
                {
                    response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
                    existContent = true;
                }
                if (fileExtension.ToUpper().Equals(".JPG"))
                {
                    response.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                    existContent = true;
                }
                if (fileExtension.ToUpper().Equals(".PNG"))
                {
                    response.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                    existContent = true;
                }


                if (!existContent)
                {
                    response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                    response.Content.Headers.ContentDisposition.FileName = fileResult.nameFile;
                    response.Content.Headers.ContentLength = fileResult.length;
                }

            }
            catch
            {
                response = Request.CreateResponse(HttpStatusCode.NotFound);
            }
            return response;
        }

        /// <summary>
        /// Bajar archivo
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [Route("v1/Service/DownloadFile/{id}")]
        [Route("api/Service/DownloadFile/{id}")]
        [HttpPost]
        [HttpGet]
        public HttpResponseMessage DownloadFile(string id)
        {

            // Always sends the file as an attachment without a content type, whatever its
            // extension; any failure yields 404.
            var response = Request.CreateResponse(HttpStatusCode.OK);
            try
            {
                FileResult fileResult = ServiceFiles.Download(id, "SRVSQL_FILE", "W_ARCHIVO");

                response.Content = new ByteArrayContent(fileResult.content);
                response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                response.Content.Headers.ContentDisposition.FileName = fileResult.nameFile;
                response.Content.Headers.ContentLength = fileResult.length;
            }
            catch
            {
                response = Request.CreateResponse(HttpStatusCode.NotFound);
            }
            return response;
        }

        /// <summary>
        /// Bajar carpeta
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [Route("v1/Service/DownloadBackup/{id}")]
        [Route("api/Service/DownloadBackup/{id}")]
        [HttpPost]
        [HttpGet]
        public HttpResponseMessage DownloadBackup(string id)
        {

            var response = Request.CreateResponse(HttpStatusCode.OK);
            try
            {

                // Uses ServiceFiles.DownloadBackup with the same fixed target and table; its
                // result is sent like any other attachment.
                FileResult fileResult = ServiceFiles.DownloadBackup(id, "SRVSQL_FILE", "W_ARCHIVO");

                response.Content = new ByteArrayContent(fileResult.content);
                response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                response.Content.Headers.ContentDisposition.FileName = fileResult.nameFile;
                response.Content.Headers.ContentLength = fileResult.length;
            }
            catch
            {
                response = Request.CreateResponse(HttpStatusCode.NotFound);
            }
            return response;
        }

        /// <summary>
        /// Descargar plantilla
        /// </summary>
        /// <param name="id"></param>
        /// <param name="name"></param>
        /// <param name="empresa"></param>
        /// <returns></returns>
        [Route("v1/Service/DownloadTemplate/{id}/{name?}/{empresa?}")]
        [Route("api/Service/DownloadTemplate/{id}/{name?}/{empresa?}")]
        [HttpPost]
        [HttpGet]
        public HttpResponseMessage DownloadTemplate(string id, string name = "plantilla", string empresa = "")
        {

            var response = Request.CreateResponse(HttpStatusCode.OK);
            try
            {
                // A null name falls back to plantilla, so the requested file becomes
                // plantilla.xlsx; the .xlsx suffix is always appended to whatever name arrives.
                if (name == null)
                    name = "plantilla";

                // The name given to ServiceMasive is only the request; the header uses the
                // nameFile it returns. empresa defaults to an empty string.
                MasiveResult fileResult = ServiceMasive.DownloadTemplate(id, string.Format("{0}.xlsx", name), empresa);

                response.Content = new ByteArrayContent(fileResult.content);
                response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                response.Content.Headers.ContentDisposition.FileName = fileResult.nameFile;
                response.Content.Headers.ContentLength = fileResult.length;
            }
            catch
            {
                response = Request.CreateResponse(HttpStatusCode.NotFound);
            }
            return response;
        }

        /// <summary>
        /// Descargar excel
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [Route("v1/Service/DownloadExcel/{id}")]
        [Route("api/Service/DownloadExcel/{id}")]
        [HttpPost]
        [HttpGet]
        public HttpResponseMessage DownloadExcel(string id)
        {
            // Merges form fields and query string values; unlike the other download endpoints
            // there is no try/catch here, so any failure propagates out of the action.
            Dictionary<string, object> args = GetParams();
            Stream ms = domain.client.Utils.GetQueryToExcelDownload(id, args);
            HttpResponseMessage response = Request.CreateResponse(HttpStatusCode.OK);
            // Without a namefile parameter the downloaded name starts with an underscore.
            string namefile = "";
            if (args.ContainsKey("namefile"))
            {
                namefile = args["namefile"].ToString();
            }
            // Rewinds the stream so StreamContent sends from the first byte rather than from where
            // writing stopped.
            ms.Position = 0;
            response.Content = new StreamContent(ms);
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
            // Example: namefile ventas gives ventas_ followed by a 14-digit local timestamp from
            // year to second and then .xlsx.
            response.Content.Headers.ContentDisposition.FileName = namefile + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx";
            response.Content.Headers.ContentType =
                new MediaTypeHeaderValue("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml");
            response.Content.Headers.ContentLength = ms.Length;
            return response;
        }

        /// <summary>
        /// Generar pdf formato dinamico
        /// </summary>
        /// <returns></returns>
        [Route("v1/Service/CreatePDFDocument")]
        [Route("api/Service/CreatePDFDocument")]
        [HttpPost]
        [HttpGet]
        public IHttpActionResult CreatePDFDocument()
        {
            try
            {

                //recibos post
                string jsonContent = Request.Content.ReadAsStringAsync().Result;

                // The body is read synchronously and deserialized with DataContractJsonSerializer;
                // malformed JSON throws and reaches the catch, which returns the message and stack
                // trace.
                var serializer = new DataContractJsonSerializer(typeof(ClientRequest.Petition.DocumentoDynamicConfig));
                MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonContent));
                ClientRequest.Petition.DocumentoDynamicConfig documentDynamicConfig = (ClientRequest.Petition.DocumentoDynamicConfig)serializer.ReadObject(ms);

                List<ErrorResult.Error> l_errores = new List<ErrorResult.Error>();


                // Maps each query name to its data for the format. Every key is first added with
                // an empty list, so a query that yields nothing still has an entry, and a repeated
                // query name makes Add throw.
                Dictionary<string, object> lC_querys = new Dictionary<string, object>();
                foreach(ClientRequest.Petition.ItemAction q in documentDynamicConfig.querys)
                {
                    lC_querys.Add(q.name, new List<Dictionary<string, object>>());

                    // Control arguments are found by substring match on the name and the first
                    // match wins, so a name such as connectToX also counts; they stay in q.args
                    // and are sent along with the query.
                    List<ClientRequest.Petition.ItemPetition> connectTo = q.args.Where(x => x.name.Contains("connectTo")).ToList();
                    List<ClientRequest.Petition.ItemPetition> modeWork = q.args.Where(x => x.name.Contains("modeWork")).ToList();

                    string connectToApi = "";
                    // Mode l, the default, stores all rows; d stores only the first row; any other
                    // mode leaves the empty list.
                    string modeWorkPetition = "l";

                    if (connectTo.Count != 0)
                    {
                        connectToApi = connectTo[0].value.ToString();
                    }

                    if(modeWork.Count != 0)
                    {
                        modeWorkPetition = modeWork[0].value.ToString();
                    }

                    ClientRequest request = new ClientRequest()
                    {
                        connectTo = connectToApi,
                        petitions = new List<ClientRequest.Petition>() {
                                new ClientRequest.Petition()
                                {
                                    items = q.args
                                }
                        }
                    };
                    // Each query runs as its own ClientRequest with a single petition, so
                    // responses[0] holds that query's result.
                    List<ClientResponse> responses = request.Execute();

                    if(request.errores.Count == 0)
                    {
                        if(modeWorkPetition == "l")
                            lC_querys[q.name] = responses[0].rows;

                        if (modeWorkPetition == "d")
                        {
                            // In d mode with zero rows the key keeps its empty list instead of a
                            // single row.
                            if (responses[0].rowsCount != 0)
                            {
                                lC_querys[q.name] = responses[0].rows[0];
                            }
                        }
                    }
                    else
                    {
                        // The first query with errors ends the request; results of earlier queries
                        // are dropped and its errors are copied field by field into ErrorResult.
                        l_errores.AddRange(request.errores.Select(error => new ErrorResult.Error { token = error.token, number = error.number, type = error.type, origin = error.origin, message = error.message }));
                        return new ErrorResult(l_errores, Request);
                    }
                    
                }

                // Receives the query data together with a fixed description and folder label; the
                // FormatResult is returned to the caller as JSON.
                FormatResult formatResult = ServiceFormats.CreateFormatPDF(documentDynamicConfig.formato, documentDynamicConfig.nombre_documento, "Generador de PDF por Servicio", "Archivos-Temporal", lC_querys, documentDynamicConfig.papel);

                return Ok(formatResult);
            }
            catch (Exception e)
            {
                return new ErrorResult(new ErrorResult.Error
                {
                    message = e.Message,
                    origin = e.StackTrace
                }, Request);
            }

        }

        /// <summary>
        /// Generar pdf formato dinamico
        /// </summary>
        /// <returns></returns>
        [Route("v1/Service/CreatePDFDocumentWithFile")]
        [Route("api/Service/CreatePDFDocumentWithFile")]
        [HttpPost]
        [HttpGet]
        public HttpResponseMessage CreatePDFDocumentWithFile()
        {
            // Runs the same query loop as CreatePDFDocument but returns the PDF bytes directly,
            // and reports failures as 400 with an error list instead of ErrorResult.
            var response = Request.CreateResponse(HttpStatusCode.OK);
            try
            {

                //recibos post
                string jsonContent = Request.Content.ReadAsStringAsync().Result;

                var serializer = new DataContractJsonSerializer(typeof(ClientRequest.Petition.DocumentoDynamicConfig));
                MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonContent));
                ClientRequest.Petition.DocumentoDynamicConfig documentDynamicConfig = (ClientRequest.Petition.DocumentoDynamicConfig)serializer.ReadObject(ms);

                List<ErrorResult.Error> l_errores = new List<ErrorResult.Error>();


                Dictionary<string, object> lC_querys = new Dictionary<string, object>();
                foreach (ClientRequest.Petition.ItemAction q in documentDynamicConfig.querys)
                {
                    lC_querys.Add(q.name, new List<Dictionary<string, object>>());

                    List<ClientRequest.Petition.ItemPetition> connectTo = q.args.Where(x => x.name.Contains("connectTo")).ToList();
                    List<ClientRequest.Petition.ItemPetition> modeWork = q.args.Where(x => x.name.Contains("modeWork")).ToList();

                    string connectToApi = "";
                    string modeWorkPetition = "l";

                    if (connectTo.Count != 0)
                    {
                        connectToApi = connectTo[0].value.ToString();
                    }

                    if (modeWork.Count != 0)
                    {
                        modeWorkPetition = modeWork[0].value.ToString();
                    }

                    ClientRequest request = new ClientRequest()
                    {
                        connectTo = connectToApi,
                        petitions = new List<ClientRequest.Petition>() {
                                new ClientRequest.Petition()
                                {
                                    items = q.args
                                }
                        }
                    };
                    List<ClientResponse> responses = request.Execute();

                    if (request.errores.Count == 0)
                    {
                        if (modeWorkPetition == "l")
                            lC_querys[q.name] = responses[0].rows;

                        if (modeWorkPetition == "d")
                        {
                            if (responses[0].rowsCount != 0)
                            {
                                lC_querys[q.name] = responses[0].rows[0];
                            }
                        }
                    }
                    else
                    {
                        l_errores.AddRange(request.errores.Select(error => new ErrorResult.Error { token = error.token, number = error.number, type = error.type, origin = error.origin, message = error.message }));
                        return Request.CreateResponse(HttpStatusCode.BadRequest, l_errores);
                    }
                }

                // This CreateFormatPDF overload takes no description or folder label.
                FormatResult formatResult = ServiceFormats.CreateFormatPDF(documentDynamicConfig.formato, documentDynamicConfig.nombre_documento, lC_querys, documentDynamicConfig.papel);

                response.Content = new ByteArrayContent(formatResult.content);
                ContentDispositionHeaderValue contentDisposition = null;

                // The inline disposition lets a browser display the PDF; the content type is set
                // to PDF whether or not the name parsed.
                if (ContentDispositionHeaderValue.TryParse("inline; filename=" + formatResult.nombre_archivo, out contentDisposition))
                {
                    response.Content.Headers.ContentDisposition = contentDisposition;
                }

                response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
            }
            catch (Exception e)
            {
                response = Request.CreateResponse(HttpStatusCode.BadRequest, new List<ErrorResult.Error>() { new ErrorResult.Error { message = e.Message, origin = e.StackTrace } });
            }
            return response;
        }


        /// <summary>
        /// Obtener html de formato dinamico
        /// </summary>
        /// <returns></returns>
        [Route("v1/Service/GetFormatDocument")]
        [Route("api/Service/GetFormatDocument")]
        [HttpPost]
        [HttpGet]
        public IHttpActionResult GetFormatDocument()
        {
            // Declared outside the try so that both the query error branch and the catch can
            // report through it.
            List<ErrorResult.Error> l_errores = new List<ErrorResult.Error>();

            try
            {

                //recibos post
                string jsonContent = Request.Content.ReadAsStringAsync().Result;

                var serializer = new DataContractJsonSerializer(typeof(ClientRequest.Petition.DocumentoDynamicConfig));
                MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonContent));
                ClientRequest.Petition.DocumentoDynamicConfig documentDynamicConfig = (ClientRequest.Petition.DocumentoDynamicConfig)serializer.ReadObject(ms);


                Dictionary<string, object> lC_querys = new Dictionary<string, object>();
                foreach (ClientRequest.Petition.ItemAction q in documentDynamicConfig.querys)
                {
                    lC_querys.Add(q.name, new List<Dictionary<string, object>>());

                    List<ClientRequest.Petition.ItemPetition> connectTo = q.args.Where(x => x.name.Contains("connectTo")).ToList();
                    List<ClientRequest.Petition.ItemPetition> modeWork = q.args.Where(x => x.name.Contains("modeWork")).ToList();

                    string connectToApi = "";
                    string modeWorkPetition = "l";

                    if (connectTo.Count != 0)
                    {
                        connectToApi = connectTo[0].value.ToString();
                    }

                    if (modeWork.Count != 0)
                    {
                        modeWorkPetition = modeWork[0].value.ToString();
                    }

                    ClientRequest request = new ClientRequest()
                    {
                        connectTo = connectToApi,
                        petitions = new List<ClientRequest.Petition>() {
                                new ClientRequest.Petition()
                                {
                                    items = q.args
                                }
                        }
                    };
                    List<ClientResponse> responses = request.Execute();

                    if (request.errores.Count == 0)
                    {
                        if (modeWorkPetition == "l")
                            lC_querys[q.name] = responses[0].rows;

                        if (modeWorkPetition == "d")
                        {
                            if (responses[0].rowsCount != 0)
                            {
                                lC_querys[q.name] = responses[0].rows[0];
                            }
                        }
                    }
                    else
                    {
                        foreach(ClientResponse.ErrorClientResponse error in request.errores)
                        {
                            l_errores.Add(new ErrorResult.Error
                            {
                                token = error.token,
                                number = error.number,
                                type = error.type,
                                origin = error.origin,
                                message = error.message

                            });
                        }
                        return new ErrorResult(l_errores, Request);
                    }
                    
                }

               // Renders HTML instead of a PDF; the reply echoes the document name and format code
               // from the request next to the html.
               FormatResult formatResult = ServiceFormats.GetHtmlFormat(documentDynamicConfig.formato, documentDynamicConfig.nombre_documento, lC_querys);

                return Ok(new
                {
                    html = formatResult.html,
                    nameFile = documentDynamicConfig.nombre_documento,
                    format = documentDynamicConfig.formato
                });
            }
            catch (Exception e)
            {
                // Exceptions are reported with the fixed token xx, number 0 and type Exception,
                // plus the message and stack trace.
                l_errores.Add(new ErrorResult.Error
                {
                    token = "xx",
                    number = 0,
                    type = "Exception",
                    origin = e.StackTrace,
                    message = e.Message
                });
                return new ErrorResult(l_errores, Request);
            }

        }

        //SendPrinter
        [Route("v1/Service/SendPrinter")]
        [Route("api/Service/SendPrinter")]
        [HttpPost]
        [HttpGet]
        public IHttpActionResult SendPrinter()
        {
            try
            {

                // Upper bound on the number of attempts to insert the print job.
                int reintentos = 3;

                //recibos post
                string jsonContent = Request.Content.ReadAsStringAsync().Result;

                var serializer = new DataContractJsonSerializer(typeof(ClientRequest.Petition.DocumentoDynamicConfig));
                MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonContent));
                ClientRequest.Petition.DocumentoDynamicConfig documentDynamicConfig = (ClientRequest.Petition.DocumentoDynamicConfig)serializer.ReadObject(ms);

                List<ClientResponse> response = new List<ClientResponse>();
                // Each attempt builds and executes a fresh insert. The loop stops at the first
                // attempt whose first response has no errors, so after three failed attempts
                // response holds the third one; an exception from an attempt skips the rest and
                // goes to the catch.
                for (int i = 1; i <= reintentos; i++)
                {
                    response = SetDataToPrinterService(documentDynamicConfig, jsonContent);
                    if (response[0].errors.Count == 0)
                    {
                        break;
                    }
                }
                
                List<ErrorResult.Error> l_errores = new List<ErrorResult.Error>();
                // Only the errors of the last attempt are reported; errors from earlier failed
                // attempts are lost.
                if(response[0].errors.Count != 0)
                {
                    foreach (ClientResponse.ErrorClientResponse error in response[0].errors)
                    {
                        l_errores.Add(new ErrorResult.Error
                        {
                            token = error.token,
                            number = error.number,
                            type = error.type,
                            origin = error.origin,
                            message = error.message

                        });
                    }

                    return new ErrorResult(l_errores, Request);
                }

              

                // On success the whole first ClientResponse is returned.
                return Ok(response[0]);
            }
            catch (Exception e)
            {
                return new ErrorResult(new ErrorResult.Error
                {
                    message = e.Message,
                    origin = e.StackTrace
                }, Request);
            }

        }

        /// <summary>
        ///  Funcion para obtener los datos de las peticiones get y post a diferencia de rest de js y mvc core
        /// </summary>
        /// <returns></returns>
        Dictionary<string, object> GetParams()
        {
            // Form fields are added before query string values; a key present in both makes
            // Dictionary.Add throw. A key repeated within one source yields its values joined by
            // commas, as NameValueCollection returns them.
            Dictionary<string, object> content = new Dictionary<string, object>();

            foreach (String aKey in HttpContext.Current.Request.Form.AllKeys)
            {
                content.Add(aKey, HttpContext.Current.Request.Form[aKey]);
            }

            foreach (String aKey in HttpContext.Current.Request.QueryString.AllKeys)
            {
                content.Add(aKey, HttpContext.Current.Request.QueryString[aKey]);
            }

            return content;
        }

        List<ClientResponse> SetDataToPrinterService(ClientRequest.Petition.DocumentoDynamicConfig _documentDynamicConfig, string _jsonContent)
        {
            // Builds one petition of type 1 against EMPRESA_IMPRESORA_COLA whose items are column
            // name and value pairs; the caller relies on Execute returning at least one response.
            ClientRequest request = new ClientRequest()
            {
                petitions = new List<ClientRequest.Petition>() {
                        new ClientRequest.Petition()
                        {
                            type = 1,
                            table = "EMPRESA_IMPRESORA_COLA",
                            items = new List<ClientRequest.Petition.ItemPetition>(){
                                new ClientRequest.Petition.ItemPetition{
                                    // Empresa, impresora, formato, copias and papel come from the
                                    // config; PARAMETROS stores the raw request body so the queued
                                    // job keeps every field, FEC_CREAC takes the server's local
                                    // time, USU_CREAC is empty and IND_ESTADO is "&".
                                    name = "C_EMPRESA",
                                    value = _documentDynamicConfig.empresa
                                },
                                new ClientRequest.Petition.ItemPetition{
                                    name = "C_IMPRESORA",
                                    value = _documentDynamicConfig.impresora
                                },
                                new ClientRequest.Petition.ItemPetition{
                                    name = "C_COLA",
                                    value = "",
                                    action = new ClientRequest.Petition.ItemAction
                                    {
                                        name = "GetNextId",
                                        args = new List<ClientRequest.Petition.ItemPetition>()
                                        {
                                            new ClientRequest.Petition.ItemPetition{
                                                // C_COLA is sent with an empty value together with a
                                                // GetNextId action whose only argument names the
                                                // columns C_EMPRESA and C_IMPRESORA.
                                                name = "columns",
                                                value = "C_EMPRESA,C_IMPRESORA"
                                            }
                                        }
                                    }
                                },
                                new ClientRequest.Petition.ItemPetition{
                                    name = "COD_FORMATO",
                                    value = _documentDynamicConfig.formato
                                },
                                new ClientRequest.Petition.ItemPetition{
                                    name = "PARAMETROS",
                                    value = _jsonContent
                                },
                                new ClientRequest.Petition.ItemPetition{
                                    name = "FEC_CREAC",
                                    value = System.DateTime.Now
                                },
                                new ClientRequest.Petition.ItemPetition{
                                    name = "USU_CREAC",
                                    value = ""
                                },
                                new ClientRequest.Petition.ItemPetition{
                                    name = "IND_ESTADO",
                                    value = "&"
                                },
                                new ClientRequest.Petition.ItemPetition{
                                    name = "CANT_COPIAS",
                                    value = _documentDynamicConfig.copias
                                },
                                new ClientRequest.Petition.ItemPetition{
                                    name = "COD_PAPEL",
                                    value = _documentDynamicConfig.papel
                                }
                            }
                        }
                }
            };
            // Executes the request once per call; each SendPrinter attempt calls this method
            // again, building a new request.
            return request.Execute();
        }

    }
}
