using System.Collections.Generic;
using System.IO;
using MiniExcelLibs;
using domain.client.Helper;

namespace domain.client
{
    /// <summary>
    /// Utilidades
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Excel con las filas de la consulta id de W_CONSULTA
        /// </summary>
        /// <param name="id"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static Stream GetQueryToExcelDownload(string id, Dictionary<string, object> args)
        {
            MemoryStream ms = new MemoryStream();
            ms.SaveAs(SqlHelper.GetQuery("SRVSQL", id, args));
            return ms;
        }
    }
}
