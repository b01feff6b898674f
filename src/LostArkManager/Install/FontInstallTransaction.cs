/*
 * Installs a completed font download as the client's EFGame\font.lpk, or puts the saved
 * pre-install backup back, as one transaction under the client's lock file. Before the first
 * install that finds a file of the player's own (not a published font, not one this manager
 * wrote) the transaction saves it once as backup.lpk with its sidecar; later installs keep that
 * backup as it is. The new file is staged beside the target as .bribetro-font-<guid>.tmp, flushed
 * and hashed, the guard is asked immediately before the swap, and the live file is hashed again
 * afterwards; a mismatch puts the previous file back and fails. The journal says "installing" or
 * "restoring" from just before the swap until the live file is verified. Nothing here resumes an
 * unfinished transaction: it refuses to start while one is recorded or left over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Bribetro.LostArkManager.Update;

namespace Bribetro.LostArkManager.Install
{
    internal sealed class FontInstallResult
    {
        internal FontInstallOutcome Outcome;
        internal FontBackupAction BackupAction;
        internal string CurrentSha256 = "", BackupUnavailableReason = "";
        internal long CurrentBytes;
    }

    internal sealed class FontInstallTransaction
    {
        private readonly FontInstallPathPolicy policy;
        private readonly IFontInstallMutationGuard guard;
        private readonly FontKnownSet known;

        internal FontInstallTransaction(IFontInstallMutationGuard guard, FontKnownSet known)
            : this(FontInstallPathPolicy.GetDefaultBackupRoot(), null, guard, known) { }

        internal FontInstallTransaction(string backupRoot, FontInstallTestHooks hooks, IFontInstallMutationGuard guard, FontKnownSet known)
        {
            if (guard == null) throw new ArgumentNullException("guard");
            if (known == null) throw new ArgumentNullException("known");
            policy = new FontInstallPathPolicy(backupRoot, hooks);
            this.guard = guard;
            this.known = known;
        }

        internal FontInstallResult Install(FontInstallSpec spec)
        {
            if (spec == null) throw new ArgumentNullException("spec");
            FontInstallPaths paths = policy.PrepareClient(spec.ClientRoot);
            using (Lock(paths))
            {
                EnterUnderLock(paths);
                CompletedFontCache cache = policy.PrepareCompletedCache(spec);
                using (policy.AcquireCacheLease(cache))
                {
                    policy.ValidateCompletedCacheUnderLease(cache, spec);
                    FontFileDigest.Require(policy, cache.SourcePath, spec.ExpectedBytes, spec.ExpectedSha256, "完整字体缓存");
                    FileDigest live = Live(paths);
                    if (live != null && live.Matches(spec.ExpectedBytes, spec.ExpectedSha256)) return Result(FontInstallOutcome.AlreadyInstalled, live, FontBackupAction.Untouched);
                    RequireNoUnfinishedWork(paths);
                    FontBackupAction action = SecureBackup(paths, live);
                    FileDigest after = Replace(paths, cache.SourcePath, new FileDigest(spec.ExpectedBytes, spec.ExpectedSha256), live, FontInstallReplaceKind.Install, "install", "installing", "committed",
                        delegate { new FontWrittenLedger(policy).Append(paths, spec.ExpectedSha256); });
                    return Result(FontInstallOutcome.Installed, after, action);
                }
            }
        }

        internal FontInstallResult Restore(string clientRoot)
        {
            FontInstallPaths paths = policy.PrepareClient(clientRoot);
            using (Lock(paths))
            {
                EnterUnderLock(paths);
                FontBackupSlot slot = new FontBackupStore(policy).Read(paths);
                FileDigest live = Live(paths);
                if (!slot.Available)
                {
                    FontInstallResult unavailable = Result(FontInstallOutcome.BackupUnavailable, live, FontBackupAction.Untouched);
                    unavailable.BackupUnavailableReason = slot.UnavailableReason;
                    return unavailable;
                }
                if (live != null && live.Matches(slot.Bytes, slot.Sha256)) return Result(FontInstallOutcome.AlreadyRestored, live, FontBackupAction.Untouched);
                RequireNoUnfinishedWork(paths);
                // The backup stays in place; a later restore can use it again.
                FileDigest after = Replace(paths, paths.BackupPayloadPath, new FileDigest(slot.Bytes, slot.Sha256), live, FontInstallReplaceKind.Restore, "restore", "restoring", "restored", null);
                return Result(FontInstallOutcome.Restored, after, FontBackupAction.Untouched);
            }
        }

        internal FontBackupSlot InspectBackup(string clientRoot)
        {
            return new FontBackupStore(policy).Read(policy.ResolveClientReadOnly(clientRoot));
        }

        /// <summary>
        /// The lock file is opened with no sharing and deleted when closed, so a second
        /// transaction on the same client fails to open it while this one runs.
        /// </summary>
        private static FileStream Lock(FontInstallPaths paths)
        {
            FileStream stream;
            try { stream = new FileStream(paths.LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); }
            catch (IOException ex) { throw new IOException("另一个字体事务正在进行，未写入：" + ex.Message, ex); }
            try { NativeFileSafety.ValidateOpenFile(stream, paths.LockPath, "字体事务锁"); }
            catch { stream.Dispose(); throw; }
            return stream;
        }

        private void EnterUnderLock(FontInstallPaths paths)
        {
            IFontInstallEntryGuard entry = guard as IFontInstallEntryGuard;
            if (entry != null) entry.ValidateUnderTransactionLock(paths);
        }

        private FileDigest Live(FontInstallPaths paths)
        {
            return File.Exists(paths.TargetPath) ? FontFileDigest.Of(policy, paths.TargetPath, "当前 font.lpk") : null;
        }

        private void RequireNoUnfinishedWork(FontInstallPaths paths)
        {
            FontInstallJournal journal = new FontInstallJournalStore(policy).Read(paths);
            if (journal != null && !journal.IsStable) throw new InvalidOperationException("存在未完成字体事务，请先在原 Manager 中处理；此处不会自动恢复。");
            foreach (string pattern in new[] { "backup.lpk.tmp.*", "backup.json.tmp.*", "written.v1.tmp.*" })
                if (Directory.GetFileSystemEntries(paths.StateDirectory, pattern).Length != 0) throw new InvalidOperationException("检测到备份或记录临时残留，未清理。");
            if (Directory.GetFileSystemEntries(paths.TargetDirectory, ".bribetro-font-*").Length != 0) throw new InvalidOperationException("游戏目录有未处理事务残留，未清理或恢复。");
        }

        /// <summary>
        /// Saves the live file once, before the first install that finds a file of the player's
        /// own. A published font or a file this manager wrote (the ledger) is never taken as the
        /// original; an existing backup is kept as it is and must be usable.
        /// </summary>
        private FontBackupAction SecureBackup(FontInstallPaths paths, FileDigest live)
        {
            FontBackupStore store = new FontBackupStore(policy);
            FontBackupSlot slot = store.Read(paths);
            if (slot.Present)
            {
                if (!slot.Available) throw new InvalidOperationException("既有安装前备份异常：" + slot.UnavailableReason + "；未覆盖或修复。");
                return FontBackupAction.PreserveExistingOriginalBackup;
            }
            if (live == null) return FontBackupAction.SkippedTargetAbsent;
            if (known.Contains(live.Sha256) || new FontWrittenLedger(policy).Read(paths).Contains(live.Sha256)) return FontBackupAction.SkippedKnownPublishedFile;
            string temp = paths.BackupPayloadPath + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                CopyVerified(paths.TargetPath, temp, live, "安装前备份");
                File.Move(temp, paths.BackupPayloadPath);
            }
            finally { DeleteQuietly(temp); }
            store.WriteSidecar(paths, live);
            return FontBackupAction.Captured;
        }

        /// <summary>
        /// Stages the source beside the target, asks the guard, records the journal, swaps and
        /// verifies. Until the swap nothing in EFGame but the staged file changes, and the staged
        /// file is removed on any failure before it. A swapped file that does not verify is replaced by the
        /// previous one (through the guard as AutomaticRollback) and the journal stays unfinished.
        /// </summary>
        private FileDigest Replace(FontInstallPaths paths, string source, FileDigest expected, FileDigest live, FontInstallReplaceKind kind,
            string journalKind, string activeState, string doneState, Action beforeCommit)
        {
            string token = Guid.NewGuid().ToString("N");
            string staged = Path.Combine(paths.TargetDirectory, ".bribetro-font-" + token + ".tmp");
            string previous = Path.Combine(paths.TargetDirectory, ".bribetro-font-" + token + ".old");
            var journals = new FontInstallJournalStore(policy);
            var journal = new FontInstallJournal { OperationId = token, Kind = journalKind, State = activeState, BeforeSha256 = live == null ? null : live.Sha256, AfterSha256 = expected.Sha256 };
            bool swapping = false;
            try
            {
                CopyVerified(source, staged, expected, "待写入字体");
                guard.ValidateImmediatelyBeforeReplace(kind, paths.ClientRoot, paths.TargetPath);
                journals.Write(paths, journal, true);
                // From here a failure leaves every file where it is, for the unfinished journal.
                swapping = true;
                if (live != null) File.Replace(staged, paths.TargetPath, previous, true);
                else File.Move(staged, paths.TargetPath);
            }
            finally { if (!swapping) DeleteQuietly(staged); }
            FileDigest after = null;
            try { after = FontFileDigest.Of(policy, paths.TargetPath, "写入后 font.lpk"); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            if (after == null || !after.Matches(expected.Bytes, expected.Sha256))
            {
                try
                {
                    guard.ValidateImmediatelyBeforeReplace(FontInstallReplaceKind.AutomaticRollback, paths.ClientRoot, paths.TargetPath);
                    if (live != null) File.Replace(previous, paths.TargetPath, null, true);
                    else File.Delete(paths.TargetPath);
                }
                catch (Exception ex) { throw new IOException("写入后 font.lpk 复核不一致，放回原文件也未完成：" + ex.Message + "；原文件保留在 " + previous, ex); }
                throw new IOException("写入后 font.lpk 复核不一致，已放回替换前的文件；事务记录保留为未完成，请先在原 Manager 中处理。");
            }
            if (live != null) File.Delete(previous);
            if (beforeCommit != null) beforeCommit();
            journal.State = doneState;
            journals.Write(paths, journal, false);
            return after;
        }

        /// <summary>Copies with write-through and a final flush to disk, then hashes the copy.</summary>
        private void CopyVerified(string source, string destination, FileDigest expected, string label)
        {
            using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
            {
                NativeFileSafety.ValidateOpenFile(input, source, label + "来源");
                using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough))
                {
                    input.CopyTo(output);
                    output.Flush(true);
                }
            }
            FontFileDigest.Require(policy, destination, expected.Bytes, expected.Sha256, label);
        }

        private static void DeleteQuietly(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private static FontInstallResult Result(FontInstallOutcome outcome, FileDigest current, FontBackupAction action)
        {
            return new FontInstallResult { Outcome = outcome, BackupAction = action, CurrentSha256 = current == null ? "" : current.Sha256, CurrentBytes = current == null ? 0 : current.Bytes };
        }
    }
}
