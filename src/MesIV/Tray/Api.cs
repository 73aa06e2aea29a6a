/*
 * Exposes tray actions to the local web pages as an API controller: reading and saving
 * configuration, login state, login and logout, exit, tray tips, and native file and folder
 * dialogs. Request parameters are read by name and passed into Program, WinTray and Config, so
 * these endpoints share the same Server state and saved credentials as the tray menu. Methods that
 * return objects rely on the server's default renderer for camel-cased JSON.
 */
using System;
using System.Windows.Forms;
using Apewer;
using Apewer.Web;
using Local = BraviRio.Local;

namespace MesIV.Tray
{
    /// <summary>
    /// 任务管理器 API。
    /// </summary>
    [ApiAttribute("Api", null, null)]
    public class Api : ApiController
    {

        /// <summary>
        /// Reports the port the web server actually bound, since WebServer writes it back into
        /// Config.WebPort.
        /// </summary>
        public object Info()
        {
            return new
            {
                port = Local.Config.WebPort
            };
        }

        /// <summary>
        /// /api/Exit
        /// </summary>
        public void Exit()
        {
            BraviRio.Program.Exit();
        }

        public void ShowTip()
        {
            var icon = Request.Parameter("icon");
            var title = Request.Parameter("title");
            var text = Request.Parameter("text");
            // "warn" and "warning" both map to the warning icon; a missing or unrecognized value
            // shows no icon.
            switch (icon)
            {
                case "info":
                    Local.WinTray.Instance.ShowTip(text, title, ToolTipIcon.Info);
                    break;
                case "warn":
                case "warning":
                    Local.WinTray.Instance.ShowTip(text, title, ToolTipIcon.Warning);
                    break;
                case "error":
                    Local.WinTray.Instance.ShowTip(text, title, ToolTipIcon.Error);
                    break;
                default:
                    Local.WinTray.Instance.ShowTip(text, title, ToolTipIcon.None);
                    break;
            }
        }

        public void SelectFile()
        {
            var title = Request.Parameter("title");
            // The dialog runs in the background, so the request returns before the user picks a
            // file.
            RuntimeUtility.InBackground(() =>
            {
                using (var dialog = new OpenFileDialog())
                {
                    if (title.NotEmpty()) dialog.Title = title;
                    dialog.Filter = "Access Database (*.mdb)|*.mdb";
                    Local.WinTray.Instance.ShowDialog(dialog);
                }
            });
        }

        public void SelectDirectory()
        {
            var description = Request.Parameter("description");
            RuntimeUtility.InBackground(() =>
            {
                // Marshals onto the tray form's thread, since FolderBrowserDialog needs an STA UI
                // thread; without a tray instance nothing is shown.
                Local.WinTray.Instance?.FormBeginInvoke(new Action(() =>
                {
                    using (var dialog = new FolderBrowserDialog())
                    {
                        if (description.NotEmpty()) dialog.Description = description;
                        dialog.ShowDialog();
                    }
                }));
            });
        }

        public object EnumFetchingType()
        {
            return new
            {
                types = CollectionUtility.Map(BraviRio.Program.EnumFetchingType(typeof(Local.IServer)), x => x.Name),
            };
        }

        #region 配置

        public void LoadConfig()
        {
            var config = Local.Config.LoadConfig();
            // Serialized in camel case to match the names the web pages use.
            Response.Data = Json.From(config).Camel();
        }

        public void SaveConfig()
        {
            var config = Request.Data.Object<Local.ConfigFile>(true);
            if (config == null) throw new Exception(Local.Lang.T("参数无效。"));
            Local.Config.Save(config);
            Local.Lang.Load();
        }

        #endregion

        #region 登录

        public object Online()
        {
            var server = BraviRio.Program.Server;
            string username;
            string password;
            Local.Config.ReadLogin(out username, out password);
            // serverLogged carries the IServer object itself and is null when nobody is logged in;
            // username comes from the saved login even after Program state changes.
            return new
            {
                serverLogged = server,
                username = username,
            };
        }

        public void Login()
        {
            var username = Request.Parameter("username");
            var password = Request.Parameter("password");
            var autologin = Request.Parameter("autologin").Boolean();

            // Both fields are required; the thrown message is localized for display.
            if (username.IsEmpty()) throw new ArgumentNullException(nameof(username), Local.Lang.T("未指定用户名。"));
            if (password.IsEmpty()) throw new ArgumentNullException(nameof(password), Local.Lang.T("未指定密码。"));

            // When a server is already logged in, RunServer returns without checking these
            // credentials, and the save below still runs.
            BraviRio.Program.RunServer(username, password);
            // The password is stored only when autologin is requested; otherwise it is saved as
            // null.
            Local.Config.SaveLogin(username, autologin ? password : null);

            // 自动登录。
            if (Local.Cron.IsStarted)
            {
                Local.Cron.Resume();
            }
            else
            {
                CronAttribute.Start();
            }
        }

        public void Logout()
        {
            BraviRio.Program.Logout();
        }

        #endregion

    }
}
