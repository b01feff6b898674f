using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Bribetro.LostArkManager.Update
{
    // Two payload versions are kept: the running one and the one that ran
    // most recently before it, which the run record knows.  Deletion uses a
    // plain directory delete on an exact name and skips a reparse point or a
    // folder missing one of its payload files; a named mutex keeps two
    // starting processes from pruning at once.
    internal static class PackageRetention
    {
        /// <summary>
        /// The lower-case property names are the JSON keys written and read by
        /// JavaScriptSerializer. Renaming one changes the record format.
        /// </summary>
        internal sealed class VersionRun
        {
            public string id { get; set; }
            public string version { get; set; }
            public string firstRunUtc { get; set; }
            public string lastRunUtc { get; set; }
            public int runs { get; set; }
        }

        internal sealed class VersionRecord
        {
            public VersionRecord()
            {
                schema = 1;
                versions = new List<VersionRun>();
            }

            public int schema { get; set; }
            public List<VersionRun> versions { get; set; }
        }

        internal const string RecordName = "versions.v1.json";

        // Startup must stay startup; a machine with years of builds must not
        // wait.  Cleanup is amortised across launches instead.
        internal const int MaxDeletionsPerLaunch = 10;

        // An unfinished unpack is this old before it counts as abandoned, so a
        // start still extracting its payload never loses the folder underneath
        // it.
        internal static readonly TimeSpan PartialAge = TimeSpan.FromHours(24.0);

        private const int MaximumRecordBytes = 65536;

        /// <summary>
        /// Exactly 64 lowercase hex characters. \A and \z reject a trailing newline, which $ would
        /// accept.
        /// </summary>
        private static readonly Regex PackageName = new Regex(
            @"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant);
        private static readonly Regex PartialName = new Regex(
            @"\A\.partial-[0-9a-f]{64}-[0-9a-f]{32}\z", RegexOptions.CultureInvariant);
        private static readonly Regex TrashName = new Regex(
            @"\A\.trash-[0-9a-f]{32}\z", RegexOptions.CultureInvariant);

        /// <summary>
        /// These three files must all be present as regular files before a folder counts as a
        /// payload.
        /// </summary>
        private static readonly string[] PayloadFiles = new string[]
        {
            Path.Combine("UI2Host.exe"),
            Path.Combine("UI2Host.exe.config"),
            Path.Combine("Web", "index.html"),
        };

        internal static void RecordRun(string packagesRoot, string id,
            string version, DateTime nowUtc)
        {
            VersionRecord record = Load(packagesRoot);
            // Second precision with a literal Z. Previous parses exactly this format, so the two
            // must change together. The Z is appended whatever the Kind of nowUtc.
            string now = nowUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            VersionRun run = record.versions.FirstOrDefault(delegate(VersionRun item)
            {
                return item.id == id;
            });
            if (run == null)
            {
                run = new VersionRun { id = id, version = version, firstRunUtc = now };
                record.versions.Add(run);
            }
            run.version = version;
            run.lastRunUtc = now;
            // On overflow this throws and the record is not rewritten.
            run.runs = checked(run.runs + 1);
            SelfUpdateAtomicFile.WriteBytes(Path.Combine(packagesRoot, RecordName),
                new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(record)));
        }

        internal static VersionRecord Load(string packagesRoot)
        {
            try
            {
                string path = Path.Combine(packagesRoot, RecordName);
                // An oversized record is treated like a missing one, giving an empty record.
                if (File.Exists(path) && new FileInfo(path).Length <= MaximumRecordBytes)
                {
                    VersionRecord record = new JavaScriptSerializer().Deserialize<VersionRecord>(
                        File.ReadAllText(path, new UTF8Encoding(false, true)));
                    if (record != null && record.schema == 1 && record.versions != null)
                    {
                        // Entries without a valid package id are dropped, so they can never match
                        // a folder name.
                        record.versions.RemoveAll(delegate(VersionRun item)
                        {
                            return item == null || item.id == null || !PackageName.IsMatch(item.id);
                        });
                        return record;
                    }
                }
            }
            catch (Exception)
            {
            }
            // On any failure the record starts empty. A following RecordRun then rewrites the file
            // with only the current run.
            return new VersionRecord();
        }

        internal static PackageRetentionResult Clean(string packagesRoot, string lockName,
            string currentId, DateTime nowUtc, Func<bool> stop)
        {
            PackageRetentionResult result = new PackageRetentionResult();
            try
            {
                // A null id becomes "" and fails the match. A linked root or a linked ancestor is
                // refused before anything is read from it.
                if (!PackageName.IsMatch(currentId ?? "") || !PlainDirectory(packagesRoot))
                {
                    result.notes.Add("no-packages-root");
                    return result;
                }
                VersionRecord record = Load(packagesRoot);
                VersionRun run = record.versions.FirstOrDefault(delegate(VersionRun item)
                {
                    return item.id == currentId;
                });
                // Until this build has run at least twice there is nothing to
                // prune.
                if (run == null || run.runs < 2)
                {
                    result.recordedOnly = true;
                    return result;
                }
                // The lock is a named mutex, so every process passing the same lockName excludes
                // the others.
                using (Mutex pruneLock = new Mutex(false, lockName))
                {
                    bool owned = false;
                    try
                    {
                        try
                        {
                            // A zero timeout means startup never waits; when the lock is busy,
                            // pruning is skipped for this launch.
                            owned = pruneLock.WaitOne(0);
                        }
                        catch (AbandonedMutexException)
                        {
                            // An abandoned mutex still transfers ownership to this thread, so it
                            // must be released in finally.
                            owned = true;
                        }
                        if (!owned)
                        {
                            // Another start is preparing a payload right now;
                            // the versioned folders are its business, not ours.
                            result.lockUnavailable = true;
                            result.notes.Add("lock-unavailable: another start is preparing a payload");
                            return result;
                        }
                        CleanLocked(packagesRoot, currentId, record, nowUtc, stop, result);
                    }
                    finally
                    {
                        if (owned)
                        {
                            pruneLock.ReleaseMutex();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Note(result, exception);
            }
            return result;
        }

        private static void CleanLocked(string packagesRoot, string currentId,
            VersionRecord record, DateTime nowUtc, Func<bool> stop, PackageRetentionResult result)
        {
            int budget = MaxDeletionsPerLaunch;
            List<DirectoryInfo> old = new List<DirectoryInfo>();
            foreach (DirectoryInfo entry in new DirectoryInfo(packagesRoot).GetDirectories())
            {
                // Linked folders are never entered or deleted, whatever their name.
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }
                // Trash folders were already renamed away earlier, so they are deleted in place.
                // Each one still counts against the budget.
                if (TrashName.IsMatch(entry.Name))
                {
                    if (Halt(result, ref budget, stop))
                    {
                        return;
                    }
                    if (DeleteTree(entry.FullName, result))
                    {
                        result.trashDeleted = checked(result.trashDeleted + 1);
                    }
                    else
                    {
                        result.skipped = checked(result.skipped + 1);
                    }
                    continue;
                }
                if (PartialName.IsMatch(entry.Name))
                {
                    // A partial this old has no owner any more.
                    if (nowUtc - entry.CreationTimeUtc < PartialAge)
                    {
                        continue;
                    }
                    if (Halt(result, ref budget, stop))
                    {
                        return;
                    }
                    if (SetAside(entry.FullName, packagesRoot, result))
                    {
                        result.partialsDeleted = checked(result.partialsDeleted + 1);
                    }
                    else
                    {
                        result.skipped = checked(result.skipped + 1);
                    }
                    continue;
                }
                // The running package is never added to the candidates.
                if (!PackageName.IsMatch(entry.Name) || entry.Name == currentId)
                {
                    continue;
                }
                if (!IsOurPayload(entry.FullName))
                {
                    // A directory in this root that is not ours is never ours
                    // to delete, whatever it is called; a name is not an
                    // ownership proof.
                    result.skipped = checked(result.skipped + 1);
                    result.notes.Add("not-a-payload: " + entry.Name);
                    continue;
                }
                old.Add(entry);
            }
            // The previous version is chosen only among folders that passed the payload check.
            DirectoryInfo previous = Previous(old, record);
            // For example "<current>,<previous>", or just the current id when no previous folder
            // was found.
            result.kept = currentId + (previous == null ? "" : "," + previous.Name);
            foreach (DirectoryInfo folder in old)
            {
                if (previous != null && folder.Name == previous.Name)
                {
                    continue;
                }
                if (Halt(result, ref budget, stop))
                {
                    return;
                }
                if (SetAside(folder.FullName, packagesRoot, result))
                {
                    result.deleted = checked(result.deleted + 1);
                }
                else
                {
                    result.skipped = checked(result.skipped + 1);
                }
            }
        }

        // The version before the current one: most recently run, falling back
        // on folder age for a folder the record never heard of (imported,
        // restored by hand).  On a machine that jumps versions the previous,
        // still-selectable version is not necessarily the newest folder.
        private static DirectoryInfo Previous(List<DirectoryInfo> packages, VersionRecord record)
        {
            DirectoryInfo best = null;
            // MinValue lets any parsed time win. On equal times the first folder in listing order
            // is kept.
            DateTime bestRun = DateTime.MinValue;
            foreach (DirectoryInfo folder in packages)
            {
                VersionRun run = record.versions.FirstOrDefault(delegate(VersionRun item)
                {
                    return item.id == folder.Name;
                });
                DateTime last;
                if (run != null && DateTime.TryParseExact(run.lastRunUtc,
                        "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out last) && last > bestRun)
                {
                    best = folder;
                    bestRun = last;
                }
            }
            if (best != null)
            {
                return best;
            }
            // Used only when no candidate has a parsable run time. An empty list gives null, so
            // only the current package is kept.
            return packages.OrderByDescending(delegate(DirectoryInfo item)
            {
                return item.CreationTimeUtc;
            }).FirstOrDefault();
        }

        // Payload exactly: the three files a UI2Host build ships and nothing
        // with a reparse point anywhere under it.
        private static bool IsOurPayload(string folder)
        {
            foreach (string relative in PayloadFiles)
            {
                string path = Path.Combine(folder, relative);
                if (!File.Exists(path) || (File.GetAttributes(path)
                        & FileAttributes.ReparsePoint) != 0)
                {
                    return false;
                }
            }
            // The three files are checked first. The full tree walk only runs for folders that
            // pass.
            return !HasReparsePoint(folder);
        }

        private static bool HasReparsePoint(string folder)
        {
            Stack<string> pending = new Stack<string>();
            pending.Push(folder);
            while (pending.Count > 0)
            {
                DirectoryInfo current = new DirectoryInfo(pending.Pop());
                // The starting folder itself is also tested, not only its entries.
                if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return true;
                }
                foreach (FileSystemInfo entry in current.GetFileSystemInfos())
                {
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        return true;
                    }
                    if ((entry.Attributes & FileAttributes.Directory) != 0)
                    {
                        pending.Push(entry.FullName);
                    }
                }
            }
            return false;
        }

        // One rename, so no observer ever sees a half-deleted payload: the
        // recursive delete below runs on a name nobody looks for, and a
        // leftover trash folder is removed on a later launch.
        private static bool SetAside(string folder, string packagesRoot, PackageRetentionResult result)
        {
            string trash = Path.Combine(packagesRoot, ".trash-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.Move(folder, trash);
            }
            catch (Exception exception)
            {
                result.notes.Add("in-use: " + Path.GetFileName(folder) + " (" + exception.GetType().Name + ")");
                return false;
            }
            // The move has already succeeded, so this counts as removed even if the delete fails.
            // Leftover trash is cleared on a later launch.
            DeleteTree(trash, result);
            return true;
        }

        // Plain and forward-only: files and directories are removed with
        // File.Delete / Directory.Delete, and anything that will not go is
        // reported rather than forced.  A reparse point is never entered.
        private static bool DeleteTree(string folder, PackageRetentionResult result)
        {
            try
            {
                if (HasReparsePoint(folder))
                {
                    result.notes.Add("reparse-left: " + Path.GetFileName(folder));
                    return false;
                }
                // Attributes are reset first so read-only files do not block File.Delete.
                foreach (string path in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
                foreach (string path in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories)
                    .OrderByDescending(delegate(string item) { return item.Length; }))
                {
                    Directory.Delete(path);
                }
                Directory.Delete(folder);
                return true;
            }
            catch (Exception exception)
            {
                Note(result, exception);
                return false;
            }
        }

        // True only when the folder exists, is not a link and has no link in
        // its ancestry; every ancestor is inspected.
        private static bool PlainDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                return false;
            }
            // Walks every ancestor up to the root. A link at any level rejects the whole path.
            for (DirectoryInfo info = new DirectoryInfo(path); info != null; info = info.Parent)
            {
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return false;
                }
            }
            return true;
        }

        private static bool Halt(PackageRetentionResult result, ref int budget, Func<bool> stop)
        {
            // A stop request wins over tidier retention; whatever is left
            // waits for a later launch.
            if (stop != null && stop())
            {
                result.stopped = true;
                return true;
            }
            // Checked only after the stop request. Reaching zero marks the run as capped, not as
            // failed.
            if (budget <= 0)
            {
                result.capped = true;
                return true;
            }
            budget = checked(budget - 1);
            return false;
        }

        private static void Note(PackageRetentionResult result, Exception exception)
        {
            // Only the first error is kept. Later errors appear at most as notes.
            if (result.firstError == null)
            {
                result.firstError = exception.GetType().Name + ": " + exception.Message;
            }
        }
    }

    internal sealed class PackageRetentionResult
    {
        public int deleted;
        public int skipped;
        public int partialsDeleted;
        public int trashDeleted;
        public bool recordedOnly;
        public bool lockUnavailable;
        public bool stopped;
        public bool capped;
        public string firstError;
        public string kept = "";
        public List<string> notes = new List<string>();
    }
}
