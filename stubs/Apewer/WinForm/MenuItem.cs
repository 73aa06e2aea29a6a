// Stands in for the Apewer library: Apewer.WinForm.MenuItem, written from BraviRio's calls.
using System;

namespace Apewer.WinForm
{

    /// <summary>托盘菜单项；null 为分隔线，没有动作的项为普通标签。</summary>
    public class MenuItem
    {

        public string Text { get; set; }

        public Action<MenuItem> Action { get; set; }

        /// <summary>附带的数据。</summary>
        public object Data { get; set; }

        public MenuItem(string text, Action<MenuItem> action = null)
        {
            Text = text;
            Action = action;
        }

    }

}
