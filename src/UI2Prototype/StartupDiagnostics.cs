/*
 * Collects the facts about the machine, a browser process and a window that the host writes to
 * its evidence log. Each value that may throw is read through Read, so one failing getter becomes
 * a description of its error instead of losing the whole entry.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Bribetro.LostArkManager.Startup;

namespace Bribetro.UI2Prototype
{
    internal static class StartupDiagnostics
    {
        internal static void Write(EvidenceLog log)
        {
            log.Write("startupDiagnostics", new
            {
                os = Environment.OSVersion.VersionString,
                os64 = Environment.Is64BitOperatingSystem,
                clr = Environment.Version.ToString(),
                mono = Type.GetType("Mono.Runtime") != null,
                process64 = Environment.Is64BitProcess,
                culture = CultureInfo.CurrentCulture.Name,
                uiCulture = CultureInfo.CurrentUICulture.Name,
                screenCount = Read(delegate() { return Screen.AllScreens.Length; }),
                workingAreas = Read(delegate()
                {
                    return Screen.AllScreens.Select(delegate(Screen s)
                    {
                        return new { name = s.DeviceName, primary = s.Primary, width = s.WorkingArea.Width, height = s.WorkingArea.Height };
                    }).ToArray();
                }),
                baseDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
        }

        /// <summary>
        /// Returns the getter's value, or an object naming the exception type and message when it
        /// throws.
        /// </summary>
        internal static object Read<T>(Func<T> read)
        {
            try
            {
                return read();
            }
            catch (Exception error)
            {
                return new { error = error.GetType().Name, message = error.Message };
            }
        }

        /// <summary>
        /// A process that cannot be opened by id (ArgumentException: not running) is reported as
        /// not alive. Every read is taken before the process object is released.
        /// </summary>
        internal static object Process(uint browserProcessId)
        {
            try
            {
                using (System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById((int)browserProcessId))
                {
                    return new
                    {
                        id = browserProcessId,
                        alive = Read(delegate() { return !process.HasExited; }),
                        name = Read(delegate() { return process.ProcessName; }),
                        startTimeUtc = Read(delegate() { return process.StartTime.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture); })
                    };
                }
            }
            catch (ArgumentException)
            {
                return new { id = browserProcessId, alive = false };
            }
        }

        /// <summary>
        /// Values other than the handle are read only when the handle belongs to a control of this
        /// process.
        /// </summary>
        internal static object Window(IntPtr handle)
        {
            Control control = Control.FromHandle(handle);
            return new
            {
                handle = handle.ToInt64().ToString("X", CultureInfo.InvariantCulture),
                found = control != null,
                visible = control == null ? null : Read(delegate() { return control.Visible; }),
                bounds = control == null ? null : Read(delegate() { return control.Bounds.ToString(); }),
                clientSize = control == null ? null : Read(delegate() { return control.ClientSize.ToString(); }),
                dpi = control == null ? null : Read(delegate() { return SplashDpi.Read(control); })
            };
        }
    }
}
