using System.Collections.Generic;
using System.IO;

namespace domain.files
{
    /// <summary>
    /// Carga masiva
    /// </summary>
    public class ServiceMasive
    {
        /// <summary>
        /// Plantilla con las filas de la consulta id de W_CONSULTA para la empresa
        /// </summary>
        /// <param name="id"></param>
        /// <param name="nameFile"></param>
        /// <param name="empresa"></param>
        /// <returns></returns>
        public static MasiveResult DownloadTemplate(string id, string nameFile, string empresa)
        {
            MemoryStream ms = (MemoryStream)domain.client.Utils.GetQueryToExcelDownload(id, new Dictionary<string, object>() { { "C_EMPRESA", empresa } });
            byte[] content = ms.ToArray();
            return new MasiveResult { nameFile = nameFile, content = content, length = content.Length };
        }
    }
}
