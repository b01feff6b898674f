/*
 * Hides and shows a window through DWM cloaking, so a window can be created and laid out while
 * nothing of it is drawn on screen, then revealed in one step.
 */
using System;
using System.Runtime.InteropServices;

namespace Bribetro.LostArkManager.Startup
{
    internal static class SplashWindowEffects
    {
        private const int DWMWA_CLOAK = 13;

        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// True only when DWM answers S_OK. A failing HRESULT, or a system without dwmapi or the
        /// export, gives false and leaves the window as it was.
        /// </summary>
        internal static bool TryCloak(IntPtr window, bool cloak)
        {
            int value = cloak ? 1 : 0;
            try
            {
                return DwmSetWindowAttribute(window, DWMWA_CLOAK, ref value, 4) == 0;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }
    }
}
