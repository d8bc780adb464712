// A stand-in for Microsoft SQL Server, for running and testing UltraDBC where no SQL Server can be had.
// It speaks the part of TDS 7.4 that System.Data.SqlClient uses for UltraDBC (PRELOGIN, LOGIN7, SQL
// batch, RPC sp_executesql with NVARCHAR parameters, attention; no TLS) and runs the SQL it receives
// on SQLite: each <root>/<database>/<schema>.db is attached under its schema's name.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    /// <summary>
    /// TDS server over SQLite files
    /// </summary>
    public static class Server
    {
        private static readonly Byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        /// <summary>
        /// TYPE_INFO of each fixed-length type (decimal gets its precision and scale appended)
        /// </summary>
        private static readonly Dictionary<String, Byte[]> TypeInfos = new Dictionary<String, Byte[]>()
        {
            { "tinyint", new Byte[] { 0x26, 1 } }, { "smallint", new Byte[] { 0x26, 2 } },
            { "int", new Byte[] { 0x26, 4 } }, { "integer", new Byte[] { 0x26, 4 } },
            { "bigint", new Byte[] { 0x26, 8 } }, { "bit", new Byte[] { 0x68, 1 } },
            { "real", new Byte[] { 0x6D, 4 } }, { "float", new Byte[] { 0x6D, 8 } },
            { "decimal", new Byte[] { 0x6A, 17 } }, { "numeric", new Byte[] { 0x6A, 17 } },
            { "datetime", new Byte[] { 0x6F, 8 } }, { "uniqueidentifier", new Byte[] { 0x24, 16 } }
        };

        /// <summary>
        /// SqlServerStub root-folder port: serves until stopped
        /// </summary>
        public static void Main(String[] args)
        {
            Start(args[0], Int32.Parse(args[1]));
            Console.WriteLine("Listening on 127.0.0.1:{0}", args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts listening on 127.0.0.1, a thread per connection
        /// </summary>
        /// <param name="port">Port, or 0 for any free one</param>
        /// <returns>The port listened on</returns>
        public static Int32 Start(String root, Int32 port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client, root)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Answers the messages of one client until it disconnects
        /// </summary>
        private static void Serve(TcpClient client, String root)
        {
            SqliteConnection db = null;
            try
            {
                using NetworkStream stream = client.GetStream();
                Byte type;
                Byte[] body;
                while ((body = ReadMessage(stream, out type)) != null)
                {
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(reply);
                    if (type == 0x12)
                        w.Write(new Byte[] { 0, 0, 0x0B, 0, 6, 1, 0, 0x11, 0, 1, 0xFF, 0x10, 0, 0, 0, 0, 0, 2 });
                    else if (type == 0x10)
                        db = Login(body, root, w);
                    else if (type == 0x01)
                    {
                        Int32 headers = BitConverter.ToInt32(body, 0);
                        // The batch text is handed to SQLite as it stands, so T-SQL that SQLite
                        // does not understand fails here even though SQL Server would run it.
                        Execute(db, Encoding.Unicode.GetString(body, headers, body.Length - headers), new List<String[]>(), w);
                    }
                    else if (type == 0x03)
                    {
                        List<String[]> parameters = ReadRpcParameters(body);
                        Execute(db, parameters[0][1], parameters.GetRange(2, parameters.Count - 2), w);
                    }
                    else if (type == 0x06)
                        WriteDone(w, 0x20, 0);
                    Send(stream, reply.ToArray());
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                db?.Dispose();
                client.Dispose();
            }
        }

        /// <summary>
        /// Reads the packets of one message
        /// </summary>
        /// <returns>The message body, or null when the client has gone</returns>
        private static Byte[] ReadMessage(Stream stream, out Byte type)
        {
            MemoryStream message = new MemoryStream();
            Byte[] header = new Byte[8];
            type = 0;
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                    return null;
                Byte[] body = new Byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        /// <summary>
        /// Sends a reply in packets of at most 4096 bytes
        /// </summary>
        private static void Send(Stream stream, Byte[] body)
        {
            Int32 offset = 0;
            Byte packetId = 1;
            do
            {
                Int32 size = Math.Min(4088, body.Length - offset);
                Boolean last = offset + size == body.Length;
                stream.Write(new Byte[] { 0x04, (Byte)(last ? 1 : 0), (Byte)((size + 8) >> 8), (Byte)(size + 8), 0, 0, packetId++, 0 });
                stream.Write(body, offset, size);
                offset += size;
            } while (offset < body.Length);
        }

        /// <summary>
        /// Opens the database that LOGIN7 names: its schema files and a catalog of their tables
        /// </summary>
        /// <returns>The connection, or null when the database does not exist</returns>
        private static SqliteConnection Login(Byte[] body, String root, BinaryWriter w)
        {
            // Only the database name is read from LOGIN7; the login name and password are never
            // checked, so any credentials are accepted, whereas SQL Server refuses a wrong login.
            // An empty name gives error 4060 here, where SQL Server would open the login's default
            // database.
            String database = Encoding.Unicode.GetString(body, BitConverter.ToUInt16(body, 68), 2 * BitConverter.ToUInt16(body, 70));
            String folder = Path.Combine(root, database);
            if (database.Length == 0 || !Directory.Exists(folder))
            {
                WriteError(w, 4060, String.Format("Cannot open database \"{0}\" requested by the login.", database));
                return null;
            }

            SqliteConnection db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            // The catalog is filled once, at login, and holds only these few tables and columns.
            // Tables created later on the same connection are missing from it, unlike SQL Server's
            // live catalog views.
            Run(db, @"ATTACH ':memory:' AS INFORMATION_SCHEMA; ATTACH ':memory:' AS sys;
                CREATE TABLE INFORMATION_SCHEMA.TABLE_CONSTRAINTS (CONSTRAINT_NAME nvarchar(256), TABLE_SCHEMA nvarchar(256),
                    TABLE_NAME nvarchar(256), CONSTRAINT_TYPE nvarchar(256) COLLATE RTRIM);
                CREATE TABLE INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE (CONSTRAINT_NAME nvarchar(256), TABLE_SCHEMA nvarchar(256),
                    TABLE_NAME nvarchar(256), COLUMN_NAME nvarchar(256));
                CREATE TABLE sys.objects (object_id INTEGER PRIMARY KEY, schema_name nvarchar(256), name nvarchar(256), sql nvarchar);
                CREATE TABLE sys.all_columns (object_id int, name nvarchar(256), is_identity bit);");
            foreach (String file in Directory.GetFiles(folder, "*.db"))
            {
                String schema = Path.GetFileNameWithoutExtension(file);
                Run(db, String.Format(@"ATTACH @file AS [{0}];
                    INSERT INTO sys.objects (schema_name, name, sql) SELECT @schema, name, sql FROM [{0}].sqlite_master WHERE type = 'table'",
                    schema.Replace("]", "]]")), "@file", file, "@schema", schema);
            }
            // The identity column is the INTEGER PRIMARY KEY of a table declared with AUTOINCREMENT.
            Run(db, @"INSERT INTO sys.all_columns SELECT o.object_id, c.name, c.pk = 1 AND o.sql LIKE '%AUTOINCREMENT%'
                    FROM sys.objects o, pragma_table_info(o.name, o.schema_name) c;
                INSERT INTO INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE SELECT 'PK_' || o.schema_name || '_' || o.name, o.schema_name, o.name, c.name
                    FROM sys.objects o, pragma_table_info(o.name, o.schema_name) c WHERE c.pk > 0;
                INSERT INTO INFORMATION_SCHEMA.TABLE_CONSTRAINTS SELECT DISTINCT CONSTRAINT_NAME, TABLE_SCHEMA, TABLE_NAME, 'PRIMARY KEY'
                    FROM INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE;");
            Dictionary<Int64, String[]> objects = new Dictionary<Int64, String[]>();
            using (SqliteDataReader reader = new SqliteCommand("SELECT object_id, schema_name, name FROM sys.objects", db).ExecuteReader())
                while (reader.Read())
                    objects[reader.GetInt64(0)] = new[] { reader.GetString(1), reader.GetString(2) };
            db.CreateFunction("OBJECT_SCHEMA_NAME", (Int64 id) => objects.TryGetValue(id, out String[] o) ? o[0] : null);
            db.CreateFunction("OBJECT_NAME", (Int64 id) => objects.TryGetValue(id, out String[] o) ? o[1] : null);

            const String program = "SqlServerStub";
            w.Write((Byte)0xAD);
            w.Write((UInt16)(10 + 2 * program.Length));
            w.Write(new Byte[] { 1, 0x74, 0, 0, 4 });
            WriteBVarChar(w, program);
            w.Write(new Byte[] { 1, 0, 0, 0 });
            w.Write(new Byte[] { 0xE3, 8, 0, 7, 5 });
            w.Write(Collation);
            w.Write((Byte)0);
            WriteDone(w, 0, 0);
            return db;
        }

        /// <summary>
        /// Runs SQL with name/value pairs as its parameters
        /// </summary>
        private static void Run(SqliteConnection db, String sql, params String[] parameters)
        {
            using SqliteCommand cmd = new SqliteCommand(sql, db);
            for (Int32 i = 0; i < parameters.Length; i += 2)
                cmd.Parameters.AddWithValue(parameters[i], parameters[i + 1]);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads the name and value of each parameter of sp_executesql: statement, declarations, values
        /// </summary>
        private static List<String[]> ReadRpcParameters(Byte[] body)
        {
            List<String[]> parameters = new List<String[]>();
            // ALL_HEADERS, procedure id FFFF 0A00 and the option flags
            Int32 pos = BitConverter.ToInt32(body, 0) + 6;
            while (pos < body.Length)
            {
                String name = Encoding.Unicode.GetString(body, pos + 1, 2 * body[pos]);
                // name, status byte, NVARCHAR type, max length and collation
                pos += 1 + 2 * body[pos] + 1 + 1 + 2 + 5;
                Int32 length = BitConverter.ToUInt16(body, pos);
                pos += 2;
                if (length == 0xFFFF)
                    parameters.Add(new[] { name, null });
                else
                {
                    parameters.Add(new[] { name, Encoding.Unicode.GetString(body, pos, length) });
                    pos += length;
                }
            }
            return parameters;
        }

        /// <summary>
        /// Runs a statement and writes its result sets, or the error that SQLite gives
        /// </summary>
        private static void Execute(SqliteConnection db, String sql, List<String[]> parameters, BinaryWriter w)
        {
            try
            {
                using SqliteCommand cmd = new SqliteCommand(sql, db);
                foreach (String[] parameter in parameters)
                    cmd.Parameters.AddWithValue(parameter[0], (Object)parameter[1] ?? DBNull.Value);
                using SqliteDataReader reader = cmd.ExecuteReader();
                do
                {
                    if (reader.FieldCount == 0)
                        continue;
                    String[] types = GetDeclaredTypes(db, reader);
                    w.Write((Byte)0x81);
                    w.Write((UInt16)types.Length);
                    for (Int32 i = 0; i < types.Length; i++)
                    {
                        w.Write(0);
                        w.Write((UInt16)1);
                        WriteTypeInfo(w, types[i]);
                        WriteBVarChar(w, reader.GetName(i));
                    }
                    Int64 rows = 0;
                    for (; reader.Read(); rows++)
                    {
                        w.Write((Byte)0xD1);
                        for (Int32 i = 0; i < types.Length; i++)
                            WriteValue(w, types[i], reader, i);
                    }
                    WriteDone(w, 0x11, rows);
                } while (reader.NextResult());
                WriteDone(w, 0x10, Math.Max(reader.RecordsAffected, 0));
            }
            catch (Exception e)
            {
                // Any failure is reported as error 50000 with SQLite's message rather than SQL
                // Server's own error numbers and texts. Tokens already written for the request are
                // discarded first, so no partial result set is sent before the error.
                w.BaseStream.SetLength(0);
                WriteError(w, 50000, e.Message);
            }
        }

        /// <summary>
        /// Gets the declared type of each column, with its precision and scale, in lower case
        /// </summary>
        private static String[] GetDeclaredTypes(SqliteConnection db, SqliteDataReader reader)
        {
            DataTable schema = reader.GetSchemaTable();
            String[] types = new String[reader.FieldCount];
            for (Int32 i = 0; i < types.Length; i++)
            {
                using SqliteCommand cmd = new SqliteCommand("SELECT type FROM pragma_table_info(@table, @schema) WHERE name = @column", db);
                cmd.Parameters.AddWithValue("@table", schema.Rows[i]["BaseTableName"]);
                cmd.Parameters.AddWithValue("@schema", schema.Rows[i]["BaseCatalogName"]);
                cmd.Parameters.AddWithValue("@column", schema.Rows[i]["BaseColumnName"]);
                types[i] = ((cmd.ExecuteScalar() as String) ?? reader.GetDataTypeName(i)).ToLowerInvariant().Replace(" ", "");
            }
            return types;
        }

        private static void WriteTypeInfo(BinaryWriter w, String type)
        {
            if (TypeInfos.TryGetValue(type.Split('(')[0], out Byte[] typeInfo))
            {
                w.Write(typeInfo);
                if (typeInfo[0] == 0x6A)
                {
                    SqlDecimal scaled = ScaleDecimal(0, type);
                    w.Write(new Byte[] { scaled.Precision, scaled.Scale });
                }
            }
            else
            {
                // Any declared type not found in TypeInfos, such as varchar, date or nvarchar(50),
                // is sent as nvarchar(max). Clients therefore see a different column type from the
                // one SQL Server would report for the same column.
                w.Write(new Byte[] { 0xE7, 0xFF, 0xFF });
                w.Write(Collation);
            }
        }

        /// <summary>
        /// Brings a value to the precision and scale of decimal(p,s); decimal alone is decimal(18,0)
        /// </summary>
        private static SqlDecimal ScaleDecimal(Decimal value, String type)
        {
            String[] ps = type.Contains('(') ? type.Split('(', ',', ')') : new[] { "", "18", "0" };
            return SqlDecimal.ConvertToPrecScale(new SqlDecimal(value), Byte.Parse(ps[1]), ps.Length > 3 ? Byte.Parse(ps[2]) : 0);
        }

        private static void WriteValue(BinaryWriter w, String type, SqliteDataReader reader, Int32 i)
        {
            Boolean isNull = reader.IsDBNull(i);
            Byte[] value;
            switch (type.Split('(')[0])
            {
                case "tinyint": value = isNull ? null : new[] { reader.GetByte(i) }; break;
                case "smallint": value = isNull ? null : BitConverter.GetBytes(reader.GetInt16(i)); break;
                case "int": case "integer": value = isNull ? null : BitConverter.GetBytes(reader.GetInt32(i)); break;
                case "bigint": value = isNull ? null : BitConverter.GetBytes(reader.GetInt64(i)); break;
                case "bit": value = isNull ? null : new[] { (Byte)(reader.GetBoolean(i) ? 1 : 0) }; break;
                case "real": value = isNull ? null : BitConverter.GetBytes(reader.GetFloat(i)); break;
                case "float": value = isNull ? null : BitConverter.GetBytes(reader.GetDouble(i)); break;
                case "uniqueidentifier": value = isNull ? null : reader.GetGuid(i).ToByteArray(); break;
                case "datetime":
                    if (isNull)
                        value = null;
                    else
                    {
                        // days since 1900-01-01, then 1/300 seconds since midnight
                        DateTime dateTime = reader.GetDateTime(i);
                        value = new Byte[8];
                        BitConverter.TryWriteBytes(value, (dateTime.Date - new DateTime(1900, 1, 1)).Days);
                        BitConverter.TryWriteBytes(value.AsSpan(4), (Int32)Math.Round(dateTime.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                    }
                    break;
                case "decimal": case "numeric":
                    if (isNull)
                        value = null;
                    else
                    {
                        // sign byte, then the value times 10^scale as a 16-byte integer
                        SqlDecimal scaled = ScaleDecimal(reader.GetDecimal(i), type);
                        value = new Byte[17];
                        value[0] = (Byte)(scaled.IsPositive ? 1 : 0);
                        Buffer.BlockCopy(scaled.Data, 0, value, 1, 16);
                    }
                    break;
                default:
                    // NVARCHAR(max): total length, one chunk, terminator
                    if (isNull)
                        w.Write(-1L);
                    else
                    {
                        Byte[] text = Encoding.Unicode.GetBytes(reader.GetString(i));
                        w.Write((Int64)text.Length);
                        if (text.Length > 0)
                        {
                            w.Write(text.Length);
                            w.Write(text);
                        }
                        w.Write(0);
                    }
                    return;
            }
            w.Write((Byte)(value == null ? 0 : value.Length));
            if (value != null)
                w.Write(value);
        }

        private static void WriteBVarChar(BinaryWriter w, String text)
        {
            w.Write((Byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void WriteDone(BinaryWriter w, UInt16 status, Int64 rowCount)
        {
            w.Write((Byte)0xFD);
            w.Write(status);
            w.Write((UInt16)0);
            w.Write(rowCount);
        }

        /// <summary>
        /// Writes an ERROR token and the DONE that ends the failed request
        /// </summary>
        private static void WriteError(BinaryWriter w, Int32 number, String message)
        {
            Byte[] text = Encoding.Unicode.GetBytes(message);
            w.Write((Byte)0xAA);
            w.Write((UInt16)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
            w.Write(number);
            w.Write(new Byte[] { 1, 16 });
            w.Write((UInt16)message.Length);
            w.Write(text);
            w.Write(new Byte[] { 0, 0, 0, 0, 0, 0 });
            WriteDone(w, 0x02, 0);
        }
    }
}
