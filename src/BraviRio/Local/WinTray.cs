/*
 * Drives the Windows system tray and the browser pages behind it. One shared Tray reference is set
 * either by Run or by Program through Instance. Tray-menu actions mostly log and then open pages
 * of the local web server, building URLs from Config.WebPort. The login page is opened from the
 * server, or from a local file when the server does not answer, and CloseLoginUI later finds and
 * ends exactly those browser processes. Autorun is toggled through RegHelper under the current
 * user's Run key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using Apewer;
using Apewer.WinForm;

namespace BraviRio.Local
{
    /// <summary>
    /// 系统托盘。
    /// </summary>
    static class WinTray
    {

        /// <summary>
        /// Shared tray handle used by Exit, SetAutorun and by API code through Instance; it stays
        /// null until a Tray.Run callback has assigned it.
        /// </summary>
        private static Tray _tray;
        public static Tray Instance { get { return _tray; } internal set { _tray = value; } }

        /// <summary>
        /// 生成菜单目录。
        /// </summary>
        private static MenuItem[] GenerateMenu(ConfigFile config = null)
        {

            // Menu order is two monitor items, a blank item, the "工具" label with its entries, a
            // blank item, the "选项" label with its entries, a blank item, then logout and exit; the
            // blank and label items carry no action.
            var toolMenus = new List<MenuItem>();
            // Forces a full garbage collection on demand; it does not touch any application state.
            toolMenus.Add(new MenuItem(Lang.T("清理内存"), x => { GC.Collect(); }));
            toolMenus.Add(new MenuItem(Lang.T("打开日志监控"), x => { OpenLogMonitor(); }));
            var optionMenus = new List<MenuItem>();
            optionMenus.Add(new MenuItem(Lang.T("配置"), x => { OpenSetup(); }));
            optionMenus.Add(new MenuItem(Lang.T("设置开机启动"), x => { SetAutorun(true); }));
            optionMenus.Add(new MenuItem(Lang.T("取消开机启动"), x => { SetAutorun(false); }));
            var menus = new List<MenuItem>();
            menus.Add(new MenuItem(Lang.T("打开悬浮窗"), x => { ShowMonitor(); }));
            menus.Add(new MenuItem(Lang.T("关闭悬浮窗"), x => { CloseMonitor(); }));
            menus.Add(new MenuItem("", null));
            menus.Add(new MenuItem(Lang.T("工具"), null));
            menus.AddRange(toolMenus);
            menus.Add(new MenuItem("", null));
            menus.Add(new MenuItem(Lang.T("选项"), null));
            menus.AddRange(optionMenus);
            menus.Add(new MenuItem("", null));
            menus.Add(new MenuItem(Lang.T("注销"), x => { Logout(); }));
            menus.Add(new MenuItem(Lang.T("退出"), x => { Exit(); }));
            return menus.ToArray();

        }

        public static void Run()
        {
            // The callback receives the live tray; the menu is set at once so the icon is usable,
            // then rebuilt after the configuration loads on a background thread, keeping the tray
            // callback from waiting on disk access.
            Tray.Run(tray =>
            {
                _tray = tray;
                tray.SetMenu(GenerateMenu());
                Logger.Write("Tray", "Initialized");
                RuntimeUtility.InBackground(() =>
                {
                    var config = Config.LoadConfig();
                    tray.SetMenu(GenerateMenu(config));
                });
            });
        }

        public static void Exit()
        {
            Logger.Write("WinTray", "Exit");
            // Before any tray has been assigned, this only logs.
            _tray?.Exit();
        }

        public static void Logout()
        {
            Logger.Write("WinTray", "Logout");
        }

        public static void OnIconClick()
        {
            Logger.Write("WinTray", "IconClick");
        }

        public static void ShowMonitor()
        {
            Logger.Write("WinTray", "ShowMonitor");
        }

        public static void CloseMonitor()
        {
            Logger.Write("WinTray", "CloseMonitor");
        }

        /// <summary>
        /// Shared by menu actions that log and then hand a URL to the default handler; the page's
        /// host port comes from Config.WebPort, which WebServer overwrites with the port actually
        /// bound.
        /// </summary>
        private static void OpenWeb(string actionName, string url)
        {
            Logger.Write("WinTray", actionName);
            WindowsUtility.StartProcess(url);
        }

        public static void OpenSetup()
        {
            OpenWeb("配置", $"http://localhost:{Config.WebPort}/setup.html");
        }

        public static void OpenWebHome()
        {
            Logger.Write("WinTray", "OpenWebHome");
            WindowsUtility.StartProcess($"http://localhost:{Config.WebPort}/");
        }

        public static void OpenMdbViewer()
        {
            Logger.Write("WinTray", "OpenMdbViewer");
            WindowsUtility.StartProcess($"http://localhost:{Config.WebPort}/mdb.html");
        }

        public static void OpenLogMonitor()
        {
            Logger.Write("WinTray", "OpenLogMonitor");
            WindowsUtility.StartProcess($"http://localhost:{Config.WebPort}/log.html");
        }

        public static void ParameterSetup()
        {
            Logger.Write("WinTray", "ParameterSetup");
            WindowsUtility.StartProcess($"http://localhost:{Config.WebPort}/parameter.html");
        }

        public static void OpenLogin()
        {
            Logger.Write("WinTray", "OpenLogin");
            // The switch key is a constant, so this always opens the web login page.
            switch ("web")
            {
                case "web": OpenLoginWeb(); break;
                case "winform": OpenLoginForm(); break;
                default: OpenLoginForm(); break;
            }
        }

        /// <summary>
        /// Tries three sources in order: the login page on the local web server, then the copy
        /// under the application's Web folder, then the server URL again as a last resort.
        /// </summary>
        public static void OpenLoginWeb()
        {
            Logger.Write("WinTray", "OpenLoginWeb");

            // 尝试从服务器加载登录页面。
            var webUrl = $"http://localhost:{Config.WebPort}/login.html";
            // Any download failure, such as the server not listening yet, is swallowed so the
            // local-file fallback runs.
            try
            {
                using (var wc = new WebClient())
                {
                    wc.Headers.Add("User-Agent", "Mozilla/5.0");
                    var html = wc.DownloadString(webUrl);
                    // An empty response is treated like an unreachable server and also falls
                    // through.
                    if (!string.IsNullOrEmpty(html))
                    {
                        WindowsUtility.StartProcess(webUrl);
                        return;
                    }
                }
            }
            catch { }

            // 服务器未启动或无法访问时，加载本地文件。
            try
            {
                // This path must match the one CloseLoginUI searches for, or a login page opened
                // from disk will not be closed after login.
                var filePath = Path.Combine(RuntimeUtility.ApplicationPath, "Web", "login.html");
                if (File.Exists(filePath))
                {
                    WindowsUtility.StartProcess(filePath);
                    return;
                }
            }
            catch (Exception ex) { Logger.Write("WinTray", "OpenLoginWeb", "OpenLocalFailed", ex.Message); }

            // 本地文件不存在或无法访问时，打开在线页面。
            WindowsUtility.StartProcess(webUrl);
        }

        /// <summary>
        /// Lists every process with its command line through WMI (Win32_Process) and acts on those
        /// whose command line contains either the login URL or the local login file path, matched
        /// case-insensitively. It asks each to close its main window, waits up to 2 seconds, then
        /// kills it. Errors for one process are ignored and the loop continues; only a failure of
        /// the query itself is logged.
        /// </summary>
        public static void CloseLoginUI()
        {
            try
            {
                int port = Config.WebPort;
                string loginHtmlUrlPattern = $"localhost:{port}/login.html";
                // Processes whose command line cannot be read come back with a null CommandLine
                // and are skipped below.
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process"))
                using (var processes = searcher.Get())
                foreach (ManagementObject mo in processes)
                {
                    try
                    {
                        var cmdObj = mo["CommandLine"];
                        if (cmdObj == null) continue;
                        string cmd = cmdObj.ToString();
                        if (string.IsNullOrWhiteSpace(cmd)) continue;

                        // 只关闭本程序的登录页面：Web 服务器上的，或服务器无法访问时打开的本地文件。
                        if (cmd.IndexOf(loginHtmlUrlPattern, StringComparison.OrdinalIgnoreCase) < 0 &&
                            cmd.IndexOf(Path.Combine(RuntimeUtility.ApplicationPath, "Web", "login.html"), StringComparison.OrdinalIgnoreCase) < 0) continue;

                        var pidObj = mo["ProcessId"];
                        if (pidObj == null) continue;
                        int pid = Convert.ToInt32(pidObj);

                        try
                        {
                            var proc = Process.GetProcessById(pid);
                            // The process may have exited between the WMI query and this lookup;
                            // it is skipped in that case.
                            if (proc.HasExited) continue;
                            try
                            {
                                // CloseMainWindow returns false when there is no main window to
                                // signal, so the process is killed straight away. Either way the
                                // whole process ends, including any other windows it hosts.
                                if (proc.CloseMainWindow())
                                {
                                    if (!proc.WaitForExit(2000)) proc.Kill();
                                }
                                else
                                {
                                    proc.Kill();
                                }
                            }
                            catch
                            {
                                // A failed graceful close gets one more kill attempt, with its own
                                // failure ignored.
                                try { proc.Kill(); } catch { }
                            }
                        }
                        catch { }
                    }
                    catch { }
                    finally { mo.Dispose(); }
                }
            }
            catch (Exception ex)
            {
                Logger.Write("WinTray", "CloseLoginUI", "Error", ex.Message);
            }
        }

        public static void OpenLoginForm()
        {
            Logger.Write("WinTray", "OpenLoginForm");
        }

        /// <summary>
        /// 设置是否开机启动。
        /// </summary>
        /// <param name="enabled">设置。</param>
        public static void SetAutorun(bool enabled)
        {
            // The registry value name is the current process name and its data the executable
            // path. Disabling passes an empty string, which RegHelper.SetRun turns into deleting
            // the value. A returned error string is logged and shown as a tray tip.
            Logger.Write("WinTray", "SetAutorun", enabled);
            var applicationName = Process.GetCurrentProcess().ProcessName;
            var executablePath = RuntimeUtility.ExecutablePath;
            var error = RegHelper.SetRun(applicationName, enabled ? executablePath : "");
            if (error.NotEmpty())
            {
                Logger.Write("WinTray", "SetAutorun", "Error", error);
                _tray?.ShowTip(Lang.T("设置开机启动失败：{0}", error));
            }
        }

    }
}
