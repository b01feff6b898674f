/*
 * Provides the production host for the self-update code and the test hooks that code accepts.
 * SelfUpdateSystemHost answers identity, clock, process and sleep queries with the standard
 * Assembly, Process and Thread APIs. SelfUpdateTestHooks lets tests fake reparse points and
 * writability, observe or abort after each step, and block deletes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Bribetro.LostArkManager.Update
{
    internal sealed class SelfUpdateTestHooks
    {
        internal Func<string, bool> TreatAsReparsePoint;
        internal Func<string, bool> DirectoryWritableOverride;
        internal Action<string> AfterStagedFileWritten;
        /// <summary>
        /// May throw SelfUpdateSimulatedKillException to stop a run right after a given step.
        /// </summary>
        internal Action<SelfUpdateStep> OnStepCompleted;
        /// <summary>
        /// Receives a full path and returns true to make that delete report failure.
        /// </summary>
        internal Func<string, bool> BlockDelete;
    }

    internal sealed class SelfUpdateSimulatedKillException : Exception
    {
        internal readonly SelfUpdateStep Step;

        /// <summary>
        /// The message includes the step's numeric enum value.
        /// </summary>
        internal SelfUpdateSimulatedKillException(SelfUpdateStep step)
            : base("模拟在第 " + ((int)step).ToString(CultureInfo.InvariantCulture) + " 步之后被强杀")
        {
            Step = step;
        }
    }

    /// <summary>
    /// <see cref="ISelfUpdateHost"/> 的生产实现：基于 BCL 标准 API。
    /// </summary>
    internal sealed class SelfUpdateSystemHost : ISelfUpdateHost
    {
        readonly string selfPath;
        readonly string selfVersion;

        internal SelfUpdateSystemHost()
        {
            Assembly asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            // Location is made absolute; this is the exe the helper hashes to prove it is the
            // pending image.
            selfPath = Path.GetFullPath(asm.Location);
            Version version = asm.GetName().Version;
            selfVersion = version == null
                ? "0.0.0"
                : version.Major.ToString(CultureInfo.InvariantCulture) + "." +
                  version.Minor.ToString(CultureInfo.InvariantCulture) + "." +
                  version.Build.ToString(CultureInfo.InvariantCulture);
        }

        public string SelfExecutablePath { get { return selfPath; } }
        public string SelfVersion { get { return selfVersion; } }
        public int CurrentProcessId { get { return Process.GetCurrentProcess().Id; } }
        public DateTimeOffset UtcNow { get { return DateTimeOffset.UtcNow; } }

        public bool IsProcessAlive(int processId)
        {
            // Ids that are not positive, such as the -1 placeholder, are never alive.
            if (processId <= 0) return false;
            try
            {
                // GetProcessById throws ArgumentException for an id with no running process, so an
                // exited process reads as not alive.
                using (Process process = Process.GetProcessById(processId))
                {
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
            ProcessStartInfo psi = new ProcessStartInfo(executablePath, arguments ?? string.Empty);
            // Shell execution is off so the exe starts directly with its arguments, and the
            // working directory is the exe's folder.
            psi.UseShellExecute = false;
            psi.WorkingDirectory = Path.GetDirectoryName(executablePath);
            // Disposing the Process object only releases the handle; the started program keeps
            // running.
            using (Process process = Process.Start(psi))
            {
                return process == null ? -1 : process.Id;
            }
        }

        public void Sleep(TimeSpan duration)
        {
            // Thread.Sleep rejects most negative spans, so only positive durations actually sleep.
            if (duration > TimeSpan.Zero) Thread.Sleep(duration);
        }
    }
}
