/*
 * Decides at startup what to do with a self-update ticket and records the decision in a
 * SelfUpdateStartupResult. A copy running from inside the .pending area only starts the installed
 * target named in the ticket, and it suppresses its own main window. Otherwise the ticket's state
 * chooses the branch. No ticket leads to sweeping .discard files. A Consumed ticket is resolved by
 * comparing the target's SHA-256 with the old and new digests. An AwaitingConfirmation ticket is
 * confirmed once version and path match this process, or released as rolled back. A Confirmed
 * ticket has its leftovers cleaned up, and an expired Issued ticket is deleted. Paths from the
 * host and the ticket are normalized the same way, so they can be compared case-insensitively.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Bribetro.LostArkManager.Update
{
    // 启动入口对自更新报告作出的判定。
    internal sealed class SelfUpdateStartupResult
    {
        internal SelfUpdateStartupOutcome Outcome;
        // 本进程刚确认（写入）了这一次更新。
        internal bool ConfirmedWritten;
        /// <summary>
        /// CleanupPerformed means a cleanup was attempted. CleanupComplete also requires that it
        /// left nothing behind, or that the ticket file is gone, depending on the branch.
        /// </summary>
        internal bool CleanupPerformed;
        internal bool CleanupComplete;
        // 本进程是一个 .pending 副本：立刻转向安装位置并退出，不得弹出主窗口。
        internal bool MainWindowSuppressed;
        // 为 true 时不得发起新的更新。
        internal bool BlocksNewUpdate;
        // 恢复已发生但状态未能完整收敛。
        internal bool Degraded;
        // RedirectedToInstalledCopy 时记录的安装位置，供启动入口转向；其他结果为 null。
        internal string RedirectTargetPath;
        /// <summary>
        /// Counts files that a cleanup could not remove. A nonzero value keeps BlocksNewUpdate set
        /// on the consumed-cancel path.
        /// </summary>
        internal int PendingLeftovers;
        /// <summary>
        /// DiscardsRemoved and DiscardsKept are filled only by SweepDiscards, which runs only when
        /// no ticket file exists.
        /// </summary>
        internal int DiscardsRemoved;
        internal int DiscardsKept;
        /// <summary>
        /// Set when the discard sweep stopped on an exception. The counts gathered up to that point
        /// stay.
        /// </summary>
        internal string DiscardNote;
        /// <summary>
        /// Starts empty rather than null. The unreadable branch copies the ticket store's read
        /// error into it unchanged.
        /// </summary>
        internal string Reason = string.Empty;
    }

    internal static class SelfUpdateStartup
    {
        // 已确认的更新若 helper 仍在，超过此时长也照常清理。
        internal static readonly TimeSpan StaleConfirmationAge = TimeSpan.FromMinutes(10);

        internal static SelfUpdateStartupResult OnStartup(SelfUpdatePaths paths, ISelfUpdateHost host)
        {
            return OnStartup(paths, host, null);
        }

        internal static SelfUpdateStartupResult OnStartup(SelfUpdatePaths paths, ISelfUpdateHost host, SelfUpdateTestHooks hooks)
        {
            if (paths == null) throw new ArgumentNullException("paths");
            if (host == null) throw new ArgumentNullException("host");
            SelfUpdateStartupResult result = new SelfUpdateStartupResult();
            // Normalized the same way as the ticket paths, so the later OrdinalIgnoreCase
            // comparisons line up.
            string selfPath = SafeFullPath(host.SelfExecutablePath);

            // This check comes before any look at the ticket state, so a pending copy never
            // confirms, cleans up or sweeps anything.
            if (paths.IsInsidePending(selfPath))
            {
                // 本进程是暂存在 .pending 里的副本：转向建议文件指向的安装位置并退出。
                // 安装位置不存在时不启动任何东西。
                result.Outcome = SelfUpdateStartupOutcome.RedirectedToInstalledCopy;
                result.MainWindowSuppressed = true;
                string redirectReadError;
                // Only TargetPath is used here. The ticket's state does not matter for the
                // redirect.
                SelfUpdateTicket redirectTicket = SelfUpdateTicketStore.Read(paths, out redirectReadError);
                string target = redirectTicket == null ? null : SafeFullPath(redirectTicket.TargetPath);
                // Without an installed file there is nothing to hand over to; the copy still has
                // its main window suppressed and exits with the ticket read error as evidence.
                if (target == null || !File.Exists(target))
                {
                    result.Reason = "pending-copy-without-installed-target:" + redirectReadError;
                    return result;
                }

                try
                {
                    // The safety check sits inside the try, so an unsafe target ends up in Reason
                    // rather than as an exception. RedirectTargetPath is set only after the start
                    // call has returned.
                    SelfUpdatePathSafety.RequireSafeTarget(target, hooks);
                    host.StartProcess(target, string.Empty);
                    result.RedirectTargetPath = target;
                    result.Reason = "started-installed-copy";
                }
                catch (Exception ex)
                {
                    result.Reason = "start-installed-copy-failed:" + ex.Message;
                }
                return result;
            }

            // A missing ticket file is kept apart from a present but unreadable one, which leaves
            // everything untouched.
            if (!File.Exists(paths.TicketPath))
            {
                // 没有建议文件也要回收 .discard 遗迹。
                result.Outcome = SelfUpdateStartupOutcome.NoTicket;
                result.Reason = "no-ticket";
                SweepDiscards(selfPath, hooks, result);
                return result;
            }

            string readError;
            SelfUpdateTicket ticket = SelfUpdateTicketStore.Read(paths, out readError);
            if (ticket == null)
            {
                result.Outcome = SelfUpdateStartupOutcome.Unreadable;
                // For an unreadable ticket the read error becomes the reason and nothing is touched.
                result.Reason = readError;
                return result;
            }

            // Consumed, AwaitingConfirmation and Confirmed each have their own handler. An Issued
            // ticket is handled only when ReleaseNeverStarted acts on it. Every other case ends as
            // Ignored.
            if (ticket.State == SelfUpdateTicketState.Consumed)
            {
                return RecoverConsumedTicket(paths, host, hooks, ticket, selfPath);
            }

            if (ticket.State == SelfUpdateTicketState.AwaitingConfirmation)
            {
                return ConfirmAwaiting(paths, host, ticket, selfPath, result);
            }

            if (ticket.State == SelfUpdateTicketState.Confirmed)
            {
                return SweepConfirmed(paths, host, hooks, ticket, result);
            }

            if (ticket.State == SelfUpdateTicketState.Issued && ReleaseNeverStarted(paths, host, ticket, result))
            {
                return result;
            }

            result.Outcome = SelfUpdateStartupOutcome.Ignored;
            result.Reason = "state-not-actionable-on-startup:" + SelfUpdateTicketStore.StateText(ticket.State);
            return result;
        }

        // 以版本字符串比较判断程序文件是否在启动期间被替换。
        internal static bool ReplacedWhileStarting(string selfPath, string selfVersion, out string found)
        {
            found = null;
            try
            {
                // GetAssemblyName reads the version from the file on disk, not from the assembly
                // already loaded. A file replaced after launch therefore shows its new version.
                // For example, running as "1.2.3" while the file is now 1.2.4 gives true, with
                // found set to "1.2.4".
                found = SelfUpdateSystemHost.ThreeParts(AssemblyName.GetAssemblyName(selfPath).Version);
                return !string.Equals(found, selfVersion, StringComparison.Ordinal);
            }
            catch (Exception)
            {
                // Any failure to read the file counts as "not replaced". In that case found may
                // stay null.
                return false;
            }
        }

        // 扫掉本程序文件旁的 .discard.<32hex>：只认识本程序（或带版本名的本程序）的这种命名，其他文件绝不碰。
        private static readonly Regex DiscardName = new Regex(@"\A(.+)\.discard\.[0-9a-f]{32}\z", RegexOptions.CultureInvariant);

        // 删不掉或不安全的遗迹计入 DiscardsKept。
        private static void SweepDiscards(string selfPath, SelfUpdateTestHooks hooks, SelfUpdateStartupResult result)
        {
            try
            {
                string selfName = Path.GetFileName(selfPath);
                // The glob is only a coarse first filter in the program's own directory. The regex
                // and the name test below make the exact choice.
                foreach (string file in Directory.GetFiles(Path.GetDirectoryName(selfPath), "*.discard.*", SearchOption.TopDirectoryOnly))
                {
                    Match match = DiscardName.Match(Path.GetFileName(file));
                    if (!match.Success) continue;
                    string canonical = match.Groups[1].Value;
                    // The captured name must equal this program's file name, ignoring case, or be
                    // a versioned name according to ManagerCanonicalLaunch.IsVersionedName.
                    if (!string.Equals(canonical, selfName, StringComparison.OrdinalIgnoreCase) && !ManagerCanonicalLaunch.IsVersionedName(canonical)) continue;
                    string reason;
                    // A file counts as removed only if it passed the safe-regular-file check and
                    // TryDelete reported success. Anything else counts as kept.
                    if (SelfUpdatePathSafety.IsSafeRegularFile(file, "discard", hooks, out reason) && SelfUpdateApplier.TryDelete(file, hooks)) result.DiscardsRemoved = checked(result.DiscardsRemoved + 1);
                    else result.DiscardsKept = checked(result.DiscardsKept + 1);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the sweep early. Files not yet visited are neither removed
                // nor counted.
                result.DiscardNote = ex.GetType().Name + ": " + ex.Message;
            }
        }

        internal static SelfUpdateStartupResult RecoverConsumedTicket(SelfUpdatePaths paths, ISelfUpdateHost host, SelfUpdateTestHooks hooks, SelfUpdateTicket ticket, string selfPath)
        {
            SelfUpdateStartupResult result = new SelfUpdateStartupResult();
            // Every early return below leaves these defaults, conflict and blocking. Only the two
            // successful recovery paths change them.
            result.Outcome = SelfUpdateStartupOutcome.ConsumedConflict;
            result.BlocksNewUpdate = true;
            string targetPath;
            try
            {
                targetPath = SelfUpdatePathSafety.RequireLocalAbsoluteShape(ticket.TargetPath, "targetPath");
                SelfUpdatePathSafety.RequireLocalAbsoluteShape(ticket.PendingPath, "pendingPath");
            }
            catch (InvalidDataException ex)
            {
                result.Reason = "consumed-ticket-path-unsafe:" + ex.Message;
                return result;
            }

            // The ticket's target must be the very file this process runs from. A neighbouring
            // program's ticket must not be recovered from here.
            if (selfPath == null || !string.Equals(selfPath, targetPath, StringComparison.OrdinalIgnoreCase))
            {
                // 建议文件不指向当前进程正在运行的文件时，不得把相邻程序当成恢复对象。
                result.Reason = "consumed-ticket-not-bound-to-this-executable:self=" + (selfPath ?? "-") + " ticket=" + targetPath;
                return result;
            }

            if (!paths.IsInsidePending(ticket.PendingPath))
            {
                result.Reason = "consumed-ticket-pending-outside-update-root";
                return result;
            }

            string reason;
            if (!SelfUpdatePathSafety.IsSafeRegularFile(targetPath, "target", hooks, out reason))
            {
                result.Reason = "consumed-target-not-a-safe-regular-file:" + reason;
                return result;
            }

            // This is a three-way decision on the target's current digest. Equal to the old digest
            // means cancel, equal to the new digest means recover, and anything else is reported
            // as a conflict.
            string shaOld = ticket.TargetCurrentSha256;
            string shaNew = ticket.PendingSha256;
            string currentTarget;
            try { currentTarget = SelfUpdateAtomicFile.Sha256OfFile(targetPath); }
            catch (IOException ex) { result.Reason = "consumed-target-digest-failed:" + ex.Message; return result; }
            // The sibling names are the target path plus a suffix. For example, "C:\Games\m.exe"
            // gives "C:\Games\m.exe.new" and "C:\Games\m.exe.old".
            string newPath = targetPath + ".new";
            string oldPath = targetPath + ".old";

            if (string.Equals(currentTarget, shaOld, StringComparison.Ordinal))
            {
                // 目标仍是旧版本：替换没有发生，取消本次事务。
                return CancelBeforeReplace(paths, host, hooks, ticket, targetPath, newPath, oldPath, shaNew, result);
            }

            if (string.Equals(currentTarget, shaNew, StringComparison.Ordinal))
            {
                return RecoverAfterReplace(paths, host, hooks, ticket, targetPath, oldPath, shaOld, result);
            }

            // A third value leaves every file alone and keeps new updates blocked. The digests are
            // cut to 16 characters for the log.
            result.Reason = "consumed-target-is-a-third-value:target=" + Short(currentTarget) + " old=" + Short(shaOld) + " new=" + Short(shaNew) + " targetOldPresent=" + File.Exists(oldPath);
            return result;
        }

        // 目标替换尚未执行。只有 .old 不存在、helper 已不在时才允许取消；
        // .new 若存在，必须能证明只是本次 pending 载荷的副本。
        private static SelfUpdateStartupResult CancelBeforeReplace(SelfUpdatePaths paths, ISelfUpdateHost host, SelfUpdateTestHooks hooks, SelfUpdateTicket ticket, string targetPath, string newPath, string oldPath, string shaNew, SelfUpdateStartupResult result)
        {
            // An existing .old beside a target that still holds old content leaves the state
            // unclear, so nothing is cancelled.
            if (File.Exists(oldPath))
            {
                result.Reason = "consumed-target-is-old-but-target-old-exists";
                return result;
            }

            // A helper that is still alive may be about to replace the target, so cancelling now
            // could race with it.
            if (ticket.HasHelperPid && host.IsProcessAlive(ticket.HelperPid))
            {
                result.Reason = "consumed-helper-still-alive:" + ticket.HelperPid.ToString(CultureInfo.InvariantCulture);
                return result;
            }

            string why;
            // An absent .new needs no proof. An existing one is deleted only after
            // IsOwnedStagedFile has proved that it belongs to this ticket.
            if (File.Exists(newPath) && !IsOwnedStagedFile(newPath, ticket, shaNew, hooks, out why))
            {
                result.Reason = "consumed-staged-file-not-provably-ours:" + why;
                return result;
            }

            int pendingLeftovers = 0;
            if (File.Exists(newPath))
            {
                // A failed delete is counted as a leftover rather than stopping the cancellation.
                if (!SelfUpdateApplier.TryDelete(newPath, hooks)) pendingLeftovers = checked(pendingLeftovers + 1);
            }

            SelfUpdateCleanupResult cleanup = SelfUpdateApplier.CleanupConfirmedTransaction(paths, targetPath, hooks);
            pendingLeftovers = checked(pendingLeftovers + cleanup.Leftovers);

            result.Outcome = SelfUpdateStartupOutcome.CanceledConsumedBeforeReplace;
            // New updates stay blocked only while leftovers remain. A complete cleanup also needs
            // the ticket file to be deleted.
            result.BlocksNewUpdate = pendingLeftovers != 0;
            result.CleanupPerformed = true;
            result.CleanupComplete = pendingLeftovers == 0 && cleanup.TicketDeleted;
            result.PendingLeftovers = pendingLeftovers;
            result.Reason = "commit-did-not-happen-transaction-canceled";
            return result;
        }

        // 当前 target 已等于声明的新版本：先确认回滚证据（.old 存在且哈希等于声明旧版本），
        // 再写 awaiting，版本号相符时写 confirmed。任何一步失败 → Degraded。
        private static SelfUpdateStartupResult RecoverAfterReplace(SelfUpdatePaths paths, ISelfUpdateHost host, SelfUpdateTestHooks hooks, SelfUpdateTicket ticket, string targetPath, string oldPath, string shaOld, SelfUpdateStartupResult result)
        {
            string reasonOld;
            // The .old file is the rollback evidence. It must be a safe regular file whose digest
            // equals the declared old digest, or recovery is marked Degraded.
            if (!SelfUpdatePathSafety.IsSafeRegularFile(oldPath, "target.old", hooks, out reasonOld))
            {
                result.Degraded = true;
                result.Reason = "consumed-recovered-but-rollback-evidence-unusable:" + reasonOld;
                return result;
            }

            string actualOld;
            try { actualOld = SelfUpdateAtomicFile.Sha256OfFile(oldPath); }
            catch (IOException ex) { result.Degraded = true; result.Reason = "consumed-target-old-digest-failed:" + ex.Message; return result; }
            if (!string.Equals(actualOld, shaOld, StringComparison.Ordinal))
            {
                result.Degraded = true;
                result.Reason = "consumed-target-old-digest-mismatch:" + Short(actualOld) + "!=" + Short(shaOld);
                return result;
            }

            // AwaitingConfirmation is written before the version check. Even on a version
            // mismatch, the ticket therefore leaves Consumed, and the next startup goes through
            // ConfirmAwaiting.
            try { SelfUpdateTicketStore.Advance(paths, ticket, SelfUpdateTicketState.AwaitingConfirmation, host.UtcNow); }
            catch (IOException ex) { result.Degraded = true; result.Reason = "consumed-awaiting-write-failed:" + ex.Message; return result; }

            // For example, a ticket ToVersion of "1.4.0" while this process reports "1.3.9" stops
            // at awaiting, marked Degraded.
            if (!string.Equals(ticket.ToVersion, host.SelfVersion, StringComparison.Ordinal))
            {
                result.Degraded = true;
                result.Reason = "consumed-recovered-but-version-mismatch:self=" + host.SelfVersion + " ticket=" + ticket.ToVersion;
                return result;
            }

            try { SelfUpdateTicketStore.Advance(paths, ticket, SelfUpdateTicketState.Confirmed, host.UtcNow); }
            catch (IOException ex) { result.Degraded = true; result.Reason = "consumed-confirm-write-failed:" + ex.Message; return result; }

            result.Outcome = SelfUpdateStartupOutcome.RecoveredConsumedAfterReplace;
            result.ConfirmedWritten = true;
            // This is cleared explicitly because RecoverConsumedTicket starts with new updates
            // blocked.
            result.BlocksNewUpdate = false;
            result.Reason = "commit-happened-state-converged-to-confirmed";
            return result;
        }

        // .new 只有在能证明是本次 pending 载荷的完整副本或前缀时才算我们的；拿不到证据 → 不删。
        private static bool IsOwnedStagedFile(string newPath, SelfUpdateTicket ticket, string shaNew, SelfUpdateTestHooks hooks, out string reason)
        {
            if (!SelfUpdatePathSafety.IsSafeRegularFile(newPath, "target.new", hooks, out reason))
            {
                return false;
            }

            long actualLength;
            try { actualLength = new FileInfo(newPath).Length; }
            catch (IOException ex) { reason = "length:" + ex.Message; return false; }

            // The length picks the proof. An equal length needs a full digest match, a longer file
            // is rejected, and a shorter one must be a byte prefix of the pending payload.
            if (actualLength == ticket.PendingBytes)
            {
                string actualSha;
                try { actualSha = SelfUpdateAtomicFile.Sha256OfFile(newPath); }
                catch (IOException ex) { reason = "digest:" + ex.Message; return false; }
                if (string.Equals(actualSha, shaNew, StringComparison.Ordinal))
                {
                    reason = "complete-staged-copy";
                    return true;
                }

                reason = "digest-mismatch:" + Short(actualSha);
                return false;
            }

            if (actualLength > ticket.PendingBytes)
            {
                reason = "longer-than-pending-payload";
                return false;
            }

            // 不完整的副本：必须是仍与建议文件一致的 pending 载荷的前缀。
            if (!File.Exists(ticket.PendingPath))
            {
                reason = "partial-and-pending-payload-gone";
                return false;
            }

            string pendingSha;
            try { pendingSha = SelfUpdateAtomicFile.Sha256OfFile(ticket.PendingPath); }
            catch (IOException ex) { reason = "pending-digest:" + ex.Message; return false; }
            if (!string.Equals(pendingSha, shaNew, StringComparison.Ordinal))
            {
                reason = "pending-payload-no-longer-matches-ticket";
                return false;
            }

            try
            {
                if (!IsPrefixOf(newPath, ticket.PendingPath, actualLength))
                {
                    reason = "partial-copy-is-not-a-prefix-of-the-pending-payload";
                    return false;
                }
            }
            catch (IOException ex)
            {
                reason = "prefix-compare:" + ex.Message;
                return false;
            }

            reason = "partial-staged-copy-proved-by-prefix";
            return true;
        }

        private static bool IsPrefixOf(string candidate, string source, long length)
        {
            // FileShare.Read lets other readers in but keeps writers out of both files while they
            // are compared.
            using (FileStream left = new FileStream(candidate, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan))
            using (FileStream right = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan))
            {
                byte[] leftBuffer = new byte[64 * 1024];
                byte[] rightBuffer = new byte[64 * 1024];
                long remaining = length;
                while (remaining > 0L)
                {
                    // The length is read in chunks of at most 64 KiB. For example, 100,000 bytes
                    // are read as 65,536 and then 34,464.
                    int toRead = checked((int)Math.Min(leftBuffer.Length, remaining));
                    // A short read on either side means "not a prefix" rather than an exception.
                    if (!ReadExactly(left, leftBuffer, toRead) || !ReadExactly(right, rightBuffer, toRead)) return false;
                    int index;
                    for (index = 0; index < toRead; index = checked(index + 1)) if (leftBuffer[index] != rightBuffer[index]) return false;
                    remaining = checked(remaining - toRead);
                }
                return true;
            }
        }

        private static bool ReadExactly(FileStream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                // Stream.Read may return fewer bytes than asked, so the loop repeats until count
                // is reached. A return of 0 means end of file, which yields false.
                int next = stream.Read(buffer, read, checked(count - read));
                if (next <= 0) return false;
                read = checked(read + next);
            }
            return true;
        }

        // 写入失败不标 confirmed，保持 awaiting 下次再来。
        private static SelfUpdateStartupResult ConfirmAwaiting(SelfUpdatePaths paths, ISelfUpdateHost host, SelfUpdateTicket ticket, string selfPath, SelfUpdateStartupResult result)
        {
            if (!string.Equals(ticket.ToVersion, host.SelfVersion, StringComparison.Ordinal))
            {
                // ReleaseRolledBack acts only when the target still has its old content and the
                // helper is gone. Otherwise the ticket stays in awaiting.
                if (ReleaseRolledBack(paths, host, ticket, result)) return result;
                // 建议文件可能是手工写的：记录证据、保持 awaiting，不盲改。
                result.Outcome = SelfUpdateStartupOutcome.Ignored;
                result.Reason = "awaiting-but-version-mismatch:self=" + host.SelfVersion + " ticket=" + ticket.ToVersion;
                return result;
            }

            string targetPath = SafeFullPath(ticket.TargetPath);
            // A null on either side counts as a mismatch, so an unresolvable path never confirms.
            if (targetPath == null || selfPath == null || !string.Equals(targetPath, selfPath, StringComparison.OrdinalIgnoreCase))
            {
                // 建议文件指向的不是本进程文件：版本号相同也不写 LastResult。
                result.Outcome = SelfUpdateStartupOutcome.Ignored;
                result.Reason = "awaiting-but-not-the-installed-copy";
                return result;
            }

            // If the write fails, the ticket stays in awaiting and the next startup tries again.
            try { SelfUpdateTicketStore.Advance(paths, ticket, SelfUpdateTicketState.Confirmed, host.UtcNow); }
            catch (IOException ex) { result.Outcome = SelfUpdateStartupOutcome.Ignored; result.Reason = "confirm-write-failed:" + ex.Message; return result; }

            result.Outcome = SelfUpdateStartupOutcome.Confirmed;
            result.ConfirmedWritten = true;
            result.Reason = "confirmed";
            // The result file is written only after confirmed has been stored, and its success is
            // not checked.
            SelfUpdateLastResult.TryWrite(paths, "Updated", ticket.FromVersion, ticket.ToVersion, host.UtcNow, Path.GetFileName(host.SelfExecutablePath));
            return result;
        }

        // 两个条件都必须满足：磁盘上的 exe 仍是建议文件记录的旧内容、helper 已经不在。
        private static bool TargetUntouchedAndHelperGone(ISelfUpdateHost host, SelfUpdateTicket ticket)
        {
            // A helper that is still alive makes the answer false before any file is read.
            if (ticket.HasHelperPid && host.IsProcessAlive(ticket.HelperPid)) return false;
            string targetPath = SafeFullPath(ticket.TargetPath);
            if (targetPath == null || !File.Exists(targetPath)) return false;
            string actualSha;
            try
            {
                actualSha = SelfUpdateAtomicFile.Sha256OfFile(targetPath);
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            return string.Equals(actualSha, ticket.TargetCurrentSha256, StringComparison.Ordinal);
        }

        // 过期且 helper 不在的 issued 建议文件：删除它，并记下释放时磁盘上的目标状态。
        private static bool ReleaseNeverStarted(SelfUpdatePaths paths, ISelfUpdateHost host, SelfUpdateTicket ticket, SelfUpdateStartupResult result)
        {
            // The ticket must be strictly past ExpiresAtUtc, and host time is converted to UTC
            // first.
            if (host.UtcNow.ToUniversalTime() <= ticket.ExpiresAtUtc) return false;
            if (ticket.HasHelperPid && host.IsProcessAlive(ticket.HelperPid)) return false;
            // The state is taken before deletion, so Reason describes the target as it was when
            // the ticket was released.
            string state = TargetState(ticket);
            try
            {
                // A failed delete returns false, and OnStartup then reports the ticket as Ignored.
                SelfUpdateTicketStore.Delete(paths);
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }

            result.Outcome = SelfUpdateStartupOutcome.StaleCleanup;
            result.CleanupPerformed = true;
            // Completion is judged by checking whether the ticket file is actually gone after the
            // delete.
            result.CleanupComplete = !File.Exists(paths.TicketPath);
            result.Reason = "issued-never-started-released:target-" + state;
            return true;
        }

        private static string TargetState(SelfUpdateTicket ticket)
        {
            string path = SafeFullPath(ticket.TargetPath);
            // The result is one of "unsafe", "absent", "unchanged", "changed" or "unreadable". It
            // appears in Reason after "target-".
            if (path == null) return "unsafe";
            if (!File.Exists(path)) return "absent";
            try { return string.Equals(SelfUpdateAtomicFile.Sha256OfFile(path), ticket.TargetCurrentSha256, StringComparison.Ordinal) ? "unchanged" : "changed"; }
            catch (IOException) { return "unreadable"; }
            catch (UnauthorizedAccessException) { return "unreadable"; }
        }

        // 版本号不符、目标仍是旧内容且 helper 已不在：更新已回退。
        // 清掉目标旁的 .discard 遗迹，没有结果文件时补写回退结果，再清理事务。
        private static bool ReleaseRolledBack(SelfUpdatePaths paths, ISelfUpdateHost host, SelfUpdateTicket ticket, SelfUpdateStartupResult result)
        {
            if (!TargetUntouchedAndHelperGone(host, ticket)) return false;
            string targetPath = SafeFullPath(ticket.TargetPath);
            string directory = Path.GetDirectoryName(targetPath);
            // This pass matches discards by glob on the target's file name only, passes no hooks,
            // and ignores TryDelete's result.
            foreach (string file in Directory.GetFiles(directory, Path.GetFileName(targetPath) + ".discard.*", SearchOption.TopDirectoryOnly))
            {
                SelfUpdateApplier.TryDelete(file);
            }

            if (!File.Exists(SelfUpdateLastResult.PathFor(paths)))
            {
                // 只在还没有结果文件时补一张，已有结果绝不覆盖。
                SelfUpdateLastResult.TryWrite(paths, "RolledBack", ticket.FromVersion, ticket.ToVersion, host.UtcNow, "");
            }

            // Hooks are passed as null here, unlike the other cleanup calls.
            SelfUpdateCleanupResult cleanup = SelfUpdateApplier.CleanupConfirmedTransaction(paths, targetPath, null);
            result.Outcome = SelfUpdateStartupOutcome.StaleCleanup;
            result.CleanupPerformed = true;
            result.CleanupComplete = cleanup.Complete;
            result.PendingLeftovers = cleanup.Leftovers;
            // Names that the cleanup could not remove are joined with commas into Reason.
            result.Reason = cleanup.Complete ? "awaiting-rolled-back-released" : "awaiting-rolled-back-cleanup-incomplete:" + string.Join(",", cleanup.Remaining.ToArray());
            return true;
        }

        // helper 仍在且未超过 StaleConfirmationAge 时不打扰它；否则清理已确认事务的遗迹。
        private static SelfUpdateStartupResult SweepConfirmed(SelfUpdatePaths paths, ISelfUpdateHost host, SelfUpdateTestHooks hooks, SelfUpdateTicket ticket, SelfUpdateStartupResult result)
        {
            bool helperAlive = ticket.HasHelperPid && host.IsProcessAlive(ticket.HelperPid);
            // "Aged" needs a recorded confirmation time. Without one, a live helper is always left
            // alone.
            bool aged = ticket.HasConfirmedAt && host.UtcNow.ToUniversalTime() - ticket.ConfirmedAtUtc > StaleConfirmationAge;
            if (helperAlive && !aged)
            {
                result.Outcome = SelfUpdateStartupOutcome.Ignored;
                result.Reason = "helper-still-cleaning:" + ticket.HelperPid.ToString(CultureInfo.InvariantCulture);
                return result;
            }

            string targetPath = SafeFullPath(ticket.TargetPath);
            // The target path may be null here when the ticket path cannot be normalized.
            SelfUpdateCleanupResult cleanup = SelfUpdateApplier.CleanupConfirmedTransaction(paths, targetPath, hooks);
            result.Outcome = SelfUpdateStartupOutcome.StaleCleanup;
            result.CleanupPerformed = true;
            result.CleanupComplete = cleanup.Complete;
            result.PendingLeftovers = cleanup.Leftovers;
            result.Reason = cleanup.Complete
                ? (helperAlive ? "confirmed-but-aged" : "confirmed-helper-gone")
                : "cleanup-incomplete-ticket-kept:" + string.Join(",", cleanup.Remaining.ToArray());
            return result;
        }

        private static string Short(string sha256)
        {
            // 诊断摘要最多取 16 个字符。
            if (string.IsNullOrEmpty(sha256)) return "-";
            if (sha256.Length > 16) return sha256.Substring(0, 16);
            return sha256;
        }

        /// <summary>
        /// Returns null for blank paths and for the path errors Path.GetFullPath throws. Trailing
        /// separators are trimmed so results match RequireLocalAbsoluteShape's form.
        /// </summary>
        private static string SafeFullPath(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            try { return Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
            catch (ArgumentException) { return null; }
            catch (NotSupportedException) { return null; }
            catch (PathTooLongException) { return null; }
        }
    }
}
