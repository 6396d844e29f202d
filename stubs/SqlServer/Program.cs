// Stand-in for SQL Server, which can't be had on these machines: a small TDS 7.4 server for Mono's SqlClient that
// hands every query on to MariaDB, which holds the procedures and does all the work. It speaks only the part of TDS
// that Json_API_TelviRen's Helper/ParametersDBHelper uses, and rewrites only the two shapes of T-SQL that it sends
// (the sys.parameters query, where MariaDB's text types stand for nvarchar(max), and the DECLARE/exec batch); any
// other text goes to MariaDB as it is.
// Run: dotnet run -- [port, 1433] [MariaDB server, 127.0.0.1]
using System.Data.Common;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            string mariaDbServer = args.Length > 1 ? args[1] : "127.0.0.1";
            TcpListener objListener = new TcpListener(IPAddress.Loopback, port);
            objListener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient objClient = objListener.AcceptTcpClient();
                Task.Run(() => new Session(objClient, mariaDbServer).Run());
            }
        }
    }

    public class Session
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Regex ExecShape = new Regex(@"^(?<declare>(\s*DECLARE\s+@\w+\s+[^;]*;)*)\s*exec\s+(?<name>\[(?:[^\]]|\]\])*\](?:\.\[(?:[^\]]|\]\])*\])*)(?<args>[^;]*);(?<rest>.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private const string ParametersQuery = "SELECT CONCAT('@', PARAMETER_NAME) AS name, SPECIFIC_NAME AS name, IF(DATA_TYPE LIKE '%text', 'nvarchar', DATA_TYPE) AS name, IF(DATA_TYPE LIKE '%text', -1, CHARACTER_MAXIMUM_LENGTH) AS max_length, PARAMETER_MODE <> 'IN' AS is_output, ORDINAL_POSITION AS parameter_id FROM information_schema.PARAMETERS WHERE SPECIFIC_SCHEMA = DATABASE() AND ROUTINE_TYPE = 'PROCEDURE' AND ORDINAL_POSITION > 0 AND SPECIFIC_NAME = @SPName ORDER BY ORDINAL_POSITION";
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly string mariaDbServer;
        private MySqlConnection connection;
        private BinaryWriter reply;

        public Session(TcpClient client, string mariaDbServer)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.mariaDbServer = mariaDbServer;
        }

        public void Run()
        {
            try
            {
                byte[] header = new byte[8];
                while (true)
                {
                    MemoryStream objBody = new MemoryStream();
                    do
                    {
                        stream.ReadExactly(header);
                        byte[] part = new byte[(header[2] << 8 | header[3]) - 8];
                        stream.ReadExactly(part);
                        objBody.Write(part);
                    }
                    while ((header[1] & 0x01) == 0);
                    byte[] body = objBody.ToArray();
                    reply = new BinaryWriter(new MemoryStream());
                    switch (header[0])
                    {
                        case 0x12:
                            // Unlike SQL Server, which answers a PRELOGIN according to the options
                            // the client sends, this stub never reads the request body and sends
                            // the same reply to every client.
                            reply.Write(new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02 });
                            break;
                        case 0x10:
                            Login(body);
                            break;
                        case 0x01:
                            int headersLength = BitConverter.ToInt32(body, 0);
                            Execute(Encoding.Unicode.GetString(body, headersLength, body.Length - headersLength), new List<KeyValuePair<string, object>>());
                            break;
                        case 0x03:
                            Rpc(body);
                            break;
                        // Packet types the stub does not handle, such as the attention a client
                        // sends to cancel a request, get an ERROR and DONE here, where SQL Server
                        // would act on them.
                        default:
                            Error(50000, "The stand-in does not take TDS packets of type " + header[0] + ".");
                            break;
                    }
                    Send(((MemoryStream)reply.BaseStream).ToArray());
                }
            }
            catch (EndOfStreamException)
            {
            }
            catch (IOException)
            {
            }
            finally
            {
                connection?.Dispose();
                client.Dispose();
            }
        }

        private void Send(byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int size = Math.Min(4088, data.Length - offset);
                byte status = (byte)(offset + size == data.Length ? 0x01 : 0x00);
                stream.Write(new byte[] { 0x04, status, (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packetId++, 0 });
                stream.Write(data, offset, size);
                offset += size;
            }
            while (offset < data.Length);
        }

        private void Login(byte[] body)
        {
            byte[] Bytes(int at) => body.Skip(BitConverter.ToUInt16(body, at)).Take(2 * BitConverter.ToUInt16(body, at + 2)).ToArray();
            string Field(int at) => Encoding.Unicode.GetString(Bytes(at));
            byte[] password = Bytes(44).Select(b => (byte)(b ^ 0xA5)).Select(b => (byte)(b << 4 | b >> 4)).ToArray();
            MySqlConnectionStringBuilder objBuilder = new MySqlConnectionStringBuilder
            {
                Server = mariaDbServer,
                UserID = Field(40),
                Password = Encoding.Unicode.GetString(password),
                Database = Field(68),
                AllowUserVariables = true
            };
            try
            {
                // The user, password and database from the login go to MariaDB as they are, so
                // they must be valid there; SQL Server checks them against its own logins.
                connection = new MySqlConnection(objBuilder.ConnectionString);
                connection.Open();
            }
            catch (MySqlException e)
            {
                Error(18456, "Login failed for user '" + objBuilder.UserID + "'. " + e.Message);
                return;
            }
            Token(0xE3, w => { w.Write((byte)1); BVarchar(w, connection.Database); BVarchar(w, ""); });
            Token(0xE3, w => { w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0); });
            Token(0xAD, w => { w.Write((byte)1); w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); BVarchar(w, "SQL Server stand-in"); w.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 }); });
            Done(0x0000, 0, 0);
        }

        private void Rpc(byte[] body)
        {
            BinaryReader objReader = new BinaryReader(new MemoryStream(body));
            objReader.BaseStream.Position = objReader.ReadInt32();
            ushort nameLength = objReader.ReadUInt16();
            bool executeSql = nameLength == 0xFFFF ? objReader.ReadUInt16() == 10 : Encoding.Unicode.GetString(objReader.ReadBytes(2 * nameLength)).EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase);
            objReader.ReadUInt16();
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            try
            {
                while (objReader.BaseStream.Position < body.Length)
                {
                    string name = Encoding.Unicode.GetString(objReader.ReadBytes(2 * objReader.ReadByte()));
                    // The parameter's status flags are read and dropped, so an OUTPUT parameter is
                    // passed as a plain input and no value is sent back for it, unlike SQL Server.
                    objReader.ReadByte();
                    parameters.Add(new KeyValuePair<string, object>(name, ReadValue(objReader)));
                }
            }
            catch (NotSupportedException e)
            {
                Error(50000, e.Message);
                return;
            }
            // SQL Server runs any procedure named in an RPC request; here anything other than
            // sp_executesql gets error 2812. In an sp_executesql call, the second parameter, which
            // holds the parameter declarations, is skipped, so the types declared there are never
            // used.
            if (!executeSql || parameters.Count == 0)
            {
                Error(2812, "The stand-in runs only sp_executesql.");
                return;
            }
            Execute((string)parameters[0].Value, parameters.Skip(2).ToList());
        }

        private static object ReadValue(BinaryReader objReader)
        {
            byte type = objReader.ReadByte();
            if (type == 0x63)
            {
                objReader.ReadInt32();
                objReader.ReadBytes(5);
                int length = objReader.ReadInt32();
                return length < 0 ? null : Encoding.Unicode.GetString(objReader.ReadBytes(length));
            }
            if (type != 0xE7)
            {
                // SQL Server takes RPC parameters of every TDS type; this stub takes only nvarchar
                // and ntext and answers any other type with an error.
                throw new NotSupportedException("The stand-in takes only nvarchar and ntext parameters, not type " + type + ".");
            }
            ushort maxLength = objReader.ReadUInt16();
            objReader.ReadBytes(5);
            if (maxLength != 0xFFFF)
            {
                ushort length = objReader.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(objReader.ReadBytes(length));
            }
            if (objReader.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }
            MemoryStream objValue = new MemoryStream();
            for (int chunk = objReader.ReadInt32(); chunk > 0; chunk = objReader.ReadInt32())
            {
                objValue.Write(objReader.ReadBytes(chunk));
            }
            return Encoding.Unicode.GetString(objValue.ToArray());
        }

        private void Execute(string text, List<KeyValuePair<string, object>> parameters)
        {
            try
            {
                // Any text naming sys.parameters is replaced whole by the fixed information_schema
                // query, so other columns or filters in the text have no effect, as they would on
                // SQL Server.
                bool parametersQuery = Regex.IsMatch(text, @"\bFROM\s+sys\.parameters\b", RegexOptions.IgnoreCase);
                MySqlCommand objCommand = new MySqlCommand(parametersQuery ? ParametersQuery : RewriteExec(text), connection);
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    objCommand.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                }
                using (MySqlDataReader objReader = objCommand.ExecuteReader())
                {
                    do
                    {
                        if (objReader.FieldCount > 0)
                        {
                            WriteResultSet(objReader, parametersQuery ? "is_output" : null);
                        }
                    }
                    while (objReader.NextResult());
                }
                Done(0x0000, 0, 0);
            }
            catch (Exception e)
            {
                // When MariaDB raises the error, the client gets MariaDB's error number and
                // message, not the ones SQL Server would give.
                Error(e is MySqlException objMySqlException ? objMySqlException.Number : 50000, e.Message);
            }
        }

        private string RewriteExec(string text)
        {
            Match objMatch = ExecShape.Match(text);
            if (!objMatch.Success)
            {
                return text;
            }
            // As SQL Server does, a declared character length must be max or a positive number.
            Match objLength = Regex.Match(objMatch.Groups["declare"].Value, @"char\s*\((?!\s*(?:max|[1-9]\d*)\s*\))\s*([^)]*)\)", RegexOptions.IgnoreCase);
            if (objLength.Success)
            {
                throw new InvalidOperationException("Incorrect syntax near '" + objLength.Groups[1].Value + "'.");
            }
            List<string> nameParts = Regex.Matches(objMatch.Groups["name"].Value, @"\[((?:[^\]]|\]\])*)\]").Select(m => m.Groups[1].Value.Replace("]]", "]")).ToList();
            Dictionary<string, string> values = Regex.Matches(objMatch.Groups["args"].Value, @"@(\w+)\s*=\s*(@\w+)").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value, StringComparer.OrdinalIgnoreCase);
            List<string> order = new List<string>();
            MySqlCommand objCommand = new MySqlCommand(ParametersQuery, connection);
            objCommand.Parameters.AddWithValue("@SPName", nameParts[nameParts.Count - 1]);
            using (MySqlDataReader objReader = objCommand.ExecuteReader())
            {
                while (objReader.Read())
                {
                    order.Add(objReader.GetString(0).Substring(1));
                }
            }
            if (order.Count == 0)
            {
                order = values.Keys.ToList();
            }
            // Declared types are dropped: each DECLARE becomes a SET to NULL, so MariaDB decides
            // the variable's type, not the declaration as on SQL Server.
            string declare = Regex.Replace(objMatch.Groups["declare"].Value, @"DECLARE\s+(@\w+)\s+[^;]*;", "SET $1 = NULL;", RegexOptions.IgnoreCase);
            string name = string.Join(".", nameParts.Select(part => "`" + part.Replace("`", "``") + "`"));
            string arguments = string.Join(", ", order.Select(parameter => values.TryGetValue(parameter, out string value) ? value : "NULL"));
            return declare + "CALL " + name + "(" + arguments + ");" + objMatch.Groups["rest"].Value;
        }

        private void WriteResultSet(MySqlDataReader objReader, string bitColumn)
        {
            IReadOnlyList<DbColumn> columns = objReader.GetColumnSchema();
            List<object[]> rows = new List<object[]>();
            while (objReader.Read())
            {
                object[] row = new object[columns.Count];
                objReader.GetValues(row);
                rows.Add(row);
            }
            char[] kinds = new char[columns.Count];
            int[] scales = new int[columns.Count];
            reply.Write((byte)0x81);
            reply.Write((ushort)columns.Count);
            for (int i = 0; i < columns.Count; i++)
            {
                Type type = columns[i].DataType;
                // Columns go out under a few wide types instead of their own: every primitive
                // other than bool and floating point as an 8-byte integer, every decimal with
                // precision 38, and every remaining type as a string with the max length marker.
                kinds[i] = type == typeof(bool) || columns[i].ColumnName == bitColumn ? 'b' : type == typeof(decimal) ? 'd' : type == typeof(double) || type == typeof(float) ? 'f' : type == typeof(DateTime) ? 't' : type.IsPrimitive ? 'i' : 's';
                // MariaDB reports scales up to 38 for user variables and computed values; the values' own scale is what they need.
                scales[i] = rows.Select(row => row[i] is decimal number ? number.Scale : 0).DefaultIfEmpty(0).Max();
                reply.Write(0u);
                reply.Write((ushort)0x0001);
                switch (kinds[i])
                {
                    case 'b':
                        reply.Write(new byte[] { 0x68, 1 });
                        break;
                    case 'd':
                        reply.Write(new byte[] { 0x6A, 17, 38, (byte)scales[i] });
                        break;
                    case 'f':
                        reply.Write(new byte[] { 0x6D, 8 });
                        break;
                    case 't':
                        reply.Write(new byte[] { 0x2A, 7 });
                        break;
                    case 'i':
                        reply.Write(new byte[] { 0x26, 8 });
                        break;
                    default:
                        reply.Write((byte)0xE7);
                        reply.Write((ushort)0xFFFF);
                        reply.Write(Collation);
                        break;
                }
                BVarchar(reply, columns[i].ColumnName);
            }
            foreach (object[] row in rows)
            {
                reply.Write((byte)0xD1);
                for (int i = 0; i < columns.Count; i++)
                {
                    WriteValue(row[i] is DBNull ? null : row[i], kinds[i], scales[i]);
                }
            }
            Done(0x0011, 0xC1, rows.Count);
        }

        private void WriteValue(object value, char kind, int scale)
        {
            if (value == null)
            {
                if (kind == 's')
                {
                    reply.Write(ulong.MaxValue);
                }
                else
                {
                    reply.Write((byte)0);
                }
                return;
            }
            switch (kind)
            {
                case 'b':
                    reply.Write((byte)1);
                    reply.Write(Convert.ToBoolean(value) ? (byte)1 : (byte)0);
                    break;
                case 'd':
                    decimal number = Convert.ToDecimal(value);
                    byte[] magnitude = BigInteger.Parse(Math.Abs(number).ToString("F" + scale, CultureInfo.InvariantCulture).Replace(".", "")).ToByteArray();
                    reply.Write((byte)17);
                    reply.Write(number < 0 ? (byte)0 : (byte)1);
                    reply.Write(magnitude.Concat(new byte[16]).Take(16).ToArray());
                    break;
                case 'f':
                    reply.Write((byte)8);
                    reply.Write(Convert.ToDouble(value));
                    break;
                case 't':
                    DateTime date = (DateTime)value;
                    reply.Write((byte)8);
                    reply.Write(BitConverter.GetBytes(date.TimeOfDay.Ticks), 0, 5);
                    reply.Write(BitConverter.GetBytes((date.Date - DateTime.MinValue).Days), 0, 3);
                    break;
                case 'i':
                    reply.Write((byte)8);
                    reply.Write(Convert.ToInt64(value));
                    break;
                default:
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    reply.Write((ulong)text.Length);
                    if (text.Length > 0)
                    {
                        reply.Write(text.Length);
                        reply.Write(text);
                    }
                    reply.Write(0);
                    break;
            }
        }

        // An ERROR token, then the DONE that ends the failed request.
        private void Error(int number, string message)
        {
            Token(0xAA, w =>
            {
                w.Write(number);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((ushort)message.Length);
                w.Write(Encoding.Unicode.GetBytes(message));
                BVarchar(w, "SQL Server stand-in");
                BVarchar(w, "");
                w.Write(0);
            });
            Done(0x0002, 0, 0);
        }

        private void Done(ushort status, ushort command, long rows)
        {
            reply.Write((byte)0xFD);
            reply.Write(status);
            reply.Write(command);
            reply.Write(rows);
        }

        private void Token(byte token, Action<BinaryWriter> writeBody)
        {
            MemoryStream objBody = new MemoryStream();
            writeBody(new BinaryWriter(objBody));
            reply.Write(token);
            reply.Write((ushort)objBody.Length);
            reply.Write(objBody.ToArray());
        }

        private static void BVarchar(BinaryWriter w, string value)
        {
            w.Write((byte)value.Length);
            w.Write(Encoding.Unicode.GetBytes(value));
        }
    }
}
