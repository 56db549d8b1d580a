/*
 * Runs a batch of petitions against the MySQL connection named by connectTo and returns one
 * ClientResponse per petition, in input order. Each petition's items become a name-to-value map.
 * Type 0 runs the stored query named by the "query" item through SqlHelper.GetQuery and turns each
 * result row into a column-name dictionary. Type 1 goes through Insert, which fills GetNextId
 * items first and then inserts all items as one row. A failure is recorded on that petition's
 * response and in errores, and the loop goes on to the next petition.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySqlConnector;
using domain.client.Helper;

namespace domain.client
{
    /// <summary>
    /// Peticiones a la base de datos
    /// </summary>
    public class ClientRequest
    {
        public string connectTo { get; set; }
        public List<Petition> petitions { get; set; }
        /// <summary>
        /// Gathers the errors of every Execute call on this instance, besides each response's own
        /// list; nothing here clears it between calls.
        /// </summary>
        public List<ClientResponse.ErrorClientResponse> errores { get; set; } = new List<ClientResponse.ErrorClientResponse>();

        /// <summary>
        /// Peticion: type 0 consulta de W_CONSULTA, type 1 insercion en table
        /// </summary>
        public class Petition
        {
            public int type { get; set; }
            public string table { get; set; }
            public List<ItemPetition> items { get; set; }

            public class ItemPetition
            {
                public string name { get; set; }
                public object value { get; set; }
                public ItemAction action { get; set; }
            }

            public class ItemAction
            {
                public string name { get; set; }
                public List<ItemPetition> args { get; set; }
            }

            /// <summary>
            /// Configuracion de un documento con formato dinamico
            /// </summary>
            public class DocumentoDynamicConfig
            {
                public string formato { get; set; }
                public string nombre_documento { get; set; }
                public string papel { get; set; }
                public List<ItemAction> querys { get; set; }
                public string empresa { get; set; }
                public string impresora { get; set; }
                public int copias { get; set; }
            }
        }

        /// <summary>
        /// Ejecuta las peticiones, una respuesta por peticion
        /// </summary>
        /// <returns></returns>
        public List<ClientResponse> Execute()
        {
            List<ClientResponse> responses = new List<ClientResponse>();
            foreach (Petition petition in petitions)
            {
                ClientResponse response = new ClientResponse();
                try
                {
                    // Item names must be unique: a duplicate name makes ToDictionary throw, and
                    // that petition ends as an error response.
                    Dictionary<string, object> args = petition.items.ToDictionary(x => x.name, x => x.value);

                    if (petition.type == 0)
                    {
                        // The whole args map, including the query id itself, is passed as
                        // parameters to the stored statement.
                        DataTable table = SqlHelper.GetQuery(connectTo, args["query"].ToString(), args);
                        response.rows = table.Rows.Cast<DataRow>().Select(row => table.Columns.Cast<DataColumn>().ToDictionary(column => column.ColumnName, column => row[column])).ToList();
                    }

                    if (petition.type == 1)
                        response.rows.Add(Insert(petition, args));

                    response.rowsCount = response.rows.Count;
                }
                catch (Exception e)
                {
                    ClientResponse.ErrorClientResponse error = new ClientResponse.ErrorClientResponse
                    {
                        number = e is MySqlException mySqlException ? mySqlException.Number : 0,
                        type = e.GetType().Name,
                        origin = e.StackTrace,
                        message = e.Message
                    };
                    response.errors.Add(error);
                    errores.Add(error);
                }
                responses.Add(response);
            }
            return responses;
        }

        /// <summary>
        /// Inserta los items en la tabla; GetNextId toma el maximo + 1 entre las filas con los mismos valores de sus columns
        /// </summary>
        /// <param name="petition"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        Dictionary<string, object> Insert(Petition petition, Dictionary<string, object> args)
        {
            // GetNextId items are filled before the INSERT and in item order, so a later item may
            // use an earlier computed value as one of its columns.
            foreach (Petition.ItemPetition item in petition.items.Where(x => x.action != null && x.action.name == "GetNextId"))
            {
                string[] columns = item.action.args.First(x => x.name == "columns").value.ToString().Split(',');
                // For item C_COLA with columns "C_EMPRESA,C_IMPRESORA", this reads the largest
                // C_COLA among rows with the same company and printer, plus one: 1 when none
                // match, 3 when the largest is 2. Names are split on commas without trimming, and
                // each must also be an item name or args[x] throws.
                string sql = string.Format("SELECT IFNULL(MAX({0}), 0) + 1 FROM {1} WHERE {2}", SqlHelper.Quote(item.name), SqlHelper.Quote(petition.table), string.Join(" AND ", columns.Select(x => SqlHelper.Quote(x) + " = ?")));
                args[item.name] = SqlHelper.GetTable(connectTo, sql, columns.ToDictionary(x => x, x => args[x])).Rows[0][0];
            }

            SqlHelper.GetTable(connectTo, string.Format("INSERT INTO {0} ({1}) VALUES ({2})", SqlHelper.Quote(petition.table), string.Join(", ", args.Keys.Select(SqlHelper.Quote)), string.Join(", ", args.Keys.Select(x => "?"))), args);
            // The returned map holds every inserted value, computed ids included, and becomes the
            // response's single row.
            return args;
        }
    }
}
