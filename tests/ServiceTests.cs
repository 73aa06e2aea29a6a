/*
 * Runs the built program from outside. The first test hosts it under mono-service with no display.
 * It writes a Config.json with one enabled station whose image folder holds A/SVC1.jpg. It waits
 * for the service-start line and the upload line, and checks for exactly one el_hist row. It then
 * sends SIGTERM and expects the service to stop with exit code 0. The second test calls
 * WinTray.SetAutorun in-process and reads the Run value back through RegHelper.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace BraviRio.Tests
{
    /// <summary>
    /// Shares the Station collection with StationTests, so these tests never run alongside them
    /// against the same database rows and FTP port.
    /// </summary>
    [Collection("Station")]
    public class ServiceTests
    {
        [Fact]
        public void ServiceSyncsStationsWithoutUiAndStopsOnSigterm()
        {
            using (var ftp = new Ftp())
            using (var app = new App())
            {
                var images = Mes.TempDir();
                // The FTP address matches Ftp.Port. The empty third argument seeds an empty
                // BACKUP_DIR.
                Mes.Station("T-SVC", "localhost:2121", "");
                // App's constructor leaves every Config*.json out of the copy, so this file is the
                // only configuration the program finds.
                File.WriteAllText(Path.Combine(app.Dir, "Config.json"), "{\"server\":{\"dataBase\":\"" + Mes.Address + "\"},\"instances\":[{\"enabled\":true,\"wksId\":\"T-SVC\",\"database\":\"" + Mes.Address + "\",\"imageDir\":\"" + images + "\",\"isPackingControl\":false}]}");
                // The image goes into folder A because that is the only folder Mes.Station maps to
                // a grade, GA.
                Directory.CreateDirectory(Path.Combine(images, "A"));
                File.WriteAllBytes(Path.Combine(images, "A", "SVC1.jpg"), new byte[] { 1, 2, 3 });

                // --no-daemon keeps mono-service in the foreground, so app.Process is the service
                // process whose exit code is checked. display false skips the tray wait in Start.
                app.Start("mono-service", "--no-daemon BraviRio.exe", display: false);
                Mes.Wait(() => app.Log.Contains("已作为系统服务启动。"), 30);
                Mes.Wait(() => app.Log.Contains("T-SVC | SVC1 | 上传成功"), 30);
                // Mes.Station cleared el_hist for T-SVC, so exactly one row means exactly one
                // upload was recorded.
                Assert.Equal(1L, Mes.Scalar("select count(*) from el_hist where wks_id = 'T-SVC'"));

                // SIGTERM is sent with the external kill command because Process offers no way to
                // send a signal.
                Process.Start("kill", "-TERM " + app.Process.Id).WaitForExit();
                Assert.True(app.Process.WaitForExit(15000), "the service did not stop");
                // This line comes from WindowsService.OnStop, with the service name taken from the
                // entry assembly.
                Assert.Contains("WindowsService | BraviRio | Stop", app.Log);
                Assert.Equal(0, app.Process.ExitCode);
            }
        }

        [Fact]
        public void AutorunWritesAndRemovesRunValue()
        {
            // Windows 总有 Run 键；Mono 的注册表需要先创建。
            Registry.CurrentUser.CreateSubKey(RegHelper.Run).Dispose();
            // The test expects SetAutorun to name the Run value after the current process, which
            // here is the test host.
            var name = Process.GetCurrentProcess().ProcessName;
            Local.WinTray.SetAutorun(true);
            Assert.NotNull(Apewer.RuntimeUtility.ExecutablePath);
            // The stored value must equal the executable path exactly.
            Assert.Equal(Apewer.RuntimeUtility.ExecutablePath, RegHelper.Get(RegHelper.CurrentUser, RegHelper.Run, name));
            Local.WinTray.SetAutorun(false);
            // Turning autorun off must remove the value, not leave it empty.
            Assert.Null(RegHelper.Get(RegHelper.CurrentUser, RegHelper.Run, name));
        }
    }
}
