using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using HandlebarsDotNet;
using domain.client.Helper;

namespace domain.files
{
    /// <summary>
    /// Formatos dinamicos de W_FORMATO
    /// </summary>
    public class ServiceFormats
    {
        /// <summary>
        /// Llena la plantilla del formato con las consultas
        /// </summary>
        /// <param name="formato"></param>
        /// <param name="nombre_documento"></param>
        /// <param name="querys"></param>
        /// <returns></returns>
        public static FormatResult GetHtmlFormat(string formato, string nombre_documento, Dictionary<string, object> querys)
        {
            DataTable result = SqlHelper.GetTable("SRVSQL", "SELECT PLANTILLA FROM W_FORMATO WHERE COD_FORMATO = @COD_FORMATO", new Dictionary<string, object>() { { "COD_FORMATO", formato } });
            if (result.Rows.Count == 0)
                throw new Exception(string.Format("No existe el formato {0}.", formato));

            return new FormatResult { nombre_archivo = nombre_documento, html = Handlebars.Compile(result.Rows[0]["PLANTILLA"].ToString())(querys) };
        }

        /// <summary>
        /// Pdf del formato con wkhtmltopdf, tamaño de papel A4 cuando no se indica
        /// </summary>
        /// <param name="formato"></param>
        /// <param name="nombre_documento"></param>
        /// <param name="querys"></param>
        /// <param name="papel"></param>
        /// <returns></returns>
        public static FormatResult CreateFormatPDF(string formato, string nombre_documento, Dictionary<string, object> querys, string papel)
        {
            FormatResult formatResult = GetHtmlFormat(formato, nombre_documento, querys);

            ProcessStartInfo startInfo = new ProcessStartInfo("wkhtmltopdf", string.Format("--quiet --encoding utf-8 --page-size {0} - -", string.IsNullOrEmpty(papel) ? "A4" : papel))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };

            using (Process process = Process.Start(startInfo))
            {
                byte[] html = Encoding.UTF8.GetBytes(formatResult.html);
                process.StandardInput.BaseStream.Write(html, 0, html.Length);
                process.StandardInput.Close();

                MemoryStream ms = new MemoryStream();
                process.StandardOutput.BaseStream.CopyTo(ms);
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new Exception(string.Format("wkhtmltopdf termino con {0}.", process.ExitCode));

                formatResult.content = ms.ToArray();
            }

            formatResult.nombre_archivo = nombre_documento + ".pdf";
            return formatResult;
        }

        /// <summary>
        /// Pdf del formato guardado en W_ARCHIVO de SRVSQL_FILE
        /// </summary>
        /// <param name="formato"></param>
        /// <param name="nombre_documento"></param>
        /// <param name="usuario"></param>
        /// <param name="carpeta"></param>
        /// <param name="querys"></param>
        /// <param name="papel"></param>
        /// <returns></returns>
        public static FormatResult CreateFormatPDF(string formato, string nombre_documento, string usuario, string carpeta, Dictionary<string, object> querys, string papel)
        {
            FormatResult pdf = CreateFormatPDF(formato, nombre_documento, querys, papel);
            FileResult fileResult = ServiceFiles.Upload(pdf.content, pdf.nombre_archivo, null, usuario, carpeta, false, "*", "SRVSQL_FILE", "W_ARCHIVO");
            return new FormatResult { id_archivo = fileResult.idFile, nombre_archivo = fileResult.nameFile };
        }
    }
}
