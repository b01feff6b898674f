/*
 * Confines a sample client install to a fixed layout under the prototype root, holds open handles
 * on every folder from it up to that root, and carries a copyable state record for a font install.
 * The constructor checks the explicit client path, pins the client's EFGame folder and the cache
 * with their ancestors, creates and pins the backup and state folders, then validates once.
 * Validate can be called again later. Handles are released only by Dispose, which the constructor
 * also calls if any step fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32.SafeHandles;

namespace Bribetro.UI2Prototype
{
    internal sealed class SampleInstallScope : IDisposable
    {
        internal readonly string ClientRoot;
        internal readonly string LabRoot;
        internal readonly string BackupRoot;
        internal readonly string StateRoot;
        internal readonly string CacheRoot;
        /// <summary>
        /// Keyed case-insensitively by full path, so a folder shared by several ancestor chains is
        /// opened once.
        /// </summary>
        private readonly Dictionary<string, SafeFileHandle> pins = new Dictionary<string, SafeFileHandle>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Trimmed prototype root where ancestor walks stop pinning.
        /// </summary>
        private readonly string pinBoundary;
        [DllImport("kernel32.dll", EntryPoint="CreateFileW", CharSet=CharSet.Unicode, SetLastError=true)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint mode, uint flags, IntPtr template);

        internal SampleInstallScope(string prototypeRoot, string explicitClientRoot)
        {
            // Only drive-letter paths such as C:\... pass; relative or UNC paths fail before any
            // resolution.
            if (string.IsNullOrEmpty(explicitClientRoot) || !System.Text.RegularExpressions.Regex.IsMatch(explicitClientRoot, @"\A[A-Za-z]:[\\/]")) throw new InvalidOperationException("SAMPLE_PATH_REQUIRED");
            pinBoundary = Path.GetFullPath(prototypeRoot).TrimEnd('\\', '/');
            string expectedParent = Path.GetFullPath(Path.Combine(prototypeRoot, "samples", "install"));
            ClientRoot = Path.GetFullPath(explicitClientRoot).TrimEnd('\\', '/'); LabRoot = Path.GetDirectoryName(ClientRoot);
            // The raw component count must equal the normalized one below, so inputs that
            // GetFullPath reshapes are refused. Example: "C:\p\samples\install\lab1\client\"
            // splits into 7 parts, while the trimmed ClientRoot has 6, so it is rejected.
            int componentCount = explicitClientRoot.Replace('/', '\\').Split('\\').Length;
            // Requires prototypeRoot\samples\install\<lab>\client exactly, with a lab name of 1 to
            // 72 letters, digits or hyphens, "client" in lowercase, and no ".", ".." or component
            // ending in a dot or space.
            if (!string.Equals(Path.GetDirectoryName(LabRoot), expectedParent, StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(Path.GetFileName(LabRoot), @"\A[a-zA-Z0-9-]{1,72}\z") || !string.Equals(Path.GetFileName(ClientRoot), "client", System.StringComparison.Ordinal) || componentCount != ClientRoot.Split('\\').Length || Array.Exists(explicitClientRoot.Replace('/', '\\').Split('\\'), delegate(string component) { return component == "." || component == ".." || component.EndsWith(".") || component.EndsWith(" "); })) throw new InvalidOperationException("OUTSIDE_CONTROLLED_SAMPLE");
            BackupRoot = Path.Combine(LabRoot, "backup-store");
            StateRoot = Path.Combine(LabRoot, "font-update");
            CacheRoot = Path.GetFullPath(Path.Combine(prototypeRoot, "runtime-data", "localization", "cache", "v1"));
            // EFGame must already exist; its chain pins the lab folder, so the later backup and
            // state folders are created inside a pinned parent.
            try { PinAncestors(Path.Combine(ClientRoot, "EFGame")); PinAncestors(CacheRoot); CreatePinned(BackupRoot); CreatePinned(StateRoot); Validate(); }
            catch { Dispose(); throw; }
        }
        internal void Validate()
        {
            // Pins stop at the boundary, so the boundary and everything above it are rechecked
            // here.
            RejectReparseAncestors(pinBoundary);
            foreach (string path in pins.Keys)
            {
                if (!Directory.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("SAMPLE_PATH_CHANGED");
            }
        }
        private void CreatePinned(string path)
        {
            RejectReparseAncestors(path);
            Directory.CreateDirectory(path);
            PinAncestors(path);
        }
        internal static void RejectReparseAncestors(string path)
        {
            // Walks up to the drive root; missing folders are skipped, so paths not yet created
            // can be checked.
            for (DirectoryInfo current = new DirectoryInfo(Path.GetFullPath(path)); current != null; current = current.Parent)
            {
                try
                {
                    if ((File.GetAttributes(current.FullName) & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("SAMPLE_REPARSE_REJECTED: " + current.FullName);
                }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
            }
        }
        private void PinAncestors(string path)
        {
            RejectReparseAncestors(path);
            // Keep every existing ancestor open until Dispose, so the lab root
            // and client cannot be swapped after containment validation.
            for (DirectoryInfo item = new DirectoryInfo(path); item != null; item = item.Parent)
            {
                // An already-pinned folder is passed over and the walk continues, so a chain whose
                // lower part is pinned still reaches the boundary.
                if (pins.ContainsKey(item.FullName))
                {
                    if (string.Equals(item.FullName, pinBoundary, StringComparison.OrdinalIgnoreCase)) return;
                    continue;
                }
                // Every folder up to the boundary must already exist.
                if (!item.Exists) throw new DirectoryNotFoundException("Explicit sample/cache directory missing: " + item.FullName);

                SafeFileHandle h = CreateFile(item.FullName, 0x80, 3, IntPtr.Zero, 3, 0x02000000 | 0x00200000, IntPtr.Zero);
                // The invalid handle is disposed before throwing and never enters pins.
                if (h.IsInvalid) { h.Dispose(); throw new IOException("Cannot pin controlled directory: " + item.FullName); }
                pins.Add(item.FullName, h);
                // If the path is not under the boundary, this never matches and every ancestor up
                // to the drive root is pinned.
                if (string.Equals(item.FullName, pinBoundary, StringComparison.OrdinalIgnoreCase)) return;
            }
        }
        /// <summary>
        /// Clearing the dictionary makes a second call a no-op.
        /// </summary>
        public void Dispose() { foreach (SafeFileHandle h in pins.Values) h.Dispose(); pins.Clear(); }
    }
    internal sealed class SampleInstallSnapshot
    {
        public int revision, activityOrder;
        public bool realGame, enabled, active, awaitingConfirmation, backupAvailable, currentReadable;
        public long currentBytes, targetBytes, backupBytes;
        public string phase = "Disabled", kind = "", operationId = "", sourceDownloadId = "", confirmationToken = "", clientRoot = "", message = "安装接入验证中，暂未开放。",
            language = "", version = "", displayVersion = "", targetSha256 = "", currentSha256 = "", currentLanguage = "", currentVersion = "",
            backupSha256 = "", backupPath = "", backupReason = "", outcome = "";
        /// <summary>
        /// Fields are only value types and strings, so this shallow copy is independent of the
        /// original.
        /// </summary>
        internal SampleInstallSnapshot Copy() { return (SampleInstallSnapshot)MemberwiseClone(); }
    }
}
