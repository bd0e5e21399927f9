using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace RedfinSitter.Tests {
    // the stand-ins and the built program, started as processes the way the README starts them, on free ports
    class Run : IDisposable {
        /// <summary>
        /// Four folders up from the test output folder, such as tests/bin/Debug/&lt;framework&gt;,
        /// is the repository root. Built is that output folder relative to tests and is looked for
        /// under stubs and src too, so all three must be built the same way.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        static readonly string Built = Path.GetRelativePath(Path.Combine(Root, "tests"), AppContext.BaseDirectory);
        public readonly string Listings, Database;
        public readonly List<string> ProgramOutput = new List<string>(), StubOutput = new List<string>();
        readonly int sqlPort = FreePort(), webPort = FreePort();
        readonly Process stubs;
        Process program;

        public Run(string listings) {
            var folder = Directory.CreateTempSubdirectory().FullName;
            Listings = Path.Combine(folder, "listings.tsv");
            Database = Path.Combine(folder, "GCrawlerProduction.db");
            File.WriteAllText(Listings, listings);
            stubs = Start(StubOutput, null, Path.Combine(Root, "stubs", Built, "Stubs.dll"), Database,
                Path.Combine(Root, "src", "schema.sql"), Listings, sqlPort.ToString(), webPort.ToString());
            Until(() => Listening(sqlPort) && Listening(webPort));
        }

        public void StartProgram() {
            program = Start(ProgramOutput, "http://127.0.0.1:" + webPort, Path.Combine(Root, "src", Built, "RedfinSitter.dll"),
                "Data Source=127.0.0.1," + sqlPort + ";Initial Catalog=GCrawlerProduction;User ID=sa;Password=x");
        }

        static Process Start(List<string> output, string proxy, params string[] args) {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in args) info.ArgumentList.Add(arg);
            // An inherited no_proxy could make the program skip the proxy for some hosts.
            info.Environment.Remove("no_proxy");
            info.Environment.Remove("NO_PROXY");
            if (proxy != null) info.Environment["http_proxy"] = proxy;
            var process = new Process { StartInfo = info };
            // Both streams feed the same list, and the handlers run on other threads, so every
            // access to the list takes its lock.
            DataReceivedEventHandler add = (s, e) => {
                if (e.Data != null) lock (output) output.Add(e.Data);
            };
            process.OutputDataReceived += add;
            process.ErrorDataReceived += add;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        // the lines so far, copied while the process may still be writing
        public List<string> Lines(List<string> output) {
            lock (output) return output.ToList();
        }

        public int Ends() => Lines(ProgramOutput).Count(l => l == "================= END =========================");

        public void Until(Func<bool> done) {
            // Polls every 50 ms, and after 90 seconds throws with the program's last 30 lines as
            // the message.
            for (var wait = Stopwatch.StartNew(); !done(); Thread.Sleep(50)) {
                if (wait.Elapsed.TotalSeconds > 90) throw new TimeoutException(string.Join("\n", Lines(ProgramOutput).TakeLast(30)));
            }
        }

        public List<object[]> Query(string sql) {
            // Without pooling, the connection closes on dispose, so the file is not kept open
            // between calls.
            using (var db = new SqliteConnection("Data Source=" + Database + ";Pooling=False")) {
                db.Open();
                var command = db.CreateCommand();
                command.CommandText = sql;
                using (var reader = command.ExecuteReader()) {
                    var rows = new List<object[]>();
                    while (reader.Read()) {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    return rows;
                }
            }
        }

        /// <summary>
        /// Reads the first column of the first row as a long, which is what SQLite gives for
        /// count(*).
        /// </summary>
        public long Scalar(string sql) => (long)Query(sql)[0][0];

        static int FreePort() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static bool Listening(int port) {
            try {
                using (new TcpClient("127.0.0.1", port)) return true;
            } catch (SocketException) {
                return false;
            }
        }

        public void Dispose() {
            foreach (var process in new[] { program, stubs }.Where(p => p != null)) {
                // Kill(true) also ends the processes that dotnet started; program is null if
                // StartProgram was never called.
                process.Kill(true);
                process.WaitForExit();
            }
        }
    }
}
