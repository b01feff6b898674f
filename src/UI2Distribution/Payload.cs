/*
 * Unpacks a file set described by an embedded JSON index into a package directory named after that
 * index, holds those files open so they cannot change, shows a three-step window during a
 * self-update, and keeps the application to one running instance. Prepare checks the index, takes
 * a cross-process named mutex, extracts the embedded zip into a uniquely named staging folder,
 * verifies it, moves it into place, and then verifies the final folder again. Handles opened by
 * EnsureDirectory and Verify are kept in the instance until Dispose. OpenPinned and CommitStaging
 * retry a few Win32 errors and record each retry in a shared static list. UpdateProgressWindow
 * runs caller work on a background thread while its form pumps messages, and SingleInstance owns a
 * session-local mutex and can find another process's window by its title.
 */
using Bribetro.LostArkManager.Update;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ComTypes = System.Runtime.InteropServices.ComTypes;
using FileAccess = System.IO.FileAccess;
using FileAttributes = System.IO.FileAttributes;
using FileMode = System.IO.FileMode;
using FileShare = System.IO.FileShare;

namespace Bribetro.UI2Distribution
{
    /// <summary>
    /// An instance owns the handles it has opened, so the package stays pinned for as long as it is
    /// not disposed.
    /// </summary>
    sealed class Payload : IDisposable
    {
        /// <summary>
        /// The retry log is static and is shared by every Payload, so all access goes through the
        /// same lock.
        /// </summary>
        internal static void ResetPinRetries() { lock (pinRetries) { pinRetries.Clear(); } }
        /// <summary>
        /// Returns a copy, so callers can read it while other threads keep adding retries.
        /// </summary>
        internal static string[] PinRetries() { lock (pinRetries) { return pinRetries.ToArray(); } }
        static readonly List<string> pinRetries = new List<string>();
        /// <summary>
        /// Each record has the form "path|attempt|error", for example "C:\r\packages|1|32".
        /// </summary>
        static void AddPinRetry(string path, int attempt, int win32Error) { lock (pinRetries) { pinRetries.Add(path + "|" + attempt + "|" + win32Error); } }
        static readonly int[] TransientPinErrors = { 5, 32, 33 };
        const int MaximumPinAttempts = 3;

        /// <summary>
        /// Id is the SHA-256 hex of the index bytes, DirectoryPath is packages\Id under the root,
        /// and DataRoot is shared-v1 beside packages, which does not depend on Id.
        /// </summary>
        internal readonly string Id, DirectoryPath, DataRoot;
        readonly List<IDisposable> pins = new List<IDisposable>();
        /// <summary>
        /// Full paths already pinned by EnsureDirectory; the comparison ignores case so that two
        /// spellings of one directory are opened only once.
        /// </summary>
        readonly HashSet<string> directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private Payload(string id, string directory, string data) { Id = id; DirectoryPath = directory; DataRoot = data; }
        internal static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(bytes)); }
        internal static string PackagesRoot(string candidateRoot) { return Path.Combine(Path.GetFullPath(candidateRoot), "packages"); }
        /// <summary>
        /// Upper-casing before hashing gives paths that differ only in case the same mutex name,
        /// and the hex hash keeps the name free of path separators.
        /// </summary>
        internal static string LockName(string packages) { return "Local\\BRIBETRO.UI2.Payload." + Hash(Encoding.UTF8.GetBytes(packages.ToUpperInvariant())); }
        static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Loads a whole manifest resource into memory and rejects one that is absent or larger
        /// than 268435456 bytes.
        /// </summary>
        static byte[] Resource(Assembly source, string name)
        {
            using (var s = source.GetManifestResourceStream(name))
                if (s == null || s.Length > 268435456)
                    throw new InvalidDataException("Missing or oversized embedded resource: " + name);
                else
                    using (var memory = new MemoryStream())
                    {
                        s.CopyTo(memory);
                        return memory.ToArray();
                    }
        }
        /// <summary>
        /// Accepts only relative paths made of letters, digits, "_", "." and "-" with single "/"
        /// separators, so "Web/index.html" passes while "C:/x", "a\b", "Web/../x", "aux.txt" and
        /// "name." are all rejected.
        /// </summary>
        internal static void ValidateRelative(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length > 180 ||
                !Regex.IsMatch(path, @"\A[A-Za-z0-9_.-]+(/[A-Za-z0-9_.-]+)*\z"))
                throw new InvalidDataException("Invalid payload path");
            foreach (var part in path.Split('/'))
                if (part == "." || part == ".." || part.EndsWith(".") ||
                    Regex.IsMatch(part, @"\A(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])($|\.)", RegexOptions.IgnoreCase))
                    throw new InvalidDataException("Reserved payload path");
        }
        /// <summary>
        /// All work on the packages folder happens under the named mutex; on any failure the partly
        /// built Payload is disposed so that its pins are released before the exception propagates.
        /// </summary>
        internal static Payload Prepare(Assembly source, string candidateRoot)
        {
            var indexJson = Resource(source, "UI2.PayloadIndex");
            var index = new JavaScriptSerializer { MaxJsonLength = 1048576 }.Deserialize<Index>(Encoding.UTF8.GetString(indexJson));
            // The index has to name exactly schema 1 and this version string, and must list
            // between 8 and 128 files.
            if (index == null || index.schema != 1 || index.version != "distribution-20260914" ||
                index.files == null || index.files.Length < 8 || index.files.Length > 128) throw new InvalidDataException("Unsupported payload identity");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
            foreach (var e in index.files)
            {
                ValidateRelative(e.path);
                // A path listed twice in different case fails here, because the seen set ignores
                // case.
                if (!seen.Add(e.path) || e.size < 0 || e.size > 268435456 || !Regex.IsMatch(e.sha256 ?? "", @"\A[0-9a-f]{64}\z"))
                    throw new InvalidDataException("Invalid payload index");
                total += e.size;
            }
            // Each size is capped, and so is the sum, which is why the total is kept in a long.
            if (total > 268435456 || !seen.Contains("UI2Host.exe") || !seen.Contains("UI2Host.exe.config") || !seen.Contains("Web/index.html"))
                throw new InvalidDataException("Incomplete payload index");
            // The package name is the hash of the raw index bytes, so changing any byte of the
            // index gives a different directory.
            string id = Hash(indexJson), root = Path.GetFullPath(candidateRoot), packages = Path.Combine(root, "packages"), directory = Path.Combine(packages, id);
            var prepared = new Payload(id, directory, Path.Combine(root, "shared-v1"));
            try
            {
                // The packages directory is created and pinned before the mutex is taken, because
                // the mutex name is derived from its path.
                prepared.EnsureDirectory(packages);
                using (var mutex = new Mutex(false, LockName(packages)))
                {
                    var owned = false;
                    try
                    {
                        // An abandoned mutex still passes ownership to this thread, so a crashed
                        // preparer does not block the next one.
                        try { owned = mutex.WaitOne(TimeSpan.FromSeconds(20)); } catch (AbandonedMutexException) { owned = true; }
                        if (!owned) throw new IOException("Another process is preparing application resources.");
                        // The check runs under the lock, so only one process extracts a given
                        // package; a directory that already exists is reused and checked again
                        // below.
                        if (!Exists(directory))
                        {
                            // A new GUID in the name keeps this staging folder apart from
                            // leftovers of earlier runs, which StagingLeftovers reports.
                            string partial = Path.Combine(packages, ".partial-" + id + "-" + Guid.NewGuid().ToString("N"));
                            var staging = new Payload(id, partial, Path.Combine(root, "shared-v1"));
                            try
                            {
                                staging.EnsureDirectory(partial);
                                using (var zipStream = new MemoryStream(Resource(source, "UI2.PayloadZip")))
                                using (var archive = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Read))
                                {
                                    // The entry count must match, each name must be unique and in
                                    // the index, and each length must match, so archive and index
                                    // correspond one to one.
                                    if (archive.Entries.Count != index.files.Length) throw new InvalidDataException("Archive/index mismatch");
                                    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                    foreach (var entry in archive.Entries)
                                    {
                                        ValidateRelative(entry.FullName); var expected = Array.Find(index.files, e => e.path == entry.FullName);
                                        if (expected == null || !names.Add(entry.FullName) || expected.size != entry.Length)
                                            throw new InvalidDataException("Unexpected archive entry");
                                        string rel = entry.FullName.Replace('/', Path.DirectorySeparatorChar), final = Path.Combine(partial, rel);
                                        staging.EnsureDirectory(Path.GetDirectoryName(final));
                                        using (var entryStream = entry.Open())
                                        using (var target = new FileStream(final, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                                        {
                                            CheckHandle(target.SafeFileHandle, final, false, 1);
                                            var buffer = new byte[65536]; long copied = 0; int read;
                                            // The copy is bounded by the size in the index, not by
                                            // what the entry reports, and it stops as soon as more
                                            // bytes arrive than expected.
                                            while ((read = entryStream.Read(buffer, 0, buffer.Length)) > 0) { copied += read; if (copied > expected.size) throw new InvalidDataException("Oversized archive entry"); target.Write(buffer, 0, read); }
                                            // Flush(true) pushes the data to disk before the
                                            // staging folder is hashed and moved.
                                            if (copied != expected.size) throw new InvalidDataException("Truncated archive entry"); target.Flush(true);
                                        }
                                    }
                                }
                                staging.Verify(index);
                            }
                            finally { staging.Dispose(); }
                            CommitStaging(partial, directory);
                        }
                        // Verify runs on the final folder whether it was just moved in or already
                        // existed, and its file streams stay open in prepared after the mutex is
                        // released.
                        prepared.Verify(index); prepared.EnsureDirectory(prepared.DataRoot);
                    }
                    finally { if (owned) mutex.ReleaseMutex(); }
                }
                return prepared;
            }
            catch { prepared.Dispose(); throw; }
        }
        /// <summary>
        /// GetAttributes covers both files and directories; only a missing path returns false, and
        /// other failures such as access denied propagate.
        /// </summary>
        private static bool Exists(string path) { try { File.GetAttributes(path); return true; } catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; } }
        /// <summary>
        /// Recurses up to the root first, so each ancestor is created and pinned before its child.
        /// </summary>
        private void EnsureDirectory(string path)
        {
            path = Path.GetFullPath(path); if (directories.Contains(path)) return;
            // The walk stops at the file-system root, where Mono on Linux would be left with "".
            string parent = path == Path.GetPathRoot(path) ? null : Path.GetDirectoryName(path.TrimEnd(Path.DirectorySeparatorChar));
            if (!string.IsNullOrEmpty(parent) && !string.Equals(parent, path, StringComparison.OrdinalIgnoreCase)) EnsureDirectory(parent);
            if (!Exists(path)) Directory.CreateDirectory(path);
            // The directory handle allows reading and writing by others but not deleting, so a
            // pinned folder cannot be removed or renamed while it is held.
            var pin = OpenPinned(path, 0x80, (uint)(FileShare.Read | FileShare.Write), 0x02000000 | 0x00200000, true);
            pins.Add(pin); directories.Add(path);
        }
        /// <summary>
        /// Requires the folder to contain exactly the indexed files and their ancestor directories,
        /// each with the indexed size and SHA-256.
        /// </summary>
        private void Verify(Index index)
        {
            EnsureDirectory(DirectoryPath);
            // The file set is case-sensitive, so a file whose on-disk name differs only in case
            // from its index path is rejected as unexpected.
            var expected = new HashSet<string>(index.files.Select(e => e.path), StringComparer.Ordinal);
            var allowedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { DirectoryPath };
            foreach (var entry in index.files)
            {
                string path = Path.Combine(DirectoryPath, entry.path.Replace('/', Path.DirectorySeparatorChar));
                // For "Web/index.html" this adds DirectoryPath\Web and then stops at
                // DirectoryPath.
                for (string parent = Path.GetDirectoryName(path); parent.StartsWith(DirectoryPath, StringComparison.OrdinalIgnoreCase); parent = Path.GetDirectoryName(parent)) { allowedDirectories.Add(parent); if (parent == DirectoryPath) break; }
            }
            var observed = new HashSet<string>(StringComparer.Ordinal);
            // A depth-first walk with a stack; every directory visited is pinned before it is
            // listed.
            for (var queue = new Stack<string>(new[] { DirectoryPath }); queue.Count > 0;)
            {
                string directory = queue.Pop(); EnsureDirectory(directory);
                foreach (var child in Directory.GetDirectories(directory))
                {
                    if (!allowedDirectories.Contains(child)) throw new InvalidDataException("Unexpected payload directory");
                    EnsureDirectory(child); queue.Push(child);
                }
                foreach (var file in Directory.GetFiles(directory))
                {
                    // With DirectoryPath "C:\r\packages\ab" and file
                    // "C:\r\packages\ab\Web\index.html" this yields "Web/index.html".
                    string relative = file.Substring(DirectoryPath.Length + 1).Replace('\\', '/');
                    if (!expected.Contains(relative) || !observed.Add(relative)) throw new InvalidDataException("Unexpected payload file");
                    var item = index.files.Single(x => x.path == relative);
                    var handle = OpenPinned(file, 0x80000000, (uint)FileShare.Read, 0x00200000, false);
                    // The stream goes into pins rather than a using block, so the file stays open
                    // with read-only sharing after it has been hashed.
                    var stream = new FileStream(handle, FileAccess.Read); pins.Add(stream);
                    using (var sha = SHA256.Create()) if (stream.Length != item.size || Hex(sha.ComputeHash(stream)) != item.sha256) throw new InvalidDataException("Payload identity mismatch: " + relative);
                }
            }
            if (!expected.SetEquals(observed)) throw new InvalidDataException("Payload resource missing; existing version was not modified.");
        }
        /// <summary>
        /// Opens an existing path and checks it with CheckHandle; a listed transient error is
        /// retried at most three times in total, with waits of 120 ms and then 360 ms.
        /// </summary>
        private static SafeFileHandle OpenPinned(string path, uint access, uint share, uint flags, bool directory)
        {
            const int OpenExisting = 3;
            for (int attempt = 1; ; attempt++)
            {
                SafeFileHandle handle = CreateFile(path, access, share, IntPtr.Zero, OpenExisting, flags, IntPtr.Zero);
                // The last error is read right away, before Dispose or any other call can
                // overwrite it.
                int error = Marshal.GetLastWin32Error();
                if (!handle.IsInvalid)
                    try { CheckHandle(handle, path, directory, attempt); return handle; } catch { handle.Dispose(); throw; }
                handle.Dispose();
                string message = "Cannot pin application resource (Win32 " + error + "): " + path;
                if (!IsTransientPinError(error))
                    throw new PayloadPinException(message, PayloadPinFailure.HandleUnavailable, error, path, null, attempt, directory, null);
                // On the third failure the result is TransientExhausted and no retry is recorded;
                // only attempts 1 and 2 are logged.
                if (attempt >= MaximumPinAttempts)
                    throw new PayloadPinException(message, PayloadPinFailure.TransientExhausted, error, path, null, attempt, directory, null);
                AddPinRetry(path, attempt, error);
                Thread.Sleep(attempt == 1 ? 120 : 360);
            }
        }
        static bool IsTransientPinError(int win32Error)
        {
            foreach (var transient in TransientPinErrors) if (transient == win32Error) return true;
            return false;
        }
        /// <summary>
        /// True for HRESULTs of the form 0x8007xxxx, whose low 16 bits carry a Win32 code; for
        /// example 0x80070020 gives 32.
        /// </summary>
        static bool IsWin32Facility(int hresult) { return (hresult & unchecked((int)0xffff0000)) == unchecked((int)0x80070000); }
        /// <summary>
        /// Moves the staging folder to its final name, retrying the listed transient errors like
        /// OpenPinned does.
        /// </summary>
        private static void CommitStaging(string stage, string final)
        {
            for (int attempt = 1; ; attempt++)
            {
                // If the final folder already exists, the method returns without moving, and the
                // staging folder stays where it is.
                if (Exists(final)) return;
                if (!Exists(stage)) throw new IOException("Staged application resources disappeared before commit: " + stage);
                try { Directory.Move(stage, final); break; }
                catch (Exception exception)
                {
                    // Exceptions whose HRESULT is not Win32 map to -1, which is not in the
                    // transient list, so they are rethrown unchanged.
                    int error = IsWin32Facility(exception.HResult) ? exception.HResult & 0xffff : -1;
                    if (!IsTransientPinError(error)) throw;
                    if (attempt >= MaximumPinAttempts)
                        throw new PayloadPinException("Cannot commit application resources (Win32 " + error + "): " + final, PayloadPinFailure.TransientExhausted, error, final, null, attempt, true, exception);
                    AddPinRetry(final, attempt, error);
                    Thread.Sleep(attempt == 1 ? 120 : 360);
                }
            }
        }
        /// <summary>
        /// Lists each ".partial-*" folder under packages as "name|bytes"; any error ends the scan
        /// and returns whatever was collected so far.
        /// </summary>
        internal static string[] StagingLeftovers(string candidateRoot)
        {
            var found = new List<string>();
            try
            {
                string packages = Path.Combine(Path.GetFullPath(candidateRoot), "packages");
                if (Directory.Exists(packages))
                    foreach (var directory in Directory.GetDirectories(packages, ".partial-*"))
                        found.Add(Path.GetFileName(directory) + "|" + TreeBytes(directory));
            }
            catch (Exception) { }
            return found.ToArray();
        }
        // Byte sum over the whole candidate subtree; -1 at any reparse point or unreadable entry.
        static long TreeBytes(string directory)
        {
            long total = 0;
            try
            {
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) return -1;
                // An overflow in checked throws, is caught below, and results in -1.
                foreach (var file in Directory.GetFiles(directory)) total = checked(total + new FileInfo(file).Length);
                foreach (var child in Directory.GetDirectories(directory))
                {
                    long below = TreeBytes(child);
                    if (below < 0) return -1;
                    total = checked(total + below);
                }
            }
            catch (Exception) { return -1; }
            return total;
        }
        /// <summary>
        /// The property names are lower case to match the JSON keys that JavaScriptSerializer maps
        /// by name.
        /// </summary>
        internal sealed class Index { public int schema { get; set; } public string version { get; set; } public Entry[] files { get; set; } }
        internal sealed class Entry { public string path { get; set; } public long size { get; set; } public string sha256 { get; set; } }
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInfoNative info);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path, uint length, uint flags);
        [StructLayout(LayoutKind.Sequential)] struct FileInfoNative { public uint attributes; public ComTypes.FILETIME creation, access, write; public uint volume, sizeHigh, sizeLow, links, indexHigh, indexLow; }
        /// <summary>
        /// Throws unless the handle is valid, is not a reparse point, has the expected kind, has a
        /// single link if it is a file, and resolves to the same full path, ignoring case.
        /// </summary>
        static void CheckHandle(SafeFileHandle handle, string path, bool directory, int attempts)
        {
            FileInfoNative info;
            if (handle.IsInvalid || !GetFileInformationByHandle(handle, out info))
            { int error = Marshal.GetLastWin32Error(); throw new PayloadPinException("Cannot pin application resource (Win32 " + error + "): " + path, PayloadPinFailure.HandleUnavailable, error, path, null, attempts, directory, null); }
            if ((info.attributes & 0x400) != 0) // FILE_ATTRIBUTE_REPARSE_POINT
                throw new PayloadPinException("Reparse/hardlink or unexpected resource type: " + path, PayloadPinFailure.Reparse, 0, path, null, attempts, directory, null);
            // The attribute bit must agree with the directory argument, so a file where a
            // directory was expected, or the reverse, is rejected.
            if (((info.attributes & 0x10) != 0) != directory)
                throw new PayloadPinException("Reparse/hardlink or unexpected resource type: " + path, PayloadPinFailure.TypeMismatch, 0, path, null, attempts, directory, null);
            if (!directory && info.links != 1)
                throw new PayloadPinException("Reparse/hardlink or unexpected resource type: " + path, PayloadPinFailure.HardLink, 0, path, null, attempts, directory, null);
            const uint FILE_NAME_NORMALIZED = 0x0;
            var raw = new StringBuilder(32768);
            uint length = GetFinalPathNameByHandle(handle, raw, (uint)raw.Capacity, FILE_NAME_NORMALIZED);
            string handlePath = raw.ToString();
            if (handlePath.StartsWith(@"\\?\")) handlePath = handlePath.Substring(4);
            // A result of zero means the call failed, and a result at or above the capacity means
            // the buffer was too small; both count as invalid.
            bool valid = length != 0 && length < raw.Capacity;
            if (!valid || !string.Equals(handlePath.TrimEnd('\\'), Path.GetFullPath(path).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new PayloadPinException("Resource path redirected: " + path, PayloadPinFailure.Redirected, 0, path, valid ? handlePath : null, attempts, directory, null);
        }
        /// <summary>
        /// Handles are closed in reverse order, so files and child directories are released before
        /// the parent directories that were pinned ahead of them.
        /// </summary>
        public void Dispose() { for (int i = pins.Count - 1; i >= 0; i--) pins[i].Dispose(); pins.Clear(); directories.Clear(); }
    }
    internal sealed class UpdateProgressWindow : Form
    {
        readonly Label[] lines = new Label[Stages.Length];
        internal static readonly string[] Stages = { "等旧窗口关掉…", "正在换成新版…", "正在打开新版…" };

        /// <summary>
        /// Relies on the order of the enum: for example, Replaced maps to 1 (first line ticked,
        /// second line current), and ConfirmationObserved or later maps to 3, which ticks every
        /// line.
        /// </summary>
        internal static int StageAfter(SelfUpdateStep completed)
        {
            if (completed < SelfUpdateStep.Replaced) return 0;
            if (completed < SelfUpdateStep.TargetStarted) return 1;
            return completed < SelfUpdateStep.ConfirmationObserved ? 2 : 3;
        }

        UpdateProgressWindow(string version)
        {
            Text = SingleInstance.WindowTitle;
            // Without a control box the window has no close button, so it is closed only by the
            // Post in Run.
            FormBorderStyle = FormBorderStyle.FixedDialog; ControlBox = false; ShowInTaskbar = false; TopMost = true;
            StartPosition = FormStartPosition.CenterScreen; Width = 460; Height = 220;
            Controls.Add(new Label { Left = 24, Top = 20, Width = 400, Height = 24, Text = "正在把 Manager 更新到 " + version });
            for (int i = 0; i < Stages.Length; i++) { lines[i] = new Label { Left = 40, Top = 56 + i * 26, Width = 380, Height = 22 }; Controls.Add(lines[i]); }
            Controls.Add(new Label { Left = 24, Top = 140, Width = 400, Height = 22, Text = "马上就好，请不要关机。" });
            ShowStage(0);
        }
        void ShowStage(int stage)
        {
            for (int i = 0; i < Stages.Length; i++) lines[i].Text = (i < stage ? "✓ " : i == stage ? "→ " : "   ") + Stages[i];
        }
        // Marshal from a worker thread; races with disposal or close are ignored.
        void Post(Action action) { try { if (IsHandleCreated && !IsDisposed) BeginInvoke(action); } catch (InvalidOperationException) { } }
        /// <summary>
        /// The work starts only once Shown fires, so the handle that Post needs already exists;
        /// Application.Run blocks until the worker posts Close, and any failure is rethrown on the
        /// calling thread with its original stack.
        /// </summary>
        internal static T Run<T>(string version, Func<Action<SelfUpdateStep>, T> work)
        {
            using (var window = new UpdateProgressWindow(version))
            {
                T result = default(T); ExceptionDispatchInfo failure = null;
                window.Shown += (sender, arguments) => new Thread(() =>
                {
                    // Each reported step is marshalled to the UI thread; result is written on the
                    // worker and read only after the message loop has ended.
                    try { result = work(step => window.Post(() => window.ShowStage(StageAfter(step)))); }
                    catch (Exception exception) { failure = ExceptionDispatchInfo.Capture(exception); }
                    finally { window.Post(window.Close); }
                }) { IsBackground = true }.Start();
                Application.Run(window);
                if (failure != null) failure.Throw();
                return result;
            }
        }
    }
    sealed class SingleInstance : IDisposable
    {
        internal const string Name = "Local\\BRIBETRO.LostArkManager.UI2.Instance";
        internal const string WindowTitle = "BRIBETRO LOST ARK Manager";
        internal static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        Mutex mutex;
        private SingleInstance(Mutex owned) { mutex = owned; }
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
        /// <summary>
        /// Tries the mutex at once; it waits up to the given time only when no other window with
        /// the shared title is visible, so a running visible instance gives an immediate null.
        /// </summary>
        internal static SingleInstance TryAcquire(string name, TimeSpan wait, Func<bool> otherWindowShown)
        {
            var candidate = new Mutex(false, name);
            bool took = Take(candidate, TimeSpan.Zero);
            if (!took && (otherWindowShown == null || !otherWindowShown())) took = Take(candidate, wait);
            if (took) return new SingleInstance(candidate);
            candidate.Dispose();
            return null;
        }
        // A killed holder is the recovery path, not an error.
        static bool Take(Mutex candidate, TimeSpan wait) { try { return candidate.WaitOne(wait); } catch (AbandonedMutexException) { return true; } }
        /// <summary>
        /// ReleaseMutex throws ApplicationException when the calling thread does not own the mutex;
        /// that case is ignored, so the handle is still disposed.
        /// </summary>
        public void Dispose()
        {
            if (mutex == null) return;
            try { mutex.ReleaseMutex(); } catch (ApplicationException) { }
            mutex.Dispose(); mutex = null;
        }
        internal static bool OtherWindowShown() { return FindOtherWindow() != IntPtr.Zero; }
        /// <summary>
        /// A minimized window is restored before it is brought to the foreground.
        /// </summary>
        internal static bool BringOtherWindowToFront()
        {
            var found = FindOtherWindow(); if (found == IntPtr.Zero) return false;
            if (IsIconic(found)) ShowWindow(found, 9);
            SetForegroundWindow(found);
            return true;
        }
        static IntPtr FindOtherWindow()
        {
            // Matches other processes by their exact main window title; processes that exit or
            // cannot be queried during the scan are skipped, and every Process object is disposed.
            int self = Process.GetCurrentProcess().Id; var found = IntPtr.Zero; var all = Process.GetProcesses();
            try { foreach (var p in all) try { if (p.Id != self && p.MainWindowHandle != IntPtr.Zero && string.Equals(p.MainWindowTitle, WindowTitle, StringComparison.Ordinal)) { found = p.MainWindowHandle; break; } } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { } }
            finally { foreach (var p in all) p.Dispose(); }
            return found;
        }
    }
}
