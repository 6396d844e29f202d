/*
 * Validates a request's API key and procedure name, reads a stored procedure's parameters from the
 * SQL Server catalog, and executes the procedure. One StoredProcedure object is passed along and
 * returned at each step. ValidateKey must come first, because it turns the API key into a
 * connection string by matching it against the names of the configured connection strings, and the
 * later methods open that connection. GetResults calls GetStoredProcedureParameters itself to
 * learn the output parameters, then builds one batch that declares them, runs the procedure and
 * selects them. Each step reports through Message as "OK" or "Error" plus text.
 */
using Json_API_TelviRen.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;

namespace Json_API_TelviRen.Helper
{
    /// <summary>
    /// Holds no state; each call works only on the objects passed in.
    /// </summary>
    public class ParametersDBHelper
    {
        public ParametersDBHelper()
        {
        }
        /// <summary>
        /// Checks in order for a non-null request, a non-empty ApiKey that names a configured
        /// connection string, and a non-empty SP. The first check that fails decides the Error
        /// message; on success the returned object carries ConnectionString, SP_Name and an OK
        /// message.
        /// </summary>
        public StoredProcedure ValidateKey(RequestParameterClass obj)
        {
            StoredProcedure objStoredProcedure = new StoredProcedure();
            if (obj != null)
            {
                if (!string.IsNullOrEmpty(obj.ApiKey))
                {
                    // Replaces the fresh object with one holding the resolved connection string,
                    // or with an Error message that is passed back unchanged when the key is
                    // unknown.
                    objStoredProcedure = GetStoredProcedureObject(obj.ApiKey);
                    if (objStoredProcedure.Message[0] == "OK")
                    {
                        if (!string.IsNullOrEmpty(obj.SP))
                        {
                            objStoredProcedure.SP_Name = obj.SP;
                            // Message[1] is overwritten here, so the "Valid API key." text never
                            // reaches the caller.
                            objStoredProcedure.Message[0] = "OK";
                            objStoredProcedure.Message[1] = "Valid SP.";
                        }
                        else
                        {
                            objStoredProcedure.Message[0] = "Error";
                            objStoredProcedure.Message[1] = "SP is required. You must submit SP.";
                        }
                    }
                }
                else
                {
                    objStoredProcedure.Message[0] = "Error";
                    objStoredProcedure.Message[1] = "Api key is requires. You must submit Api key.";
                }
            }
            else
            {
                objStoredProcedure.Message[0] = "Error";
                objStoredProcedure.Message[1] = "System received null object.";
            }
            return objStoredProcedure;
        }

        /// <summary>
        /// Compares the key case-sensitively with each configured connection string's name and
        /// takes the first match. For a key "Sales", an entry named "Sales" supplies the connection
        /// string, while a key "sales" is reported as invalid.
        /// </summary>
        private StoredProcedure GetStoredProcedureObject(string apikey)
        {
            StoredProcedure objStoredProcedure = new StoredProcedure();
            string connectionString = "";
            if (!string.IsNullOrEmpty(apikey))
            {
                bool IsValidApiKey = false;
                foreach (ConnectionStringSettings connection in ConfigurationManager.ConnectionStrings)
                {
                    if (apikey.Equals(connection.Name))
                    {
                        IsValidApiKey = true;
                        connectionString = connection.ConnectionString;
                        break;
                    }
                }
                if (IsValidApiKey)
                {
                    objStoredProcedure.ConnectionString = connectionString;
                    objStoredProcedure.Message[0] = "OK";
                    objStoredProcedure.Message[1] = "Valid API key.";
                }
                else
                {
                    objStoredProcedure.Message[0] = "Error";
                    objStoredProcedure.Message[1] = "Invalid Api key.";
                }
            }
            else
            {
                // This repeats ValidateKey's own empty-key check and gives the same message.
                objStoredProcedure.Message[0] = "Error";
                objStoredProcedure.Message[1] = "Api key is requires. You must submit Api key.";
            }
            return objStoredProcedure;
        }

        /// <summary>
        /// Reads the procedure's parameters from sys.parameters, joined to sys.procedures to match
        /// the name and to sys.types for the type name, ordered by parameter_id so the list follows
        /// declaration order. On success ParameterList holds one entry per parameter. Any error, or
        /// zero rows, leaves ParameterList as it was and puts Error into Message.
        /// </summary>
        public StoredProcedure GetStoredProcedureParameters(StoredProcedure obj)
        {
            SqlConnection conn = null;
            DataSet ds = new DataSet();
            string query = " SELECT * FROM sys.parameters ";
            query += "INNER JOIN sys.procedures on parameters.object_id = procedures.object_id ";
            query += "INNER JOIN sys.types on parameters.system_type_id = types.system_type_id AND parameters.user_type_id = types.user_type_id ";
            // The name is bound as @SPName and compared with procedures.name alone, so a
            // schema-qualified name such as "dbo.GetOrders" finds no rows.
            query += " WHERE procedures.name = @SPName Order by parameter_id";
            try
            {
                conn = new SqlConnection(obj.ConnectionString);
                if (conn.State.ToString() != "Open")
                {
                    conn.Open();
                }
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = query;
                // A null SP_Name is sent as an empty string, which matches no procedure.
                cmd.Parameters.AddWithValue("@SPName", obj.SP_Name ?? "");
                cmd.CommandTimeout = 1800;
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                da.Fill(ds);
                // Here OK only means the query ran; the row checks below set the final message.
                obj.Message[0] = "OK";
            }
            catch (Exception e)
            {
                // Set the ErrorMessage and return code.
                obj.Message[0] = "Error";
                obj.Message[1] = e.Message;
            }
            finally
            {
                if (conn != null)
                {
                    // Close connection
                    conn.Close();
                }
            }
            if (obj.Message[0] == "OK")
            {
                if (ds != null)
                {
                    if (ds.Tables.Count > 0)
                    {
                        if (ds.Tables[0] != null)
                        {
                            // Zero rows means there is no procedure by that name, or the procedure
                            // takes no parameters; both cases report "Invalid SP Name."
                            if (ds.Tables[0].Rows.Count > 0)
                            {
                                obj.ParameterList = new List<Parameter>();
                                Parameter objParameter;
                                foreach (DataRow dr in ds.Tables[0].Rows)
                                {
                                    objParameter = new Parameter();
                                    // SELECT * returns three columns called name. The adapter
                                    // keeps the first as "name", which is the parameter's name
                                    // with its leading @, and renames the later ones "name1" for
                                    // the procedure and "name2" for the type, so these reads
                                    // depend on the join order. max_length likewise resolves to
                                    // the parameter's column.
                                    objParameter.ParameterName = dr["name"].ToString();
                                    objParameter.ParameterType = dr["name2"].ToString();
                                    if (objParameter.ParameterType == "varchar" || objParameter.ParameterType == "nvarchar")
                                    {
                                        // max_length counts bytes, -1 for max; nvarchar takes two bytes a character.
                                        string length = dr["max_length"].ToString() == "-1" ? "max" : objParameter.ParameterType == "nvarchar" ? (Convert.ToInt32(dr["max_length"]) / 2).ToString() : dr["max_length"].ToString();
                                        // For example, nvarchar with max_length 100 becomes
                                        // "nvarchar(50)", varchar with 30 becomes "varchar(30)",
                                        // and either with -1 gets "(max)". Other types such as int
                                        // keep the bare type name, which GetResults uses verbatim
                                        // in its DECLARE.
                                        objParameter.ParameterType = objParameter.ParameterType + "(" + length + ")";
                                    }
                                    // is_output is a bit column, which the row returns as a bool
                                    // whose string form is "True" or "False".
                                    if (dr["is_output"].ToString() == "True")
                                    {
                                        objParameter.OutPutParameter = true;
                                    }
                                    obj.ParameterList.Add(objParameter);
                                }
                                obj.Message[0] = "OK";
                                obj.Message[1] = "Parameters found.";
                            }
                            else
                            {
                                obj.Message[0] = "Error";
                                obj.Message[1] = "Invalid SP Name.";
                            }
                        }
                        else
                        {
                            obj.Message[0] = "Error";
                            obj.Message[1] = "Invalid SP Name.";
                        }
                    }
                    else
                    {
                        obj.Message[0] = "Error";
                        obj.Message[1] = "Invalid SP Name.";
                    }
                }
                else
                {
                    obj.Message[0] = "Error";
                    obj.Message[1] = "Invalid SP Name.";
                }
            }
            return obj;
        }

        /// <summary>
        /// Executes SP_Name with the caller's name/value pairs bound as SQL parameters and returns
        /// every result set in ResultTable. It first reruns GetStoredProcedureParameters only to
        /// find the output parameters. Whatever Message that lookup sets, execution goes ahead and
        /// its own outcome replaces the message.
        /// </summary>
        public StoredProcedure GetResults(StoredProcedure obj, RequestResultParameterClass paraValue)
        {
            SqlConnection conn = null;
            DataSet ds = new DataSet();
            bool allOK = true;

            //Get Parameter list from 
            obj = GetStoredProcedureParameters(obj);

            if (allOK)
            {
                try
                {
                    // Opens a fresh connection to the database the API key selected; the finally
                    // block closes it whether or not the batch succeeds.
                    conn = new SqlConnection(obj.ConnectionString);
                    if (conn.State.ToString() != "Open")
                    {
                        conn.Open();
                    }
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    string inParameterSet = "";
                    string declareParameterSet = "";
                    string selectOutputString = "";
                    string outputParameterSet = "";
                    // ParameterValues must be non-null; a null list throws here and is reported by
                    // the catch as the exception's message.
                    if (paraValue.ParameterValues.Count > 0)
                    {
                        for (int i = 0; i < paraValue.ParameterValues.Count; i++)
                        {
                            string[] values = paraValue.ParameterValues[i];
                            // Every non-word character is removed from the name, so "@Id" and "Id"
                            // both become Id, and a leading @ is added back below. The value is
                            // always bound as a string through @__argN. An array shorter than two
                            // elements throws and ends in the catch.
                            string parameterName = Regex.Replace(values[0] ?? "", @"[^\w]", "");
                            cmd.Parameters.AddWithValue("@__arg" + i.ToString(), values[1] ?? "");
                            if (i == paraValue.ParameterValues.Count - 1)
                            {
                                // For the pairs ["@Id","5"] and ["Name","x"], the set becomes "
                                // @Id=@__arg0 ,  @Name=@__arg1"; the last pair gets no trailing
                                // comma.
                                inParameterSet = inParameterSet + " @" + parameterName + "=@__arg" + i.ToString();
                            }
                            else
                            {
                                inParameterSet = inParameterSet + " @" + parameterName + "=@__arg" + i.ToString() + " , ";
                            }
                        }
                    }
                    if (obj.ParameterList != null)
                    {
                        if (obj.ParameterList.Count > 0)
                        {
                            // Output parameters come from the catalog, not from the request, and
                            // their names already carry the @ prefix from sys.parameters.
                            List<Parameter> outputParameter = obj.ParameterList.Where(x => x.OutPutParameter == true).ToList();
                            if (outputParameter.Count > 0)
                            {
                                for (int i = 0; i < outputParameter.Count; i++)
                                {
                                    declareParameterSet = declareParameterSet + "DECLARE " + outputParameter[i].ParameterName + " " + outputParameter[i].ParameterType + ";";
                                    selectOutputString = selectOutputString + "SELECT " + outputParameter[i].ParameterName + " as Output" + i.ToString() + ";";
                                    // The comma that joins the input and output lists is added
                                    // once, before the first output, and only when there are
                                    // inputs.
                                    if (inParameterSet != "" && i == 0)
                                    {
                                        outputParameterSet = " , ";
                                    }
                                    if (i == outputParameter.Count - 1)
                                    {
                                        // With inputs and one output @Total of type int, the
                                        // pieces are "DECLARE @Total int;", " , @Total=@Total
                                        // output " and "SELECT @Total as Output0;".
                                        outputParameterSet = outputParameterSet + outputParameter[i].ParameterName + "=" + outputParameter[i].ParameterName + " output ";
                                    }
                                    else
                                    {
                                        outputParameterSet = outputParameterSet + outputParameter[i].ParameterName + "=" + outputParameter[i].ParameterName + " output , ";
                                    }
                                }
                            }
                        }
                    }
                    // Each dot-separated part is bracketed with any ] doubled, so "dbo.GetOrders"
                    // becomes "[dbo].[GetOrders]", and a null SP_Name gives "[]".
                    string quotedSPName = string.Join(".", (obj.SP_Name ?? "").Split('.').Select(part => "[" + part.Replace("]", "]]") + "]"));
                    // One text batch declares the outputs, runs exec with named arguments, then
                    // selects each output. Continuing the example, it reads "DECLARE @Total
                    // int;exec [dbo].[GetOrders]  @Id=@__arg0 ,  @Name=@__arg1 , @Total=@Total
                    // output ; SELECT @Total as Output0;".
                    cmd.CommandText = declareParameterSet + "exec " + quotedSPName + " " + inParameterSet + outputParameterSet + "; " + selectOutputString;
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = 1800;
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    // Fill adds one DataTable per result set, so the procedure's own result sets
                    // come first and each output value follows as a one-row table with a column
                    // named Output0, Output1 and so on.
                    da.Fill(ds);
                    obj.Message[0] = "OK";
                }
                catch (Exception e)
                {
                    // Set the ErrorMessage and return code.
                    obj.Message[0] = "Error";
                    obj.Message[1] = e.Message;
                }
                finally
                {
                    if (conn != null)
                    {
                        // Close connection
                        conn.Close();
                    }
                }
                // ResultTable is set to an empty list even when execution failed.
                obj.ResultTable = new List<DataTable>();
                if (obj.Message[0] == "OK")
                {
                    if (ds != null)
                    {
                        // A batch that returns no result sets, such as a procedure with no SELECT
                        // and no outputs, is reported as an Error even though it ran.
                        if (ds.Tables.Count > 0)
                        {
                            for (int i = 0; i < ds.Tables.Count; i++)
                            {
                                obj.ResultTable.Add(ds.Tables[i]);
                            }
                            obj.Message[0] = "OK";
                            obj.Message[1] = "Data found.";
                        }
                        else
                        {
                            obj.Message[0] = "Error";
                            obj.Message[1] = "Cannot find any data..";
                        }
                    }
                    else
                    {
                        obj.Message[0] = "Error";
                        obj.Message[1] = "Cannot find any data.";
                    }
                }
            }
            return obj;
        }
    }
}
