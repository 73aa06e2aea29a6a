// Stands in for the Apewer library: Apewer.WinForm.Tray, a NotifyIcon on a UI thread of its own.
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Forms = System.Windows.Forms;

namespace Apewer.WinForm
{

    /// <summary>系统托盘图标；各成员可在任意线程调用，均在托盘的 UI 线程上执行。</summary>
    public class Tray
    {

        Form _form;
        NotifyIcon _icon;

        /// <summary>在 UI 线程上创建托盘并执行初始化，运行消息循环，托盘退出后返回。</summary>
        public static void Run(Action<Tray> initializer)
        {
            var thread = new Thread(() =>
            {
                var tray = new Tray();
                tray._form = new Form();
                // 创建窗口句柄，以便其它线程通过它在 UI 线程上执行。
                var handle = tray._form.Handle;
                tray._icon = new NotifyIcon { Icon = GetExeIcon(), Text = Application.ProductName, Visible = true };
                initializer?.Invoke(tray);
                Application.Run();
                tray._icon.Visible = false;
                tray._icon.Dispose();
                tray._form.Dispose();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
        }

        /// <summary>程序文件的图标；没有时为系统默认图标。</summary>
        public static Icon GetExeIcon()
        {
            try { return Icon.ExtractAssociatedIcon(RuntimeUtility.ExecutablePath) ?? SystemIcons.Application; }
            catch { return SystemIcons.Application; }
        }

        void OnUI(Action action)
        {
            if (_form.InvokeRequired) _form.Invoke(action);
            else action();
        }

        public void SetIcon(Icon icon) => OnUI(() => _icon.Icon = icon);

        public void SetMenu(MenuItem[] items)
        {
            OnUI(() =>
            {
                var menu = new ContextMenu();
                foreach (var item in items ?? new MenuItem[0])
                {
                    if (item == null) { menu.MenuItems.Add("-"); continue; }
                    var current = item;
                    var entry = new Forms.MenuItem(item.Text ?? "");
                    if (item.Action != null) entry.Click += (s, e) => current.Action(current);
                    menu.MenuItems.Add(entry);
                }
                var last = _icon.ContextMenu;
                _icon.ContextMenu = menu;
                last?.Dispose();
            });
        }

        /// <summary>显示气泡提示。</summary>
        public void ShowTip(string text, string title = null, ToolTipIcon icon = ToolTipIcon.None)
        {
            OnUI(() => _icon.ShowBalloonTip(5000, title ?? "", text ?? "", icon));
        }

        public DialogResult ShowDialog(CommonDialog dialog)
        {
            var result = DialogResult.None;
            OnUI(() => result = dialog.ShowDialog());
            return result;
        }

        public void FormBeginInvoke(Action action)
        {
            if (!_form.IsDisposed) _form.BeginInvoke(action);
        }

        /// <summary>隐藏图标并结束消息循环。</summary>
        public void Exit()
        {
            FormBeginInvoke(() =>
            {
                _icon.Visible = false;
                Application.ExitThread();
            });
        }

    }

}
