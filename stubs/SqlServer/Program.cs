// Stand-in for SQL Server, which these machines lack: a console program that listens on 127.0.0.1 at
// the port given as its first argument and speaks as much TDS as System.Data.SqlClient needs. It
// accepts a SQL login to a database of its catalog, refusing any other database as SQL Server does
// (error 4060), and answers a SELECT of named columns from INFORMATION_SCHEMA.COLUMNS with
// col = 'value' conditions joined by AND. Any other batch gets an error that names it. The catalog
// file, its second argument, holds a column a line: database, table, column and data type.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    static class Program
    {
        static readonly string[] CatalogColumns = { "TABLE_CATALOG", "TABLE_NAME", "COLUMN_NAME", "DATA_TYPE" };
        static string[][] catalog;

        static void Main(string[] args)
        {
            catalog = File.ReadAllLines(args[1])
                .Select(line => line.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length == CatalogColumns.Length)
                .ToArray();
            var listener = new TcpListener(IPAddress.Loopback, Int32.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on {0}", listener.LocalEndpoint);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                string database = null;
                byte type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    var reply = new BinaryWriter(new MemoryStream());
                    if (type == 0x12)
                    {
                        // PRELOGIN: VERSION (6 bytes) and ENCRYPTION (1 byte, 0x02: not supported).
                        reply.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 14, 0, 0, 0, 0, 0, 0x02 });
                    }
                    else if (type == 0x10)
                    {
                        // Only the database name is read from the login, and any user name and
                        // password pass. SQL Server checks the credentials and fails a wrong login
                        // with error 18456.
                        string requested = ReadLoginField(message, 68);
                        if (catalog.Any(row => row[0].Equals(requested, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            database = requested;
                            WriteLoginAck(reply);
                            WriteDone(reply, 0, 0, 0);
                        }
                        else
                        {
                            // A login that names no database matches no catalog row, so this stub
                            // refuses it with error 4060. SQL Server would open the login's
                            // default database instead.
                            WriteError(reply, 4060, 11, String.Format(
                                "Cannot open database \"{0}\" requested by the login. The login failed.", requested));
                        }
                    }
                    else if (type == 0x01 && database != null)
                    {
                        // SQLBatch: ALL_HEADERS, whose total length is its first 4 bytes, then the SQL.
                        int headers = BitConverter.ToInt32(message, 0);
                        Query(reply, database, Encoding.Unicode.GetString(message, headers, message.Length - headers));
                    }
                    else
                    {
                        // This stub answers RPC requests, which SqlClient sends for parameterized
                        // commands, and attention signals with error 50000. SQL Server runs the
                        // first and acknowledges the second.
                        WriteError(reply, 50000, 16, String.Format("The SQL Server stand-in does not take TDS message type 0x{0:X2}.", type));
                    }
                    Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
                }
            }
        }

        static void Query(BinaryWriter reply, string database, string sql)
        {
            string statement = Regex.Replace(sql, "--[^\n]*", "").Trim().TrimEnd(';');
            var select = Regex.Match(statement,
                @"^SELECT\s+(?<columns>\w+(\s*,\s*\w+)*)\s+FROM\s+INFORMATION_SCHEMA\.COLUMNS(\s+WHERE\s+(?<conditions>.+))?$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var conditions = (select.Groups["conditions"].Success ? Regex.Split(select.Groups["conditions"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase) : new string[0])
                .Select(condition => Regex.Match(condition.Trim(), @"^(\w+)\s*=\s*'([^']*)'$"))
                .ToArray();
            if (!select.Success || conditions.Any(condition => !condition.Success))
            {
                WriteError(reply, 50000, 16, String.Format("The SQL Server stand-in cannot run: {0}", statement));
                return;
            }

            var columns = Regex.Split(select.Groups["columns"].Value.Trim(), @"\s*,\s*");
            var unknown = columns.Concat(conditions.Select(condition => condition.Groups[1].Value))
                .FirstOrDefault(column => !CatalogColumns.Contains(column, StringComparer.InvariantCultureIgnoreCase));
            if (unknown != null)
            {
                WriteError(reply, 207, 16, String.Format("Invalid column name '{0}'.", unknown));
                return;
            }

            Func<string, int> index = column => Array.FindIndex(CatalogColumns, name => name.Equals(column, StringComparison.InvariantCultureIgnoreCase));
            var rows = catalog
                .Where(row => row[0].Equals(database, StringComparison.InvariantCultureIgnoreCase))
                .Where(row => conditions.All(condition => row[index(condition.Groups[1].Value)].Equals(condition.Groups[2].Value, StringComparison.InvariantCultureIgnoreCase)))
                .ToArray();

            // COLMETADATA: each column an NVARCHAR(128) with the SQL_Latin1_General_CP1_CI_AS collation.
            reply.Write((byte)0x81);
            reply.Write((ushort)columns.Length);
            foreach (string column in columns)
            {
                reply.Write(0);
                reply.Write((ushort)0x0001);
                reply.Write((byte)0xE7);
                reply.Write((ushort)256);
                reply.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                reply.Write((byte)column.Length);
                reply.Write(Encoding.Unicode.GetBytes(column));
            }
            foreach (var row in rows)
            {
                reply.Write((byte)0xD1);
                foreach (string column in columns)
                {
                    byte[] value = Encoding.Unicode.GetBytes(row[index(column)]);
                    reply.Write((ushort)value.Length);
                    reply.Write(value);
                }
            }
            WriteDone(reply, 0x10, 0xC1, rows.Length);
        }

        static string ReadLoginField(byte[] login, int offset)
        {
            return Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, offset), 2 * BitConverter.ToUInt16(login, offset + 2));
        }

        static void WriteLoginAck(BinaryWriter reply)
        {
            byte[] name = Encoding.Unicode.GetBytes("SQL Server stand-in");
            reply.Write((byte)0xAD);
            reply.Write((ushort)(1 + 4 + 1 + name.Length + 4));
            reply.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2) });
            reply.Write(name);
            reply.Write(new byte[] { 16, 0, 0, 0 });
        }

        static void WriteError(BinaryWriter reply, int number, byte errorClass, string message)
        {
            reply.Write((byte)0xAA);
            reply.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 1 + 4));
            reply.Write(number);
            reply.Write((byte)1);
            reply.Write(errorClass);
            reply.Write((ushort)message.Length);
            reply.Write(Encoding.Unicode.GetBytes(message));
            reply.Write((byte)0);
            reply.Write((byte)0);
            reply.Write(0);
            WriteDone(reply, 0x02, 0, 0);
        }

        static void WriteDone(BinaryWriter reply, ushort status, ushort command, long rows)
        {
            reply.Write((byte)0xFD);
            reply.Write(status);
            reply.Write(command);
            reply.Write(rows);
        }

        /// <summary>
        /// Reads the packets of one message up to the one marked end of message; null once the
        /// client has closed the connection.
        /// </summary>
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header))
                {
                    return null;
                }
                type = header[0];
                var payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, payload))
                {
                    return null;
                }
                message.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        static bool ReadFully(Stream stream, byte[] buffer)
        {
            int read = 0, count;
            while (read < buffer.Length && (count = stream.Read(buffer, read, buffer.Length - read)) > 0)
            {
                read += count;
            }
            return read == buffer.Length;
        }

        /// <summary>
        /// Sends a reply as tabular result packets of at most 4096 bytes, the last marked end of message.
        /// </summary>
        static void Send(Stream stream, byte[] reply)
        {
            const int size = 4096 - 8;
            byte packetId = 1;
            for (int offset = 0; offset == 0 || offset < reply.Length; offset += size)
            {
                int length = Math.Min(size, reply.Length - offset);
                bool last = offset + length >= reply.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(reply, offset, length);
            }
        }
    }
}
