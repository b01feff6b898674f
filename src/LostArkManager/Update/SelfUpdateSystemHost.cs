/*
 * Gives the self-update code its view of the real system. It supplies the path and three-part
 * version of the running program, captured once at construction. It also answers process-liveness
 * questions, starts a process in its own directory, and provides the UTC clock and sleeping.
 * ThreeParts is also used by SelfUpdateStartup to compare on-disk versions in the same form.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Bribetro.LostArkManager.Update
{
    // 真实系统上的自更新宿主：当前程序文件、版本、进程与时钟。
    internal sealed class SelfUpdateSystemHost : ISelfUpdateHost
    {
        private readonly string selfPath;
        private readonly string selfVersion;

        internal SelfUpdateSystemHost()
        {
            // The entry assembly can be null when the runtime is hosted from unmanaged code, so
            // the executing assembly is used instead.
            Assembly entry = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            selfPath = Path.GetFullPath(entry.Location);
            selfVersion = ThreeParts(entry.GetName().Version);
        }

        // 只取 主.次.构建 三段；没有版本时为 0.0.0。
        internal static string ThreeParts(Version version)
        {
            if (version == null) return "0.0.0";
            return version.Major.ToString(CultureInfo.InvariantCulture) + "."
                + version.Minor.ToString(CultureInfo.InvariantCulture) + "."
                + version.Build.ToString(CultureInfo.InvariantCulture);
        }

        public string SelfExecutablePath
        {
            get { return selfPath; }
        }

        public string SelfVersion
        {
            get { return selfVersion; }
        }

        public int CurrentProcessId
        {
            get { return Process.GetCurrentProcess().Id; }
        }

        public DateTimeOffset UtcNow
        {
            get { return DateTimeOffset.UtcNow; }
        }

        public bool IsProcessAlive(int processId)
        {
            // Ids of zero or below are treated as dead without asking the system.
            if (processId <= 0) return false;
            try
            {
                using (Process process = Process.GetProcessById(processId))
                {
                    // GetProcessById throws ArgumentException when no process has that id. A
                    // reused id of an unrelated process still counts as alive.
                    return !process.HasExited;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        public int StartProcess(string executablePath, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(executablePath, arguments ?? string.Empty);
            info.UseShellExecute = false;
            info.WorkingDirectory = Path.GetDirectoryName(executablePath);
            using (Process process = Process.Start(info))
            {
                // Process.Start may return null, which is reported as -1. Disposing the Process
                // object does not stop the started program.
                return process == null ? -1 : process.Id;
            }
        }

        public void Sleep(TimeSpan duration)
        {
            // Zero or negative durations return at once, so Thread.Sleep never receives a negative
            // value.
            if (duration > TimeSpan.Zero) Thread.Sleep(duration);
        }
    }
}
