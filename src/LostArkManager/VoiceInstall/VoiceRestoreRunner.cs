/*
 * Applies restore projections and signed retire declarations to the live voice files, one entry at
 * a time. RestoreAll and RetireAll walk their scan lists. For each entry they read its recovery
 * record from VoiceRecoveryStore and hash the live file. They then delete a manager-added file,
 * copy a verified backup back over the live path through AtomicPlace, or leave the disk alone and
 * report a conflict or a skip. Journal records bracket each destructive step, and the recovery
 * index is rebuilt once after each batch.
 */
namespace Bribetro.LostArkManager.VoiceInstall {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using Bribetro.LostArkManager.Install;

    /// <summary>一条恢复条目的结果。</summary>
    internal sealed class VoiceRestoreItemResult {
        internal string RelativePath;
        internal VoiceRestoreItemOutcome Outcome;
        internal string Reason = "";
        internal string Message = "";
    }

    /// <summary>一条退役条目结果，专门用于 RetireAll 报告。</summary>
    internal sealed class VoiceRetireItemResult {
        internal string RelativePath;
        internal VoiceRetireItemOutcome Outcome;
        internal string Action = "";
        internal string Reason = "";
    }

    /// <summary>逐条聚合的语音恢复报告。</summary>
    internal sealed class VoiceRestoreReport {
        /// <summary>
        /// Each entry increments exactly one counter according to its outcome, and an outcome
        /// outside the listed cases lands in Failed.
        /// </summary>
        internal int Restored;
        internal int Deleted;
        internal int AlreadyRestored;
        internal int Canceled;
        internal int Conflicts;
        internal int Failed;
        internal readonly List<VoiceRestoreItemResult> Items = new List<VoiceRestoreItemResult>();
    }

    /// <summary>退役逐条报告。</summary>
    internal sealed class VoiceRetireReport {
        internal int RestoredOriginal;
        internal int Deleted;
        internal int AlreadyAbsent;
        internal int Skipped;
        internal int Failed;
        internal readonly List<VoiceRetireItemResult> Items = new List<VoiceRetireItemResult>();
        /// <summary>
        /// Warnings are copied from the scan rather than produced by retirement.
        /// </summary>
        internal readonly List<string> Warnings = new List<string>();
    }

    /// <summary>
    /// 把恢复投影与签名清单的退役声明执行到磁盘：从已验证的备份原子还原原始文件，
    /// 或删除由管理器添加的文件，并清除对应的恢复元数据。冲突条目不做改动。
    /// </summary>
    internal sealed class VoiceRestoreRunner {
        /// <summary>
        /// A 1,048,576-byte buffer, used for both file streams and the copy loop in CopyFlushed.
        /// </summary>
        private const int BufferSize = 1024 * 1024;

        private readonly VoiceRecoveryStore store;
        private readonly VoiceRecoveryJournal journal;

        /// <summary>
        /// 每个恢复条目处理完成后调用。
        /// </summary>
        internal Action<VoiceRestoreItemResult> AfterItemRestored;

        internal VoiceRestoreRunner(VoiceRecoveryStore storeValue, VoiceRecoveryJournal journalValue) {
            if (storeValue == null) {
                throw new ArgumentNullException("storeValue");
            }
            // Every restore path deletes or rewrites recovery records, so a store that does not
            // allow writes is refused up front.
            if (!storeValue.WritesAllowed) {
                throw new InvalidOperationException("恢复执行器需要一个允许写入的恢复元数据存储");
            }
            store = storeValue;
            // journal may be null. WriteJournal and ClearJournal then do nothing.
            journal = journalValue;
        }

        internal VoiceRestoreReport RestoreAll(VoiceScanResult scan, DateTime nowUtc) {
            if (scan == null) {
                throw new ArgumentNullException("scan");
            }
            VoiceRestoreReport report = new VoiceRestoreReport();
            // One stamp is computed per batch, so every journal record written in this run carries
            // the same start time.
            string stamp = Stamp(nowUtc);
            for (int index = 0; index < scan.RestoreProjection.Count; index = checked(index + 1)) {
                VoiceRestoreProjectionItem projected = scan.RestoreProjection[index];
                VoiceRestoreItemResult item = RestoreOne(projected, stamp);
                report.Items.Add(item);
                if (AfterItemRestored != null) {
                    AfterItemRestored(item);
                }
                switch (item.Outcome) {
                    case VoiceRestoreItemOutcome.Restored:
                        report.Restored = checked(report.Restored + 1);
                        break;
                    case VoiceRestoreItemOutcome.Deleted:
                        report.Deleted = checked(report.Deleted + 1);
                        break;
                    case VoiceRestoreItemOutcome.AlreadyRestored:
                        report.AlreadyRestored = checked(report.AlreadyRestored + 1);
                        break;
                    case VoiceRestoreItemOutcome.CanceledPendingInstall:
                        report.Canceled = checked(report.Canceled + 1);
                        break;
                    case VoiceRestoreItemOutcome.Conflict:
                        report.Conflicts = checked(report.Conflicts + 1);
                        break;
                    default:
                        report.Failed = checked(report.Failed + 1);
                        break;
                }
            }
            // The index is rebuilt after the whole loop, whatever the outcomes were. A failed
            // rebuild is not reflected in the returned report.
            RefreshIndex();
            return report;
        }

        private VoiceRestoreItemResult RestoreOne(VoiceRestoreProjectionItem projected, string stamp) {
            VoiceRestoreItemResult item = new VoiceRestoreItemResult();
            item.RelativePath = projected.RelativePath;
            item.Reason = projected.Reason;
            // A projection already marked as a conflict is returned untouched, without reading its
            // record.
            if (projected.Action == VoiceRestoreAction.Conflict) {
                item.Outcome = VoiceRestoreItemOutcome.Conflict;
                // 报告冲突不会导致元数据或文件丢失。
                return item;
            }
            VoiceRecoveryEntry entry = store.ReadRecord(projected.RelativePath);
            // A missing or damaged record also becomes a conflict rather than a failure, so the
            // file is left alone. The reason is the store's damage reason, sidecar-damaged, or
            // sidecar-missing.
            if (entry == null || entry.Damaged || entry.Record == null) {
                item.Outcome = VoiceRestoreItemOutcome.Conflict;
                item.Reason = entry != null ? (entry.DamageReason ?? "sidecar-damaged") : "sidecar-missing";
                return item;
            }
            VoiceRecoveryRecord record = entry.Record;
            string livePath;
            bool liveExists;
            string liveSha;
            try {
                livePath = store.Paths.LivePathFor(record.RelativePath);
                // The live path is checked against reparse points under store.Paths.RussianRoot
                // before it is hashed. A violation surfaces as InvalidDataException and fails only
                // this entry.
                VoiceRelativePathRules.EnsureNoReparse(store.Paths.RussianRoot, livePath, "$live");
                liveExists = File.Exists(livePath);
                liveSha = liveExists ? VoiceFileDigest.Sha256Of(livePath) : null;
            } catch (InvalidDataException ex) {
                return Failed(item, ex.Message);
            } catch (IOException ex) {
                return Failed(item, ex.Message);
            } catch (UnauthorizedAccessException ex) {
                return Failed(item, ex.Message);
            }

            // The backup is inspected only for records still in the BackupPending phase; otherwise
            // the convergence policy receives null.
            VoiceBackupStatus pendingBackup = record.Phase == VoiceRecoveryPhase.BackupPending
                ? store.InspectBackup(record, true) : null;
            VoiceConvergence convergence = VoiceConvergencePolicy.Resolve(
                record, liveExists, liveSha, pendingBackup, stamp);
            if (convergence.Kind == VoiceConvergenceKind.Conflict) {
                item.Outcome = VoiceRestoreItemOutcome.Conflict;
                item.Reason = convergence.Reason;
                return item;
            }
            try {
                // These three kinds all go to CancelPendingInstall, which releases the record
                // without writing the live file.
                if (convergence.Kind == VoiceConvergenceKind.CommitNotPerformed
                    || convergence.Kind == VoiceConvergenceKind.BackupRedoRequired
                    || convergence.Kind == VoiceConvergenceKind.PromoteBackupCommitted) {
                    return CancelPendingInstall(item, record, liveExists, liveSha);
                }
                VoiceRecoveryRecord effective = VoiceConvergencePolicy.EffectiveRecord(record, convergence);
                // When the policy adjusted the record, the adjusted version is persisted before
                // any file changes, so a later run starts from it.
                if (convergence.NeedsPersist) {
                    store.WriteRecord(effective);
                }
                // A foreign change is accepted only when a manager-added file is already gone. Any
                // other foreign change is reported as a conflict.
                if (convergence.Kind == VoiceConvergenceKind.ForeignChange) {
                    if (!liveExists && !effective.HadOriginal) {
                        return ReleaseAsAlreadyRestored(item, effective, "added-file-already-absent");
                    }
                    item.Outcome = VoiceRestoreItemOutcome.Conflict;
                    item.Reason = "modified-after-write";
                    return item;
                }
                // No original existed, so restoring means deleting the added file, and only while
                // its hash still equals the last write.
                if (!effective.HadOriginal) {
                    if (!liveExists) {
                        return ReleaseAsAlreadyRestored(item, effective, "added-file-already-absent");
                    }
                    if (!string.Equals(liveSha, effective.LastWrittenSha256, StringComparison.Ordinal)) {
                        item.Outcome = VoiceRestoreItemOutcome.Conflict;
                        item.Reason = "modified-after-write";
                        return item;
                    }
                    // The journal entry is written before the delete. The record and the journal
                    // are cleared only after the file is gone, so an interruption leaves the
                    // expected before-hash on record.
                    WriteJournal(VoiceJournalOperation.Restore, effective.RelativePath,
                        VoiceJournalStep.LiveReplacePending, liveSha, null, stamp);
                    File.Delete(livePath);
                    store.DeleteRecord(effective.RelativePath);
                    ClearJournal();
                    item.Outcome = VoiceRestoreItemOutcome.Deleted;
                    item.Reason = "deleted-file-added-by-manager";
                    return item;
                }
                // With an original present, a live file whose hash differs from the last write is
                // a conflict. A missing live file still goes on to restore from backup.
                if (liveExists && !string.Equals(liveSha, effective.LastWrittenSha256, StringComparison.Ordinal)) {
                    item.Outcome = VoiceRestoreItemOutcome.Conflict;
                    item.Reason = "modified-after-write";
                    return item;
                }
                return RestoreFromBackup(item, effective, livePath, liveExists, stamp);
            } catch (VoiceSimulatedTerminationException) {
                throw;
            } catch (Exception ex) {
                // 逐条隔离：单条失败不影响其它条目。
                return Failed(item, ex.Message);
            }
        }

        /// <summary>
        /// 取消尚未提交的安装，并释放该条目的恢复元数据。
        /// </summary>
        private VoiceRestoreItemResult CancelPendingInstall(
            VoiceRestoreItemResult item,
            VoiceRecoveryRecord record,
            bool liveExists,
            string liveSha) {
            // For a file the manager would have added, any live file was put there by something
            // other than this install, so it is a conflict. Otherwise only the record is removed.
            if (!record.HadOriginal) {
                if (liveExists) {
                    item.Outcome = VoiceRestoreItemOutcome.Conflict;
                    item.Reason = "pending-install-live-unexpected";
                    return item;
                }
                store.DeleteRecord(record.RelativePath);
                item.Outcome = VoiceRestoreItemOutcome.AlreadyRestored;
                item.Reason = "install-never-committed-nothing-to-undo";
                return item;
            }
            // A present backup must hash the same as the live file before the backup copy is
            // deleted; a mismatch keeps both. A missing backup still lets the record be released.
            VoiceBackupStatus backup = store.InspectBackup(record, true);
            if (backup.Present) {
                if (!string.Equals(backup.Sha256, liveSha, StringComparison.Ordinal)) {
                    item.Outcome = VoiceRestoreItemOutcome.Conflict;
                    item.Reason = "pending-install-backup-mismatch";
                    return item;
                }
                // BackupRelPath falls back to the live relative path when the record names no
                // separate backup location.
                string backupPath = store.Paths.BackupPathFor(record.BackupRelPath ?? record.RelativePath);
                File.Delete(backupPath);
            }
            store.DeleteRecord(record.RelativePath);
            item.Outcome = VoiceRestoreItemOutcome.CanceledPendingInstall;
            item.Reason = "install-never-committed-live-untouched";
            return item;
        }

        private VoiceRestoreItemResult ReleaseAsAlreadyRestored(
            VoiceRestoreItemResult item,
            VoiceRecoveryRecord record,
            string reason) {
            // Only the metadata is released; no file is touched.
            store.DeleteRecord(record.RelativePath);
            item.Outcome = VoiceRestoreItemOutcome.AlreadyRestored;
            item.Reason = reason;
            return item;
        }

        private VoiceRestoreItemResult RestoreFromBackup(
            VoiceRestoreItemResult item,
            VoiceRecoveryRecord record,
            string livePath,
            bool liveExists,
            string stamp) {
            VoiceBackupStatus backup = store.InspectBackup(record, true);
            // The backup must be verified. Otherwise the entry becomes a conflict carrying the
            // backup's reason, or backup-unavailable.
            if (!backup.Verified) {
                item.Outcome = VoiceRestoreItemOutcome.Conflict;
                item.Reason = backup.Reason.Length > 0 ? backup.Reason : "backup-unavailable";
                return item;
            }
            string backupPath = store.Paths.BackupPathFor(record.BackupRelPath ?? record.RelativePath);
            // The journal records the expected before-hash (the last manager write) and the
            // after-hash (the original) before placement starts.
            WriteJournal(VoiceJournalOperation.Restore, record.RelativePath,
                VoiceJournalStep.LiveStagePending, record.LastWrittenSha256, record.OriginalSha256, stamp);
            // AtomicPlace checks the original byte count and SHA-256 both on the stage and after
            // placement. It throws on a mismatch, which RestoreOne turns into a failure while the
            // record still exists.
            AtomicPlace(backupPath, livePath, record.OriginalBytes, record.OriginalSha256, liveExists);
            // The record is dropped only after placement succeeds, and the backup after that. An
            // I/O error while deleting the backup is ignored, leaving the file on disk.
            store.DeleteRecord(record.RelativePath);
            try {
                if (File.Exists(backupPath)) {
                    File.Delete(backupPath);
                }
            } catch (IOException) {
            }
            ClearJournal();
            item.Outcome = VoiceRestoreItemOutcome.Restored;
            // The reason shows whether an existing live file was replaced or a missing one was
            // recreated.
            item.Reason = liveExists ? "restored-branch-a" : "restored-branch-b";
            return item;
        }

        /// <summary>
        /// 按已签名清单的退役声明处理扫描出的待退役条目。
        /// </summary>
        internal VoiceRetireReport RetireAll(
            VoiceManifestV2 manifest,
            VoiceScanResult scan,
            DateTime nowUtc) {
            if (manifest == null) {
                throw new ArgumentNullException("manifest");
            }
            if (scan == null) {
                throw new ArgumentNullException("scan");
            }
            VoiceRetireReport report = new VoiceRetireReport();
            // Scan warnings are passed into the report unchanged.
            report.Warnings.AddRange(scan.Warnings);
            string stamp = Stamp(nowUtc);

            foreach (VoiceScanItem candidate in scan.ToRetire) {
                // Only paths declared in the manifest's retired list are acted on. An undeclared
                // candidate is skipped and counted without touching the disk.
                VoiceRetiredFileV2 definition = manifest.FindRetired(candidate.RelativePath);
                VoiceRetireItemResult item = new VoiceRetireItemResult();
                item.RelativePath = candidate.RelativePath;
                // Action holds the declared action's name, or <missing> when the manifest declares
                // none.
                item.Action = definition == null ? "<missing>" : definition.Action.ToString();
                item.Reason = candidate.Reason;
                if (definition == null) {
                    item.Outcome = VoiceRetireItemOutcome.Skipped;
                    item.Reason = "not-declared-in-retired-files";
                    report.Skipped = checked(report.Skipped + 1);
                    report.Items.Add(item);
                    continue;
                }
                // As in RestoreOne, only the simulated termination exception escapes. Any other
                // exception marks the entry Failed, with the exception message as its reason.
                try {
                    ExecuteRetire(definition, item, stamp);
                } catch (VoiceSimulatedTerminationException) {
                    throw;
                } catch (Exception ex) {
                    item.Outcome = VoiceRetireItemOutcome.Failed;
                    item.Reason = ex.Message;
                }
                switch (item.Outcome) {
                    case VoiceRetireItemOutcome.RestoredOriginal:
                        report.RestoredOriginal = checked(report.RestoredOriginal + 1);
                        break;
                    case VoiceRetireItemOutcome.Deleted:
                        report.Deleted = checked(report.Deleted + 1);
                        break;
                    case VoiceRetireItemOutcome.AlreadyAbsent:
                        report.AlreadyAbsent = checked(report.AlreadyAbsent + 1);
                        break;
                    case VoiceRetireItemOutcome.Skipped:
                        report.Skipped = checked(report.Skipped + 1);
                        break;
                    default:
                        report.Failed = checked(report.Failed + 1);
                        break;
                }
                report.Items.Add(item);
            }
            RefreshIndex();
            return report;
        }

        private void ExecuteRetire(
            VoiceRetiredFileV2 retired,
            VoiceRetireItemResult item,
            string stamp) {
            VoiceRecoveryEntry entry = store.ReadRecord(retired.RelativePath);
            if (entry == null || entry.Damaged || entry.Record == null) {
                // 没有记录就无法证明该文件仍由管理器管理。
                item.Outcome = VoiceRetireItemOutcome.Skipped;
                item.Reason = "sidecar-unavailable";
                return;
            }
            VoiceRecoveryRecord record = entry.Record;
            string livePath = store.Paths.LivePathFor(record.RelativePath);
            // Errors while hashing the live file propagate to RetireAll, which records the entry
            // as failed.
            bool liveExists = File.Exists(livePath);
            string liveSha = liveExists ? VoiceFileDigest.Sha256Of(livePath) : null;

            // A missing live file is resolved only for a Delete of a manager-added file, where the
            // record is released. Every other missing case is skipped with live-missing.
            if (!liveExists) {
                if (retired.Action == VoiceRetireAction.Delete && !record.HadOriginal) {
                    store.DeleteRecord(record.RelativePath);
                    item.Outcome = VoiceRetireItemOutcome.AlreadyAbsent;
                    item.Reason = "already-absent-metadata-released";
                    return;
                }
                item.Outcome = VoiceRetireItemOutcome.Skipped;
                item.Reason = "live-missing";
                return;
            }
            // Retirement acts only on a Managed record whose last written hash exactly matches the
            // live file. Any other phase, or a changed file, is skipped rather than reported as a
            // conflict.
            if (record.Phase != VoiceRecoveryPhase.Managed
                || !record.HasLastWritten
                || !string.Equals(liveSha, record.LastWrittenSha256, StringComparison.Ordinal)) {
                item.Outcome = VoiceRetireItemOutcome.Skipped;
                item.Reason = "live-modified-after-write";
                return;
            }

            if (retired.Action == VoiceRetireAction.Delete) {
                // Delete never removes a file that replaced an original; such entries are skipped.
                if (record.HadOriginal) {
                    item.Outcome = VoiceRetireItemOutcome.Skipped;
                    item.Reason = "delete-refused-had-original";
                    return;
                }
                WriteJournal(VoiceJournalOperation.Retire, record.RelativePath,
                    VoiceJournalStep.LiveReplacePending, liveSha, null, stamp);
                File.Delete(livePath);
                store.DeleteRecord(record.RelativePath);
                ClearJournal();
                item.Outcome = VoiceRetireItemOutcome.Deleted;
                item.Reason = "deleted";
                return;
            }

            // RESTORE_ORIGINAL由精确验证的备份支持。
            if (!record.HadOriginal) {
                item.Outcome = VoiceRetireItemOutcome.Skipped;
                item.Reason = "restore-original-without-original";
                return;
            }
            VoiceBackupStatus backup = store.InspectBackup(record, true);
            if (!backup.Verified) {
                item.Outcome = VoiceRetireItemOutcome.Skipped;
                item.Reason = "backup-unavailable:" + backup.Reason;
                return;
            }
            string backupPath = store.Paths.BackupPathFor(record.BackupRelPath ?? record.RelativePath);
            // The before-hash here is the live hash just read, which the check above has already
            // matched to LastWrittenSha256.
            WriteJournal(VoiceJournalOperation.Retire, record.RelativePath,
                VoiceJournalStep.LiveStagePending, liveSha, record.OriginalSha256, stamp);
            // targetExists is true because the live file was confirmed present. If it disappears
            // in the meantime, opening it inside AtomicPlace throws.
            AtomicPlace(backupPath, livePath, record.OriginalBytes, record.OriginalSha256, true);
            store.DeleteRecord(record.RelativePath);
            try {
                if (File.Exists(backupPath)) {
                    File.Delete(backupPath);
                }
            } catch (IOException) {
            }
            ClearJournal();
            item.Outcome = VoiceRetireItemOutcome.RestoredOriginal;
            item.Reason = "restored-original";
        }

        /// <summary>
        /// 经由暂存文件把 sourcePath 原子地放到 targetPath，并在放置前后校验字节数与 SHA-256；
        /// 失败时尽量把原目标文件放回原位。
        /// </summary>
        private static void AtomicPlace(
            string sourcePath,
            string targetPath,
            long bytes,
            string sha256,
            bool targetExists) {
            // Each attempt gets fresh stage and preserve names next to the target, using a GUID in
            // N format.
            string stage = targetPath + ".tmp." + Guid.NewGuid().ToString("N");
            string preserve = null;
            try {
                string targetDir = Path.GetDirectoryName(targetPath);
                if (!Directory.Exists(targetDir)) {
                    Directory.CreateDirectory(targetDir);
                }
                // CopyFlushed creates the stage with CreateNew, so an existing file at that name
                // aborts the operation rather than being overwritten.
                CopyFlushed(sourcePath, stage);
                RequireIdentity(stage, bytes, sha256, "恢复 stage 文件");
                if (targetExists) {
                    // The existing target is opened and validated through NativeFileSafety, and
                    // the handle is closed again before File.Replace runs.
                    FileStream stream = new FileStream(targetPath, FileMode.Open, FileAccess.Read,
                        FileShare.Read, 4096, FileOptions.None);
                    try {
                        NativeFileSafety.ValidateOpenFile(stream, targetPath, "恢复目标文件");
                    } finally {
                        if (stream != null) {
                            stream.Dispose();
                        }
                    }
                    preserve = targetPath + ".bak." + Guid.NewGuid().ToString("N");
                    // File.Replace swaps the stage in and moves the old target to preserve, so the
                    // previous contents survive until the placed file has been checked.
                    File.Replace(stage, targetPath, preserve, false);
                } else {
                    // The caller saw no target, so a target that appears now stops the operation
                    // instead of being replaced.
                    if (File.Exists(targetPath)) {
                        throw new IOException("目标在恢复期间被其它进程创建，安全中止");
                    }
                    File.Move(stage, targetPath);
                }
                // The placed file is checked again. A mismatch throws and falls into the rollback
                // below.
                RequireIdentity(targetPath, bytes, sha256, "恢复后的文件");
            } catch {
                // Rollback: a preserved old target is moved back over the target with its errors
                // ignored. Then the stage and preserve files are removed and the original
                // exception is rethrown.
                if (preserve != null && File.Exists(preserve)) {
                    // 将之前保存的目标文件放回原位。
                    try {
                        File.Replace(preserve, targetPath, null, false);
                    } catch (IOException) {
                    } catch (UnauthorizedAccessException) {
                    }
                }
                TryDelete(stage);
                TryDelete(preserve);
                throw;
            }
            // On success the preserved old target is deleted.
            TryDelete(preserve);
        }

        private static void CopyFlushed(string source, string destination) {
            // The source is read sequentially and the destination is written with WriteThrough.
            // Flush(true) then pushes the data to disk before the identity check.
            using (FileStream sourceStream = new FileStream(
                       source, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan))
            using (FileStream destinationStream = new FileStream(
                       destination, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                       BufferSize, FileOptions.WriteThrough)) {
                byte[] buffer = new byte[BufferSize];
                int count;
                while ((count = sourceStream.Read(buffer, 0, buffer.Length)) > 0) {
                    destinationStream.Write(buffer, 0, count);
                }
                destinationStream.Flush(true);
            }
        }

        /// <summary>
        /// The length is checked before hashing, so a size mismatch fails without reading the file.
        /// The hash comparison is ordinal, so letter case must match the stored digest.
        /// </summary>
        private static void RequireIdentity(string path, long bytes, string sha256, string label) {
            FileInfo info = new FileInfo(path);
            if (!info.Exists) {
                throw new IOException(label + " 不存在");
            }
            if (info.Length != bytes) {
                throw new IOException(label + " 字节数不符");
            }
            if (!string.Equals(VoiceFileDigest.Sha256Of(path), sha256, StringComparison.Ordinal)) {
                throw new IOException(label + " SHA-256 不符");
            }
        }

        /// <summary>
        /// 从现有恢复元数据重新生成索引并保存；失败时返回 false。
        /// </summary>
        internal bool RefreshIndex() {
            // The index is rebuilt from whatever sidecars remain on disk, so it reflects records
            // deleted during the batch.
            try {
                store.SaveIndex(store.EnumerateSidecars());
                return true;
            } catch (IOException) {
                return false;
            } catch (UnauthorizedAccessException) {
                return false;
            }
        }

        private void WriteJournal(
            VoiceJournalOperation operation,
            string relativePath,
            VoiceJournalStep step,
            string before,
            string after,
            string stamp) {
            // Journal writes are best effort: a null journal, an I/O error or an access error is
            // swallowed, and the file operation goes ahead.
            if (journal == null) {
                return;
            }
            try {
                VoiceJournalRecord record = new VoiceJournalRecord();
                record.Operation = operation;
                record.RelativePath = relativePath;
                record.Step = step;
                record.ExpectedBeforeSha256 = before;
                record.ExpectedAfterSha256 = after;
                record.StartedAtUtc = stamp;
                journal.Write(record);
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }

        private void ClearJournal() {
            if (journal == null) {
                return;
            }
            try {
                journal.Clear();
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }

        private static void TryDelete(string path) {
            if (string.IsNullOrEmpty(path)) {
                return;
            }
            try {
                if (File.Exists(path)) {
                    File.Delete(path);
                }
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }

        /// <summary>
        /// Failed sets Message, not Reason, so the reason already on the item is kept.
        /// </summary>
        private static VoiceRestoreItemResult Failed(VoiceRestoreItemResult item, string message) {
            item.Outcome = VoiceRestoreItemOutcome.Failed;
            item.Message = message ?? "";
            return item;
        }

        /// <summary>
        /// SpecifyKind relabels the value as UTC without converting it, so a local-kind time is
        /// printed unchanged with a Z suffix.
        /// </summary>
        private static string Stamp(DateTime nowUtc) {
            return DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc)
                .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}
