/*
 * The borderless startup window: a fixed 540 × 560 logical-pixel surface scaled by the DPI it
 * opens with and centred on the working area of the screen under the mouse. It paints the brand
 * block and, once a status is set, one status line with SplashDrawing, and stays out of the
 * taskbar unless the caller turns ShowInTaskbar on.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Bribetro.LostArkManager.Startup
{
    internal sealed class SplashForm : Form
    {
        private const int LogicalWidth = 540;
        private const int LogicalHeight = 560;

        private readonly int dpi;
        private readonly Rectangle workingArea;
        private SplashMode mode = SplashMode.Art;
        private string status = "";

        /// <summary>
        /// The screen under the mouse is the one the window opens on, as CenterScreen would pick
        /// it. The handle is created there before sizing, so the DPI read is that screen's.
        /// </summary>
        internal SplashForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = SplashDrawing.Background;
            DoubleBuffered = true;
            workingArea = Screen.FromPoint(Control.MousePosition).WorkingArea;
            Location = workingArea.Location;
            CreateHandle();
            dpi = SplashDpi.Read(this);
            int width = Px(LogicalWidth), height = Px(LogicalHeight);
            Bounds = SplashDpi.Clamp(new Rectangle(
                workingArea.Left + (workingArea.Width - width) / 2,
                workingArea.Top + (workingArea.Height - height) / 2,
                width, height), workingArea);
        }

        internal int ActualDpi { get { return dpi; } }

        internal Rectangle StartupWorkingArea { get { return workingArea; } }

        internal void SetStatus(string text)
        {
            status = text ?? "";
            mode = SplashMode.Status;
            Invalidate();
        }

        /// <summary>
        /// Draws in logical pixels under a DPI/96 scale, so the layout coordinates of Brand and
        /// the status line hold at every DPI.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            SplashDrawing.Configure(g);
            SplashDrawing.Box(g, ClientRectangle, SplashDrawing.Background);
            float scale = dpi / 96f;
            g.ScaleTransform(scale, scale);
            SplashDrawing.Brand(g, 0, 0);
            if (mode == SplashMode.Status)
                SplashDrawing.Text(g, status, 65, 514, 12, SplashDrawing.Muted, false, false, 0);
        }

        private int Px(int logical)
        {
            return checked((int)Math.Round(logical * dpi / 96.0));
        }
    }
}
