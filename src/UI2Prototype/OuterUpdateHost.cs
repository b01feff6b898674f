/*
 * Supplies the self-update host identity only after checking two things: the given path must be
 * the running executable, and its assembly version must match the expected one. Process and time
 * operations pass straight through to the system host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Bribetro.LostArkManager.Update;

namespace Bribetro.UI2Prototype
{
    // 校验自身路径与程序集版本后，装配 SelfExecutablePath 与 SelfVersion
    internal sealed class OuterUpdateHost : ISelfUpdateHost
    {
        public string SelfExecutablePath { get; private set; }
        public string SelfVersion { get; private set; }
        private readonly SelfUpdateSystemHost system = new SelfUpdateSystemHost();
        internal OuterUpdateHost(string path, string version)
        {
            // Under Mono the main module is the runtime itself; the running executable is then the
            // first command-line argument.
            string own = Type.GetType("Mono.Runtime") != null ? Environment.GetCommandLineArgs()[0]
                : Process.GetCurrentProcess().MainModule.FileName;
            // Full paths are compared without regard to case, so a relative form or different
            // casing of the same file still matches.
            if (!string.Equals(Path.GetFullPath(path ?? ""), Path.GetFullPath(own),
                StringComparison.OrdinalIgnoreCase))
            { throw new InvalidOperationException("OUTER_IDENTITY_MISMATCH"); }
            Version assemblyVersion = AssemblyName.GetAssemblyName(path).Version;
            if (assemblyVersion.ToString(3) != version)
            { throw new InvalidOperationException("OUTER_VERSION_MISMATCH"); }
            SelfExecutablePath = Path.GetFullPath(path);
            SelfVersion = version;
        }
        // 委托给 SelfUpdateSystemHost
        public int CurrentProcessId { get { return system.CurrentProcessId; } }
        public DateTimeOffset UtcNow { get { return system.UtcNow; } }
        public bool IsProcessAlive(int pid) { return system.IsProcessAlive(pid); }
        public int StartProcess(string path, string args)
        { return system.StartProcess(path, args); }
        public void Sleep(TimeSpan time) { system.Sleep(time); }
    }
}
