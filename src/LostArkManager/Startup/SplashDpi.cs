/*
 * Finds the DPI used to scale the splash window and moves a window rectangle so it stays inside a
 * screen area.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Bribetro.LostArkManager;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.Catalog;
using Bribetro.LostArkManager.FontUpdate;
using Bribetro.LostArkManager.Install;
using Bribetro.LostArkManager.Update;
using Bribetro.LostArkManager.VoiceInstall;
using Bribetro.LostArkManager.VoiceUpdate;

namespace Bribetro.LostArkManager.Startup
{
    internal static class SplashDpi
    {
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);

        /// <summary>
        /// Once a handle exists, prefers the per-window DPI from GetDpiForWindow. A result outside
        /// 48–768, such as 0 on failure, is rejected, and so is a missing export
        /// (EntryPointNotFoundException). In those cases the control's DeviceDpi is used instead,
        /// never below 96.
        /// </summary>
        internal static int Read(Control control)
        {
            if(control.IsHandleCreated)
            {
                try
                {
                    uint dpi=GetDpiForWindow(control.Handle);
                    if(dpi>=48 && dpi<=768)return checked((int)dpi);
                }
                catch(EntryPointNotFoundException)
                {
                }
            }
            return Math.Max(96,DeviceDpi(control));
        }

        // Mono's Windows Forms has no Control.DeviceDpi, so a method naming it fails to JIT; kept
        // apart and not inlined, it is compiled only when GetDpiForWindow gave no value.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int DeviceDpi(Control control) { return control.DeviceDpi; }

        /// <summary>
        /// Moves bounds without resizing them so they fit in area, keeping the left and top edges
        /// visible first. For example, a 400-wide window at x 1800 in an area spanning 0–1920 moves
        /// to 1520. A window wider than the area is pinned to area.Left.
        /// </summary>
        internal static Rectangle Clamp(Rectangle bounds,Rectangle area)
        {
            return checked(new Rectangle(
                Math.Max(area.Left,Math.Min(bounds.Left,area.Right-bounds.Width)),
                Math.Max(area.Top,Math.Min(bounds.Top,area.Bottom-bounds.Height)),
                bounds.Width,
                bounds.Height));
        }
    }

}
