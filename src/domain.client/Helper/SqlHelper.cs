using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using MySqlConnector;

namespace domain.client.Helper
{
    /// <summary>
    /// Acceso a la base de datos por el nombre de la conexion en Web.config
    /// </summary>
    public class SqlHelper
    {
        /// <summary>
        /// Abre la conexion, SRVSQL cuando no se indica
        /// </summary>
        /// <param name="connectTo"></param>
        /// <returns></returns>
        public static MySqlConnection GetConnection(string connectTo)
        {
            // A name missing from the config has no ConnectionStrings entry, so this fails before
            // connecting. The caller must dispose the open connection.
            MySqlConnection connection = new MySqlConnection(ConfigurationManager.ConnectionStrings[string.IsNullOrEmpty(connectTo) ? "SRVSQL" : connectTo].ConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Ejecuta una sentencia con los argumentos como parametros @nombre
        /// </summary>
        /// <param name="connectTo"></param>
        /// <param name="sql"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static DataTable GetTable(string connectTo, string sql, Dictionary<string, object> args)
        {
            // Every call opens its own connection, so separate calls never share a transaction or
            // session state.
            using (MySqlConnection connection = GetConnection(connectTo))
            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                foreach (KeyValuePair<string, object> arg in args)
                {
                    // Each key is bound as @key, including keys the statement never uses.
                    command.Parameters.AddWithValue("@" + arg.Key, arg.Value);
                }

                DataTable table = new DataTable();
                // Statements without a result set, such as INSERT or DELETE, give an empty table.
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    table.Load(reader);
                }
                return table;
            }
        }

        /// <summary>
        /// Nombre de tabla o columna entre comillas invertidas
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string Quote(string name)
        {
            // Backticks inside the name are doubled so it can't end the quote: a`b becomes `a``b`.
            return "`" + name.Replace("`", "``") + "`";
        }

        /// <summary>
        /// Ejecuta la consulta id de W_CONSULTA
        /// </summary>
        /// <param name="connectTo"></param>
        /// <param name="id"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static DataTable GetQuery(string connectTo, string id, Dictionary<string, object> args)
        {
            // The statement text is read first, then run on the same connection with the caller's
            // args.
            DataTable consulta = GetTable(connectTo, "SELECT SENTENCIA FROM W_CONSULTA WHERE C_CONSULTA = @C_CONSULTA", new Dictionary<string, object>() { { "C_CONSULTA", id } });
            if (consulta.Rows.Count == 0)
                throw new Exception(string.Format("No existe la consulta {0}.", id));

            return GetTable(connectTo, consulta.Rows[0]["SENTENCIA"].ToString(), args);
        }
    }
}
