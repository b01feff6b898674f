/*
 * Holds the folders and locks that one voice operation works in, plus a record of preparation
 * progress. A scope covers either a sample tree or a real game folder. Open must run first: for a
 * real folder it takes a session-wide named mutex, validates the layout and keeps directory
 * handles open until Dispose. Validate, AcquireWrite and Fingerprint recheck the folders before
 * later steps, and Fingerprint condenses state and touched game files into one comparable string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Bribetro.LostArkManager;
using Bribetro.LostArkManager.Catalog;
using Bribetro.LostArkManager.FontUpdate;
using Bribetro.LostArkManager.VoiceInstall;
using Bribetro.LostArkManager.VoiceUpdate;
namespace Bribetro.UI2Prototype
{
    sealed class VoiceOperationScope : IDisposable
    {
        sealed class EmptyLease : IDisposable { public void Dispose() { } }
        internal readonly InstallClientSelection Selection; internal readonly VoiceRecoveryPaths Paths; internal readonly string CacheRoot;
        internal string ClientRoot { get { return Paths.ClientRoot; } }
        internal string StateRoot { get { return Paths.StateRoot; } }
        readonly VoiceSampleScope sample; readonly bool realLifetime;
        Mutex managerMutex;
        string managerMutexName = "Local\\BRIBETRO.LostArkManager.V6.Phase2d";
        readonly List<Microsoft.Win32.SafeHandles.SafeFileHandle> pins = new List<Microsoft.Win32.SafeHandles.SafeFileHandle>();
        [DllImport("kernel32.dll", EntryPoint="CreateFileW", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint mode, uint flags, IntPtr template);
        VoiceOperationScope(InstallClientSelection selected, VoiceRecoveryPaths paths, string cache, VoiceSampleScope boundedSample, bool realLifetime = false)
        { Selection = selected; Paths = paths; CacheRoot = cache; this.sample = boundedSample; this.realLifetime = realLifetime; }
        internal static VoiceOperationScope ForSample(VoiceSampleScope sample)
        {
            return new VoiceOperationScope(new InstallClientSelection(sample.ClientRoot, 1), sample.Paths, sample.CacheRoot, sample);
        }
        internal static VoiceOperationScope ForReal(string prototypeRoot, InstallClientSelection selected)
        {
            if (selected == null) throw new InvalidOperationException("VOICE_DIRECTORY_REQUIRED");
            var paths = VoiceRecoveryPaths.ForClient(selected.Root);
            // The paths are derived from the selected root and must resolve back to it, ignoring
            // case; otherwise the selection is refused.
            if (!string.Equals(paths.ClientRoot, selected.Root, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("VOICE_DIRECTORY_CHANGED");
            // The trailing separator makes the prefix test match only the samples folder and its
            // contents, not a sibling such as samples2.
            string samples = Path.GetFullPath(Path.Combine(prototypeRoot, "samples")) + Path.DirectorySeparatorChar;
            if (paths.ClientRoot.StartsWith(samples, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("SAMPLE_MODE_REQUIRED");
            return new VoiceOperationScope(selected, paths,
                Path.Combine(prototypeRoot, "runtime-data", "voice", "cache", "v1"), null, true);
        }
        internal void Open()
        {
            // If any step fails part-way, the catch disposes whatever was already taken before
            // rethrowing, so no handle or mutex is left behind. The mutex is requested already
            // owned; if the name existed, this copy drops its handle and fails.
            try
            {
                if (realLifetime)
                {
                    bool createdNew;
                    managerMutex = new Mutex(true, managerMutexName, out createdNew);
                    if (!createdNew) { managerMutex.Dispose(); managerMutex = null; throw new IOException("MANAGER_INSTANCE_CONFLICT"); }
                }
                Validate(true);
                if (realLifetime) { PinAncestors(Paths.RussianRoot, ClientRoot); PinAncestors(Paths.BackupRoot, StateRoot); PinAncestors(CacheRoot, CacheRoot); }
            }
            catch { Dispose(); throw; }
        }
        internal void Validate(bool includeCache = true)
        {
            if (sample != null) { sample.Validate(includeCache); return; }
            // A real scope checks every root for reparse ancestors. It then requires the client
            // folder with the game executable, the parent of RussianRoot, and every state file.
            foreach (string path in new[] { ClientRoot, Paths.RussianRoot, StateRoot, Paths.BackupRoot, CacheRoot }) SampleInstallScope.RejectReparseAncestors(path);
            ReadOnlyStateReader.RequireDirectory(ClientRoot); ReadOnlyStateReader.RequireFile(Path.Combine(ClientRoot, "Binaries", "Win64", "LOSTARK.exe"));
            ReadOnlyStateReader.RequireDirectory(Path.GetDirectoryName(Paths.RussianRoot));
            foreach (var path in StateFiles()) ReadOnlyStateReader.RequireFile(path);
        }
        internal IDisposable AcquireWrite()
        {
            Validate();
            // A real scope already holds its mutex and pins from Open, so its lease does nothing.
            // A sample scope takes its own operation lease.
            return realLifetime ? (IDisposable)new EmptyLease() : sample.AcquireOperation();
        }
        internal System.Collections.Generic.IEnumerable<string> StateFiles()
        {
            // Walks the state tree depth first without recursion and yields lazily. Each directory
            // gets its reparse check just before it is listed, and a folder that is missing is
            // skipped.
            var pending = new Stack<string>();
            pending.Push(StateRoot);
            while (pending.Count > 0)
            {
                string directory = pending.Pop();
                SampleInstallScope.RejectReparseAncestors(directory);
                if (!Directory.Exists(directory)) continue;
                foreach (var file in Directory.GetFiles(directory)) yield return file;
                foreach (var child in Directory.GetDirectories(directory)) pending.Push(child);
            }
        }
        internal string Fingerprint(VoiceManifestV2 manifest)
        {
            Validate(false);
            var recoveryStore=new VoiceRecoveryStore(Paths,false);
            // Live files are those named by recovery sidecars plus the manifest's files, merged
            // ignoring case; a null manifest adds none.
            var liveRelative=recoveryStore.EnumerateSidecars().Select(x=>x.RelativePath)
                .Concat(manifest==null?new string[0]:manifest.Files.Select(x=>x.RelativePath)).Distinct(StringComparer.OrdinalIgnoreCase);
            // The scan cache is left out, and the ordinal sort makes the same file set always give
            // the same string.
            var files=StateFiles().Where(p=>!string.Equals(p,Paths.ScanCachePath,StringComparison.OrdinalIgnoreCase))
                .Concat(liveRelative.Select(Paths.LivePathFor)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p=>p,StringComparer.Ordinal);
            return string.Join("\n", files.Select(Stamp));
        }
        static string Stamp(string p)
        {
            // Each entry is path, length, last-write ticks and SHA-256. A missing file becomes
            // path|missing, so a file appearing or vanishing also changes the fingerprint.
            try { ReadOnlyStateReader.RequireFile(p); using (var s = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read)) return p + "|" + s.Length + "|" + new FileInfo(p).LastWriteTimeUtc.Ticks + "|" + VoiceFileDigest.Sha256Of(p); }
            catch (FileNotFoundException) { return p + "|missing"; } catch (DirectoryNotFoundException) { return p + "|missing"; }
        }
        void PinAncestors(string leaf, string boundary)
        {
            SampleInstallScope.RejectReparseAncestors(leaf);
            for (var d = new DirectoryInfo(leaf); d != null; d = d.Parent)
            {
                if (!Directory.Exists(d.FullName)) continue;
                // Opens an existing directory with attribute access and read and write sharing but
                // no delete sharing. While the handle lives, others cannot delete or rename the
                // folder. Backup semantics allow a directory handle.
                var h = CreateFile(d.FullName, 0x80, 3, IntPtr.Zero, 3, 0x02000000 | 0x00200000, IntPtr.Zero);
                if (h.IsInvalid) { int code = Marshal.GetLastWin32Error(); h.Dispose(); throw new IOException("VOICE_DIRECTORY_PIN_FAILED: " + d.FullName + " (" + code + ")"); }
                pins.Add(h);
                // Pinning climbs from the leaf and stops at the boundary or on leaving its
                // subtree; with the leaf as its own boundary, as for the cache, only the leaf is
                // pinned.
                if (string.Equals(d.FullName, boundary, StringComparison.OrdinalIgnoreCase)) break;
                if (!d.FullName.StartsWith(boundary + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) break;
            }
        }
        public void Dispose()
        {
            // Clearing the list and nulling the mutex make a second Dispose do nothing.
            foreach (var p in pins) p.Dispose();
            pins.Clear();
            if (managerMutex != null) { managerMutex.ReleaseMutex(); managerMutex.Dispose(); managerMutex = null; }
        }
    }
    sealed class VoicePreparationSnapshot
    {
        public int revision, activityOrder, checkGeneration, directoryGeneration; public string clientRoot = ""; public string checkStatus = "NotChecked", checkMessage = "尚未检查语音更新。", checkedAtUtc = "", version = "", displayVersion = "", manifestSha256 = "", issuedAtUtc = "", diagnostic = "";
        /// <summary>
        /// The five file counts are nullable, unlike the other numbers, so they can stay unset.
        /// </summary>
        public long manifestOrdinal, manifestBytes; public int? totalFiles, matchedFiles, missingFiles, differentFiles, conflictFiles; public string operationId = "", phase = "Idle", message = "", currentFile = ""; public int planFiles, queueIndex, cachedFiles; public long totalBytes, completedBytes, bytesPerSecond;
        public string cacheRoot = ""; public VoiceDiskFact[] disk = new VoiceDiskFact[0]; public bool active, canPause, canResume, canCancel, canDownload;
        /// <summary>
        /// MemberwiseClone is shallow, so a copy shares the disk array with its source.
        /// </summary>
        internal VoicePreparationSnapshot Copy() { return (VoicePreparationSnapshot)MemberwiseClone(); }
    }
}
