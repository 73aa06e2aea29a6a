/*
 * Entry point that runs either as a tray application when a desktop is present, or as a Windows
 * service otherwise. In tray mode it starts the local web server, loads configuration, then either
 * auto-logs in or opens the login page. RunServer picks an IServer implementation by reflection,
 * initializes it, logs in, and only then publishes it in Server and records the operator. That
 * state is what Logout clears and what the API's Online reports. Exit stops the cron jobs and
 * shuts down whichever host, tray or service, is active.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Apewer;
using Apewer.WinForm;
using MenuItem = Apewer.WinForm.MenuItem;

namespace BraviRio
{
    internal class Program : Apewer.Web.ApiProgram
    {

        /// <summary>
        /// Non-null only after a successful login; RunServer returns at once while it is set, so
        /// Logout must clear it before another login can take effect.
        /// </summary>
        public static Local.IServer Server { get; private set; }

        public static string @operator { get; private set; }

        /// <summary>
        /// Exactly one of Tray and Service is assigned, depending on the start mode, and Exit
        /// branches on which one it is.
        /// </summary>
        private static Tray Tray;
        private static WindowsService Service;

        /// <summary>
        /// 配置托盘菜单。
        /// </summary>
        /// <param name="menuItems">其它菜单项。</param>
        public static void SetTrayMenu(params MenuItem[] menuItems)
        {
            // Called before the tray exists, this does nothing.
            if (Tray == null) return;
            var list = new List<MenuItem>();
            if (menuItems != null) list.AddRange(menuItems);
            // The null item separates the caller's items from the fixed entries that follow.
            list.Add(null);
            list.Add(new MenuItem(Local.Lang.T("版本：{0}", Assembly.GetEntryAssembly().GetName().Version)));
            list.Add(new MenuItem(Local.Lang.T("设置开机启动"), x => { Local.WinTray.SetAutorun(true); }));
            list.Add(new MenuItem(Local.Lang.T("取消开机启动"), x => { Local.WinTray.SetAutorun(false); }));
            list.Add(new MenuItem(Local.Lang.T("打开登录界面"), x => { Local.WinTray.OpenLoginWeb(); }));
            list.Add(new MenuItem(Local.Lang.T("配置编辑"), x => { WindowsUtility.StartProcess($"http://localhost:{Local.Config.WebPort}/config-edit.html"); }));
            list.Add(new MenuItem(Local.Lang.T("注销"), x => { Logout(); }));
            list.Add(new MenuItem(Local.Lang.T("退出"), x => { Exit(); }));
            Tray.SetMenu(list.ToArray());
        }

        public static void Exit()
        {
            // Tray mode passes 2000 and service mode 5000 to CronAttribute.Break after stopping
            // Cron. When neither host has started, Exit does nothing.
            if (Tray != null)
            {
                Local.Cron.Stop();
                CronAttribute.Break(2000);
                Tray.Exit();
            }
            else if (Service != null)
            {
                Local.Cron.Stop();
                CronAttribute.Break(5000);
                RuntimeUtility.Exit();
            }
        }

        public static void Logout()
        {
            Logger.Write("WinTray", "Logout");
            Local.Cron.Stop();
            // Clears the saved credentials, so the next start cannot auto-login with them.
            Local.Config.SaveLogin(null, null);
            Server = null;
            @operator = null;
            Local.WinTray.OpenLoginWeb();
        }

        public static void ShowTip(string text, string title)
        {
            if (Tray == null) return;
            Tray.ShowTip(text, title, ToolTipIcon.None);
        }

        private static void Main(string[] args)
        {
            Logger.Default.UseFile();
            Logger.Write("Program", "Main", $"PID = {Process.GetCurrentProcess().Id}");

            Local.Lang.Load();

            // Mono 的 UserInteractive 总是 false：有桌面（DISPLAY）时也按交互方式运行。
            if (Environment.UserInteractive || Environment.GetEnvironmentVariable("DISPLAY").NotEmpty())
            {
                // 显示系统托盘。
                Tray.Run(tray =>
                {
                    // Must be assigned before SetTrayMenu, which returns early while Tray is null.
                    Tray = tray;
                    Local.WinTray.Instance = tray;
                    tray.SetIcon(Tray.GetExeIcon());
                    SetTrayMenu();

                    // 启动 Web 服务器。
                    MesIV.Tray.WebServer.Run();

                    // 加载配置。
                    Local.Config.LoadConfig();

                    // On a first run no credentials exist yet, so the login page opens instead of
                    // attempting AutoLogin.
                    if (!Local.Config.IsFirstRun)
                    {
                        AutoLogin();
                    }
                    else
                    {
                        Local.WinTray.OpenLoginWeb();
                    }
                    Logger.Write("Program", "Main", "已在托盘启动。");
                });
            }
            else
            {
                // Service mode has no tray, so ShowTip calls no-op there; Exit is handed over as
                // the service's stop callback.
                Service = WindowsService.Run(() =>
                {
                    Logger.Write("Program", "Main", "已作为系统服务启动。");

                    // 启动同步器。
                    CronAttribute.Start();

                }, Exit);
            }
        }

        /// <summary>
        /// Loads the configuration and exits the program, after a tip, if it is missing or has no
        /// server section. With saved credentials it calls RunServer and then starts the cron jobs.
        /// Without credentials, or when login fails, it shows a tip where applicable, opens the
        /// login page and returns before any cron job starts.
        /// </summary>
        public static void AutoLogin()
        {
            var config = Local.Config.LoadConfig();
            if (config == null)
            {
                Logger.Write("Sync", "Login", "配置文件无效。");
                Local.WinTray.Instance.ShowTip(Local.Lang.T("配置文件无效。"));
                Exit();
                return;
            }
            if (config.Server == null)
            {
                Logger.Write("Sync", "Login", "配置文件中未提供服务端信息。");
                Local.WinTray.Instance.ShowTip(Local.Lang.T("配置文件中未提供服务端信息。"));
                Exit();
                return;
            }
            switch ("web".Lower())
            {
                case "web":
                    {
                        // 尝试自动登录。
                        string username;
                        string password;
                        // ReadLogin returning false means no usable saved login, so the user is
                        // sent to the login page.
                        if (Local.Config.ReadLogin(out username, out password))
                        {
                            Logger.Write("Sync", "Login", "开始尝试自动登录。", username);
                            try { RunServer(username, password); Logger.Write("Sync", "Login", "已自动登录。"); }
                            catch (Exception ex) { Logger.Write("Sync", "Login", "自动登录失败。", ex.Message); Local.WinTray.Instance.ShowTip(Local.Lang.T("自动登录失败：{0}", ex.Message)); Local.WinTray.OpenLoginWeb(); return; }
                        }
                        else
                        {
                            Local.WinTray.OpenLoginWeb();
                            return;
                        }
                    }
                    break;
                case "winform":
                default:
                    Local.WinTray.OpenLoginForm();
                    return;
            }

            try
            {
                // Reached only after RunServer succeeded; a start failure is reported as a tip
                // without undoing the login.
                CronAttribute.Start();
                Local.WinTray.Instance.ShowTip(Local.Lang.T("已自动登录。"));
            }
            catch (Exception ex)
            {
                Local.WinTray.Instance.ShowTip(Local.Lang.T("启动失败：{0}", ex.Message));
            }
        }

        /// <summary>
        /// Picks the implementation named by config.Server.Type. For example, "l8db" is lowercased
        /// and matched against lowercased type names, finding L8DB if it implements IServer. An
        /// empty name picks the sole implementation, or null when there are several. Any unmatched
        /// name falls back to L8DB.
        /// </summary>
        public static void RunServer(string username, string password)
        {
            if (Server != null) return;
            var config = Local.Config.LoadConfig();
            if (config?.Server == null) throw new Exception(Local.Lang.T("配置文件中缺少服务端信息。"));
            var type = GetFetchingType(typeof(Local.IServer), config.Server.Type);
            if (type == null) { type = typeof(Local.L8DB); Logger.Write("Sync", "RunServer", type.Name, $"未找到类型【{config.Server.Type}】，已选择默认类型。"); }
            else { Logger.Write("Sync", "RunServer", type.Name, "已选择指定的类型。"); }
            // EnumFetchingType only returns types with a public parameterless constructor, which
            // Activator needs here.
            var server = Activator.CreateInstance(type) as Local.IServer;
            try
            {
                server.Init(config);
            }
            catch (Exception ex)
            {
                Logger.Write("Sync", "RunServer", type.Name, "初始化失败。", ex.GetType().Name, ex.Message);
                // Initialization errors are rewrapped with a localized message so callers,
                // including the login API, can show it directly.
                throw new Exception(Local.Lang.T("无法初始化服务端：{0}", ex.Message));
            }
            try
            {
                // MesAPI 通过异常告知额外信息。
                server.Login(username, password);
                // Server is assigned only after Login returns, so a failed login leaves it null
                // and a later attempt can retry.
                @operator = username;
                Logger.Write("Sync", "RunServer", type.Name, $"登录【{username}】成功。");

                // 向左下方托盘区域提示用户当前身份。
                ShowTip(Local.Lang.T("登录【{0}】成功。", username), "BRAVIRIO");
                Server = server;

                // 登录成功时隐藏登录页面
                Local.WinTray.CloseLoginUI();
            }
            catch (Exception ex)
            {
                Logger.Write("Sync", "RunServer", type.Name, $"登录【{username}】失败。", ex.GetType().Name, ex.Message);
                // Only the message is kept; the original exception type and stack are not passed
                // on.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Returns null when no name is given and the count of implementations is not exactly one,
        /// or when no name matches; RunServer then falls back to L8DB.
        /// </summary>
        private static Type GetFetchingType(Type @interface, string typeName)
        {
            var types = EnumFetchingType(@interface);
            if (typeName.IsEmpty())
            {
                // 当只有一个实现时，
                if (types.Length == 1) return types[0];
                else return null;
            }
            else
            {
                typeName = typeName.Lower();
                return CollectionUtility.Find(types, x => x.Name.Lower() == typeName);
            }
        }

        public static Type[] EnumFetchingType(Type @interface)
        {
            // Scans the types of the executing assembly only, so implementations in other
            // assemblies are never offered.
            return CollectionUtility.FindAll(RuntimeUtility.GetTypes(Assembly.GetExecutingAssembly(), true), type =>
            {
                if (type.IsAbstract) return false;  // 排除抽象类。
                if (!@interface.IsAssignableFrom(type)) return false;  // 拥有接口。
                if (CollectionUtility.FindAll(type.GetConstructors(BindingFlags.Public | BindingFlags.Instance), x => x.GetParameters().Length == 0).IsEmpty()) return false;  // 必须存在无参构造函数。
                return true;
            });
        }

    }
}
