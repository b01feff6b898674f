/*
 * Prunes old evidence run folders under <data root>\evidence\runs. The current run, the newest
 * KeepNewest runs and every run younger than KeepAge stay; an older folder is deleted only when
 * its name is a run-folder name and neither it nor anything under it is a reparse point. The
 * result carries the counts and the first error for the log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bribetro.UI2Prototype
{
    internal static class LogRetention
    {
        internal const int KeepNewest = 20;
        internal static readonly TimeSpan KeepAge = TimeSpan.FromDays(14.0);

        /// <summary>
        /// The name EvidenceLog gives a run: its UTC start as yyyyMMdd-HHmmss-fff, a hyphen, and
        /// the 64 lowercase hex characters of the payload id.
        /// </summary>
        private static readonly Regex RunName = new Regex(
            @"\A(?<start>[0-9]{8}-[0-9]{6}-[0-9]{3})-[0-9a-f]{64}\z", RegexOptions.CultureInvariant);

        /// <summary>
        /// The lower-case field names are the keys of the logged result.
        /// </summary>
        internal sealed class Result
        {
            public int kept;
            public int deleted;
            public int skipped;
            public int failed;
            public bool stopped;
            public string firstError;
            public int keepNewest = KeepNewest;
            public int keepDays = (int)KeepAge.TotalDays;
        }

        private sealed class Run
        {
            internal DirectoryInfo Folder;
            internal DateTime StartUtc;
        }

        /// <summary>
        /// stop is asked before each deletion; once it returns true nothing more is deleted and
        /// the remaining runs wait for a later start. Entries that are not plain run folders are
        /// counted as skipped and left alone.
        /// </summary>
        internal static object Prune(string dataRoot, string currentRunDirectory, DateTime nowUtc, Func<bool> stop)
        {
            Result result = new Result();
            try
            {
                string evidence = Path.Combine(dataRoot, "evidence");
                string runs = Path.Combine(evidence, "runs");
                if (!Directory.Exists(runs)) return result;
                if (Reparse(new DirectoryInfo(evidence)) || Reparse(new DirectoryInfo(runs)))
                {
                    result.firstError = "日志目录是重解析点：" + runs;
                    return result;
                }
                string current = Path.GetFullPath(currentRunDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                List<Run> found = new List<Run>();
                foreach (FileSystemInfo entry in new DirectoryInfo(runs).GetFileSystemInfos())
                {
                    Match match = RunName.Match(entry.Name);
                    DateTime start;
                    if ((entry.Attributes & FileAttributes.Directory) == 0 || Reparse(entry) || !match.Success
                        || !DateTime.TryParseExact(match.Groups["start"].Value, "yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out start))
                    {
                        result.skipped++;
                        continue;
                    }
                    found.Add(new Run { Folder = (DirectoryInfo)entry, StartUtc = start });
                }
                // Newest first by start time; the name breaks ties so the order is stable.
                List<Run> ordered = found.OrderByDescending(delegate(Run run) { return run.StartUtc; })
                    .ThenByDescending(delegate(Run run) { return run.Folder.Name; }, StringComparer.Ordinal).ToList();
                for (int index = 0; index < ordered.Count; index++)
                {
                    Run run = ordered[index];
                    if (index < KeepNewest || nowUtc - run.StartUtc < KeepAge
                        || string.Equals(run.Folder.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), current, StringComparison.OrdinalIgnoreCase))
                    {
                        result.kept++;
                        continue;
                    }
                    if (stop != null && stop())
                    {
                        result.stopped = true;
                        break;
                    }
                    Delete(run.Folder, result);
                }
            }
            catch (Exception error)
            {
                Note(result, error);
            }
            return result;
        }

        /// <summary>
        /// The whole tree is checked before anything is removed; a folder holding a reparse point
        /// anywhere is skipped, so a link is never followed or removed.
        /// </summary>
        private static void Delete(DirectoryInfo folder, Result result)
        {
            try
            {
                if (HasReparsePoint(folder))
                {
                    result.skipped++;
                    return;
                }
                folder.Delete(true);
                result.deleted++;
            }
            catch (Exception error)
            {
                result.failed++;
                Note(result, error);
            }
        }

        private static bool HasReparsePoint(DirectoryInfo folder)
        {
            Stack<DirectoryInfo> pending = new Stack<DirectoryInfo>();
            pending.Push(folder);
            while (pending.Count > 0)
            {
                DirectoryInfo current = pending.Pop();
                if (Reparse(current)) return true;
                foreach (FileSystemInfo entry in current.GetFileSystemInfos())
                {
                    if (Reparse(entry)) return true;
                    if ((entry.Attributes & FileAttributes.Directory) != 0) pending.Push((DirectoryInfo)entry);
                }
            }
            return false;
        }

        private static bool Reparse(FileSystemInfo entry)
        {
            return (entry.Attributes & FileAttributes.ReparsePoint) != 0;
        }

        private static void Note(Result result, Exception error)
        {
            if (result.firstError == null) result.firstError = error.GetType().Name + ": " + error.Message;
        }
    }
}
