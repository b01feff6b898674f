/*
 * Installs one voice file at a time into the live client folder as a recoverable transaction, then
 * reconciles any recovery records that an interrupted run left behind. Write first records a
 * pending-write intent in a sidecar. If an original exists, it copies it to a verified backup. It
 * then stages, verifies and swaps in the new file, and finally marks the record Managed. A journal
 * entry comes before each step, so an interrupted step can be identified later. Converge walks
 * every sidecar, hashes the live file and moves each record forward, rolls it back or counts it as
 * a conflict. VoiceInstallSafety refuses a new install unless the journal is idle and every record
 * is settled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Bribetro.LostArkManager.VoiceInstall
{
    /// <summary>
    /// 语音文件的"写前备份"事务。
    ///
    /// 写入顺序：
    ///   1) 写 pendingWrite 意图（原始 SHA、目标 SHA、备份路径），并把原 sidecar 放入 previousRecordBase64
    ///   2) 原始文件存在时：.tmp 复制并刷新后校验，再落位为备份
    ///   3) 备份成功后才写 phase=BackupCommitted
    ///   4) live：.tmp 完成并校验后才 Move / File.Replace，落位失败时用替换备份恢复
    ///   5) 提交后写 phase = Managed；sidecar 写失败 → 由收敛循环补 Managed
    /// </summary>
    internal sealed class VoiceFileTransaction
    {
        /// <summary>
        /// Used both as the FileStream buffer size and the copy buffer in CopyFlushed: 1 MiB, so a
        /// 5 MiB file is copied in five reads.
        /// </summary>
        private const int BufferSize = 1024 * 1024;
        /// <summary>
        /// Must allow writes (checked in the constructor); every sidecar, backup path and index
        /// operation goes through it.
        /// </summary>
        private readonly VoiceRecoveryStore store;
        /// <summary>
        /// May be null: WriteJournal and ClearJournal then do nothing, and RequireStableForInstall
        /// skips the journal check.
        /// </summary>
        private readonly VoiceRecoveryJournal journal;
        /// <summary>
        /// May be null; every hook and failure switch is read only after a null check.
        /// </summary>
        private readonly VoiceFileTransactionHooks hooks;

        /// <summary>
        /// Throws if the store is null or read-only, so no transaction can start against metadata
        /// it cannot persist.
        /// </summary>
        internal VoiceFileTransaction(VoiceRecoveryStore storeValue, VoiceRecoveryJournal journalValue, VoiceFileTransactionHooks hooksValue)
        {
            if (storeValue == null) throw new ArgumentNullException("storeValue");
            if (!storeValue.WritesAllowed) throw new InvalidOperationException("写入事务需要一个允许写入的恢复元数据存储");
            store = storeValue;
            journal = journalValue;
            hooks = hooksValue;
        }

        /// <summary>
        /// Returns a result rather than throwing; the only exception that escapes is
        /// VoiceSimulatedTerminationException. Outcomes are AlreadyCurrent, Written,
        /// MetadataPendingConvergence (live changed but record not yet Managed), Failed or
        /// Conflict.
        /// </summary>
        internal VoiceFileWriteResult Write(VoiceFileWriteSpec spec, DateTime nowUtc)
        {
            if (spec == null) throw new ArgumentNullException("spec");
            VoiceFileWriteResult result = new VoiceFileWriteResult();
            result.RelativePath = spec.RelativePath;
            // One timestamp per call, reused for every journal entry and record field written
            // during this write.
            string stamp = Stamp(nowUtc);
            string livePath = null;
            VoiceRecoveryRecord record = null;
            try
            {
                livePath = store.Paths.LivePathFor(spec.RelativePath);
                VoiceRelativePathRules.EnsureNoReparse(store.Paths.RussianRoot, livePath, "$live");
                // Stops before touching anything if the journal shows an active step or any
                // sidecar is not fully settled.
                VoiceInstallSafety.RequireStableForInstall(store, journal);
                // The downloaded source must already match the expected size and SHA-256, so a bad
                // cache never reaches the backup or live stages.
                RequireIdentity(spec.SourcePath, spec.TargetBytes, spec.TargetSha256, "下载缓存");
                bool hadOriginal = SafeExists(livePath);
                // An existing target must not be a reparse point and must pass the native
                // open-file validation before it is hashed.
                if (hadOriginal) RequireSafeExistingTarget(livePath);
                string liveSha = hadOriginal ? VoiceFileDigest.Sha256Of(livePath) : null;
                // Hash and length must both match; only then does the method return without
                // writing a sidecar or journal entry.
                if (hadOriginal && string.Equals(liveSha, spec.TargetSha256, StringComparison.Ordinal)
                    && new FileInfo(livePath).Length == spec.TargetBytes)
                {
                    // 目标内容已一致：不制造实际改动，不开启恢复。
                    result.Outcome = VoiceWriteOutcome.AlreadyCurrent;
                    result.Reason = "already-current";
                    return result;
                }
                string sidecarPath = store.Paths.SidecarPathFor(spec.RelativePath);
                VoiceRelativePathRules.EnsureNoReparse(store.Paths.BackupRoot, sidecarPath, "$sidecar");
                // Previous sidecar bytes are kept verbatim so that a rollback can put them back
                // byte for byte.
                byte[] previousRecord = SafeExists(sidecarPath) ? File.ReadAllBytes(sidecarPath) : null;
                // Uses the same 8192-byte limit that RequireStableForInstall applies when it
                // parses a damaged record.
                if (previousRecord != null && previousRecord.Length > 8192)
                {
                    throw new IOException("恢复记录过大，无法安全保存");
                }
                record = new VoiceRecoveryRecord();
                record.RelativePath = spec.RelativePath;
                // With no original there is nothing to back up, so the record starts directly at
                // IntentNoOriginal.
                record.Phase = hadOriginal ? VoiceRecoveryPhase.BackupPending : VoiceRecoveryPhase.IntentNoOriginal;
                record.HadOriginal = hadOriginal;
                // -1 marks the absence of an original.
                record.OriginalBytes = hadOriginal ? new FileInfo(livePath).Length : -1;
                record.OriginalSha256 = liveSha;
                // A fresh GUID-named file under baselines means a new backup never overwrites the
                // one the previous record points to; ReleasePreviousBackup frees the old one after
                // success.
                record.BackupRelPath = hadOriginal ? ("baselines\\" + Guid.NewGuid().ToString("N") + ".bin") : null;
                record.PendingWriteBytes = spec.TargetBytes;
                record.PendingWriteSha256 = spec.TargetSha256;
                record.CapturedAtUtc = stamp;
                record.UpdatedAtUtc = stamp;
                // Stays true until Managed is written. Converge uses it to choose between
                // completing this write and rolling it back to the baseline.
                record.BaselineTransition = true;
                record.PreviousRecordBase64 = previousRecord == null ? null : Convert.ToBase64String(previousRecord);
                // On failure, TryWriteIntent has already set a Failed result, and the rollback
                // below then restores the previous sidecar state.
                if (TryWriteIntent(record, VoiceJournalStep.MetaIntentWritten, spec, stamp, result))
                {
                    if (hadOriginal)
                    {
                        ResumeBackup(spec, result, record, livePath, liveSha, stamp);
                    }
                    else
                    {
                        LivePhase(spec, result, record, livePath, stamp, false);
                    }
                }
                // Any outcome set without a live commit undoes this call's sidecar and backup. A
                // committed write (Written or MetadataPendingConvergence) keeps them.
                if (!result.LiveCommitted && result.Outcome != default(VoiceWriteOutcome))
                {
                    RollbackBaseline(record, livePath, true);
                }
                return result;
            }
            catch (VoiceSimulatedTerminationException)
            {
                // Rethrown without rollback so the disk is left exactly as a real power loss would
                // leave it.
                throw;
            }
            catch (Exception exception)
            {
                // Rollback runs only before the live file changed. If the rollback itself fails,
                // the result becomes a Conflict, and Converge and the install gate then have to
                // settle the state.
                if (record != null && !result.LiveCommitted)
                {
                    try { RollbackBaseline(record, livePath); }
                    catch (Exception rollback) { return Conflict(result, "baseline-pending:" + rollback.Message); }
                }
                return Fail(result, "unsafe-current-state", exception.Message);
            }
        }

        /// <summary>
        /// Copies the live original into a verified backup, persists BackupCommitted, and only then
        /// hands over to LivePhase. Every failure returns a Failed or Conflict result without
        /// changing the live file.
        /// </summary>
        private VoiceFileWriteResult ResumeBackup(VoiceFileWriteSpec spec, VoiceFileWriteResult result, VoiceRecoveryRecord record, string livePath, string liveSha, string stamp)
        {
            // Records arriving from Write already carry the intent, so this branch only fills in
            // an intent when it is missing.
            if (record.PendingWriteSha256 == null)
            {
                VoiceRecoveryRecord pending = record.Clone();
                pending.PendingWriteBytes = spec.TargetBytes;
                pending.PendingWriteSha256 = spec.TargetSha256;
                pending.UpdatedAtUtc = stamp;
                if (!TryWriteIntent(pending, VoiceJournalStep.MetaIntentWritten, spec, stamp, result))
                    return result;
                record = pending;
            }

            // Backing up requires a hash of the original; without one the state cannot be trusted.
            if (liveSha == null)
            {
                return Conflict(result, "backup-pending-live-absent");
            }
            string backupPath;
            // BackupPathFor throws InvalidDataException for a path it rejects; that is reported as
            // Failed instead of escaping.
            try { backupPath = store.Paths.BackupPathFor(record.BackupRelPath ?? spec.RelativePath); }
            catch (InvalidDataException exception) { return Fail(result, "backup-path-unsafe", exception.Message); }

            // The live file must still have the recorded original size and hash before it is
            // copied.
            RequireBefore(record, livePath);
            long originalBytes = record.OriginalBytes;
            WriteJournal(VoiceJournalOperation.Update, spec.RelativePath, VoiceJournalStep.BackupStagePending, liveSha, spec.TargetSha256, stamp);
            // The stage name is the backup path plus ".tmp." and 32 hex characters.
            string backupStage = backupPath + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                VoiceRelativePathRules.EnsureNoReparse(store.Paths.BackupRoot, backupPath, "$backup");
                Directory.CreateDirectory(Path.GetDirectoryName(backupPath));
                if (hooks != null && hooks.FailBackupStage)
                    throw new IOException("fixture: 模拟备份写入失败（磁盘满）");
                // CopyFlushed opens the destination with CreateNew, so an existing file of that
                // name makes the copy fail instead of being overwritten.
                CopyFlushed(livePath, backupStage);
                Invoke(hooks == null ? null : hooks.AfterBackupStaged);
                // Checks the live file again after the copy; if it changed during the copy, the
                // stage could hold a mix and is rejected.
                RequireBefore(record, livePath);
                RequireIdentity(backupStage, originalBytes, liveSha, "备份临时文件");
                WriteJournal(VoiceJournalOperation.Update, spec.RelativePath, VoiceJournalStep.BackupCommitPending, liveSha, spec.TargetSha256, stamp);
                // Renamed only after the stage has been verified, so the backup path never holds
                // unverified bytes.
                File.Move(backupStage, backupPath);
                RequireIdentity(backupPath, originalBytes, liveSha, "备份文件");
                result.BackupCaptured = true;
                Invoke(hooks == null ? null : hooks.AfterBackupCommitted);
            }
            // 模拟断电必须向上抛出，不能被当作普通失败处理。
            catch (VoiceSimulatedTerminationException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // Only the stage is removed here. A backup that was already moved but then failed
                // verification is deleted by Write's rollback through BackupRelPath.
                TryDelete(backupStage);
                return Fail(result, "backup-failed", exception.Message);
            }

            // Cloned so the record passed in stays unchanged as the reference for rollback.
            VoiceRecoveryRecord backupCommitted = record.Clone();
            backupCommitted.Phase = VoiceRecoveryPhase.BackupCommitted;
            backupCommitted.HadOriginal = true;
            backupCommitted.OriginalBytes = originalBytes;
            backupCommitted.OriginalSha256 = liveSha;
            // Same fallback as when the backup path was built, so the record names the file just
            // written.
            backupCommitted.BackupRelPath = record.BackupRelPath ?? spec.RelativePath;
            backupCommitted.UpdatedAtUtc = stamp;
            try
            {
                WriteJournal(VoiceJournalOperation.Update, spec.RelativePath, VoiceJournalStep.MetaBackupCommitted, liveSha, spec.TargetSha256, stamp);
                store.WriteRecord(backupCommitted);
                Invoke(hooks == null ? null : hooks.AfterMetaBackupCommitted);
            }
            catch (VoiceSimulatedTerminationException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // The sidecar still says BackupPending. Write sees the Failed result and rolls
                // back.
                return Fail(result, "meta-backup-committed-failed", exception.Message);
            }
            return LivePhase(spec, result, backupCommitted, livePath, stamp, true);
        }

        /// <summary>
        /// Stages the source beside the live file, verifies it, swaps it in, and verifies the live
        /// result. Only then does it write the Managed record. A failure before the swap completes
        /// tries to restore the previous live file.
        /// </summary>
        private VoiceFileWriteResult LivePhase(VoiceFileWriteSpec spec, VoiceFileWriteResult result, VoiceRecoveryRecord record, string livePath, string stamp, bool hadOriginal)
        {
            // The sidecar must name this exact target hash before the live file changes. That is
            // how Converge later recognises a completed swap.
            if (!record.HasPendingWrite || !string.Equals(record.PendingWriteSha256, spec.TargetSha256, StringComparison.Ordinal))
            {
                VoiceRecoveryRecord pending = record.Clone();
                pending.PendingWriteBytes = spec.TargetBytes;
                pending.PendingWriteSha256 = spec.TargetSha256;
                pending.UpdatedAtUtc = stamp;
                if (!TryWriteIntent(pending, VoiceJournalStep.MetaIntentWritten, spec, stamp, result))
                    return result;
                record = pending;
            }
            string liveStage = livePath + ".tmp." + Guid.NewGuid().ToString("N");
            // Decides between File.Replace, which keeps the old file, and File.Move onto an empty
            // path.
            bool targetExisted = File.Exists(livePath);
            string replaceBackup = null;
            try
            {
                EnsureLiveParentDirectory(livePath);
                RequireBefore(record, livePath);
                if (targetExisted) RequireSafeExistingTarget(livePath);
                // Records what the live file is expected to hold before and after the swap.
                WriteJournal(VoiceJournalOperation.Update, spec.RelativePath, VoiceJournalStep.LiveStagePending, record.OriginalSha256, spec.TargetSha256, stamp);
                CopyFlushed(spec.SourcePath, liveStage);
                // The staged copy is checked against the expected size and hash before it can
                // replace anything.
                RequireIdentity(liveStage, spec.TargetBytes, spec.TargetSha256, "live stage 文件");
                Invoke(hooks == null ? null : hooks.AfterLiveStaged);
                WriteJournal(VoiceJournalOperation.Update, spec.RelativePath, VoiceJournalStep.LiveReplacePending, record.OriginalSha256, spec.TargetSha256, stamp);
                RequireBefore(record, livePath);
                // The backup is checked again just before the original is overwritten; a missing
                // or altered backup stops the install.
                if (record.HadOriginal && !store.InspectBackup(record, true).Verified)
                {
                    throw new IOException("安装前备份校验失败");
                }
                if (targetExisted)
                {
                    // File.Replace keeps the old live file under a ".bak." plus 32-hex name, a
                    // form that IsOwnedResidueSuffix recognises for cleanup.
                    replaceBackup = livePath + ".bak." + Guid.NewGuid().ToString("N");
                    File.Replace(liveStage, livePath, replaceBackup, false);
                }
                else
                {
                    // Checked here to report a clearer message than the failure File.Move would
                    // raise.
                    if (File.Exists(livePath))
                        throw new IOException("目标在事务期间被其它进程创建，安全中止");
                    File.Move(liveStage, livePath);
                }
                // Checks the live file after the swap. A mismatch goes to the catch below, which
                // swaps the previous file back.
                RequireIdentity(livePath, spec.TargetBytes, spec.TargetSha256, "live 文件");
            }
            catch (VoiceSimulatedTerminationException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // Puts the previous live file back from the .bak copy; errors during this are
                // ignored. If it stays changed, Write's rollback fails in RequireBefore and the
                // result becomes a Conflict.
                if (replaceBackup != null && File.Exists(replaceBackup))
                {
                    try { File.Replace(replaceBackup, livePath, null, false); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                TryDelete(liveStage);
                return Fail(result, "live-write-failed", exception.Message);
            }
            // From here on nothing rolls back the client; later failures only delay the metadata.
            result.LiveCommitted = true;
            // The .bak copy is no longer needed because the original is held in the verified
            // backup.
            TryDelete(replaceBackup);
            Invoke(hooks == null ? null : hooks.AfterLiveCommitted);

            // Moves the pending hash into LastWritten and clears the pending fields (-1/null), the
            // transition flag and the stored previous record.
            VoiceRecoveryRecord managed = record.Clone();
            managed.Phase = VoiceRecoveryPhase.Managed;
            managed.LastWrittenBytes = record.PendingWriteBytes;
            managed.LastWrittenSha256 = record.PendingWriteSha256;
            managed.PendingWriteBytes = -1;
            managed.PendingWriteSha256 = null;
            managed.UpdatedAtUtc = stamp;
            managed.BaselineTransition = false;
            managed.PreviousRecordBase64 = null;
            try
            {
                WriteJournal(VoiceJournalOperation.Update, spec.RelativePath, VoiceJournalStep.MetaManagedPending, record.OriginalSha256, spec.TargetSha256, stamp);
                if (hooks != null && hooks.FailMetaManagedWrite)
                    throw new IOException("fixture: 模拟 Managed 元数据写入失败");
                store.WriteRecord(managed);
            }
            catch (VoiceSimulatedTerminationException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // live 已安全提交：不回滚客户端。收敛循环会把元数据补为 Managed。
                result.Outcome = VoiceWriteOutcome.MetadataPendingConvergence;
                result.Reason = "live-committed-metadata-pending";
                result.Message = exception.Message;
                return result;
            }

            // The old backup is freed and the journal cleared only after Managed has been
            // persisted.
            ReleasePreviousBackup(record);
            ClearJournal();
            result.Outcome = VoiceWriteOutcome.Written;
            result.Reason = "written";
            return result;
        }

        /// <summary>
        /// Throws IOException unless the live path is still in its pre-install state: equal to the
        /// recorded original, or still absent when there was none.
        /// </summary>
        private void RequireBefore(VoiceRecoveryRecord record, string livePath)
        {
            VoiceRelativePathRules.EnsureNoReparse(store.Paths.RussianRoot, livePath, "$live");
            if (record.HadOriginal)
            {
                RequireIdentity(livePath, record.OriginalBytes, record.OriginalSha256, "安装前文件");
            }
            else if (SafeExists(livePath))
            {
                throw new IOException("目标在安装期间出现，已停止");
            }
        }

        /// <summary>
        /// RequireBefore runs first, so a live file that has already changed is never left without
        /// its sidecar and backup. After that, the previous sidecar is restored (or the new one
        /// deleted) and the new backup removed.
        /// </summary>
        private void RollbackBaseline(VoiceRecoveryRecord record, string livePath, bool clearJournal = true)
        {
            RequireBefore(record, livePath);
            string sidecar = store.Paths.SidecarPathFor(record.RelativePath);
            if (record.PreviousRecordBase64 != null)
            {
                // Puts back the exact bytes captured before this write began.
                VoiceRecoveryStore.AtomicWriteBytes(sidecar, Convert.FromBase64String(record.PreviousRecordBase64));
            }
            else if (File.Exists(sidecar))
            {
                store.DeleteRecord(record.RelativePath);
            }
            if (record.BackupRelPath != null)
            {
                string backupPath = store.Paths.BackupPathFor(record.BackupRelPath);
                VoiceRelativePathRules.EnsureNoReparse(store.Paths.BackupRoot, backupPath, "$backup");
                TryDelete(backupPath);
            }
            // Converge passes false so the journal stays until the whole pass succeeds.
            if (clearJournal)
            {
                ClearJournal();
            }
        }

        /// <summary>
        /// Deletes the backup of the previous baseline once nothing refers to it. Every error is
        /// swallowed, and a failure only leaves the file in place.
        /// </summary>
        private void ReleasePreviousBackup(VoiceRecoveryRecord record)
        {
            if (!record.BaselineTransition || record.PreviousRecordBase64 == null)
            {
                return;
            }
            try
            {
                VoiceRecoveryRecord previous = VoiceRecoveryStore.ParseRecord(Convert.FromBase64String(record.PreviousRecordBase64), record.RelativePath);
                // Nothing to free if the previous record had no original or shared this backup
                // path.
                if (!previous.HadOriginal || previous.BackupRelPath == record.BackupRelPath)
                {
                    return;
                }
                // Any damaged sidecar keeps the file, because a record that cannot be read cannot
                // be shown not to use it.
                foreach (VoiceRecoveryEntry entry in store.EnumerateSidecars())
                {
                    if (entry.Damaged || (entry.Record != null && entry.Record.BackupRelPath == previous.BackupRelPath))
                    {
                        return;
                    }
                }
                string previousBackup = store.Paths.BackupPathFor(previous.BackupRelPath);
                VoiceRelativePathRules.EnsureNoReparse(store.Paths.BackupRoot, previousBackup, "$previous-backup");
                TryDelete(previousBackup);
            }
            catch (InvalidDataException) { }
            catch (FormatException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// 收敛循环：对每个 sidecar 重新核对 live 实际身份并把落后的记录推进到一致；
        /// 无法判定的记录计为冲突，不做猜测。
        /// </summary>
        internal VoiceConvergenceReport Converge(DateTime nowUtc)
        {
            VoiceConvergenceReport report = new VoiceConvergenceReport();
            string stamp = Stamp(nowUtc);
            // The same list is reused by CleanStageResidue, so residue is only looked for beside
            // recorded paths.
            List<VoiceRecoveryEntry> entries = store.EnumerateSidecars();
            foreach (VoiceRecoveryEntry entry in entries)
            {
                if (entry.Damaged || entry.Record == null)
                {
                    report.Damaged = report.Damaged + 1;
                    continue;
                }
                VoiceRecoveryRecord record = entry.Record;
                // A transition record comes from an interrupted Write. It is completed if the live
                // file already holds the pending hash, and otherwise rolled back to the baseline.
                if (record.BaselineTransition)
                {
                    string basePath;
                    bool baseExists;
                    string baseSha = null;
                    try
                    {
                        basePath = store.Paths.LivePathFor(record.RelativePath);
                        baseExists = File.Exists(basePath);
                        if (baseExists)
                        {
                            baseSha = VoiceFileDigest.Sha256Of(basePath);
                        }
                    }
                    catch (IOException)
                    {
                        report.Conflicts = report.Conflicts + 1;
                        continue;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        report.Conflicts = report.Conflicts + 1;
                        continue;
                    }
                    catch (InvalidDataException)
                    {
                        report.Conflicts = report.Conflicts + 1;
                        continue;
                    }
                    try
                    {
                        // Example: pending hash H and live hash H, so the write is recorded as
                        // committed. If the live file still holds the original hash, or is absent
                        // when there was no original, it is rolled back.
                        if (baseExists && string.Equals(baseSha, record.PendingWriteSha256, StringComparison.Ordinal))
                        {
                            // A commit of a file that had an original is recorded only if its
                            // backup still verifies.
                            if (record.HadOriginal && !store.InspectBackup(record, true).Verified)
                            {
                                report.Conflicts++;
                                continue;
                            }
                            VoiceRecoveryRecord converged = VoiceConvergencePolicy.Resolve(record, true, baseSha, null, stamp).Converged;
                            if (converged == null)
                            {
                                report.Conflicts++;
                                continue;
                            }
                            converged.BaselineTransition = false;
                            converged.PreviousRecordBase64 = null;
                            store.WriteRecord(converged);
                            ReleasePreviousBackup(record);
                            report.CommitsRecorded++;
                        }
                        else
                        {
                            // Throws when the live file matches neither the pending nor the
                            // pre-install state; the catch counts that as a conflict.
                            RollbackBaseline(record, basePath, false);
                            report.Stable++;
                        }
                    }
                    catch (Exception)
                    {
                        report.Conflicts = report.Conflicts + 1;
                    }
                    continue;
                }
                string liveRelative = record.RelativePath;
                string livePath;
                bool exists;
                string liveSha = null;
                try
                {
                    livePath = store.Paths.LivePathFor(liveRelative);
                    exists = File.Exists(livePath);
                    if (exists) liveSha = VoiceFileDigest.Sha256Of(livePath);
                }
                catch (IOException) { report.Conflicts = report.Conflicts + 1; continue; }
                catch (UnauthorizedAccessException) { report.Conflicts = report.Conflicts + 1; continue; }
                catch (InvalidDataException) { report.Conflicts = report.Conflicts + 1; continue; }

                // The backup is inspected only for BackupPending records, the one phase whose
                // outcome depends on whether the backup is complete.
                VoiceConvergence convergence = VoiceConvergencePolicy.Resolve(record, exists, liveSha,
                    record.Phase == VoiceRecoveryPhase.BackupPending ? store.InspectBackup(record, true) : null, stamp);
                if (convergence.Kind == VoiceConvergenceKind.Conflict)
                {
                    report.Conflicts = report.Conflicts + 1;
                    continue;
                }
                // The record already agrees with the live file.
                if (!convergence.NeedsPersist)
                {
                    report.Stable = report.Stable + 1;
                    continue;
                }
                try
                {
                    store.WriteRecord(convergence.Converged);
                    if (convergence.Kind == VoiceConvergenceKind.CommitObserved)
                        report.CommitsRecorded = report.CommitsRecorded + 1;
                    else
                        report.BackupsPromoted = report.BackupsPromoted + 1;
                }
                catch (IOException) { report.Failed = report.Failed + 1; }
                catch (UnauthorizedAccessException) { report.Failed = report.Failed + 1; }
            }
            // 仅在完全收敛（无冲突、无损坏、无写入失败）时清理 stage 残留，留证据给诊断。
            if (report.Conflicts == 0 && report.Damaged == 0 && report.Failed == 0)
            {
                report.StageResidueRemoved = CleanStageResidue(entries);
            }
            // The journal is kept while anything is unresolved, so an interrupted operation still
            // blocks new installs.
            if (report.Conflicts == 0 && report.Damaged == 0 && report.Failed == 0)
            {
                ClearJournal();
            }
            // The index is rebuilt on every pass; a failure is ignored here.
            RefreshIndex();
            return report;
        }

        /// <summary>
        /// For each recorded path, lists the siblings named like the live file plus an extension
        /// and deletes only those ending in this code's temp or backup suffixes. Example: leaf
        /// x.bin, so x.bin.tmp. plus 32 hex is deleted and x.bin.orig is kept.
        /// </summary>
        private int CleanStageResidue(List<VoiceRecoveryEntry> entries)
        {
            int removed = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                VoiceRecoveryEntry entry = entries[i];
                if (entry.RelativePath == null) continue;
                string target;
                try { target = store.Paths.LivePathFor(entry.RelativePath); }
                catch (InvalidDataException) { continue; }
                string directory = Path.GetDirectoryName(target);
                string leaf = Path.GetFileName(target);
                if (!Directory.Exists(directory)) continue;
                string[] residues;
                try { residues = Directory.GetFiles(directory, leaf + ".*"); }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                for (int j = 0; j < residues.Length; j++)
                {
                    string name = Path.GetFileName(residues[j]);
                    // 只接管本格式创建的 .tmp.*/.bak.* 候选，绝不删除用户原版资产。
                    string suffix = name.Substring(leaf.Length);
                    if (IsOwnedResidueSuffix(suffix))
                    {
                        try { File.Delete(residues[j]); removed++; }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                }
            }
            return removed;
        }

        /// <summary>
        /// Both prefixes are five characters long, so the rest must be exactly 32 lowercase hex
        /// characters, which is the Guid "N" format used for stage and .bak names. Uppercase
        /// letters are rejected.
        /// </summary>
        private static bool IsOwnedResidueSuffix(string suffix)
        {
            if (suffix == null) return false;
            if (!suffix.StartsWith(".tmp.", StringComparison.Ordinal) && !suffix.StartsWith(".bak.", StringComparison.Ordinal))
            {
                return false;
            }
            string hex = suffix.Substring(5);
            if (hex.Length != 32) return false;
            for (int i = 0; i < hex.Length; i++)
            {
                char c = hex[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns false instead of throwing when the index cannot be written.
        /// </summary>
        internal bool RefreshIndex()
        {
            try
            {
                store.SaveIndex(store.EnumerateSidecars());
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Writes the journal entry and then the sidecar. It never throws except for simulated
        /// termination; on failure it sets result to Failed and returns false.
        /// </summary>
        private bool TryWriteIntent(VoiceRecoveryRecord record, VoiceJournalStep step, VoiceFileWriteSpec spec, string stamp, VoiceFileWriteResult result)
        {
            try
            {
                WriteJournal(VoiceJournalOperation.Update, spec.RelativePath, step, record.OriginalSha256, spec.TargetSha256, stamp);
                if (hooks != null && hooks.FailPendingIntentWrite)
                    throw new IOException("fixture: 模拟 pendingWrite 落盘失败");
                store.WriteRecord(record);
                Invoke(hooks == null ? null : hooks.AfterPendingIntent);
                return true;
            }
            catch (VoiceSimulatedTerminationException) { throw; }
            catch (Exception exception)
            {
                Fail(result, "pending-write-intent-failed", exception.Message);
                return false;
            }
        }

        /// <summary>
        /// The reparse check is needed only when a missing directory has to be created.
        /// </summary>
        private void EnsureLiveParentDirectory(string livePath)
        {
            string parent = Path.GetDirectoryName(livePath);
            if (Directory.Exists(parent))
            {
                return;
            }
            VoiceRelativePathRules.EnsureNoReparse(store.Paths.RussianRoot, parent, "$live-parent");
            Directory.CreateDirectory(parent);
        }

        /// <summary>
        /// Throws IOException for a reparse point or a file that fails native validation when
        /// opened for reading.
        /// </summary>
        private static void RequireSafeExistingTarget(string path)
        {
            FileInfo info = new FileInfo(path);
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("目标是 reparse point，拒绝写入");
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.None))
            {
                Bribetro.LostArkManager.Install.NativeFileSafety.ValidateOpenFile(stream, path, "语音目标文件");
            }
        }

        private static void CommitStage(string stage, string target)
        {
            if (File.Exists(target))
            {
                string previous = target + ".bak." + Guid.NewGuid().ToString("N");
                File.Replace(stage, target, previous, false);
                TryDelete(previous);
            }
            else
            {
                File.Move(stage, target);
            }
        }

        /// <summary>
        /// CreateNew refuses to overwrite. WriteThrough together with Flush(true) pushes the bytes
        /// to disk before the caller verifies and renames the copy.
        /// </summary>
        private static void CopyFlushed(string source, string destination)
        {
            using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan))
            using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize, FileOptions.WriteThrough))
            {
                byte[] buffer = new byte[BufferSize];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                }
                output.Flush(true);
            }
        }

        /// <summary>
        /// The length check runs first so that a wrong size fails without hashing. The hash
        /// comparison is ordinal, so its case must match VoiceFileDigest's output.
        /// </summary>
        private static void RequireIdentity(string path, long bytes, string sha256, string label)
        {
            FileInfo info = new FileInfo(path);
            if (!info.Exists) throw new IOException(label + " 落位后不存在");
            if (info.Length != bytes) throw new IOException(label + " 字节数不符：" + info.Length + " != " + bytes);
            string hash = VoiceFileDigest.Sha256Of(path);
            if (!string.Equals(hash, sha256, StringComparison.Ordinal)) throw new IOException(label + " SHA-256 不符");
        }

        /// <summary>
        /// Best effort: IO and access errors are swallowed, so the journal can lag behind the real
        /// step.
        /// </summary>
        private void WriteJournal(VoiceJournalOperation operation, string relativePath, VoiceJournalStep step, string before, string after, string stamp)
        {
            if (journal == null) return;
            try
            {
                VoiceJournalRecord record = new VoiceJournalRecord();
                record.Operation = operation;
                record.RelativePath = relativePath;
                record.Step = step;
                record.ExpectedBeforeSha256 = before;
                record.ExpectedAfterSha256 = after;
                record.StartedAtUtc = stamp;
                journal.Write(record);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private void ClearJournal()
        {
            if (journal == null) return;
            try { journal.Clear(); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static void Invoke(Action action)
        {
            if (action != null) action();
        }

        private static void TryDelete(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// SpecifyKind only relabels the value without converting it, so the caller must pass UTC.
        /// The output has second precision and a literal Z.
        /// </summary>
        private static string Stamp(DateTime nowUtc)
        {
            return DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null message is stored as an empty string.
        /// </summary>
        private static VoiceFileWriteResult Fail(VoiceFileWriteResult result, string reason, string message)
        {
            result.Outcome = VoiceWriteOutcome.Failed;
            result.Reason = reason;
            result.Message = message ?? string.Empty;
            return result;
        }

        private static VoiceFileWriteResult Conflict(VoiceFileWriteResult result, string reason)
        {
            result.Outcome = VoiceWriteOutcome.Conflict;
            result.Reason = reason;
            return result;
        }

        /// <summary>
        /// Returns false only when the file or a directory in its path is missing. A directory
        /// raises IOException, and any other error propagates.
        /// </summary>
        internal static bool SafeExists(string path)
        {
            try
            {
                FileAttributes attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.Directory) != 0) throw new IOException("目标不是普通文件");
                return true;
            }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }
    }

    /// <summary>
    /// 安装开始前的安全门：缺失/损坏/多文件都不会表现为"无恢复点"。
    /// </summary>
    internal static class VoiceInstallSafety
    {
        /// <summary>
        /// Throws IOException whenever the journal or the records do not prove that no operation is
        /// in progress. Intact records must be Managed with no pending write and no transition;
        /// damaged records are read raw for signs of work in flight.
        /// </summary>
        internal static void RequireStableForInstall(VoiceRecoveryStore store, VoiceRecoveryJournal journal)
        {
            if (journal != null)
            {
                string activeStep;
                journal.Read(out activeStep);
                // The journal must report the step "none"; any other value means an operation was
                // interrupted.
                if (activeStep != "none") throw new IOException("尚有未完成的语音操作，无法安全开始新的安装。");
            }
            VoiceRecoveryInventory inventory = store.Load();
            if (inventory.IndexStatus == "client-mismatch")
                throw new IOException("恢复记录属于其他游戏目录，已停止。");
            foreach (VoiceRecoveryEntry entry in inventory.Entries)
            {
                string sidecarPath = store.Paths.SidecarPathFor(entry.RelativePath);
                VoiceRelativePathRules.EnsureNoReparse(store.Paths.BackupRoot, sidecarPath, "$sidecar");
                // Damage caused by an unsafe path or a reparse point stops the install outright.
                if (entry.DamageReason != null && (entry.DamageReason.Contains("path") || entry.DamageReason.Contains("reparse")))
                    throw new IOException("恢复记录路径不安全，已停止。");
                if (entry.Record != null)
                {
                    if (entry.Record.BackupRelPath != null)
                        VoiceRelativePathRules.EnsureNoReparse(store.Paths.BackupRoot, store.Paths.BackupPathFor(entry.Record.BackupRelPath), "$previous-backup");
                    if (entry.Record.Phase != VoiceRecoveryPhase.Managed || entry.Record.HasPendingWrite || entry.Record.BaselineTransition)
                        throw new IOException("尚有未完成的语音操作，无法安全开始新的安装。");
                    continue;
                }
                // 损坏记录无法证明没有未完成操作时，不放行新的安装。
                byte[] damaged = File.ReadAllBytes(sidecarPath);
                if (damaged.Length > 8192)
                    throw new IOException("恢复记录过大，无法安全保存。");
                Dictionary<string, object> parsedDamaged = null;
                try { parsedDamaged = Bribetro.LostArkManager.Catalog.StrictJsonParser.ParseUtf8(damaged, 8192) as Dictionary<string, object>; }
                catch (InvalidDataException) { }
                catch (System.Text.DecoderFallbackException) { }
                object pending;
                object oldPhase;
                bool hasIntent = parsedDamaged != null && parsedDamaged.TryGetValue("pendingWriteSha256", out pending) && pending != null;
                // The key only has to be present, even with a null value, to count as an
                // unfinished baseline transition.
                bool hasPrevious = parsedDamaged != null && parsedDamaged.TryGetValue("previousRecordBase64", out pending);
                // Any phase string other than Managed is treated as an operation in flight.
                bool oldInFlight = parsedDamaged != null && parsedDamaged.TryGetValue("phase", out oldPhase) && oldPhase is string && ((string)oldPhase) != "Managed";
                if (hasIntent || hasPrevious || oldInFlight)
                    throw new IOException("恢复记录包含未完成操作，无法安全建立新的恢复点。");
            }
        }
    }

    /// <summary>收敛循环遍历全部 sidecar 的逐记录报告聚合。</summary>
    internal sealed class VoiceConvergenceReport
    {
        /// <summary>
        /// Counts of records that needed no change, commits recorded, backups promoted, conflicts,
        /// damaged sidecars and failed writes.
        /// </summary>
        internal int Stable;
        internal int CommitsRecorded;
        internal int BackupsPromoted;
        internal int Conflicts;
        internal int Damaged;
        internal int Failed;
        /// <summary>已清理的安全候选 stage 残留数量（仅在无冲突/损坏/失败时清理）。</summary>
        internal int StageResidueRemoved;

        /// <summary>
        /// checked makes an overflow throw OverflowException instead of wrapping.
        /// </summary>
        internal int Converged
        {
            get { return checked(CommitsRecorded + BackupsPromoted); }
        }
    }
}
