/*
 * Runs the program's station-sync classes in-process against the shared MariaDB and pyftpdlib.
 * Each test seeds rows with Mes and builds an Instance the way Cron does. It then checks the
 * results through database queries and the program's daily log file, which Log() reads. Some
 * private fields are read or set by reflection, to expire caches, find windows, or see which
 * payloads are running.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Apewer;
using BraviRio.Local;
using Xunit;

namespace BraviRio.Tests
{
    // L8DB 与 Payload，连接 MariaDB（stubs/schema.sql）和 pyftpdlib。
    [Collection("Station")]
    public class StationTests
    {
        static StationTests()
        {
            // Enables file logging once for the whole class. Many assertions read the daily log
            // file this produces.
            Logger.Default.UseFile();
        }

        static string Log()
        {
            // The log is named after today's date, for example Logs/2026-05-06.log under the
            // application folder. Reading throws if the file does not exist yet.
            var path = Path.Combine(RuntimeUtility.ApplicationPath, "Logs", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
        }

        static Instance Station(string wksId, string imageDir, string ftp = "localhost:2121", string backup = "")
        {
            Mes.Station(wksId, ftp, backup);
            // IsPackingControl is true here, which is what makes
            // PayloadSkipsUnmappedPackedAndUnreachableImages skip the packed module SK2.
            var instance = new Instance { Enabled = true, WksId = wksId, Database = Mes.Address, ImageDir = imageDir, IsPackingControl = true };
            // Cron 在启动 Payload 之前复制机台属性。
            var config = new L8DB(instance).GetWorkstationConfig();
            // These five attributes are copied from the freshly seeded rows. GetWorkstationConfig
            // reads them from the database, so they match what Mes.Station just wrote.
            instance.BACKUP_DIR = config.BACKUP_DIR;
            instance.FTP_SERVER = config.FTP_SERVER;
            instance.LAST_RUN_TIME = config.LAST_RUN_TIME;
            instance.PIC_TYPE = config.PIC_TYPE;
            instance.WKS_TYPE = config.WKS_TYPE;
            return instance;
        }

        static string Image(string dir, string folder, string sn)
        {
            Directory.CreateDirectory(Path.Combine(dir, folder));
            var path = Path.Combine(dir, folder, sn + ".jpg");
            // The file content is a fixed four bytes. Only the folder name, which selects the
            // grade, and the serial-number file name matter to the tests.
            File.WriteAllBytes(path, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            return path;
        }

        static void Expire(L8DB db, string field)
        {
            // Sets the private timestamp to 31 s ago so L8DB treats its 30-second cache as
            // expired. The field name must match L8DB's private field, or GetField returns null.
            typeof(L8DB).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(db, new Class<DateTime>(DateTime.Now.AddSeconds(-31)));
        }

        [Fact]
        public void LoginChecksActiveUserAndHash()
        {
            Mes.User("t-active", "pass1", true);
            // Both users have the same password, so the inactive one can only fail because of its
            // isactive flag, and it is reported as not existing.
            Mes.User("t-inactive", "pass1", false);
            // Init needs Server.DataBase and at least one instance, as the two final asserts show.
            var config = new ConfigFile { Server = new Server { DataBase = Mes.Address }, Instances = new[] { new Instance() } };
            var db = new L8DB();
            db.Init(config);
            db.Login("t-active", "pass1");
            Assert.Equal("用户名【t-inactive】不存在。", Assert.Throws<Exception>(() => db.Login("t-inactive", "pass1")).Message);
            // The password check is case-sensitive: "PASS1" is rejected for "pass1".
            Assert.Equal("密码错误。", Assert.Throws<Exception>(() => db.Login("t-active", "PASS1")).Message);
            // The stored hash is 64 uppercase hex digits, that is 32 bytes.
            Assert.Matches("^[0-9A-F]{64}$", Mes.Hash("pass1"));

            // 没有机台或数据库地址时不能初始化。
            Assert.Throws<ArgumentNullException>(() => new L8DB().Init(new ConfigFile { Server = new Server { DataBase = Mes.Address }, Instances = new Instance[0] }));
            Assert.Throws<ArgumentNullException>(() => new L8DB().Init(new ConfigFile { Server = new Server(), Instances = new[] { new Instance() } }));
        }

        [Fact]
        public void StationSettingsAndMappingAreCachedForThirtySeconds()
        {
            // The image folder is never read here, because only database lookups run.
            var instance = Station("T-CACHE", "/nonexistent");
            var db = new L8DB(instance);
            Assert.Equal("localhost:2121", db.GetWorkstationConfig().FTP_SERVER);
            Assert.Equal("GA", db.GetELGradeMapping().Single().el_grade);

            Mes.Scalar("update config_wks_attribute set parm_value_string = 'changed' where wks_id = 'T-CACHE' and parm_name = 'FTP_SERVER'");
            Mes.Scalar("delete from config_elgrade_mapping where wks_id = 'T-CACHE'");
            // The rows were changed in the database but the same L8DB still returns the old
            // values, which shows both lookups are cached.
            Assert.Equal("localhost:2121", db.GetWorkstationConfig().FTP_SERVER);
            Assert.Equal("GA", db.GetELGradeMapping().Single().el_grade);

            Expire(db, "_wks_last");
            Expire(db, "_elgrade_mapping_last");
            // After expiry the changed FTP value is read. A station with no mapping rows throws an
            // exception rather than returning an empty list.
            Assert.Equal("changed", db.GetWorkstationConfig().FTP_SERVER);
            Assert.Equal("机台【T-CACHE】无配置信息。", Assert.Throws<Exception>(() => db.GetELGradeMapping()).Message);
        }

        [Fact]
        public void LastRunTimeFallsBackToIvHistAndSaveElMovesIt()
        {
            var instance = Station("T-LAST", "/nonexistent");
            var db = new L8DB(instance);
            // With no LAST_RUN_TIME attribute and no iv_hist rows, the result is null.
            Assert.Null(db.GetLastRunTime());
            Mes.Scalar("insert into iv_hist(serial_nbr, wks_id, wks_visit_date) values('S1', 'T-LAST', '2026-01-02 03:04:05'), ('S2', 'T-LAST', '2025-01-01 00:00:00')");
            // With two iv_hist rows the fallback picks the earlier visit: 2025-01-01 wins over
            // 2026-01-02.
            Assert.Equal(new DateTime(2025, 1, 1), db.GetLastRunTime().Value);

            var time = new DateTime(2026, 5, 6, 7, 8, 9, 123);
            // The test expects a successful SaveEL to return null.
            Assert.Null(db.SaveEL(new ELRecord { serial_nbr = "S3", wks_id = "T-LAST", wks_visit_date = time, el_grade = "GA" }));
            // The first save inserts LAST_RUN_TIME as text with milliseconds, "2026-05-06
            // 07:08:09.123", and leaves the date column NULL.
            Assert.Equal("2026-05-06 07:08:09.123", Mes.Scalar("select parm_value_string from config_wks_attribute where wks_id = 'T-LAST' and parm_name = 'LAST_RUN_TIME'"));
            Assert.Equal(DBNull.Value, Mes.Scalar("select parm_value_date from config_wks_attribute where wks_id = 'T-LAST' and parm_name = 'LAST_RUN_TIME'"));
            // The stored text is read back to the exact millisecond and now takes the place of the
            // iv_hist fallback.
            Assert.Equal(time, db.GetLastRunTime().Value);

            // 已有记录时更新字符串和日期两列。
            Assert.Null(db.SaveEL(new ELRecord { serial_nbr = "S4", wks_id = "T-LAST", wks_visit_date = time.AddDays(1) }));
            // The second save, which has no el_grade, updates the existing attribute row instead
            // of adding one. The date column is filled this time, while el_hist keeps both
            // records.
            Assert.Equal(1L, Mes.Scalar("select count(*) from config_wks_attribute where wks_id = 'T-LAST' and parm_name = 'LAST_RUN_TIME'"));
            Assert.Equal(time.AddDays(1), Mes.Scalar("select parm_value_date from config_wks_attribute where wks_id = 'T-LAST' and parm_name = 'LAST_RUN_TIME'"));
            Assert.Equal(2L, Mes.Scalar("select count(*) from el_hist where wks_id = 'T-LAST'"));
        }

        [Fact]
        public void PayloadUploadsRecordsAndBacksUpImages()
        {
            using (var ftp = new Ftp())
            {
                var dir = Mes.TempDir();
                var backup = Mes.TempDir();
                // The Ftp server uses the default port, so uploads land under ftp.Root, and the
                // image is backed up to the backup folder.
                var instance = Station("T-UP", dir, backup: backup);
                // Turns on the three optional fields that the saved log line is checked for below.
                instance.IsPowerLevelVisible = instance.IsVirtualIdVisible = instance.IsHJWksIdVisible = true;
                // UP1 has two iv rows. The record should carry the later one, 545.5, printed with
                // two decimals as "545.50".
                Mes.Scalar("delete from iv where serial_nbr = 'UP1'; insert into iv(serial_nbr, power_grade, wks_visit_date) values('UP1', 400, '2026-01-01'), ('UP1', 545.5, '2026-02-01')");
                Mes.Scalar("delete from mes_main.assembly_status where serial_nbr = 'UP1'; insert into mes_main.assembly_status(serial_nbr, vid) values('UP1', 'V1')");
                // UP1 has two workstation visits. Only HJ7 is expected to appear as hj_wks_id.
                Mes.Scalar("delete from mes_main.trace_workstation_visit where serial_nbr = 'UP1'; insert into mes_main.trace_workstation_visit(serial_nbr, wks_id, ProcessCode) values('UP1', 'HJ7', 'M10'), ('UP1', 'X', 'M20')");
                var image = Image(dir, "A", "UP1");
                // The file's write time, not the upload time, names the remote day folder and
                // becomes LAST_RUN_TIME, as the asserts below show.
                File.SetLastWriteTime(image, DateTime.Now.AddMinutes(-1));

                // The Payload starts working once constructed. The test waits for the first
                // el_hist row and then disposes it.
                using (new Payload(instance))
                {
                    Mes.Wait(() => Convert.ToInt32(Mes.Scalar("select count(*) from el_hist where wks_id = 'T-UP'")) > 0);
                }
                var day = File.GetLastWriteTime(image).ToString("yyyyMMdd");
                // Uploaded files are laid out as wksId/yyyyMMdd/sn.jpg under the FTP root.
                Assert.True(File.Exists(Path.Combine(ftp.Root, "T-UP", day, "UP1.jpg")));
                // el_path is a full ftp URL built from FTP_SERVER. GA comes from folder A and M40
                // from WKS_TYPE.
                Assert.Equal("UP1|GA|M40|ftp://localhost:2121/T-UP/" + day + "/UP1.jpg", Mes.Scalar("select concat_ws('|', serial_nbr, el_grade, process_code, el_path) from el_hist where wks_id = 'T-UP'"));
                Assert.Equal(File.GetLastWriteTime(image).ToString("yyyy-MM-dd HH:mm:ss.fff"), Mes.Scalar("select parm_value_string from config_wks_attribute where wks_id = 'T-UP' and parm_name = 'LAST_RUN_TIME'"));
                // The backup copy keeps the grade folder name, A.
                Assert.True(File.Exists(Path.Combine(backup, "A", "UP1.jpg")));
                // The success line can come after the database row, so the test waits for it
                // separately.
                Mes.Wait(() => Log().Contains("T-UP | UP1 | 上传成功"));
                // 记录带上最新的功率、虚拟 ID 和 HJ 工站。
                var saved = Log().Split('\n').Last(x => x.Contains("SaveEL | OK") && x.Contains("\"UP1\""));
                // Uses the last "SaveEL | OK" line that mentions "UP1", which holds the saved
                // record as JSON.
                Assert.Contains("\"power_grade\":\"545.50\"", saved);
                Assert.Contains("\"hj_wks_id\":\"HJ7\"", saved);
                Assert.Contains("\"virtual_id\":\"V1\"", saved);
            }
        }

        [Fact]
        public void FtpClientReportsFolderItCannotCreate()
        {
            using (new Ftp(refuseMkd: true))
            {
                // Connects to the MKD-refusing server on Ftp.Port with null credentials.
                var client = new FtpClient("localhost:" + Ftp.Port, null, null);
                // A folder that does not exist gives false rather than an exception.
                Assert.False(client.DirectoryExists("T-NODIR/day"));
                var error = Assert.Throws<Exception>(() => client.Upload("T-NODIR/day/N1.jpg", new byte[] { 1 }));
                // The error names the remote folder, which is the upload path without the file
                // name.
                Assert.StartsWith("远程目录【T-NODIR/day】不存在且无法创建。", error.Message);
            }
        }

        [Fact]
        public void PayloadSkipsUnmappedPackedAndUnreachableImages()
        {
            var dir = Mes.TempDir();
            // FTP_SERVER points at localhost:1 and the test expects the upload to fail there.
            var instance = Station("T-SKIP", dir, ftp: "localhost:1");
            // Giving SK2 a pallet number is what marks it as packed.
            Mes.Scalar("delete from mes_main.assembly_status where serial_nbr = 'SK2'; insert into mes_main.assembly_status(serial_nbr, pallet_nbr) values('SK2', 'P1')");
            // SK1 is in the unmapped folder Z, SK2 is packed, and SK3 is the only image that
            // reaches the upload step.
            Image(dir, "Z", "SK1");
            Image(dir, "A", "SK2");
            Image(dir, "A", "SK3");
            using (new Payload(instance))
            {
                // Waits for SK3's upload failure and then checks the whole log for the other two
                // skips.
                Mes.Wait(() => Log().Contains("T-SKIP | SK3 | 上传文件到远程服务器失败。"));
            }
            var log = Log();
            // Each skip writes two lines: a short "station | sn | reason" line and a longer
            // sentence.
            Assert.Contains("T-SKIP | SK1 | 文件夹【Z】未定义等级。", log);
            Assert.Contains("组件序列号SK1未找到文件夹【Z】对应的等级配置，跳过该文件。", log);
            Assert.Contains("T-SKIP | SK2 | 组件已包装。", log);
            Assert.Contains("组件序列号SK2已完成包装，不上传。", log);
            // None of the three images produces an el_hist row.
            Assert.Equal(0L, Mes.Scalar("select count(*) from el_hist where wks_id = 'T-SKIP'"));
        }

        [Fact]
        public void PayloadWindowShowsHidesAndCloses()
        {
            // 与 Program.Main 一样把托盘交给 WinTray。
            var ready = new System.Threading.ManualResetEventSlim();
            // Tray.Run blocks until its message loop ends, so it gets its own background thread.
            // ready is set from the initializer on the tray thread once WinTray.Instance is
            // assigned.
            new System.Threading.Thread(() => Apewer.WinForm.Tray.Run(tray => { WinTray.Instance = tray; ready.Set(); })) { IsBackground = true }.Start();
            Assert.True(ready.Wait(10000));
            try
            {
                // This instance has no database address, which gives the message checked below.
                var payload = new Payload(new Instance { WksId = "T-WIN" });
                // The field is read fresh on every poll. It is null until the window exists, hence
                // the ?. in the first wait.
                Func<System.Windows.Forms.Form> form = () => (System.Windows.Forms.Form)typeof(Payload).GetField("_form", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(payload);
                payload.ShowFloatForm();
                Mes.Wait(() => form()?.Visible == true);
                // _msg_label is a private field of the float window, read by reflection to get the
                // message text.
                var message = (System.Windows.Forms.Label)form().GetType().GetField("_msg_label", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form());
                Assert.Equal("未配置数据库地址。", message.Text);
                payload.HideFloatForm();
                Mes.Wait(() => !form().Visible);
                // Disposing the Payload must also dispose its window.
                payload.Dispose();
                Mes.Wait(() => form().IsDisposed);

                // 用系统关闭键关掉的监视窗可以再次打开。
                Func<System.Windows.Forms.Form> monitor = () => (System.Windows.Forms.Form)typeof(MonitorForm).GetField("_monitor", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                Exception error = null;
                var shown = new System.Threading.ManualResetEventSlim();
                // The MonitorForm calls run on the tray's UI thread. An exception is caught into
                // error, otherwise it would be raised on that thread instead of in the test.
                WinTray.Instance.FormBeginInvoke(() =>
                {
                    // Close on the window stands in for the system close button. The second
                    // ShowForm must then open a visible window without an exception.
                    try { MonitorForm.ShowForm(); monitor().Close(); MonitorForm.ShowForm(); }
                    catch (Exception ex) { error = ex; }
                    shown.Set();
                });
                Assert.True(shown.Wait(10000));
                Assert.Null(error);
                Assert.True(monitor().Visible);
                // Closes the monitor window on the UI thread before the tray exits.
                WinTray.Instance.FormBeginInvoke(() => monitor().Close());
            }
            finally
            {
                // Always ends the tray loop and clears the static WinTray.Instance, so later tests
                // never see this tray.
                WinTray.Instance.Exit();
                WinTray.Instance = null;
            }
        }

        [Fact]
        public void CronRestartReloadsInstances()
        {
            Mes.Station("T-RST1", "localhost:2121", "");
            Mes.Station("T-RST2", "localhost:2121", "");
            // This is the Config.json in the test output folder. It is deleted in finally, and App
            // leaves Config*.json out of its copies.
            var path = Path.Combine(RuntimeUtility.ApplicationPath, "Config.json");
            // Writes a config with one enabled instance for the given station. Its image folder
            // does not exist.
            Action<string> configure = wksId => File.WriteAllText(path, "{\"server\":{\"dataBase\":\"" + Mes.Address + "\"},\"instances\":[{\"enabled\":true,\"wksId\":\"" + wksId + "\",\"database\":\"" + Mes.Address + "\",\"imageDir\":\"/nonexistent\"}]}");
            var payloads = (System.Collections.Generic.List<Payload>)typeof(Cron).GetField("_payloads", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var instance = typeof(Payload).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Instance);
            // Lists the WksId of each running payload, for example "T-RST1". ToArray copies the
            // list first, because another thread may change it.
            Func<string> running = () => string.Join(",", payloads.ToArray().Where(x => x != null).Select(x => ((Instance)instance.GetValue(x)).WksId));
            configure("T-RST1");
            try
            {
                // 与登录后一样由 CronAttribute 启动同步器。
                CronAttribute.Start();
                // The payloads are started by CronAttribute.Start, as after login.
                Mes.Wait(() => running() == "T-RST1");
                configure("T-RST2");
                // Restart must reload Config.json so that only T-RST2 runs, with no T-RST1 left
                // over.
                Cron.Restart();
                Mes.Wait(() => running() == "T-RST2");
            }
            finally
            {
                // Stops every payload so none keeps running into later tests.
                Cron.Stop();
                File.Delete(path);
            }
        }

        [Fact]
        public void PayloadReportsSettingsThatAreMissing()
        {
            // This instance has no FTP settings, and its image folder does not exist.
            var instance = new Instance { WksId = "T-CFG", Database = Mes.Address, ImageDir = "/nonexistent/images" };
            // The Payload is disposed straight away. The test expects the missing-path line to be
            // logged by then.
            using (new Payload(instance)) { }
            // The serial-number field is empty, so two separators follow the station name.
            Assert.Contains("T-CFG |  | 路径【/nonexistent/images】不存在。", Log());
        }
    }
}
