/*
 * Carries one request's state through ParametersDBHelper: the connection string resolved from the
 * API key, the procedure name, its parameter list, its result tables and the status pair in
 * Message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;

namespace Json_API_TelviRen.Models
{
    public class StoredProcedure
    {
        public StoredProcedure()
        {
            //Index 0 is Error or OK.
            //Index 1 holds the message that goes with index 0.
            Message = new string[2];
        }
        public int ID { get; set; }
        /// <summary>
        /// This is set only when the API key matched a configured connection string name.
        /// </summary>
        public string ConnectionString { get; set; }
        public string SP_Name { get; set; }
        public string Name { get; set; }
        public string ApiKey { get; set; }
        public DateTime Expiry_Date { get; set; }
        public string DBType { get; set; }
        /// <summary>
        /// This is filled from the catalog in declaration order.
        /// </summary>
        public List<Parameter> ParameterList { get; set; }
        public List<DataTable> ResultTable { get; set; }
        public string[] Message { get; set; }
    }
}
