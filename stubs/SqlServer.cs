// Stand-in for SQL Server: speaks the part of TDS that System.Data.SqlClient uses for plain SQL batches
// (PRELOGIN without encryption, LOGIN7, SQL batch) and hands each batch to a SQLite database file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Stubs {
    static class SqlServer {
        public static void Start(string database, string schema, int port) {
            var connectionString = new SqliteConnectionStringBuilder { DataSource = database }.ToString();
            if (!File.Exists(database)) {
                var tables = File.ReadAllText(schema);
                using (var db = Open(connectionString)) {
                    Run(db, tables);
                }
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () => {
                while (true) {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client, connectionString));
                }
            });
        }

        static SqliteConnection Open(string connectionString) {
            var db = new SqliteConnection(connectionString);
            db.Open();
            // GETDATE here returns local time as a text string, whereas SQL Server returns a
            // datetime value.
            db.CreateFunction("getdate", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            return db;
        }

        static void Serve(TcpClient client, string connectionString) {
            using (client)
            using (var db = Open(connectionString)) {
                var stream = client.GetStream();
                try {
                    while (true) {
                        var request = Read(stream, out var type);
                        // Any LOGIN7 is acknowledged without looking at the user name or password,
                        // unlike SQL Server, which rejects a login it cannot authenticate.
                        if (type == 0x12) Send(stream, PreLogin());
                        else if (type == 0x10) Send(stream, LoginAck());
                        else if (type == 0x01) {
                            var headers = BitConverter.ToInt32(request, 0);
                            Send(stream, Run(db, Encoding.Unicode.GetString(request, headers, request.Length - headers)));
                        }
                    }
                } catch (IOException) {
                }
            }
        }

        // a whole message: packets of an 8-byte header until the one whose status has the end-of-message bit
        static byte[] Read(Stream stream, out byte type) {
            var message = new MemoryStream();
            var header = new byte[8];
            while (true) {
                stream.ReadExactly(header);
                type = header[0];
                var data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                message.Write(data);
                if ((header[1] & 1) == 1) return message.ToArray();
            }
        }

        static void Send(Stream stream, byte[] message) {
            var id = 1;
            for (var at = 0; at < message.Length; at += 4088) {
                var size = Math.Min(4088, message.Length - at);
                var last = at + size == message.Length;
                var packet = new byte[size + 8];
                new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, (byte)id++, 0 }.CopyTo(packet, 0);
                Array.Copy(message, at, packet, 8, size);
                stream.Write(packet);
            }
        }

        static byte[] PreLogin() {
            // VERSION at offset 11 (6 bytes), ENCRYPTION at offset 17 (1 byte): 2, not supported
            return new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 0x02 };
        }

        static byte[] LoginAck() {
            var name = Encoding.Unicode.GetBytes("SQLite");
            var token = new MemoryStream();
            var w = new BinaryWriter(token);
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + name.Length + 4));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
            w.Write(name);
            w.Write(new byte[] { 15, 0, 0, 0 });
            Done(w, 0, 0);
            return token.ToArray();
        }

        static void Done(BinaryWriter w, ushort status, long rows) {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rows);
        }

        // the T-SQL that the program and schema.sql send, in SQLite's words
        static string Translate(string sql) {
            // Only these three rewrites are made, and other T-SQL reaches SQLite unchanged, so
            // statements that SQL Server accepts may fail here.
            sql = Regex.Replace(sql, @"^\s*select\s+top\s+(\d+)\s+(.*)$", "select $2 limit $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            sql = Regex.Replace(sql, @"@@identity", "last_insert_rowid()", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"int\s+identity\(1,1\)\s+primary\s+key", "integer primary key", RegexOptions.IgnoreCase);
        }

        // every result set of the batch, or its error
        static byte[] Run(SqliteConnection db, string sql) {
            var reply = new MemoryStream();
            var w = new BinaryWriter(reply);
            try {
                using (var command = db.CreateCommand()) {
                    command.CommandText = Translate(sql);
                    using (var reader = command.ExecuteReader()) {
                        do {
                            if (reader.FieldCount > 0) Results(w, reader);
                        } while (reader.NextResult());
                        Done(w, 0x10, Math.Max(reader.RecordsAffected, 0));
                    }
                }
            } catch (SqliteException e) {
                Console.WriteLine(e.Message);
                reply.SetLength(0);
                var message = Encoding.Unicode.GetBytes(e.Message);
                w.Write((byte)0xAA);
                w.Write((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + 1 + 4));
                // Every failure is reported with number 50000, severity 16 and SQLite's message,
                // whereas SQL Server gives each error its own number and severity.
                w.Write(50000);
                w.Write(new byte[] { 1, 16 });
                w.Write((ushort)(message.Length / 2));
                w.Write(message);
                w.Write(new byte[] { 0, 0 });
                w.Write(1);
                Done(w, 0x02, 0);
            }
            return reply.ToArray();
        }

        // COLMETADATA and ROW tokens: integers as bigint, NULL as NULL, the rest as nvarchar(4000)
        static void Results(BinaryWriter w, SqliteDataReader reader) {
            var rows = new List<object[]>();
            while (reader.Read()) {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            var integer = new bool[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (var c = 0; c < reader.FieldCount; c++) {
                var values = rows.Select(r => r[c]).Where(v => v != DBNull.Value).ToList();
                // Each column's type is chosen from the values it returned, so it can differ
                // between result sets of the same query; SQL Server sends the column's declared
                // type.
                integer[c] = values.Count > 0 ? values.All(v => v is long) : reader.GetDataTypeName(c).ToLower().Contains("int");
                w.Write(0);
                w.Write((ushort)1);
                w.Write(integer[c] ? new byte[] { 0x26, 8 } : new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                var name = Encoding.Unicode.GetBytes(reader.GetName(c));
                w.Write((byte)(name.Length / 2));
                w.Write(name);
            }
            foreach (var row in rows) {
                w.Write((byte)0xD1);
                for (var c = 0; c < row.Length; c++) {
                    if (integer[c]) {
                        if (row[c] == DBNull.Value) w.Write((byte)0);
                        else {
                            w.Write((byte)8);
                            w.Write((long)row[c]);
                        }
                    } else if (row[c] == DBNull.Value) w.Write((ushort)0xFFFF);
                    else {
                        var text = Encoding.Unicode.GetBytes(Convert.ToString(row[c], CultureInfo.InvariantCulture));
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                }
            }
            Done(w, 0x11, rows.Count);
        }
    }
}
