/*
 * A borderless, always-on-top floating window that shows one scan result: the workstation id,
 * grade, power and current levels, the serial number in large type, optional id rows, and a status
 * message. ShowResult and ShowError may be called from any thread; they pass the call to the UI
 * thread, switch the colour scheme and fill in the labels. The colours feed DrawBackground, which
 * paints the border, the window face and a band behind the serial number into a bitmap, and
 * repaints only when its key changes. Adjust lays the labels out from the current width on load
 * and on every resize. The static Switch, ShowForm and CloseForm methods manage one shared window.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

using Apewer;
using Apewer.Surface;
using System.Runtime.InteropServices;

namespace BraviRio.Local
{
    class MonitorForm : Form
    {
        /// <summary>
        /// Passed to SetWindowPos as the insert-after handle, it places the window above all
        /// windows that are not top-most.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 1;

        [DllImport("user32.dll")]
         private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
           int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Because the flags include SWP_NOMOVE and SWP_NOSIZE, the zero position and size
        /// arguments are ignored and only the z-order changes. Any failure is swallowed.
        /// </summary>
        private void ForceTopMost()
        {
            try
            {
                SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE);
            }
            catch { }
        }
        
        /// <summary>
        /// Its visibility flags decide the client height, which optional labels are visible and the
        /// layout. InitializeComponent reads it, so the constructor must assign it first.
        /// </summary>
        public Instance _instance { get; }

        System.ComponentModel.IContainer _components;
        Label _sn_label;
        Label _wks_label;
        Label _msg_label;
        Label _grade_label;
        Label _power_label;
        Label _current_label;
        Label _HJWksId_label;
        Label _VirtualId_label;

        /// <summary>
        /// The single window shared by Switch, ShowForm and CloseForm.
        /// </summary>
        private static MonitorForm _monitor = null;
        protected delegate void Invoker();
        private const double WindowOpacity = 0.9d;

        /// <summary>
        /// Only BarcodeBackColor and BarcodeTextColor change, through SetInfoColor and
        /// SetErrorColor. The three back and border colours are part of the key that DrawBackground
        /// compares.
        /// </summary>
        private Color WindowBorderColor = Color.FromArgb(255, 128, 0);
        private Color WindowBackColor = Color.MintCream;
        private Color BarcodeBackColor = Color.PaleTurquoise;
        private Color BarcodeTextColor = Color.Black;

        /// <summary>
        /// Key of the last background painted. It starts as null, so the first call with a non-zero
        /// size always paints.
        /// </summary>
        private string LatestBackgroundHash;

        /// <summary>
        /// Shows the window when none exists or it is hidden; otherwise hides it.
        /// </summary>
        public static void Switch()
        {
            if (_monitor == null || !_monitor.Visible) ShowForm();
            else CloseForm();
        }

        public static void ShowForm()
        {
            // 关闭后的窗体已释放，需重新创建。
            if (_monitor == null || _monitor.IsDisposed)
            {
                // A fresh Instance has every visibility flag false, so this window always uses the
                // compact 85-pixel layout with no optional rows.
                _monitor = new MonitorForm(new Instance());
                _monitor.Show();
            }
            _monitor.Visible = true;
        }

        /// <summary>
        /// Only hides the window. The form stays alive, and ShowForm makes it visible again.
        /// </summary>
        public static void CloseForm()
        {
            if (_monitor != null)
                _monitor.Visible = false;
        }

        /// <summary>
        /// Checks the record before moving to the UI thread; ShowError passes itself to the UI
        /// thread as well. A null record or an empty serial number shows an error instead. Invoke
        /// runs the same call on the UI thread and blocks until it finishes. Any exception is
        /// swallowed.
        /// </summary>
        public void ShowResult(ELRecord record, string message)
        {
            if (record == null) { ShowError(Lang.T("EL 记录无效"), null); return; }
            if (record.serial_nbr.IsEmpty()) { ShowError(Lang.T("组件序列号无效"), null); return; }
            try
            {
                if (InvokeRequired)
                {
                    Invoke(new Invoker(() => ShowResult(record, message)));
                    return;
                }

                // The message line is the visit date text returned by Lucid, then two spaces, then
                // the message; a null date becomes an empty string.
                string times = record?.wks_visit_date.Lucid() ?? "";

                SetInfoColor();
                _sn_label.Text = record.serial_nbr ?? "";
                _grade_label.Text = record.el_grade ?? "";
                _msg_label.Text = times + "  " + message;

                // An optional label is written only when its flag is on, so hidden labels keep
                // whatever text they had.
                if (_instance.IsPowerLevelVisible) _power_label.Text = record.power_grade ?? "";
                if (_instance.IsCurrentLevelVisible) _current_label.Text = record.current_grade ?? "";
                if (_instance.IsVirtualIdVisible) _VirtualId_label.Text = record.virtual_id ?? "";
                if (_instance.IsHJWksIdVisible) _HJWksId_label.Text = record.hj_wks_id ?? "";
            }
            catch { }
        }

        /// <summary>
        /// A null or empty serial number is shown as "Error". The grade and level labels keep their
        /// previous text.
        /// </summary>
        public void ShowError(string message, string sn = null)
        {
            try
            {
                if (InvokeRequired)
                {
                    Invoke(new Invoker(() => ShowError(message, sn)));
                    return;
                }

                if (sn.IsEmpty())
                {
                    sn = "Error";
                }

                SetErrorColor();
                _sn_label.Text = sn;
                _msg_label.Text = message ?? "";
            }
            catch { }
        }
        
        /// <summary>
        /// The two height checks are complementary, so exactly one applies: 85 pixels with no id
        /// row, or 105 with one or both, where the extra 20 pixels hold the row at y 60 and push
        /// the message down to y 80. AutoScaleMode.None keeps these pixel sizes fixed.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleMode = AutoScaleMode.None;
            Font = FormsUtility.DefaultFont;
            if (!_instance.IsHJWksIdVisible && !_instance.IsVirtualIdVisible) ClientSize = new Size(380, 85);
            if (_instance.IsHJWksIdVisible || _instance.IsVirtualIdVisible) ClientSize = new Size(380, 105);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;
            ShowInTaskbar = false;
            TopMost = true;
            InitControls();
            ResumeLayout(false);
        }
        /// <summary>
        /// The mouse, resize and deactivate handlers are attached inside Load, so they exist only
        /// once the form has loaded. Opacity and the first layout are applied at the same point.
        /// </summary>
        public MonitorForm(Instance instance)
        {
            _instance = instance;
            InitializeComponent();
            Load += (s, e) =>
            {
                Opacity = WindowOpacity;
                Adjust();
                MouseDown += (s, e) => { FormsUtility.MoveForm(this); };
                Resize += (s, e) => Adjust();
                // When another window takes focus, turning TopMost off and on makes the form apply
                // the setting again, and ForceTopMost repeats it through SetWindowPos.
                Deactivate += (s, e) =>
                {
                    TopMost = false;
                    TopMost = true;
                    ForceTopMost();
                };
            };
        }
        /// <summary>
        /// All labels have a fixed size and a transparent background, so the painted background
        /// shows through them. Their positions are left to Adjust. Each label also starts a window
        /// drag on mouse down, because the labels cover most of the client area and would otherwise
        /// take the click. The title shows WksId when it is non-empty, else "BraviRio".
        /// </summary>
        private void InitControls()
        {
            _wks_label = new Label();
            _wks_label.BackColor = Color.Transparent;
            _wks_label.AutoSize = false;
            _wks_label.Font = new Font(SystemFonts.CaptionFont.FontFamily, 10F, FontStyle.Bold);
            _wks_label.Text = "BraviRio";

            _grade_label = new Label();
            _grade_label.BackColor = Color.Transparent;
            _grade_label.AutoSize = false;
            _grade_label.Font = new Font(SystemFonts.CaptionFont.FontFamily, 10F, FontStyle.Bold);
            _grade_label.Text = "";

            _power_label = new Label();
            _power_label.BackColor = Color.Transparent;
            _power_label.AutoSize = false;
            _power_label.Font = new Font(SystemFonts.CaptionFont.FontFamily, 10F, FontStyle.Bold);
            _power_label.Text = "";
            _power_label.Visible = _instance.IsPowerLevelVisible;

            _current_label = new Label();
            _current_label.BackColor = Color.Transparent;
            _current_label.AutoSize = false;
            _current_label.Font = new Font(SystemFonts.CaptionFont.FontFamily, 10F, FontStyle.Bold);
            _current_label.Text = "";
            _current_label.Visible = _instance.IsCurrentLevelVisible;

            _sn_label = new Label();
            _sn_label.BackColor = Color.Transparent;
            _sn_label.AutoSize = false;
            _sn_label.Font = new Font("Consolas", 18F);
            _sn_label.Text = "";

            _HJWksId_label = new Label();
            _HJWksId_label.BackColor = Color.Transparent;
            _HJWksId_label.AutoSize = false;
            _HJWksId_label.Font = new Font(SystemFonts.CaptionFont.FontFamily, 10F);
            _HJWksId_label.Text = "";
            _HJWksId_label.Visible = _instance.IsHJWksIdVisible;

            _VirtualId_label = new Label();
            _VirtualId_label.BackColor = Color.Transparent;
            _VirtualId_label.AutoSize = false;
            _VirtualId_label.Font = new Font(SystemFonts.CaptionFont.FontFamily, 10F);
            _VirtualId_label.Text = "";
            _VirtualId_label.Visible = _instance.IsVirtualIdVisible;

            _msg_label = new Label();
            _msg_label.BackColor = Color.Transparent;
            _msg_label.AutoSize = false;
            _msg_label.Font = new Font(SystemFonts.CaptionFont.FontFamily, 10F);
            _msg_label.Text = "";

            _sn_label.MouseDown += (s, e) => FormsUtility.MoveForm(this);
            _wks_label.MouseDown += (s, e) => FormsUtility.MoveForm(this);
            _msg_label.MouseDown += (s, e) => FormsUtility.MoveForm(this);
            _grade_label.MouseDown += (s, e) => FormsUtility.MoveForm(this);
            _power_label.MouseDown += (s, e) => FormsUtility.MoveForm(this);
            _current_label.MouseDown += (s, e) => FormsUtility.MoveForm(this);
            _HJWksId_label.MouseDown += (s, e) => FormsUtility.MoveForm(this);
            _VirtualId_label.MouseDown += (s, e) => FormsUtility.MoveForm(this);

            Controls.Add(_sn_label);
            Controls.Add(_wks_label);
            Controls.Add(_msg_label);
            Controls.Add(_grade_label);
            Controls.Add(_power_label);
            Controls.Add(_current_label);
            Controls.Add(_HJWksId_label);
            Controls.Add(_VirtualId_label);

            var wks = _instance.WksId;
            if (wks.NotEmpty()) _wks_label.Text = wks;

        }
        /// <summary>
        /// Splits the width into thirds. For a width of 380: the workstation label is at x 10 with
        /// width 116, the grade at x 126 with width 96, power at x 222 (126 × 2 − 30) with width
        /// 96, and current at x 320 with width 60. The serial label sits at 10,30 with size 360×30,
        /// the same rectangle as the band painted by DrawBackground.
        /// </summary>
        private void Adjust()
        {
            _wks_label.Location = new Point(10, 7);
            _wks_label.Size = new Size(Width / 3 - 10, 20);
            _grade_label.Location = new Point(Width / 3, 7);
            _grade_label.Size = new Size(Width / 3 - 30, 20);
            _power_label.Location = new Point(Width / 3 * 2 - 30, 7);
            _power_label.Size = new Size(Width / 3 - 30, 20);
            _current_label.Location = new Point(Width - 60, 7);
            _current_label.Size = new Size(60, 20);
            _sn_label.Location = new Point(10, 30);
            _sn_label.Size = new Size(Width - 20, 30);

            // Exactly one of the four branches runs, one for each flag combination. With both
            // flags on, each id label takes half the width: at 380, HJ is at x 10 and virtual at x
            // 190, both 180 wide.
            if (!_instance.IsHJWksIdVisible && !_instance.IsVirtualIdVisible)
            {
                _msg_label.Location = new Point(10, 60);
                _msg_label.Size = new Size(Width - 30, 20);
            }
            if (_instance.IsHJWksIdVisible && !_instance.IsVirtualIdVisible)
            {
                _HJWksId_label.Location = new Point(10, 60);
                _HJWksId_label.Size = new Size(Width - 30, 20);
                _msg_label.Location = new Point(10, 80);
                _msg_label.Size = new Size(Width - 30, 20);
            }
            if (!_instance.IsHJWksIdVisible && _instance.IsVirtualIdVisible)
            {
                _VirtualId_label.Location = new Point(10, 60);
                _VirtualId_label.Size = new Size(Width - 30, 20);
                _msg_label.Location = new Point(10, 80);
                _msg_label.Size = new Size(Width - 30, 20);
            }
            if (_instance.IsHJWksIdVisible && _instance.IsVirtualIdVisible)
            {
                _HJWksId_label.Location = new Point(10, 60);
                _HJWksId_label.Size = new Size(Width / 2 - 10, 20);
                _VirtualId_label.Location = new Point(Width / 2, 60);
                _VirtualId_label.Size = new Size(Width / 2 - 10, 20);
                _msg_label.Location = new Point(10, 80);
                _msg_label.Size = new Size(Width - 30, 20);
            }
            // Called after every layout pass because the size may have changed; the key check
            // skips repainting when nothing differs.
            DrawBackground();
        }
        /// <summary>
        /// Switching schemes changes BarcodeBackColor, which is part of the background key, so
        /// DrawBackground repaints the band in the new colour.
        /// </summary>
        private void SetInfoColor()
        {
            BarcodeBackColor = Color.PaleTurquoise;
            BarcodeTextColor = Color.Black;
            _sn_label.ForeColor = BarcodeTextColor;
            _msg_label.ForeColor = Color.Green;
            DrawBackground();
        }
        private void SetErrorColor()
        {
            BarcodeBackColor = Color.Crimson;
            BarcodeTextColor = Color.White;
            _sn_label.ForeColor = BarcodeTextColor;
            _msg_label.ForeColor = Color.Red;
            DrawBackground();
        }
        /// <summary>
        /// BarcodeTextColor is not in the key because the label draws the text itself. A zero width
        /// or height skips painting and leaves the key unchanged, so the next call tries again.
        /// </summary>
        private void DrawBackground()
        {
            string myHash = $"{Width}|{Height}|{WindowBorderColor}|{WindowBackColor}|{BarcodeBackColor}";
            if (myHash == LatestBackgroundHash) return;
            if (Width > 0 && Height > 0)
            {
                var bmp = new Bitmap(Width, Height);
                using (var graphics = Graphics.FromImage(bmp))
                {
                    graphics.CompositingMode = CompositingMode.SourceOver;
                    graphics.CompositingQuality = CompositingQuality.HighQuality;
                    // Clearing to the border colour and then filling the area inset by 3 pixels
                    // leaves a 3-pixel border around the window face.
                    graphics.Clear(WindowBorderColor);
                    using (var brush1 = new SolidBrush(WindowBackColor))
                    {
                        graphics.FillRectangle(brush1, 3, 3, Width - 6, Height - 6);
                    }
                    using (var brush2 = new SolidBrush(BarcodeBackColor))
                    {
                        // The band covers the serial label's rectangle, 10,30 and Width − 20 by
                        // 30, so the label's transparent background shows this colour.
                        graphics.FillRectangle(brush2, 10, 30, Width - 20, 30);
                    }
                }
                var lastImage = BackgroundImage;
                BackgroundImage = bmp;
                LatestBackgroundHash = myHash;
                // The old bitmap is disposed only after the new one is assigned, so the form never
                // holds a disposed image.
                lastImage?.Dispose();
            }
        }

        /// <summary>
        /// False by default. It only changes how WndProc answers for the 5-pixel edges.
        /// </summary>
        public bool Resizeable { get { return _resizeable; } set { _resizeable = value; } }
        bool _resizeable = false;

        protected override void Dispose(bool disposing)
        {
            if (disposing && _components != null) _components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Hit-test results are adjusted only when Resizeable is set; a left button press anywhere
        /// becomes a drag of the whole window.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case 0x84:
                    base.WndProc(ref m);
                    if (Resizeable)
                    {
                        // LParam holds the screen x in its low 16 bits and y in its high 16.
                        // Casting each to short keeps negative coordinates on monitors left of or
                        // above the primary one.
                        Point pos = new Point((short)((int)m.LParam & 0xFFFF), (short)(((int)m.LParam >> 16) & 0xFFFF));
                        pos = PointToClient(pos);
                        // A cursor within 5 pixels of the left, right, top or bottom edge gets its
                        // own result code for each edge and corner, replacing the base result.
                        // Points inside the border keep the base result.
                        if (pos.X <= 5)
                        {
                            if (pos.Y <= 5) m.Result = (IntPtr)13;
                            else if (pos.Y >= ClientSize.Height - 5) m.Result = (IntPtr)16;
                            else m.Result = (IntPtr)10;
                        }
                        else if (pos.X >= ClientSize.Width - 5)
                        {
                            if (pos.Y <= 5) m.Result = (IntPtr)14;
                            else if (pos.Y >= ClientSize.Height - 5) m.Result = (IntPtr)17;
                            else m.Result = (IntPtr)11;
                        }
                        else
                        {
                            if (pos.Y <= 5) m.Result = (IntPtr)12;
                            else if (pos.Y >= ClientSize.Height - 5) m.Result = (IntPtr)15;
                        }
                    }
                    break;
                case 0x0201: // WM_LBUTTONDOWN
                    // Turned into a non-client press so the system treats a click anywhere in the
                    // client area as a drag of the borderless window.
                    m.Msg = 0x00A1; //WM_NCLBUTTONDOWN 
                    m.LParam = IntPtr.Zero;
                    m.WParam = new IntPtr(2); //HTCAPTION 
                    base.WndProc(ref m);
                    break;
                default:
                    base.WndProc(ref m);
                    break;
            }
        }

        /// <summary>
        /// Turns on user painting, painting only in the paint message and double buffering;
        /// UpdateStyles applies them to the window.
        /// </summary>
        protected void Optimize()
        {
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.DoubleBuffer, true);
            UpdateStyles();
        }
    }
}
