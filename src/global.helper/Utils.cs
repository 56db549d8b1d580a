using System;
using System.IO;

namespace @global.helper
{
    /// <summary>
    /// Utilidades
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Agrega una linea al archivo de log, log.txt de la aplicacion cuando no se indica
        /// </summary>
        /// <param name="message"></param>
        /// <param name="file"></param>
        public static void WriteLogToFile(string message, string file)
        {
            if (string.IsNullOrEmpty(file))
                file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt");

            File.AppendAllText(file, message + Environment.NewLine);
        }
    }
}
