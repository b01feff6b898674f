/*
 * Estimates the free space an install needs on each drive and, separately, reports how much disk
 * the manager itself occupies. Compute adds up downloads not yet cached, the first overwrite
 * backup, a staging peak and per-file metadata. Through Add it charges each amount to the volume
 * of the path that holds it, and volumes sharing a root are merged into one entry. Each distinct
 * volume then gets one safety reserve, its requirement is compared with free space, and any
 * shortfall clears the report's overall Sufficient flag. Directory sizes are measured only on
 * request, by a stack-based walk that skips anything unreadable.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Bribetro.LostArkManager.VoiceInstall
{
    /// <summary>
    /// Compute and Add fill in the byte fields for paths on one volume; RequiredBytes and
    /// Sufficient are set afterwards from them.
    /// </summary>
    internal sealed class VoiceVolumeBudget
    {
        internal long DownloadBytes;
        internal long BackupBytes;
        internal long StagePeakBytes;
        internal long MetadataBytes;
        internal long SafetyReserveBytes;
        /// <summary>
        /// RequiredBytes is the sum of the five fields above, and Sufficient is true when
        /// AvailableBytes is at least that sum.
        /// </summary>
        internal long RequiredBytes;
        internal long AvailableBytes;
        internal bool Sufficient;
        /// <summary>
        /// Find compares this key ignoring case, so "C:\" and "c:\" share one entry.
        /// </summary>
        internal string VolumeRoot = string.Empty;
    }

    // How much disk space the manager consumes. Shown separately from the
    // Lost Ark live Russian voice footprint and is never attributed to the game.
    internal sealed class VoiceDiskBudgetReport
    {
        internal long LiveRussianBytes;
        internal long ManagerBackupBytes;
        internal long DownloadCacheBytes;
        internal long TemporaryPeakBytes;
        internal long ManagerMetadataBytes;
        /// <summary>
        /// Excludes LiveRussianBytes; Compute decides which measured and estimated parts are added
        /// in.
        /// </summary>
        internal long ManagerTotalBytes;
        internal readonly List<VoiceVolumeBudget> Volumes = new List<VoiceVolumeBudget>();
        // Per-volume required budgets and availability.
        internal bool Sufficient = true;

        /// <summary>
        /// Linear search that returns null when no entry has this root; Add then creates one.
        /// </summary>
        internal VoiceVolumeBudget Find(string volumeRoot)
        {
            for (int i = 0; i < Volumes.Count; i++)
            {
                if (string.Equals(Volumes[i].VolumeRoot, volumeRoot, StringComparison.OrdinalIgnoreCase))
                {
                    return Volumes[i];
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Disk accounting. Every comparison is per volume — a different
    /// volume is not interchangeable. Cache and manager backup/cache paths count only
    /// manager-owned files, never a measurement of the live Russian tree.
    /// </summary>
    internal static class VoiceDiskBudget
    {
        /// <summary>
        /// 256 MiB, added once per distinct volume rather than once per category.
        /// </summary>
        internal const long SafetyReserveBytes = 256L * 1024L * 1024L;
        /// <summary>
        /// Flat charge per file, e.g. 100 managed plus 10 changed files give 110 × 2048 = 225,280
        /// bytes.
        /// </summary>
        internal const long MetadataBytesPerFile = 2048L;

        internal static VoiceDiskBudgetReport Compute(
            VoiceScanResult scan,
            VoiceRecoveryPaths paths,
            string cacheRoot,
            Func<VoiceScanItem, bool> alreadyCached,
            Func<string, long> freeSpace,
            bool measureDirectories)
        {
            if (scan == null)
            {
                throw new ArgumentNullException("scan");
            }
            if (paths == null)
            {
                throw new ArgumentNullException("paths");
            }
            VoiceDiskBudgetReport report = new VoiceDiskBudgetReport();
            string rootVolume = VolumeOf(paths.RussianRoot);
            string stateVolume = VolumeOf(paths.StateRoot);
            // With no cache root, downloads are charged to the state volume.
            string cacheVolume = string.IsNullOrEmpty(cacheRoot) ? stateVolume : VolumeOf(cacheRoot);

            long download = 0;
            List<VoiceScanItem> changed = new List<VoiceScanItem>();
            changed.AddRange(scan.ToDownload);
            changed.AddRange(scan.ToUpdate);
            for (int i = 0; i < changed.Count; i++)
            {
                VoiceScanItem item = changed[i];
                // A null alreadyCached predicate charges every new or updated item's TargetBytes,
                // while cached items cost nothing.
                if (alreadyCached == null || !alreadyCached(item))
                {
                    // Checked arithmetic here and below throws OverflowException instead of
                    // wrapping to a small or negative requirement.
                    download = checked(download + item.TargetBytes);
                }
            }
            // The overwrite backup is charged to the state volume.
            long backup = scan.FirstOverwriteBackupBytes;
            // Budgets twice the largest single write on the live volume, e.g. 300 MB becomes 600
            // MB.
            long stagePeak = checked(scan.LargestWriteBytes * 2);
            long metadata = checked((scan.ManagedCount + changed.Count) * MetadataBytesPerFile);

            // When volumes coincide these calls add into one entry: with cache, state and
            // RussianRoot all on C:\, that drive needs download + backup + metadata + stagePeak
            // plus a single 256 MiB reserve.
            Add(report, cacheVolume, download, 0, 0, 0);
            Add(report, stateVolume, 0, backup, 0, metadata);
            Add(report, rootVolume, 0, 0, stagePeak, 0);

            for (int i = 0; i < report.Volumes.Count; i++)
            {
                VoiceVolumeBudget v = report.Volumes[i];
                v.SafetyReserveBytes = SafetyReserveBytes;
                v.RequiredBytes = checked(v.DownloadBytes + v.BackupBytes + v.StagePeakBytes + v.MetadataBytes + v.SafetyReserveBytes);
                // A supplied freeSpace function replaces the DriveInfo lookup.
                v.AvailableBytes = freeSpace != null ? freeSpace(v.VolumeRoot) : AvailableFreeSpace(v.VolumeRoot);
                v.Sufficient = v.AvailableBytes >= v.RequiredBytes;
                if (!v.Sufficient)
                {
                    report.Sufficient = false;
                }
            }

            report.ManagerMetadataBytes = metadata;
            report.TemporaryPeakBytes = stagePeak;
            // Without measurement the backup and cache figures stay 0, so ManagerTotalBytes then
            // covers only the staging and metadata estimates.
            if (measureDirectories)
            {
                report.LiveRussianBytes = MeasureTree(paths.RussianRoot);
                report.ManagerBackupBytes = MeasureTree(paths.BackupRoot);
                report.DownloadCacheBytes = string.IsNullOrEmpty(cacheRoot) ? 0 : MeasureTree(cacheRoot);
            }
            // Live Russian voice excluded; only manager-owned categories summed.
            report.ManagerTotalBytes = checked(report.ManagerBackupBytes + report.DownloadCacheBytes + report.TemporaryPeakBytes + report.ManagerMetadataBytes);
            return report;
        }

        private static void Add(VoiceDiskBudgetReport report, string volumeRoot, long download, long backup, long stagePeak, long metadata)
        {
            VoiceVolumeBudget existing = report.Find(volumeRoot);
            if (existing == null)
            {
                existing = new VoiceVolumeBudget();
                existing.VolumeRoot = volumeRoot;
                report.Volumes.Add(existing);
            }
            existing.DownloadBytes = checked(existing.DownloadBytes + download);
            existing.BackupBytes = checked(existing.BackupBytes + backup);
            existing.StagePeakBytes = checked(existing.StagePeakBytes + stagePeak);
            existing.MetadataBytes = checked(existing.MetadataBytes + metadata);
        }

        internal static string VolumeOf(string path)
        {
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(path));
                // A path whose root cannot be resolved becomes its own volume key; if DriveInfo
                // rejects it, AvailableFreeSpace reports 0 and the volume is insufficient, since
                // every requirement includes the reserve.
                return string.IsNullOrEmpty(root) ? path : root;
            }
            catch (ArgumentException)
            {
                return path;
            }
            catch (NotSupportedException)
            {
                return path;
            }
            catch (PathTooLongException)
            {
                return path;
            }
        }

        /// <summary>
        /// Any caught failure yields 0 bytes free, so an unreadable drive counts as full rather
        /// than being skipped.
        /// </summary>
        private static long AvailableFreeSpace(string volumeRoot)
        {
            try
            {
                DriveInfo drive = new DriveInfo(volumeRoot);
                return drive.AvailableFreeSpace;
            }
            catch (ArgumentException)
            {
                return 0;
            }
            catch (IOException)
            {
                return 0;
            }
            catch (UnauthorizedAccessException)
            {
                return 0;
            }
        }

        // On-demand directory measurement. Sums the sizes of the files
        // actually present under the given root.
        internal static long MeasureTree(string root)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                return 0;
            }
            long total = 0;
            // An explicit stack takes the place of recursion; directories are visited depth-first.
            Stack<string> pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                string directory = pending.Pop();
                string[] files;
                string[] children;
                try
                {
                    files = Directory.GetFiles(directory);
                    children = Directory.GetDirectories(directory);
                }
                catch (IOException)
                {
                    // A directory that cannot be listed adds nothing, and its subdirectories are
                    // not visited.
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }
                for (int i = 0; i < files.Length; i++)
                {
                    try
                    {
                        // A file that disappears or cannot be read between listing and sizing is
                        // skipped.
                        total = checked(total + new FileInfo(files[i]).Length);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
                for (int i = 0; i < children.Length; i++)
                {
                    pending.Push(children[i]);
                }
            }
            return total;
        }
    }
}
