/*
 * Holds a request's outcome: result rows as column-to-value maps, a row count and a list of
 * errors.
 */
using System.Collections.Generic;

namespace domain.client
{
    /// <summary>
    /// Respuesta de una peticion
    /// </summary>
    public class ClientResponse
    {
        /// <summary>
        /// Starts empty, like errors, so it is not null unless reassigned.
        /// </summary>
        public List<Dictionary<string, object>> rows { get; set; } = new List<Dictionary<string, object>>();
        /// <summary>
        /// Set on its own; nothing here keeps it equal to rows.Count.
        /// </summary>
        public int rowsCount { get; set; }
        public List<ErrorClientResponse> errors { get; set; } = new List<ErrorClientResponse>();

        /// <summary>
        /// Error de una peticion
        /// </summary>
        public class ErrorClientResponse
        {
            public string token { get; set; }
            public int number { get; set; }
            public string type { get; set; }
            public string origin { get; set; }
            public string message { get; set; }
        }
    }
}
