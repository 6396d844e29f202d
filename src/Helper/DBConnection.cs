/*
 * Static helpers for the database named by the "ConnectionString" configuration entry. Each call
 * opens its own connection, runs a query, a procedure or a non-query command, and closes the
 * connection in a finally block. Failures are swallowed, so callers see an empty DataSet or a
 * false result instead of an exception. IsDuplicate is process-wide state that InsertData sets.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace Json_API_TelviRen.Helper
{
    public static class DBConnection
    {
        /// <summary>
        /// This is read once, when the class is first used; a missing "ConnectionString" entry
        /// makes that first use throw a TypeInitializationException.
        /// </summary>
        public static string mainconn = ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString;
        /// <summary>
        /// Because it is static, one value is shared by all requests and threads, and InsertData
        /// only ever sets it to true.
        /// </summary>
        public static bool IsDuplicate = false;
        public static SqlConnection GetConnection()
        {
            SqlConnection sqlConnection = new SqlConnection(mainconn);
            try
            {
                if (sqlConnection.State.ToString() != "Open")
                {
                    sqlConnection.Open();
                }
            }
            catch
            {
                // When Open fails, the method returns null instead of throwing; the callers then
                // fail when the command runs and swallow that error too.
                sqlConnection = null;
            }
            return sqlConnection;
        }

        public static void CloseSQLConnection(SqlConnection con)
        {
            con.Close();
        }

        public static DataSet FillDataSet(String select)
        {
            DataSet ds = new DataSet();
            SqlConnection conn = null;
            try
            {
                conn = GetConnection();
                SqlCommand cmd = new SqlCommand(select, conn);
                // The timeout is in seconds, so a command may run for up to 30 minutes before it
                // is cancelled.
                cmd.CommandTimeout = 1800;
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                da.Fill(ds);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (conn != null)
                {
                    CloseSQLConnection(conn);
                }
            }
            // Any error leaves ds empty or partly filled, so an empty Tables collection is how a
            // caller sees a failure.
            return ds;
        }

        public static DataSet FillDataSetForProcedure(string procedureName)
        {
            DataSet ds = new DataSet();
            SqlConnection conn = null;
            try
            {
                conn = GetConnection();
                SqlCommand cmd = new SqlCommand(procedureName, conn);
                // procedureName is sent as the name of a procedure called with no parameters.
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = 1800;
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                da.Fill(ds);
            }

            catch (Exception)
            {
            }
            finally
            {
                if (conn != null)
                {
                    CloseSQLConnection(conn);
                }
            }

            return ds;
        }

        public static bool InsertData(string command)
        {
            bool returnValue = false;
            SqlConnection conn = null;

            try
            {
                conn = GetConnection();
                SqlCommand cmd = new SqlCommand(command, conn);
                cmd.ExecuteNonQuery();
                returnValue = true;
            }
            catch (SqlException ex)
            {
                // A SqlException numbered 2627 is the only error recorded; any other database
                // error just leaves returnValue false.
                if (ex.Number == 2627)
                {
                    IsDuplicate = true;
                }
            }
            catch (Exception ee)
            {
                ee.ToString();
            }
            finally
            {
                if (conn != null)
                {
                    CloseSQLConnection(conn);
                }
            }
            // This is true only when ExecuteNonQuery completed without throwing.
            return returnValue;
        }
    }
}
