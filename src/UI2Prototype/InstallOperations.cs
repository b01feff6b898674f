/*
 * Routes install requests to either a sample-mode service or a real-install service, and checks a
 * real game folder before an install may go ahead. InstallOperations picks exactly one backend in
 * its constructor, forwards every call to it, and stamps each snapshot it passes on with an
 * activity order tied to the current operation id. RealInstallScope resolves and checks the chosen
 * folder, and Pin holds open directory handles up the tree until Dispose. RealInstallFacts.Read
 * inspects journal, ledger, backup, leftover and state files and returns digests describing them.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Bribetro.LostArkManager.Install;
using Bribetro.LostArkManager.FontUpdate;
namespace Bribetro.UI2Prototype
{
    /// <summary>
    /// Holds the inputs of one install request; every field is set once in the constructor.
    /// </summary>
    internal sealed class FrozenInstallInput
    {
        internal readonly Bribetro.LostArkManager.FontUpdate.FontUpdateDownloadSelection Selection;
        internal readonly string CacheRoot, OperationId;
        internal readonly int Generation;
        internal readonly string[] History;
        internal FrozenInstallInput(Bribetro.LostArkManager.FontUpdate.FontUpdateDownloadSelection selection, string cacheRoot, string operationId, int generation, string[] history)
        {
            Selection = selection; CacheRoot = cacheRoot; OperationId = operationId; Generation = generation;
            // Copies the array so later edits to the caller's array do not show here; history must
            // not be null or this line throws.
            History = (string[])history.Clone();
        }
        /// <summary>
        /// Builds the spec for the given client root from the selection, then replaces its cache
        /// root with the one captured here.
        /// </summary>
        internal Bribetro.LostArkManager.Install.FontInstallSpec Spec(string clientRoot)
        {
            Bribetro.LostArkManager.Install.FontInstallSpec spec = Selection.CreateFontInstallSpec(clientRoot);
            spec.CacheRoot = CacheRoot; return spec;
        }
    }
    /// <summary>
    /// Facade over exactly one install backend, chosen in the constructor; every member below
    /// forwards to whichever of real or sample is set.
    /// </summary>
    internal sealed class InstallOperations : IDisposable
    {
        private readonly SampleInstallService sample;
        private readonly RealInstallService real;
        private int activityOrder;
        /// <summary>
        /// Tags a snapshot with an activity order. A non-empty operation id that differs from the
        /// last one seen takes a fresh value from TaskActivity.Next(); an empty or repeated id
        /// keeps the current order, so ids a, a, b give orders n, n, m. The lock keeps id and order
        /// updated together when events and Snapshot calls overlap.
        /// </summary>
        private SampleInstallSnapshot Stamp(SampleInstallSnapshot s)
        {
            lock (this) { if (!string.IsNullOrEmpty(s.operationId) && s.operationId != operationId) { operationId = s.operationId; activityOrder = TaskActivity.Next(); } s.activityOrder = activityOrder; return s; }
        }
        internal readonly bool SampleMode;
        internal event Action<SampleInstallSnapshot> Changed;
        private string operationId = "";
        internal InstallOperations(string root, string explicitSample, LocalizationDownloadService downloads, Func<InstallClientSelection> selected, bool realEnabled)
        {
            // Sample mode means a sample path was passed; when real installs are disabled the
            // sample service is used as well, but SampleMode stays false.
            SampleMode = explicitSample != null;
            if (SampleMode || !realEnabled)
            {
                sample = new SampleInstallService(root, explicitSample, downloads);
                sample.Changed += Emit;
            }
            else
            {
                real = new RealInstallService(root, downloads, selected);
                real.Changed += Emit;
            }
        }
        /// <summary>
        /// Copies the event to a local before the null check so a handler removed on another thread
        /// cannot cause a null call.
        /// </summary>
        private void Emit(SampleInstallSnapshot s) { var h = Changed; if (h != null) h(Stamp(s)); }
        /// <summary>
        /// A real backend always counts as enabled; otherwise the sample service decides.
        /// </summary>
        internal bool Enabled { get { return real != null || sample.Enabled; } }
        internal bool Busy { get { return real != null ? real.Busy : sample.Busy; } }
        /// <summary>
        /// Snapshots read on demand get the same stamp as those raised through Changed.
        /// </summary>
        internal SampleInstallSnapshot Snapshot() { return Stamp(real != null ? real.Snapshot() : sample.Snapshot()); }
        internal void Refresh() { if (real != null) real.Refresh(); else sample.Refresh(); }
        internal void Prepare(string kind, string download, string session)
        {
            if (real != null) real.Prepare(kind, download, session); else sample.Prepare(kind, download, session);
        }
        internal void Confirm(string token, string session) { if (real != null) real.Confirm(token, session); else sample.Confirm(token, session); }
        internal void Decline(string token, string session) { if (real != null) real.Decline(token, session); else sample.Decline(token, session); }
        internal void InvalidateSession() { if (real != null) real.InvalidateSession(); else sample.InvalidateSession(); }
        internal Task StopForCloseAsync() { return real != null ? real.StopForCloseAsync() : sample.StopForCloseAsync(); }
        public void Dispose() { if (real != null) real.Dispose(); else sample.Dispose(); }
    }
    internal sealed class RealInstallFacts
    {
        internal FileDigest Live;
        internal FontBackupSlot Backup;
        internal string Stamp;
        /// <summary>
        /// Reports whether a path exists, after rejecting reparse-point ancestors. An existing
        /// entry that is itself a reparse point, or is a file where a directory was expected or the
        /// reverse, throws IOException; a missing file or directory gives false.
        /// </summary>
        internal static bool Exists(string path, bool directory)
        {
            SampleInstallScope.RejectReparseAncestors(path);
            try
            { System.IO.FileAttributes a = System.IO.File.GetAttributes(path); if ((a & System.IO.FileAttributes.ReparsePoint) != 0 || (((a & System.IO.FileAttributes.Directory) != 0) != directory)) throw new System.IO.IOException("不安全的事务路径：" + path); return true; }
            catch (System.IO.FileNotFoundException) { return false; }
            catch (System.IO.DirectoryNotFoundException) { return false; }
        }
        internal static FontUpdateClientState ReadInstalled(FileFontUpdateStateStore store)
        {
            string statePath = store.StatePathForTest;
            // If the state file exists, opens it read-only and checks the open handle before the
            // store loads it.
            if (Exists(statePath, false)) using (var stream = new System.IO.FileStream(statePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) NativeFileSafety.ValidateOpenFile(stream, statePath, "既有安装状态");
            var state = store.Load();
            // A state the store had to ignore as corrupt stops the install instead of being
            // treated as empty.
            if (state.IgnoredCorruptState) throw new System.IO.InvalidDataException("既有安装记录无法验证，未维护或重建。");
            return state;
        }
        /// <summary>
        /// Gathers everything an install depends on, throwing on any unfinished, older, leftover or
        /// malformed record; underLock true skips checking the lock file.
        /// </summary>
        internal static RealInstallFacts Read(FontInstallPathPolicy policy, FontInstallPaths paths, FileFontUpdateStateStore store, bool underLock = false)
        {
            if (!underLock && Exists(paths.LockPath, false)) using (var stream = new System.IO.FileStream(paths.LockPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) NativeFileSafety.ValidateOpenFile(stream, paths.LockPath, "既有事务锁");
            bool stateExists = Exists(paths.StateDirectory, true);
            // Results are discarded: these calls only throw when a path is a reparse point or a
            // directory.
            foreach (var p in new string[] { paths.JournalPath, paths.PreviousJournalPath, paths.WrittenLedgerPath, paths.BackupPayloadPath, paths.BackupSidecarPath }) Exists(p, false);
            if (stateExists)
            {
                var journal = new FontInstallJournalStore(policy).Read(paths);
                // An unstable journal marks an unfinished transaction; nothing here resumes it.
                if (journal != null && !journal.IsStable) throw new System.InvalidOperationException("存在未完成字体事务，请先在原 Manager 中处理；此处不会自动恢复。");
                // With no current journal, a previous journal or a state.v1 or state.v2 file means
                // older records, which are not migrated.
                if (journal == null && (System.IO.File.Exists(paths.PreviousJournalPath) || System.IO.File.Exists(System.IO.Path.Combine(paths.StateDirectory, "state.v1")) || System.IO.File.Exists(System.IO.Path.Combine(paths.StateDirectory, "state.v2")))) throw new System.InvalidOperationException("仅有旧版或不完整事务记录，请先由原 Manager 确认；不会自动迁移。");
                // Temporary files matching these patterns are leftovers; they are reported, never
                // deleted.
                foreach (var pattern in new string[] { "backup.lpk.tmp.*", "backup.json.tmp.*", "written.v1.tmp.*" }) if (System.IO.Directory.GetFileSystemEntries(paths.StateDirectory, pattern).Length != 0) throw new System.InvalidOperationException("检测到备份或记录临时残留，未清理。");
                if (System.IO.File.Exists(paths.WrittenLedgerPath))
                {
                    string[] lines;
                    using (var stream = new System.IO.FileStream(paths.WrittenLedgerPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    {
                        NativeFileSafety.ValidateOpenFile(stream, paths.WrittenLedgerPath, "安装历史记录");
                        // Ledger files above 65536 bytes are refused before reading.
                        if (stream.Length > 65536) throw new System.IO.InvalidDataException("安装历史记录过大，未重建。");
                        // The encoding throws on invalid UTF-8 instead of substituting characters.
                        using (var reader = new System.IO.StreamReader(stream, new System.Text.UTF8Encoding(false, true))) lines = reader.ReadToEnd().Split('\n');
                    }
                    if (lines.Length == 0 || lines[0] != "BRIBETRO-FONT-WRITTEN-V1" || System.Linq.Enumerable.Any(System.Linq.Enumerable.Skip(lines, 1), x => x.Length != 0 && !System.Text.RegularExpressions.Regex.IsMatch(x, "\\A[A-F0-9]{64}\\z"))) throw new System.IO.InvalidDataException("安装历史记录异常，未重建。");
                    // The ledger store reads the file again; only its exceptions matter, since the
                    // result is not kept.
                    new FontWrittenLedger(policy).Read(paths);
                }
            }
            // Any .bribetro-font-* entry in the game folder counts as an unhandled transaction
            // leftover.
            if (System.IO.Directory.GetFileSystemEntries(paths.TargetDirectory, ".bribetro-font-*").Length != 0) throw new System.InvalidOperationException("游戏目录有未处理事务残留，未清理或恢复。");
            // Called for its checks; the loaded state is not kept.
            ReadInstalled(store);
            // Live is null when the target font file does not exist.
            FileDigest live = Exists(paths.TargetPath, false) ? FontFileDigest.Of(policy, paths.TargetPath, "当前 font.lpk") : null;
            FontBackupSlot backup = new FontBackupStore(policy).Read(paths);
            if (backup.Present && !backup.Available) throw new System.InvalidOperationException("既有安装前备份异常：" + backup.UnavailableReason + "；未覆盖或修复。");
            // One part per record file, its SHA-256 or absent, joined with |, for example
            // absent|absent|hash|absent|absent|hash, so adding, removing or changing any of these
            // six files changes the stamp.
            string stamp = string.Join("|", new string[] { paths.JournalPath, paths.PreviousJournalPath, paths.WrittenLedgerPath, paths.BackupPayloadPath, paths.BackupSidecarPath, store.StatePathForTest }.Select(p => Exists(p, false) ? FontFileDigest.Of(policy, p, "确认绑定记录").Sha256 : "absent"));
            return new RealInstallFacts { Live = live, Backup = backup, Stamp = stamp };
        }
    }
    /// <summary>
    /// Game folder chosen by the user, with a generation number that Validate compares to detect a
    /// newer choice.
    /// </summary>
    internal sealed class InstallClientSelection
    {
        internal readonly string Root; internal readonly int Generation;
        internal InstallClientSelection(string root, int generation) { Root = root; Generation = generation; }
    }
    internal sealed class RealInstallScope : IDisposable
    {
        internal readonly InstallClientSelection Selection;
        internal readonly FontInstallPathPolicy Policy;
        internal readonly FontInstallPaths Paths;
        internal readonly Bribetro.LostArkManager.FontUpdate.FileFontUpdateStateStore Store;
        internal readonly string CacheRoot;
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint mode, uint flags, IntPtr template);
        /// <summary>
        /// Directory handles opened by Pin and kept open until Dispose.
        /// </summary>
        private readonly System.Collections.Generic.List<Microsoft.Win32.SafeHandles.SafeFileHandle> pins = new System.Collections.Generic.List<Microsoft.Win32.SafeHandles.SafeFileHandle>();
        /// <summary>
        /// Resolves paths for the chosen game folder and refuses a folder that lacks the game
        /// executable under Binaries\Win64 or whose resolved root differs from the selection.
        /// </summary>
        private RealInstallScope(string prototypeRoot, InstallClientSelection selected, string backupRoot, Bribetro.LostArkManager.FontUpdate.FileFontUpdateStateStore store)
        {
            if (selected == null || string.IsNullOrEmpty(selected.Root)) throw new InvalidOperationException("GAME_DIRECTORY_REQUIRED");
            Selection = selected; Store = store;
            // The cache always sits under the prototype root at
            // runtime-data/localization/cache/v1.
            CacheRoot = System.IO.Path.GetFullPath(System.IO.Path.Combine(prototypeRoot, "runtime-data", "localization", "cache", "v1"));
            Policy = new FontInstallPathPolicy(backupRoot, null); Paths = Policy.ResolveClientReadOnly(selected.Root);
            if (!RealInstallFacts.Exists(System.IO.Path.Combine(Paths.ClientRoot, "Binaries", "Win64", "LOSTARK.exe"), false)) throw new InvalidOperationException("所选目录缺少游戏布局标识。");
            // The comparison ignores case, so a root differing only in letter case passes, while
            // any other change made by resolving is refused.
            if (!string.Equals(Paths.ClientRoot, selected.Root, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("GAME_DIRECTORY_CHANGED");
        }
        internal static RealInstallScope Production(string root, InstallClientSelection selected) { return new RealInstallScope(root, selected, FontInstallPathPolicy.GetDefaultBackupRoot(), Bribetro.LostArkManager.FontUpdate.FileFontUpdateStateStore.CreateProduction()); }
        /// <summary>
        /// Test scope: the sample is validated first, the selected root must equal the sample's
        /// client root exactly, and the sample's backup and state roots replace the production
        /// ones.
        /// </summary>
        internal static RealInstallScope Fixture(string root, InstallClientSelection selected, SampleInstallScope sample) { sample.Validate(); if (selected == null || selected.Root != sample.ClientRoot) throw new InvalidOperationException("OUTSIDE_CONTROLLED_SAMPLE"); return new RealInstallScope(root, selected, sample.BackupRoot, Bribetro.LostArkManager.FontUpdate.FileFontUpdateStateStore.CreateForTest(sample.StateRoot)); }
        /// <summary>
        /// Holds open handles on the target, state, store and cache directories and their existing
        /// parents. For each entry in dirs it walks upward, pinning every existing directory, and
        /// stops after pinning the matching stop directory or any directory not under it; for
        /// target C:\G\A\B with client root C:\G it pins B, A and G. Missing directories are
        /// skipped. Any failure closes all handles taken so far and rethrows.
        /// </summary>
        internal void Pin()
        {
            try
            {
                string[] dirs = new string[] { Paths.TargetDirectory, Paths.StateDirectory, System.IO.Path.GetDirectoryName(Store.StatePathForTest), CacheRoot };
                string[] stop = new string[] { Paths.ClientRoot, Paths.BackupRoot, System.IO.Path.GetDirectoryName(Store.StatePathForTest), CacheRoot };
                for (int i = 0; i < dirs.Length; i++)
                {
                    SampleInstallScope.RejectReparseAncestors(dirs[i]);
                    for (var d = new System.IO.DirectoryInfo(dirs[i]); d != null; d = d.Parent)
                        if (RealInstallFacts.Exists(d.FullName, true))
                    {
                        var h = CreateFile(d.FullName, 0x0080u, 0x3u, IntPtr.Zero, 0x3u, 0x02200000u, IntPtr.Zero);
                        // An invalid handle is closed before throwing so it is not left in neither
                        // list nor scope.
                        if (h.IsInvalid) { h.Dispose(); throw new System.IO.IOException("无法固定确认目录：" + d.FullName); }
                        pins.Add(h); if (string.Equals(d.FullName, stop[i], StringComparison.OrdinalIgnoreCase) || !d.FullName.StartsWith(stop[i] + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) break;
                    }
                }
            }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// Checks that the confirmation matches the selection this scope was built for, with exact
        /// root and generation, then repeats the reparse checks and path resolution so changes made
        /// since construction throw.
        /// </summary>
        internal void Validate(InstallClientSelection selected)
        {
            if (selected == null || selected.Generation != Selection.Generation || selected.Root != Selection.Root) throw new InvalidOperationException("STALE_INSTALL_CONFIRMATION");
            SampleInstallScope.RejectReparseAncestors(Paths.ClientRoot); SampleInstallScope.RejectReparseAncestors(Paths.StateDirectory);
            Policy.ResolveClientReadOnly(Selection.Root);
        }
        /// <summary>
        /// Clears the list after closing so a second Dispose closes nothing twice.
        /// </summary>
        public void Dispose() { foreach (var h in pins) h.Dispose(); pins.Clear(); }
    }
}
