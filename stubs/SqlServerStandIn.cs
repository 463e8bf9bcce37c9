// STAND-IN, not the real clinical SQL Server: a small TDS 7.4 server on 127.0.0.1 that speaks as much
// of the protocol as Mono's System.Data.SqlClient uses for this project (pre-login without TLS, LOGIN7,
// SQL batches, RPC calls of stored procedures, result rows, row counts, errors) and runs the SQL on
// SQLite, one file a database name, made from clinical-schema.sql on first use. Stored procedures
// are rows of the stand_in_procedures table, run as SQL with the RPC's parameters bound by name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace StandIns
{
    public class SqlServerStandIn
    {
        static readonly byte[] PreLoginReply = { 0x00, 0x00, 0x1A, 0x00, 0x06, 0x01, 0x00, 0x20, 0x00, 0x01, 0x02, 0x00, 0x21, 0x00, 0x01,
            0x03, 0x00, 0x22, 0x00, 0x00, 0x04, 0x00, 0x22, 0x00, 0x01, 0xFF, 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02, 0x00, 0x00 };
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly Encoding VarCharEncoding = Encoding.GetEncoding(1252);
        static readonly object CreateLock = new object();

        readonly string dataFolder;
        readonly string schemaFile;

        public SqlServerStandIn(string dataFolder, string schemaFile)
        {
            this.dataFolder = dataFolder;
            this.schemaFile = schemaFile;
        }

        public void Serve(TcpClient client)
        {
            SqliteConnection db = null;
            try
            {
                using (NetworkStream stream = client.GetStream())
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(reply);
                        switch (type)
                        {
                            case 0x12:
                                w.Write(PreLoginReply);
                                break;
                            case 0x10:
                                // The login goes through whatever user and password it carries. A
                                // database name with no file yet gets a new file built from the
                                // schema, where SQL Server checks the credentials and refuses a
                                // login to a database that does not exist.
                                db = Open(Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70)));
                                w.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 });
                                w.Write(Collation);
                                w.Write((byte)0x00);
                                byte[] program = Encoding.Unicode.GetBytes("StandIn");
                                w.Write((byte)0xAD);
                                w.Write((ushort)(1 + 4 + 1 + program.Length + 4));
                                w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04, (byte)(program.Length / 2) });
                                w.Write(program);
                                w.Write(new byte[] { 1, 0, 0, 0 });
                                WriteDone(w, 0xFD, 0, 0, 0);
                                break;
                            case 0x01:
                                int headers = BitConverter.ToInt32(message, 0);
                                Run(db, Encoding.Unicode.GetString(message, headers, message.Length - headers), null, null, w);
                                break;
                            case 0x03:
                                CallProcedure(db, message, w);
                                break;
                            case 0x06:
                                WriteDone(w, 0xFD, 0x20, 0, 0);
                                break;
                        }
                        Send(stream, reply.ToArray());
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                if (db != null)
                {
                    db.Dispose();
                }
                client.Close();
            }
        }

        static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(stream, header, 8))
                {
                    return null;
                }
                type = header[0];
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(stream, payload, payload.Length))
                {
                    return null;
                }
                message.Write(payload, 0, payload.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        static void Send(Stream stream, byte[] data)
        {
            const int payloadSize = 8000 - 8;
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(payloadSize, data.Length - offset);
                bool last = offset + length == data.Length;
                byte[] packet = new byte[8 + length];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((8 + length) >> 8);
                packet[3] = (byte)(8 + length);
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < data.Length);
        }

        SqliteConnection Open(string database)
        {
            lock (CreateLock)
            {
                SqliteConnection db = new SqliteConnection("Data Source=" + Path.Combine(dataFolder, (database == "" ? "master" : database) + ".sqlite") + ";Default Timeout=30");
                db.Open();
                using (SqliteCommand count = new SqliteCommand("SELECT count(*) FROM sqlite_master", db))
                {
                    if ((long)count.ExecuteScalar() == 0)
                    {
                        using (SqliteCommand schema = new SqliteCommand(File.ReadAllText(schemaFile), db))
                        {
                            schema.ExecuteNonQuery();
                        }
                    }
                }
                return db;
            }
        }

        void CallProcedure(SqliteConnection db, byte[] message, BinaryWriter w)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(message));
            r.ReadBytes(r.ReadInt32() - 4);
            string name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadUInt16()));
            r.ReadUInt16();
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            while (r.BaseStream.Position < message.Length)
            {
                string parameter = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
                r.ReadByte();
                parameters[parameter] = ReadValue(r);
            }
            name = Regex.Replace(name, @"^(\[?dbo\]?\.)", "", RegexOptions.IgnoreCase);
            Run(db, null, name, parameters, w);
        }

        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26:
                case 0x68:
                case 0x6D:
                    r.ReadByte();
                    byte length = r.ReadByte();
                    byte[] value = r.ReadBytes(length);
                    switch (length)
                    {
                        case 0: return null;
                        case 1: return (long)value[0];
                        case 2: return (long)BitConverter.ToInt16(value, 0);
                        case 4: return type == 0x6D ? (object)BitConverter.ToSingle(value, 0) : BitConverter.ToInt32(value, 0);
                        default: return type == 0x6D ? (object)BitConverter.ToDouble(value, 0) : BitConverter.ToInt64(value, 0);
                    }
                case 0xA7:
                case 0xE7:
                    Encoding encoding = type == 0xA7 ? VarCharEncoding : Encoding.Unicode;
                    ushort maxLength = r.ReadUInt16();
                    r.ReadBytes(5);
                    if (maxLength != 0xFFFF)
                    {
                        ushort size = r.ReadUInt16();
                        return size == 0xFFFF ? null : encoding.GetString(r.ReadBytes(size));
                    }
                    if (r.ReadUInt64() == ulong.MaxValue)
                    {
                        return null;
                    }
                    MemoryStream text = new MemoryStream();
                    for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
                    {
                        text.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
                    }
                    return encoding.GetString(text.ToArray());
                default:
                    throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
            }
        }

        /// <summary>
        /// Runs a batch, or the body of a procedure, and writes its result sets and counts, or the
        /// error, in TDS. Everything is read before anything is written, so an error mid-way sends
        /// only the error.
        /// </summary>
        static void Run(SqliteConnection db, string sql, string procedure, Dictionary<string, object> parameters, BinaryWriter w)
        {
            byte done = procedure == null ? (byte)0xFD : (byte)0xFF;
            List<ResultSet> results = new List<ResultSet>();
            int affected;
            try
            {
                if (procedure != null)
                {
                    using (SqliteCommand find = new SqliteCommand("SELECT body FROM stand_in_procedures WHERE name = @name COLLATE NOCASE", db))
                    {
                        find.Parameters.AddWithValue("@name", procedure);
                        sql = (string)find.ExecuteScalar();
                    }
                    if (sql == null)
                    {
                        throw new Exception("Could not find stored procedure '" + procedure + "'.");
                    }
                }
                sql = Regex.Replace(sql, @"WITH\s*\(\s*NOLOCK\s*\)", "", RegexOptions.IgnoreCase);
                sql = Regex.Replace(sql, @"\[?\bdbo\]?\.", "", RegexOptions.IgnoreCase);
                using (SqliteCommand command = new SqliteCommand(sql, db))
                {
                    if (parameters != null)
                    {
                        foreach (KeyValuePair<string, object> parameter in parameters)
                        {
                            // A parameter whose name the SQL text does not contain is dropped
                            // without error, where SQL Server rejects a parameter that the
                            // procedure does not declare.
                            if (sql.IndexOf(parameter.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                            }
                        }
                    }
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                            {
                                results.Add(new ResultSet(reader));
                            }
                        } while (reader.NextResult());
                        affected = reader.RecordsAffected;
                    }
                }
            }
            catch (Exception ex)
            {
                string text = ex.Message.Replace("\r\n", " ");
                string server = "StandIn";
                string name = procedure ?? "";
                w.Write((byte)0xAA);
                w.Write((ushort)(4 + 1 + 1 + 2 + 2 * text.Length + 1 + 2 * server.Length + 1 + 2 * name.Length + 4));
                // Every error goes out with number 50000, state 1 and severity 16, where SQL
                // Server sends each error's own number, state and severity.
                w.Write(50000);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((ushort)text.Length);
                w.Write(Encoding.Unicode.GetBytes(text));
                WriteBVarChar(w, server);
                WriteBVarChar(w, name);
                w.Write(1);
                WriteDone(w, procedure == null ? (byte)0xFD : (byte)0xFE, 0x02, 0, 0);
                return;
            }

            foreach (ResultSet result in results)
            {
                result.Write(w);
                WriteDone(w, done, 0x10 | (result == results[results.Count - 1] && procedure == null ? 0 : 0x01), 0xC1, result.Rows.Count);
            }
            if (results.Count == 0)
            {
                string verb = sql.TrimStart().Split(' ', '\t', '\r', '\n')[0].ToUpperInvariant();
                ushort command = (ushort)(verb == "INSERT" ? 0xC3 : verb == "DELETE" ? 0xC4 : verb == "UPDATE" ? 0xC5 : 0xC1);
                WriteDone(w, done, procedure == null ? 0x10 : 0x11, command, affected < 0 ? 0 : affected);
            }
            if (procedure != null)
            {
                // The return status is always 0, where SQL Server sends the value that the
                // procedure returns.
                w.Write((byte)0x79);
                w.Write(0);
                WriteDone(w, 0xFE, 0, 0, 0);
            }
        }

        static void WriteDone(BinaryWriter w, byte token, int status, ushort command, long count)
        {
            w.Write(token);
            w.Write((ushort)status);
            w.Write(command);
            w.Write(count);
        }

        static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>
        /// One result set, read whole. Integer columns go out as int (bigint where a value needs
        /// it), real ones as float, everything else as nvarchar(max).
        /// </summary>
        class ResultSet
        {
            public readonly List<object[]> Rows = new List<object[]>();
            readonly string[] names;
            readonly byte[] types;

            public ResultSet(SqliteDataReader reader)
            {
                names = new string[reader.FieldCount];
                types = new byte[reader.FieldCount];
                for (int i = 0; i < names.Length; i++)
                {
                    names[i] = reader.GetName(i);
                }
                while (reader.Read())
                {
                    object[] row = new object[names.Length];
                    reader.GetValues(row);
                    Rows.Add(row);
                }
                for (int i = 0; i < names.Length; i++)
                {
                    bool any = false, text = false, real = false, big = false;
                    foreach (object[] row in Rows)
                    {
                        object value = row[i];
                        any |= !(value is DBNull);
                        text |= !(value is DBNull || value is int || value is long || value is double || value is float || value is decimal);
                        real |= value is double || value is float || value is decimal;
                        big |= value is long && (long)value != (int)(long)value;
                    }
                    // Each column's type is picked from the values its rows hold: decimals go out
                    // as float, and a column holding only nulls is judged by its declared type
                    // name. One query can therefore come back with different column types on
                    // different data, where SQL Server takes the types from the columns'
                    // declarations.
                    types[i] = !any ? ((reader.GetDataTypeName(i) ?? "").ToUpperInvariant().Contains("INT") ? (byte)4 : (byte)0)
                        : text ? (byte)0 : real ? (byte)0x6D : big ? (byte)8 : (byte)4;
                }
            }

            public void Write(BinaryWriter w)
            {
                w.Write((byte)0x81);
                w.Write((ushort)names.Length);
                for (int i = 0; i < names.Length; i++)
                {
                    w.Write(0);
                    w.Write((ushort)0x0009);
                    if (types[i] == 0)
                    {
                        w.Write((byte)0xE7);
                        w.Write((ushort)0xFFFF);
                        w.Write(Collation);
                    }
                    else
                    {
                        w.Write(types[i] == 0x6D ? (byte)0x6D : (byte)0x26);
                        w.Write(types[i] == 0x6D ? (byte)8 : types[i]);
                    }
                    WriteBVarChar(w, names[i]);
                }
                foreach (object[] row in Rows)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < names.Length; i++)
                    {
                        object value = row[i];
                        if (types[i] != 0)
                        {
                            if (value is DBNull)
                            {
                                w.Write((byte)0);
                            }
                            else if (types[i] == 0x6D)
                            {
                                w.Write((byte)8);
                                w.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                            }
                            else
                            {
                                w.Write(types[i]);
                                if (types[i] == 4)
                                {
                                    w.Write(Convert.ToInt32(value));
                                }
                                else
                                {
                                    w.Write(Convert.ToInt64(value));
                                }
                            }
                        }
                        else if (value is DBNull)
                        {
                            w.Write(ulong.MaxValue);
                        }
                        else
                        {
                            // Dates and byte arrays go out as text, where SQL Server sends
                            // datetime and binary columns in their own types.
                            byte[] text = Encoding.Unicode.GetBytes(value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff")
                                : value is byte[] ? Encoding.UTF8.GetString((byte[])value) : Convert.ToString(value, CultureInfo.InvariantCulture));
                            w.Write((ulong)text.Length);
                            if (text.Length > 0)
                            {
                                w.Write(text.Length);
                                w.Write(text);
                            }
                            w.Write(0);
                        }
                    }
                }
            }
        }
    }

    // T-SQL functions that the project's SQL calls, given to SQLite.
    [SqliteFunction(Name = "ISNUMERIC", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class IsNumeric : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            double number;
            return args[0] is DBNull || args[0] == null ? 0L
                : double.TryParse(Convert.ToString(args[0], CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out number) ? 1L : 0L;
        }
    }

    [SqliteFunction(Name = "CHARINDEX", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class CharIndex : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args[0] is DBNull || args[1] is DBNull)
            {
                return DBNull.Value;
            }
            // Matches without regard to case whatever the collation, and an empty search string
            // gives 1, where SQL Server follows the collation and gives 0 for an empty search
            // string.
            return (long)Convert.ToString(args[1], CultureInfo.InvariantCulture).IndexOf(Convert.ToString(args[0], CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase) + 1;
        }
    }

    [SqliteFunction(Name = "LEN", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class Len : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            return args[0] is DBNull ? (object)DBNull.Value : (long)Convert.ToString(args[0], CultureInfo.InvariantCulture).TrimEnd(' ').Length;
        }
    }

    [SqliteFunction(Name = "GETDATE", Arguments = 0, FuncType = FunctionType.Scalar)]
    public class GetDate : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            // Returns local time as text, where SQL Server's GETDATE returns a datetime value.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }
    }
}
