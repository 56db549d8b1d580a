using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using domain.client.Helper;

namespace domain.files
{
    /// <summary>
    /// Archivos guardados en las tablas W_ARCHIVO, W_ARCHIVO_TEMP y W_ARCHIVO_BLOB
    /// </summary>
    public class ServiceFiles
    {
        /// <summary>
        /// Guarda el archivo en la tabla de la conexion
        /// </summary>
        /// <param name="file"></param>
        /// <param name="nameFile"></param>
        /// <param name="url"></param>
        /// <param name="usuario"></param>
        /// <param name="carpeta"></param>
        /// <param name="reemplazar">borra antes los archivos de igual nombre en la carpeta</param>
        /// <param name="estado">& o * para temporal</param>
        /// <param name="connectTo"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public static FileResult Upload(byte[] file, string nameFile, string url, string usuario, string carpeta, bool reemplazar, string estado, string connectTo, string table)
        {
            // The same args feed both statements; the DELETE uses only the name and the folder.
            // TAMANO is the byte count.
            Dictionary<string, object> args = new Dictionary<string, object>()
            {
                { "NOM_ARCHIVO", nameFile }, { "CARPETA", carpeta }, { "URL", url }, { "USU_CREAC", usuario },
                { "IND_ESTADO", estado }, { "TAMANO", file.Length }, { "ARCHIVO", file }, { "FEC_CREAC", DateTime.Now }
            };

            // The delete and the insert use separate connections with no shared transaction, so
            // the delete stays even if the insert fails.
            if (reemplazar)
                SqlHelper.GetTable(connectTo, string.Format("DELETE FROM {0} WHERE NOM_ARCHIVO = @NOM_ARCHIVO AND CARPETA = @CARPETA", SqlHelper.Quote(table)), args);

            // LAST_INSERT_ID is per connection, so it must share this command with the INSERT to
            // return this row's key.
            DataTable result = SqlHelper.GetTable(connectTo, string.Format("INSERT INTO {0} (NOM_ARCHIVO, CARPETA, URL, USU_CREAC, IND_ESTADO, TAMANO, ARCHIVO, FEC_CREAC) " +
                "VALUES (@NOM_ARCHIVO, @CARPETA, @URL, @USU_CREAC, @IND_ESTADO, @TAMANO, @ARCHIVO, @FEC_CREAC); SELECT LAST_INSERT_ID()", SqlHelper.Quote(table)), args);

            return new FileResult { idFile = Convert.ToInt64(result.Rows[0][0]), nameFile = nameFile, length = file.Length };
        }

        /// <summary>
        /// Lee el archivo id, error cuando no existe
        /// </summary>
        /// <param name="id"></param>
        /// <param name="connectTo"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public static FileResult Download(string id, string connectTo, string table)
        {
            // The id is bound as a parameter, never formatted into the SQL.
            DataTable result = SqlHelper.GetTable(connectTo, string.Format("SELECT NOM_ARCHIVO, ARCHIVO FROM {0} WHERE C_ARCHIVO = @C_ARCHIVO", SqlHelper.Quote(table)), new Dictionary<string, object>() { { "C_ARCHIVO", id } });
            if (result.Rows.Count == 0)
                throw new Exception(string.Format("No existe el archivo {0}.", id));

            // A NULL ARCHIVO makes this cast throw.
            byte[] content = (byte[])result.Rows[0]["ARCHIVO"];
            return new FileResult { nameFile = result.Rows[0]["NOM_ARCHIVO"].ToString(), content = content, length = content.Length };
        }

        /// <summary>
        /// Comprime en carpeta.zip los archivos de la carpeta
        /// </summary>
        /// <param name="carpeta"></param>
        /// <param name="connectTo"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public static FileResult DownloadBackup(string carpeta, string connectTo, string table)
        {
            // The whole folder is loaded into memory. An empty folder gives a valid zip with no
            // entries.
            DataTable result = SqlHelper.GetTable(connectTo, string.Format("SELECT NOM_ARCHIVO, ARCHIVO FROM {0} WHERE CARPETA = @CARPETA", SqlHelper.Quote(table)), new Dictionary<string, object>() { { "CARPETA", carpeta } });

            MemoryStream ms = new MemoryStream();
            // The archive must be disposed before ToArray, because the zip directory is written on
            // dispose. ToArray still works once the stream is closed.
            using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create))
            {
                foreach (DataRow row in result.Rows)
                {
                    byte[] content = (byte[])row["ARCHIVO"];
                    // Entries are named by NOM_ARCHIVO alone, with no folder path.
                    using (Stream entry = zip.CreateEntry(row["NOM_ARCHIVO"].ToString()).Open())
                    {
                        entry.Write(content, 0, content.Length);
                    }
                }
            }

            byte[] zipContent = ms.ToArray();
            return new FileResult { nameFile = carpeta + ".zip", content = zipContent, length = zipContent.Length };
        }
    }
}
