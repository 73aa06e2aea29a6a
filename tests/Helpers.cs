/*
 * Fixtures for the integration tests. Mes works on the local MariaDB: it seeds users, station
 * attributes and grade mappings, and reads results back. Ftp runs python3 pyftpdlib on port 2121,
 * serving a fresh temp folder. App copies the test build into its own temp folder, runs it as a
 * separate process and calls its HTTP API on localhost:800. Mes.Wait is the polling loop all of
 * these rely on. Ftp and App kill their processes on Dispose, so tests create them in using
 * blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BraviRio.Tests
{
    // 测试共用 MariaDB（stubs/schema.sql）、FTP 端口与程序目录，按顺序执行。
    [CollectionDefinition("Station", DisableParallelization = true)]
    public class StationCollection { }

    /// <summary>
    /// Static database and timing helpers that the other classes and the tests all call.
    /// </summary>
    static class Mes
    {
        /// <summary>
        /// The tests use this host both in the connection string and in the Config.json files they
        /// write, so the tests and the program talk to the same server.
        /// </summary>
        public const string Address = "localhost";

        /// <summary>
        /// Opens a new connection for every call and returns the first column of the first row.
        /// ExecuteScalar gives null when the statement returns no rows, as delete and insert do
        /// here.
        /// </summary>
        public static object Scalar(string sql, params object[] values)
        {
            // The default database is mes_level2_iface. Tables in other schemas are named with
            // their schema, for example mes_auth.df_user.
            using (var connection = new MySqlConnection($"Server={Address};User ID=mes;Password=;Database=mes_level2_iface"))
            using (var command = new MySqlCommand(sql, connection))
            {
                connection.Open();
                // Values bind by position to @p0, @p1 and so on, so Scalar("... @p0 ... @p1", a,
                // b) sets @p0 to a and @p1 to b.
                for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
                // count(*) comes back as a long, which is why the tests compare counts with 1L or
                // 0L.
                return command.ExecuteScalar();
            }
        }

        // 程序自己的密码散列。
        public static string Hash(string password)
        {
            // Calls the program's own non-public static CalculateHashedPassword by reflection, so
            // the seeded hashes match whatever L8DB.Login checks against.
            var method = typeof(Local.L8DB).GetMethod("CalculateHashedPassword", BindingFlags.NonPublic | BindingFlags.Static);
            return (string)method.Invoke(null, new object[] { password });
        }

        public static void User(string username, string password, bool active)
        {
            // Deleting before inserting lets a test reseed the same user on every run without a
            // duplicate row.
            Scalar("delete from mes_auth.df_user where username = @p0", username);
            // The nickname is the username. isactive is stored as 1 or 0.
            Scalar("insert into mes_auth.df_user(username, nickname, pwd, isactive) values(@p0, @p0, @p1, @p2)", username, Hash(password), active ? 1 : 0);
        }

        // 机台：属性、等级映射，并清除它的历史。
        public static void Station(string wksId, string ftp, string backup)
        {
            // The table names come from this fixed list and only wks_id is bound. Clearing el_hist
            // and iv_hist makes later counts start from zero for this station.
            foreach (var table in new[] { "config_wks_attribute", "config_elgrade_mapping", "el_hist", "iv_hist" })
                Scalar($"delete from {table} where wks_id = @p0", wksId);
            // FTP_SERVER and BACKUP_DIR come from the arguments. PIC_TYPE jpg and WKS_TYPE M40 are
            // fixed, and M40 is what the tests later expect as process_code.
            Scalar("insert into config_wks_attribute(wks_id, parm_name, parm_value_string) values(@p0, 'FTP_SERVER', @p1), (@p0, 'PIC_TYPE', 'jpg'), (@p0, 'WKS_TYPE', 'M40'), (@p0, 'BACKUP_DIR', @p2)", wksId, ftp, backup);
            // Only folder A is mapped, to grade GA. Images in any other folder count as unmapped.
            Scalar("insert into config_elgrade_mapping(wks_id, dir_name, el_grade) values(@p0, 'A', 'GA')", wksId);
        }

        public static string TempDir()
        {
            // The "N" format gives 32 hex digits with no dashes, so every call gets a new empty
            // folder. These folders are never deleted.
            var path = Path.Combine(Path.GetTempPath(), "braviriotest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Polls done every 200 ms until it returns true. An exception thrown by done passes
        /// straight to the caller.
        /// </summary>
        public static void Wait(Func<bool> done, int seconds = 15)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                // The deadline is checked before sleeping. A condition that is already true
                // returns at once, and a timeout fails the test through Assert.True no more than
                // about 200 ms after the deadline.
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(200);
            }
        }
    }

    // pyftpdlib（Debian 的 python3-pyftpdlib）作为机台的 FTP 服务器。
    sealed class Ftp : IDisposable
    {
        /// <summary>
        /// This port matches the "localhost:2121" FTP_SERVER that the tests seed by default.
        /// </summary>
        public const int Port = 2121;
        /// <summary>
        /// Each server gets its own root folder, and tests look for uploaded files under it.
        /// </summary>
        public string Root { get; } = Mes.TempDir();
        readonly Process _process;

        // 本地化的服务器：拒绝建目录，答复“目录不存在”。
        const string RefuseMkd = "import sys\nfrom pyftpdlib import authorizers, handlers, servers\nclass Handler(handlers.FTPHandler):\n    def ftp_MKD(self, path): self.respond('550 目录不存在。')\nHandler.authorizer = authorizers.DummyAuthorizer()\nHandler.authorizer.add_anonymous(sys.argv[2], perm='elradfmw')\nservers.FTPServer(('', int(sys.argv[1])), Handler).serve_forever()\n";

        /// <summary>
        /// With refuseMkd set, the RefuseMkd script is run with the port and root as argv[1] and
        /// argv[2]. It allows anonymous access with full rights, but every MKD gets a 550 reply.
        /// </summary>
        public Ftp(bool refuseMkd = false)
        {
            // The script is written next to the root folder, for example braviriotest-<guid>.py in
            // the temp path.
            var script = Root + ".py";
            if (refuseMkd) System.IO.File.WriteAllText(script, RefuseMkd);
            // The normal server uses the pyftpdlib module command line: -w allows writes and -d
            // sets the served folder.
            var arguments = refuseMkd ? $"{script} {Port} {Root}" : $"-m pyftpdlib -p {Port} -w -d {Root}";
            _process = Process.Start(new ProcessStartInfo("/usr/bin/python3", arguments) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            // Standard error is read asynchronously with an empty handler so its pipe is drained.
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginErrorReadLine();
            // Waits up to 15 s until a TCP connection to the port succeeds, so no test starts
            // before the server is listening.
            Mes.Wait(() => { try { using (new System.Net.Sockets.TcpClient("localhost", Port)) return true; } catch { return false; } });
        }

        public void Dispose()
        {
            // Errors from killing a process that has already exited are ignored. The root folder
            // is left in place.
            try { _process.Kill(); _process.WaitForExit(); } catch { }
        }
    }

    // 在临时目录中运行的 BraviRio.exe。
    sealed class App : IDisposable
    {
        public string Dir { get; }
        public Process Process { get; private set; }
        /// <summary>
        /// One shared client with a 20 s timeout. Get and Api block on .Result.
        /// </summary>
        static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        public App()
        {
            Dir = Mes.TempDir();
            // Copies everything under the test output folder and keeps the subfolder layout. The
            // relative paths assume '/' separators.
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var file in Directory.GetFiles(bin, "*", SearchOption.AllDirectories))
            {
                // 不带上进程内测试写下的配置、登录信息和日志。
                var name = Path.GetFileName(file);
                // && binds tighter than ||, so this skips Config*.json, Login.json, and any file
                // under a Logs folder.
                if (name.StartsWith("Config") && name.EndsWith(".json") || name == "Login.json" || file.Contains("/Logs/")) continue;
                // Removing the bin prefix and the leading '/' gives the path relative to the
                // output folder.
                var target = Path.Combine(Dir, file.Substring(bin.Length).TrimStart('/'));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                System.IO.File.Copy(file, target);
            }
        }

        /// <summary>
        /// By default runs BraviRio.exe under mono. ServiceTests passes mono-service and its own
        /// arguments instead.
        /// </summary>
        public void Start(string host = "mono", string arguments = "BraviRio.exe", bool display = true)
        {
            var info = new ProcessStartInfo(host, arguments) { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // 记录程序交给 xdg-open 的地址，不打开浏览器。
            var opener = Path.Combine(Dir, "opener");
            Directory.CreateDirectory(opener);
            System.IO.File.WriteAllText(Path.Combine(opener, "xdg-open"), "#!/bin/sh\necho \"$1\" >> \"$(dirname \"$0\")/opened\"\n");
            // WriteAllText does not make the file executable, so chmod is needed before the fake
            // xdg-open can run.
            Process.Start("chmod", "+x " + Path.Combine(opener, "xdg-open")).WaitForExit();
            // Putting the opener folder first on PATH means the program finds the fake xdg-open
            // before any real one.
            info.EnvironmentVariables["PATH"] = opener + ":" + info.EnvironmentVariables["PATH"];
            // Without DISPLAY the program gets no X display. Start then skips the tray wait, and
            // the caller waits for its own log line.
            if (!display) info.EnvironmentVariables.Remove("DISPLAY");
            // Only log text written after this length counts, so output from an earlier run in the
            // same Dir cannot satisfy the wait.
            var before = Log.Length;
            Process = Process.Start(info);
            Process.OutputDataReceived += (s, e) => { };
            Process.ErrorDataReceived += (s, e) => { };
            // Both output pipes are drained asynchronously through empty handlers.
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
            // Waits up to 30 s for the tray-started line.
            if (display) Mes.Wait(() => Log.Length > before && Log.Substring(before).Contains("已在托盘启动。"), 30);
        }

        /// <summary>
        /// Reads the single file in Dir/Logs. Single throws if the folder holds no file or several
        /// files. Returns "" until the Logs folder exists.
        /// </summary>
        public string Log
        {
            get
            {
                var dir = Path.Combine(Dir, "Logs");
                if (!Directory.Exists(dir)) return "";
                // FileShare.ReadWrite lets the log be read while the program still has it open for
                // writing.
                using (var stream = new FileStream(Directory.GetFiles(dir).Single(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }

        public string File(string name) => System.IO.File.ReadAllText(Path.Combine(Dir, name));

        /// <summary>
        /// Builds the URL from a fixed base, so path must start with '/', as in "/api/Exit".
        /// </summary>
        public static HttpResponseMessage Get(string path) => _http.GetAsync("http://localhost:800" + path).Result;

        /// <summary>
        /// Sends a GET when json is null and otherwise POSTs it as a UTF-8 JSON body. JObject.Parse
        /// throws if the reply is not JSON.
        /// </summary>
        public static JObject Api(string path, string json = null)
        {
            var response = json == null ? Get(path) : _http.PostAsync("http://localhost:800" + path, new StringContent(json, Encoding.UTF8, "application/json")).Result;
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        public void Exit()
        {
            // 进程可能在回复发出之前就已结束。
            try { Api("/api/Exit"); } catch { }
            // The test fails unless the process ends within 15 s of the exit request.
            Assert.True(Process.WaitForExit(15000), "the program did not exit");
        }

        public void Dispose()
        {
            // Kills the process only if it is still running. Errors are ignored and the copied
            // folder stays.
            try { if (!Process.HasExited) Process.Kill(); } catch { }
        }
    }
}
