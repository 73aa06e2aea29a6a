// Stands in for the Apewer library: Apewer.Surface.FormsUtility, written from BraviRio's calls.
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Apewer.Surface
{

    public static class FormsUtility
    {

        public static Font DefaultFont => SystemFonts.DefaultFont;

        /// <summary>按住鼠标左键时随鼠标移动无边框窗体（不依赖 user32）。</summary>
        public static void MoveForm(Form form)
        {
            if (form == null) return;
            var start = Cursor.Position;
            var origin = form.Location;
            while ((Control.MouseButtons & MouseButtons.Left) != 0)
            {
                var now = Cursor.Position;
                form.Location = new Point(origin.X + now.X - start.X, origin.Y + now.Y - start.Y);
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

    }

}
