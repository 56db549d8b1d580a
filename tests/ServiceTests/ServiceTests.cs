/*
 * Drives the running file service over HTTP and checks the results both in the responses and
 * directly in the MySQL databases. Rows reads the databases, Upload posts multipart files,
 * PostDocument builds the format request body, Excel parses xlsx downloads and PdfText extracts
 * text from PDFs. Several tests compute expected rows from the id the service returns, such as key
 * - 1 for the previous upload. They also expect the database to hold only seeded rows and their
 * own inserts while they run.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using MiniExcelLibs;
using MySqlConnector;
using Xunit;

// Pruebas por HTTP contra el servicio arrancado por service.sh test, con los datos de seed.sql
public class ServiceTests
{
    /// <summary>
    /// One client is shared by all tests, and the relative routes below resolve against this base
    /// address.
    /// </summary>
    static readonly HttpClient client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8086/") };
    /// <summary>
    /// Walks up from the test output folder to the service project; this must be the log file the
    /// service appends to, or the log assertion reads the wrong file.
    /// </summary>
    static readonly string logFile = Path.Combine(AppContext.BaseDirectory, "../../../../../src/mvc/microservices/exe-web-service-files/log.txt");

    /// <summary>
    /// Returns each row as its values joined with "|" in column order. The database argument names
    /// the schema, SRVSQL or SRVSQL_FILE.
    /// </summary>
    static List<string> Rows(string database, string sql)
    {
        using var connection = new MySqlConnection($"Server=127.0.0.1;Port=3307;Database={database};User ID=files;Password=files");
        connection.Open();
        using var reader = new MySqlCommand(sql, connection).ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
        return rows;
    }

    /// <summary>
    /// Each tuple becomes one form part whose field name and file name are both name, with the text
    /// as UTF-8 bytes. Status 200 is asserted before the JSON is parsed.
    /// </summary>
    static async Task<JsonElement> Upload(string route, params (string name, string text)[] files)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, text) in files)
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(text)), name, name);
        var response = await client.PostAsync(route, form);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// The $$ raw string keeps single braces as literal JSON, and only {{...}} interpolates. The
    /// first query runs the query given (EMPRESA by default), so passing a failing query id breaks
    /// only that query; the second always runs PRODUCTOS for the same company.
    /// </summary>
    static Task<HttpResponseMessage> PostDocument(string route, string formato, string empresa = "E01", string query = "EMPRESA") =>
        client.PostAsync(route, new StringContent($$"""
            {"formato":"{{formato}}","nombre_documento":"factura","papel":"","querys":[
             {"name":"empresa","args":[{"name":"query","value":"{{query}}"},{"name":"C_EMPRESA","value":"{{empresa}}"},{"name":"modeWork","value":"d"}]},
             {"name":"productos","args":[{"name":"query","value":"PRODUCTOS"},{"name":"C_EMPRESA","value":"{{empresa}}"}]}]}
            """));

    /// <summary>
    /// With useHeaderRow false, the sheet's header row comes back as rows[0], and each row's Values
    /// are in column order.
    /// </summary>
    static List<IDictionary<string, object>> Excel(byte[] content) =>
        new MemoryStream(content).Query(useHeaderRow: false).Cast<IDictionary<string, object>>().ToList();

    [Fact]
    public async Task ServiceCheckAnswersOnBothRoutes()
    {
        // The v1 and api prefixes must reach the same controller; a bare GET answers this fixed
        // error body.
        Assert.Equal("{\"message\":\"error\"}", await client.GetStringAsync("v1/Service"));
        Assert.Equal("{\"message\":\"error\"}", await client.GetStringAsync("api/Service"));
    }

    [Fact]
    public async Task CompressApiGzipsForClientsThatAcceptIt()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "v1/Service");
        // Compression is only expected when the request asks for gzip. HttpClient does not
        // decompress by default, so the body is unzipped by hand below.
        request.Headers.AcceptEncoding.ParseAdd("gzip");
        var response = await client.SendAsync(request);
        Assert.Equal("gzip", response.Content.Headers.ContentEncoding.Single());
        Assert.Equal("application/json", response.Content.Headers.ContentType.MediaType);
        var gzip = new GZipStream(await response.Content.ReadAsStreamAsync(), CompressionMode.Decompress);
        Assert.Equal("{\"message\":\"error\"}", new StreamReader(gzip).ReadToEnd());
    }

    [Fact]
    public async Task EnableCorsAnswersAllowOrigin()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "api/Service");
        // The CORS filter adds its headers only when the request carries Origin. With origins set
        // to "*", it answers "*" rather than echoing the origin.
        request.Headers.Add("Origin", "http://cliente.local");
        var response = await client.SendAsync(request);
        Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
    }

    [Fact]
    public async Task UploadStoresEveryFileAndMarksTemporalAndLog()
    {
        // Two files in one request: the JSON describes the last one, dos.txt with 8 bytes. The two
        // rows have consecutive keys, the default folder Sin-Asignar and state &.
        var result = await Upload("v1/Service/Upload", ("uno.txt", "primero"), ("dos.txt", "segundo!"));
        long key = result.GetProperty("idFile").GetInt64();
        Assert.Equal("dos.txt", result.GetProperty("nameFile").GetString());
        Assert.Equal(8, result.GetProperty("length").GetInt64());
        Assert.Equal(new[] { $"{key - 1}|uno.txt|primero|&|Sin-Asignar", $"{key}|dos.txt|segundo!|&|Sin-Asignar" },
            Rows("SRVSQL_FILE", $"SELECT C_ARCHIVO, NOM_ARCHIVO, CAST(ARCHIVO AS CHAR), IND_ESTADO, CARPETA FROM W_ARCHIVO WHERE C_ARCHIVO >= {key - 1}"));

        // The /Temporal route stores the file with state * instead of &.
        key = (await Upload("v1/Service/Upload/Temporal", ("temporal.txt", "t"))).GetProperty("idFile").GetInt64();
        Assert.Equal("*", Rows("SRVSQL_FILE", $"SELECT IND_ESTADO FROM W_ARCHIVO WHERE C_ARCHIVO = {key}").Single());

        // Counts the lines before the call, so index lines is the first line this upload adds; a
        // missing file counts as 0.
        int lines = File.Exists(logFile) ? File.ReadAllLines(logFile).Length : 0;
        await Upload("api/Service/Upload/Log", ("log.txt", "l"));
        Assert.StartsWith("Conexion entrante", File.ReadAllLines(logFile)[lines]);
    }

    [Fact]
    public async Task Upload2StoresInTheChosenConnectionAndTable()
    {
        // The App and Temp route segments choose the connection and table that the assertions
        // check: SRVSQL and W_ARCHIVO_TEMP.
        long key = (await Upload("v1/Service/Upload2/App/Temp/Temporal", ("elegido.txt", "en SRVSQL"))).GetProperty("idFile").GetInt64();
        Assert.Equal("elegido.txt|*", Rows("SRVSQL", $"SELECT NOM_ARCHIVO, IND_ESTADO FROM W_ARCHIVO_TEMP WHERE C_ARCHIVO = {key}").Single());
        // ViewFile2 must receive the same segments to read the file back from that store.
        Assert.Equal("en SRVSQL", await client.GetStringAsync($"v1/Service/ViewFile2/{key}/App/Temp"));
        Assert.Empty(Rows("SRVSQL_FILE", "SELECT 1 FROM W_ARCHIVO WHERE NOM_ARCHIVO = 'elegido.txt'"));
    }

    [Fact]
    public async Task ViewFileAnswersByType()
    {
        // PDF and PNG files are shown inline with their media type; other extensions come as
        // attachments, and their type is not checked.
        foreach (var (name, type, disposition) in new[] { ("a.pdf", "application/pdf", "inline"), ("a.png", "image/png", "inline"), ("a.txt", null, "attachment") })
        {
            long key = (await Upload("v1/Service/Upload", (name, "contenido"))).GetProperty("idFile").GetInt64();
            var response = await client.GetAsync($"v1/Service/ViewFile/{key}");
            if (type != null)
                Assert.Equal(type, response.Content.Headers.ContentType.MediaType);
            Assert.Equal(disposition, response.Content.Headers.ContentDisposition.DispositionType);
            Assert.Equal(name, response.Content.Headers.ContentDisposition.FileName);
            // 9 is the byte length of "contenido".
            Assert.Equal(9, response.Content.Headers.ContentLength);
            Assert.Equal("contenido", await response.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task DownloadFileAnswersTheBytesAsAttachment()
    {
        // The newline and semicolons must survive the round trip byte for byte.
        long key = (await Upload("v1/Service/Upload", ("bajar.csv", "a;b\n1;2"))).GetProperty("idFile").GetInt64();
        var response = await client.GetAsync($"api/Service/DownloadFile/{key}");
        Assert.Equal("attachment", response.Content.Headers.ContentDisposition.DispositionType);
        Assert.Equal("bajar.csv", response.Content.Headers.ContentDisposition.FileName);
        Assert.Equal("a;b\n1;2", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task UnknownFileKeyAnswers404()
    {
        // A key with no row must map to 404, not to a server error.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("v1/Service/ViewFile/999999999")).StatusCode);
    }

    [Fact]
    public async Task DownloadBackupZipsTheFolder()
    {
        // Makes sure the folder has at least one file before the zip is built.
        await Upload("v1/Service/Upload", ("respaldo.txt", "respaldado"));
        var response = await client.GetAsync("v1/Service/DownloadBackup/Sin-Asignar");
        Assert.Equal("Sin-Asignar.zip", response.Content.Headers.ContentDisposition.FileName);
        var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
        Assert.Equal("respaldado", new StreamReader(zip.GetEntry("respaldo.txt").Open()).ReadToEnd());
        // The zip must hold one entry per row of the folder, so no other upload to Sin-Asignar may
        // run in between.
        Assert.Equal(Rows("SRVSQL_FILE", "SELECT COUNT(*) FROM W_ARCHIVO WHERE CARPETA = 'Sin-Asignar'").Single(), zip.Entries.Count.ToString());
    }

    [Fact]
    public async Task DownloadTemplateAnswersTheCompanyRows()
    {
        // The route segments are the query id, the file name (.xlsx is appended) and the company.
        // rows[0] is the header row, followed by company E01's products.
        var response = await client.GetAsync("v1/Service/DownloadTemplate/PRODUCTOS/precios/E01");
        Assert.Equal("precios.xlsx", response.Content.Headers.ContentDisposition.FileName);
        var rows = Excel(await response.Content.ReadAsByteArrayAsync());
        Assert.Equal(new object[] { "NOM_PRODUCTO", "PRECIO" }, rows[0].Values);
        Assert.Equal(new object[] { "leche", 2.25 }, rows[1].Values);
        Assert.Equal(new object[] { "pan", 1.5 }, rows[2].Values);
        Assert.Equal(3, rows.Count);

        // Without a name and company, the file is plantilla.xlsx and holds only the header row.
        response = await client.GetAsync("v1/Service/DownloadTemplate/PRODUCTOS");
        Assert.Equal("plantilla.xlsx", response.Content.Headers.ContentDisposition.FileName);
        Assert.Equal(new object[] { "NOM_PRODUCTO", "PRECIO" }, Excel(await response.Content.ReadAsByteArrayAsync()).Single().Values);
        // An unknown query id answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("v1/Service/DownloadTemplate/NO_EXISTE")).StatusCode);
    }

    [Fact]
    public async Task DownloadExcelAnswersTheQueryRowsForTheArguments()
    {
        // Query-string values are the query arguments. The file name is namefile plus "_" and a
        // 14-digit suffix, and E02 has a single product.
        var response = await client.GetAsync("v1/Service/DownloadExcel/PRODUCTOS?C_EMPRESA=E02&namefile=ventas");
        Assert.Matches(@"^ventas_\d{14}\.xlsx$", response.Content.Headers.ContentDisposition.FileName);
        var rows = Excel(await response.Content.ReadAsByteArrayAsync());
        Assert.Equal(new object[] { "queso", 5.0 }, rows.Skip(1).Single().Values);
    }

    [Fact]
    public async Task SendPrinterQueuesWithTheNextNumberPerCompanyAndPrinter()
    {
        // Only the printer changes between requests; querys is empty, so the request only queues
        // the job.
        string Body(string impresora) => $$"""{"formato":"FACTURA","papel":"A5","empresa":"E01","impresora":"{{impresora}}","copias":2,"querys":[]}""";
        // Two requests for P1 and one for P2 show that the queue number C_COLA counts separately
        // per company and printer: P1 gets 1 then 2, and P2 starts again at 1.
        foreach (var impresora in new[] { "P1", "P1", "P2" })
        {
            var response = await client.PostAsync("v1/Service/SendPrinter", new StringContent(Body(impresora)));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(1, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("rowsCount").GetInt32());
        }
        // PARAMETROS keeps the whole request body verbatim. The expected list assumes E01 had no
        // earlier queue rows.
        Assert.Equal(new[] { $"P1|1|FACTURA|2|A5|&|{Body("P1")}", $"P1|2|FACTURA|2|A5|&|{Body("P1")}", $"P2|1|FACTURA|2|A5|&|{Body("P2")}" },
            Rows("SRVSQL", "SELECT C_IMPRESORA, C_COLA, COD_FORMATO, CANT_COPIAS, COD_PAPEL, IND_ESTADO, PARAMETROS FROM EMPRESA_IMPRESORA_COLA WHERE C_EMPRESA = 'E01' ORDER BY C_IMPRESORA, C_COLA"));
    }

    [Fact]
    public async Task SendPrinterAnswersTheDatabaseErrorOfAFailingInsert()
    {
        // Without empresa, the insert fails on C_EMPRESA; the answer is 400 with an array of
        // errors, and the first message names the column.
        var response = await client.PostAsync("v1/Service/SendPrinter", new StringContent("""{"formato":"FACTURA","impresora":"P1","querys":[]}"""));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("C_EMPRESA", JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement[0].GetProperty("message").GetString());
    }

    [Fact]
    public async Task GetFormatDocumentFillsTheFormat()
    {
        var result = JsonDocument.Parse(await (await PostDocument("v1/Service/GetFormatDocument", "FACTURA")).Content.ReadAsStringAsync()).RootElement;
        // The template is filled with the company name and the products, with prices shown to two
        // decimals.
        Assert.Equal("<h1>Panaderia Lucero</h1><p>leche: 2.25</p><p>pan: 1.50</p>", result.GetProperty("html").GetString());
        Assert.Equal("factura", result.GetProperty("nameFile").GetString());
        Assert.Equal("FACTURA", result.GetProperty("format").GetString());
    }

    [Fact]
    public async Task GetFormatDocumentAnswersTheErrorsOfAFailingQueryOrFormat()
    {
        // Both a failing query and an unknown format answer 400, and each message mentions
        // NO_EXISTE.
        var response = await PostDocument("v1/Service/GetFormatDocument", "FACTURA", query: "FALLA");
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("NO_EXISTE", JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement[0].GetProperty("message").GetString());

        response = await PostDocument("v1/Service/GetFormatDocument", "NO_EXISTE");
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("NO_EXISTE", JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement[0].GetProperty("message").GetString());
    }

    static string PdfText(byte[] pdf)
    {
        // "- -" makes pdftotext read the PDF from stdin and write text to stdout. Stdin is closed
        // after writing so the tool sees the end of input before the output is read.
        var process = Process.Start(new ProcessStartInfo("pdftotext", "- -") { RedirectStandardInput = true, RedirectStandardOutput = true });
        process.StandardInput.BaseStream.Write(pdf);
        process.StandardInput.Close();
        return process.StandardOutput.ReadToEnd();
    }

    [Fact]
    public async Task CreatePDFDocumentWithFileAnswersThePdf()
    {
        // This route answers the PDF bytes directly as factura.pdf. \s+ allows for whatever line
        // breaks text extraction produces.
        var response = await PostDocument("v1/Service/CreatePDFDocumentWithFile", "FACTURA");
        Assert.Equal("application/pdf", response.Content.Headers.ContentType.MediaType);
        Assert.Equal("factura.pdf", response.Content.Headers.ContentDisposition.FileName);
        Assert.Matches(@"Panaderia Lucero\s+leche: 2.25\s+pan: 1.50", PdfText(await response.Content.ReadAsByteArrayAsync()));

        foreach (var (formato, query) in new[] { ("FACTURA", "FALLA"), ("NO_EXISTE", "EMPRESA") })
        {
            response = await PostDocument("v1/Service/CreatePDFDocumentWithFile", formato, query: query);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("NO_EXISTE", JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement[0].GetProperty("message").GetString());
        }
    }

    [Fact]
    public async Task CreatePDFDocumentStoresThePdf()
    {
        // This route stores the PDF and answers its id and name. ViewFile then serves it as
        // application/pdf because of the .pdf extension.
        var result = JsonDocument.Parse(await (await PostDocument("api/Service/CreatePDFDocument", "FACTURA", "E02")).Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("factura.pdf", result.GetProperty("nombre_archivo").GetString());
        var response = await client.GetAsync($"v1/Service/ViewFile/{result.GetProperty("id_archivo").GetInt64()}");
        Assert.Equal("application/pdf", response.Content.Headers.ContentType.MediaType);
        Assert.Contains("queso: 5.00", PdfText(await response.Content.ReadAsByteArrayAsync()));

        // A failing query must also stop the store route with 400.
        response = await PostDocument("api/Service/CreatePDFDocument", "FACTURA", "E02", "FALLA");
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("NO_EXISTE", JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement[0].GetProperty("message").GetString());
    }
}
