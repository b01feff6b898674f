/*
 * Compares the live voice files with a manifest and with the recovery records, and reports what an
 * install, a restore or a recovery would have to do. Scan reads the journal and the index status,
 * resolves every recovery record against its live file through VoiceConvergencePolicy (pending
 * convergence and the restore projection), then sorts each manifest file into up to date, to
 * download, to update or conflict, and lists the retired files that still have a record. Every
 * caller scans in Verify mode with read-only policies: each live file is hashed and nothing is
 * written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Bribetro.LostArkManager.VoiceInstall
{
    internal sealed class VoiceScanner
    {
        private readonly VoiceRecoveryStore store;
        private readonly VoiceRecoveryJournal journal;

        /// <summary>
        /// journal may be null; the journal status is then "none".
        /// </summary>
        internal VoiceScanner(VoiceRecoveryStore storeValue, VoiceRecoveryJournal journalValue)
        {
            if (storeValue == null) throw new ArgumentNullException("storeValue");
            store = storeValue;
            journal = journalValue;
        }

        /// <summary>
        /// manifest may be null: the file lists then stay empty and only the records, the journal
        /// and the index are read.
        /// </summary>
        internal VoiceScanResult Scan(VoiceManifestV2 manifest, VoiceScanOptions options)
        {
            if (options == null) throw new ArgumentNullException("options");
            string stamp = DateTime.SpecifyKind(options.NowUtc, DateTimeKind.Utc)
                .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            VoiceScanResult result = new VoiceScanResult();
            string activeStep = "none";
            if (journal != null) journal.Read(out activeStep);
            result.JournalStatus = activeStep;
            // The inventory is the sidecars on disk plus the state of the index built from them.
            VoiceRecoveryInventory inventory = store.Load();
            result.IndexStatus = inventory.IndexStatus;

            Dictionary<string, LiveFile> seen = new Dictionary<string, LiveFile>(StringComparer.OrdinalIgnoreCase);
            List<VoiceRecoveryEntry> sidecars = inventory.Entries;
            Dictionary<string, VoiceRecoveryEntry> entries = new Dictionary<string, VoiceRecoveryEntry>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, VoiceConvergence> converged = new Dictionary<string, VoiceConvergence>(StringComparer.OrdinalIgnoreCase);

            foreach (VoiceRecoveryEntry entry in sidecars)
            {
                if (entry.RelativePath != null && !entries.ContainsKey(entry.RelativePath))
                    entries.Add(entry.RelativePath, entry);
                if (entry.Damaged || entry.Record == null)
                {
                    result.DamagedSidecarCount = checked(result.DamagedSidecarCount + 1);
                    if (entry.RelativePath != null)
                        Project(result, entry.RelativePath, VoiceRestoreAction.Conflict, entry.DamageReason ?? "sidecar-damaged");
                    continue;
                }
                result.ManagedCount = checked(result.ManagedCount + 1);
                VoiceRecoveryRecord record = entry.Record;
                LiveFile live = Observe(record.RelativePath ?? entry.RelativePath, seen);
                if (live.Error != null)
                {
                    Project(result, entry.RelativePath, VoiceRestoreAction.Conflict, "live-unreadable:" + live.Error);
                    continue;
                }
                // Same inputs as the restore runner and the convergence loop: the backup only
                // matters while the record is still in the backup phase.
                VoiceConvergence convergence = VoiceConvergencePolicy.Resolve(record, live.Exists, live.Sha256,
                    record.Phase == VoiceRecoveryPhase.BackupPending ? store.InspectBackup(record, true) : null, stamp);
                converged[entry.RelativePath] = convergence;
                // Stable and ForeignChange are the two settled outcomes of a Managed record; every
                // other outcome, or an interrupted baseline transition, waits for convergence.
                if (record.BaselineTransition || (convergence.Kind != VoiceConvergenceKind.Stable
                    && convergence.Kind != VoiceConvergenceKind.ForeignChange))
                    result.PendingConvergenceCount = checked(result.PendingConvergenceCount + 1);
                ProjectRecord(result, entry.RelativePath, record, convergence, live);
            }

            if (manifest != null)
            {
                foreach (VoiceManifestFileV2 file in manifest.Files)
                {
                    LiveFile live = Observe(file.RelativePath, seen);
                    VoiceScanItem item = Item(file.RelativePath, file.Bytes, live);
                    if (live.Error != null)
                    {
                        Sort(result, item, VoiceScanDisposition.Conflict, "live-unreadable:" + live.Error);
                        continue;
                    }
                    if (live.Exists && live.Bytes == file.Bytes
                        && string.Equals(live.Sha256, file.Sha256, StringComparison.Ordinal))
                    {
                        Sort(result, item, VoiceScanDisposition.UpToDate, "up-to-date");
                        continue;
                    }
                    // A file that would be written is not ours to overwrite while its record is
                    // damaged or cannot be reconciled with the live file.
                    VoiceRecoveryEntry entry;
                    VoiceConvergence convergence;
                    if (entries.TryGetValue(file.RelativePath, out entry) && (entry.Damaged || entry.Record == null))
                    {
                        Sort(result, item, VoiceScanDisposition.Conflict, entry.DamageReason ?? "sidecar-damaged");
                        continue;
                    }
                    if (converged.TryGetValue(file.RelativePath, out convergence)
                        && convergence.Kind == VoiceConvergenceKind.Conflict)
                    {
                        Sort(result, item, VoiceScanDisposition.Conflict, convergence.Reason);
                        continue;
                    }
                    if (!live.Exists)
                    {
                        Sort(result, item, VoiceScanDisposition.ToDownload, "live-missing");
                        continue;
                    }
                    Sort(result, item, VoiceScanDisposition.ToUpdate, "live-differs");
                    // Every overwrite backs up the live file first.
                    result.FirstOverwriteBackupBytes = checked(result.FirstOverwriteBackupBytes + live.Bytes);
                }
                foreach (VoiceScanItem item in result.ToDownload)
                    result.LargestWriteBytes = Math.Max(result.LargestWriteBytes, item.TargetBytes);
                foreach (VoiceScanItem item in result.ToUpdate)
                    result.LargestWriteBytes = Math.Max(result.LargestWriteBytes, item.TargetBytes);

                // Only a retired path that still has a record can be shown to be the manager's.
                foreach (VoiceRetiredFileV2 retired in manifest.RetiredFiles)
                {
                    if (!entries.ContainsKey(retired.RelativePath)) continue;
                    LiveFile live = Observe(retired.RelativePath, seen);
                    string reason = live.Error != null ? "live-unreadable:" + live.Error
                        : !live.Exists ? "live-missing"
                        : string.Equals(live.Sha256, retired.WrittenSha256, StringComparison.Ordinal)
                            ? "retired-content-present" : "live-differs-from-retired";
                    Sort(result, Item(retired.RelativePath, 0, live), VoiceScanDisposition.ToRetire, reason);
                }
            }

            return result;
        }

        /// <summary>
        /// Mirrors the restore runner's decisions without touching the disk. Backups are not hashed
        /// here; the restore gate and the runner verify them before anything is placed.
        /// </summary>
        private static void ProjectRecord(VoiceScanResult result, string relativePath, VoiceRecoveryRecord record,
            VoiceConvergence convergence, LiveFile live)
        {
            if (convergence.Kind == VoiceConvergenceKind.Conflict)
            {
                Project(result, relativePath, VoiceRestoreAction.Conflict, convergence.Reason);
                return;
            }
            if (convergence.Kind == VoiceConvergenceKind.CommitNotPerformed
                || convergence.Kind == VoiceConvergenceKind.BackupRedoRequired
                || convergence.Kind == VoiceConvergenceKind.PromoteBackupCommitted)
            {
                // A file the manager would have added must still be absent.
                if (!record.HadOriginal && live.Exists)
                    Project(result, relativePath, VoiceRestoreAction.Conflict, "pending-install-live-unexpected");
                else
                    Project(result, relativePath, VoiceRestoreAction.CancelPendingInstall, convergence.Reason);
                return;
            }
            VoiceRecoveryRecord effective = VoiceConvergencePolicy.EffectiveRecord(record, convergence);
            if (!effective.HadOriginal && !live.Exists)
            {
                Project(result, relativePath, VoiceRestoreAction.AlreadyReleased, "added-file-already-absent");
                return;
            }
            if (convergence.Kind == VoiceConvergenceKind.ForeignChange
                || (live.Exists && !string.Equals(live.Sha256, effective.LastWrittenSha256, StringComparison.Ordinal)))
            {
                Project(result, relativePath, VoiceRestoreAction.Conflict, "modified-after-write");
                return;
            }
            if (!effective.HadOriginal)
                Project(result, relativePath, VoiceRestoreAction.DeleteAddedFile, "delete-file-added-by-manager");
            else
                Project(result, relativePath, VoiceRestoreAction.RestoreFromBackup,
                    live.Exists ? "restore-original" : "restore-missing-original");
        }

        private static void Project(VoiceScanResult result, string relativePath, VoiceRestoreAction action, string reason)
        {
            VoiceRestoreProjectionItem item = new VoiceRestoreProjectionItem();
            item.RelativePath = relativePath;
            item.Action = action;
            item.Reason = reason ?? "";
            result.RestoreProjection.Add(item);
        }

        private static VoiceScanItem Item(string relativePath, long targetBytes, LiveFile live)
        {
            VoiceScanItem item = new VoiceScanItem();
            item.RelativePath = relativePath;
            item.TargetBytes = targetBytes;
            item.LiveExists = live.Exists;
            item.LiveBytes = live.Bytes;
            item.LiveSha256 = live.Sha256;
            return item;
        }

        private static void Sort(VoiceScanResult result, VoiceScanItem item, VoiceScanDisposition disposition, string reason)
        {
            item.Disposition = disposition;
            item.Reason = reason ?? "";
            switch (disposition)
            {
                case VoiceScanDisposition.UpToDate: result.UpToDate.Add(item); break;
                case VoiceScanDisposition.ToDownload: result.ToDownload.Add(item); break;
                case VoiceScanDisposition.ToUpdate: result.ToUpdate.Add(item); break;
                case VoiceScanDisposition.ToRetire: result.ToRetire.Add(item); break;
                default: result.Conflicts.Add(item); break;
            }
        }

        /// <summary>
        /// Each path is looked at once per scan. A file that exists but cannot be sized or hashed,
        /// or whose path is unsafe, comes back as existing with an Error and no hash.
        /// </summary>
        private LiveFile Observe(string relativePath, Dictionary<string, LiveFile> seen)
        {
            LiveFile live;
            if (seen.TryGetValue(relativePath, out live)) return live;
            live = new LiveFile();
            seen.Add(relativePath, live);
            try
            {
                string path = store.Paths.LivePathFor(relativePath);
                VoiceRelativePathRules.EnsureNoReparse(store.Paths.RussianRoot, path, "$live");
                FileAttributes attributes;
                try { attributes = File.GetAttributes(path); }
                catch (FileNotFoundException) { return live; }
                catch (DirectoryNotFoundException) { return live; }
                live.Exists = true;
                if ((attributes & FileAttributes.Directory) != 0) throw new IOException("语音目标不是普通文件");
                FileInfo info = new FileInfo(path);
                long bytes = info.Length;
                live.Sha256 = VoiceFileDigest.Sha256Of(path);
                live.Bytes = bytes;
            }
            catch (IOException e) { Unreadable(live, e); }
            catch (UnauthorizedAccessException e) { Unreadable(live, e); }
            catch (InvalidDataException e) { Unreadable(live, e); }
            return live;
        }

        private static void Unreadable(LiveFile live, Exception e)
        {
            live.Exists = true;
            live.Bytes = -1;
            live.Sha256 = null;
            live.Error = e.Message;
        }

        /// <summary>
        /// One live file: Bytes is -1 until the file has been sized.
        /// </summary>
        private sealed class LiveFile
        {
            internal bool Exists;
            internal long Bytes = -1;
            internal string Sha256;
            internal string Error;
        }
    }
}
