/*
 * Applies a pending self-update from a helper process. It reads the ticket and refuses unless the
 * ticket is Issued, unexpired and not held by another live helper, then claims it by writing its
 * own pid. It checks its own executable's SHA-256 against the ticket's pending digest, validates
 * the target, waits for the initiator to exit and rechecks the target's digest before marking the
 * ticket Consumed. It then stages a copy at target.new, verifies it, swaps it in with File.Replace
 * keeping target.old, marks the ticket AwaitingConfirmation, launches the target and polls until
 * the ticket is Confirmed, vanishes or the wait times out. Failures before Consumed go through
 * Release; a confirmation timeout goes through Rollback.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
namespace Bribetro.LostArkManager.Update
{
    internal static partial class SelfUpdateApplier
    {
        /// <summary>
        /// Expected failures come back as Outcome and Reason on the result instead of exceptions.
        /// Consumed is written only after every check has passed, so any refusal before that point
        /// leaves the ticket Issued for Release to handle.
        /// </summary>
        internal static SelfUpdateApplyResult Run(SelfUpdatePaths paths, ISelfUpdateHost host, SelfUpdateApplyOptions options)
        {
            if (paths == null) { throw new ArgumentNullException("paths"); }
            if (host == null) { throw new ArgumentNullException("host"); }
            // A null options object falls back to defaults, so the wait limits and poll interval
            // come from a default-constructed instance.
            if (options == null) { options = new SelfUpdateApplyOptions(); }
            SelfUpdateTestHooks hooks = options.Hooks;
            SelfUpdateApplyResult result = new SelfUpdateApplyResult();
            string error;
            // When no usable ticket can be read, Read's error text is appended to the refusal, for
            // example "ticket-unusable:" followed by that error.
            SelfUpdateTicket ticket = SelfUpdateTicketStore.Read(paths, out error);
            if (ticket == null) { return Refuse(result, "ticket-unusable:" + error); }
            if (ticket.State != SelfUpdateTicketState.Issued)
            {
                return Refuse(result, "ticket-state-not-issued:" + SelfUpdateTicketStore.StateText(ticket.State));
            }
            DateTimeOffset now = host.UtcNow.ToUniversalTime();
            if (now > ticket.ExpiresAtUtc) { return Refuse(result, "ticket-expired"); }
            // A recorded helper pid blocks this run only if it belongs to another process that is
            // still alive. A dead helper's stale pid, or this process's own pid, lets the claim go
            // ahead.
            if (ticket.HasHelperPid && ticket.HelperPid != host.CurrentProcessId && host.IsProcessAlive(ticket.HelperPid))
            {
                return Refuse(result, "another-helper-alive:" + ticket.HelperPid.ToString(CultureInfo.InvariantCulture));
            }
            // Writing this pid is the ownership mark that Release checks before deleting. Refusals
            // before this write return directly and never touch the ticket.
            ticket.HelperPid = host.CurrentProcessId;
            try { SelfUpdateTicketStore.Write(paths, ticket); }
            catch (IOException e) { return Refuse(result, "helper-pid-write-failed:" + e.Message); }
            catch (UnauthorizedAccessException e) { return Refuse(result, "helper-pid-write-denied:" + e.Message); }
            Step(result, options, SelfUpdateStep.TicketAccepted);
            // 模式身份只看摘要：自身摘要必须与票据中的新版摘要一致。
            string self = host.SelfExecutablePath;
            string selfDigest;
            try { selfDigest = SelfUpdateAtomicFile.Sha256OfFile(self); }
            catch (IOException e) { return Release(paths, host, options, ticket, Refuse(result, "self-digest-failed:" + e.Message), false); }
            // The comparison is ordinal, so the digest text must match the ticket's exactly,
            // including letter case. From here on, refusals go through Release with false, which
            // means Release waits for the initiator to exit and then restarts the old target.
            if (!string.Equals(selfDigest, ticket.PendingSha256, StringComparison.Ordinal))
            {
                return Release(paths, host, options, ticket, Refuse(result, "self-digest-mismatch"), false);
            }
            Step(result, options, SelfUpdateStep.SelfDigestVerified);
            string target;
            try
            {
                // RequireSafeTarget reports an unsafe path by throwing InvalidDataException or
                // IOException. Both become a "target-unsafe:" refusal.
                target = SelfUpdatePathSafety.RequireSafeTarget(ticket.TargetPath, hooks);
                string directory = Path.GetDirectoryName(target);
                if (!File.Exists(target))
                {
                    return Release(paths, host, options, ticket, Refuse(result, "target-missing"), false);
                }
                if (!SelfUpdatePathSafety.IsDirectoryWritable(directory, hooks))
                {
                    return Release(paths, host, options, ticket, Refuse(result, "target-directory-not-writable"), false);
                }
            }
            catch (InvalidDataException e) { return Release(paths, host, options, ticket, Refuse(result, "target-unsafe:" + e.Message), false); }
            catch (IOException e) { return Release(paths, host, options, ticket, Refuse(result, "target-unsafe:" + e.Message), false); }
            Step(result, options, SelfUpdateStep.TargetPathValidated);
            // Polls once per PollInterval until the initiator exits or InitiatorWaitLimit passes.
            // On timeout Release is told the initiator is still running, so it neither waits again
            // nor starts a second copy of the target.
            DateTimeOffset giveUp = host.UtcNow.Add(options.InitiatorWaitLimit);
            while (host.IsProcessAlive(ticket.InitiatorPid))
            {
                if (host.UtcNow >= giveUp)
                {
                    result.Outcome = SelfUpdateApplyOutcome.GaveUpInitiatorTimeout;
                    result.Reason = "initiator-still-running";
                    return Release(paths, host, options, ticket, result, true);
                }
                host.Sleep(options.PollInterval);
            }
            Step(result, options, SelfUpdateStep.InitiatorExited);
            string currentDigest;
            // The target is hashed again after the initiator exits, so the file being replaced is
            // exactly the one the ticket describes and not one changed during the wait.
            try { currentDigest = SelfUpdateAtomicFile.Sha256OfFile(target); }
            catch (IOException e) { return Release(paths, host, options, ticket, Refuse(result, "target-digest-failed:" + e.Message), false); }
            if (!string.Equals(currentDigest, ticket.TargetCurrentSha256, StringComparison.Ordinal))
            {
                return Release(paths, host, options, ticket, Refuse(result, "target-digest-mismatch"), false);
            }
            Step(result, options, SelfUpdateStep.TargetDigestVerified);
            // Marking the ticket Consumed before touching the target stops it from being applied
            // twice. After this point failures use Fail instead of Release, so the ticket is kept
            // and the old version is not relaunched.
            try { SelfUpdateTicketStore.Advance(paths, ticket, SelfUpdateTicketState.Consumed, host.UtcNow); }
            catch (IOException e) { return Release(paths, host, options, ticket, Refuse(result, "consume-write-failed:" + e.Message), false); }
            catch (UnauthorizedAccessException e) { return Release(paths, host, options, ticket, Refuse(result, "consume-write-denied:" + e.Message), false); }
            result.TicketConsumed = true;
            Step(result, options, SelfUpdateStep.MarkedConsumed);
            // Both staging names sit next to the target: "x.exe" gives "x.exe.new" and
            // "x.exe.old". This keeps File.Replace within one directory.
            string newPath = target + ".new";
            string oldPath = target + ".old";
            try
            {
                // A leftover .new file from an earlier attempt is deleted first, so the copy
                // starts fresh. The hook runs inside the try, so an IOException it throws is
                // treated as a staging failure.
                if (File.Exists(newPath)) { File.Delete(newPath); }
                CopyWithFlush(self, newPath);
                if (hooks != null && hooks.AfterStagedFileWritten != null) { hooks.AfterStagedFileWritten(newPath); }
            }
            catch (IOException e) { TryDelete(newPath); return Fail(result, SelfUpdateApplyOutcome.ReplaceFailed, "stage-write-failed:" + e.Message); }
            catch (UnauthorizedAccessException e) { TryDelete(newPath); return Fail(result, SelfUpdateApplyOutcome.ReplaceFailed, "stage-write-denied:" + e.Message); }
            Step(result, options, SelfUpdateStep.StagedNewFile);
            string stagedDigest;
            try { stagedDigest = SelfUpdateAtomicFile.Sha256OfFile(newPath); }
            catch (IOException e) { TryDelete(newPath); return Fail(result, SelfUpdateApplyOutcome.StagedDigestMismatch, "staged-digest-failed:" + e.Message); }
            // The staged copy is hashed against PendingSha256 to catch a copy that differs from
            // the verified self image. On a mismatch the staged file is removed and the target is
            // left untouched.
            if (!string.Equals(stagedDigest, ticket.PendingSha256, StringComparison.Ordinal))
            {
                TryDelete(newPath);
                return Fail(result, SelfUpdateApplyOutcome.StagedDigestMismatch, "staged-digest-mismatch");
            }
            Step(result, options, SelfUpdateStep.StagedDigestVerified);
            try
            {
                // File.Replace moves the target's current content to oldPath and moves .new into
                // the target's place. Any existing .old file is deleted first. The .old file is
                // kept afterwards because Rollback needs it.
                if (File.Exists(oldPath)) { File.Delete(oldPath); }
                File.Replace(newPath, target, oldPath, false);
            }
            catch (IOException e) { TryDelete(newPath); return Fail(result, SelfUpdateApplyOutcome.ReplaceFailed, "replace-failed:" + e.Message); }
            catch (UnauthorizedAccessException e) { TryDelete(newPath); return Fail(result, SelfUpdateApplyOutcome.ReplaceFailed, "replace-denied:" + e.Message); }
            result.TargetReplaced = true;
            Step(result, options, SelfUpdateStep.Replaced);
            // If AwaitingConfirmation cannot be recorded after the swap, the outcome is
            // Indeterminate, because the new binary is in place but the ticket does not say so.
            try { SelfUpdateTicketStore.Advance(paths, ticket, SelfUpdateTicketState.AwaitingConfirmation, host.UtcNow); }
            catch (IOException e) { return Fail(result, SelfUpdateApplyOutcome.Indeterminate, "awaiting-write-failed:" + e.Message); }
            catch (UnauthorizedAccessException e) { return Fail(result, SelfUpdateApplyOutcome.Indeterminate, "awaiting-write-denied:" + e.Message); }
            Step(result, options, SelfUpdateStep.MarkedAwaitingConfirmation);
            // A failed launch is only traced. The loop below then runs until the confirmation wait
            // ends and rolls back if the ticket still reads AwaitingConfirmation.
            try { host.StartProcess(target, string.Empty); }
            catch (Exception e) { result.Trace.Add("start-target-failed:" + e.Message); }
            Step(result, options, SelfUpdateStep.TargetStarted);
            // The loop ends in one of three ways: the ticket file vanishes, a Confirmed state is
            // read, or ConfirmationWaitLimit passes.
            DateTimeOffset confirmBy = host.UtcNow.Add(options.ConfirmationWaitLimit);
            while (true)
            {
                if (!File.Exists(paths.TicketPath))
                {
                    // 票据消失并不能证明目标确实是新版，必须再核对一次摘要。
                    string digest = SafeDigest(target);
                    if (string.Equals(digest, ticket.PendingSha256, StringComparison.Ordinal))
                    {
                        SelfUpdateCleanupResult done = CleanupConfirmedTransaction(paths, target, hooks);
                        result.PendingLeftovers = done.Leftovers;
                        result.CleanupComplete = done.Leftovers == 0;
                        result.Outcome = SelfUpdateApplyOutcome.SucceededTicketVanished;
                        result.Reason = "ticket-vanished-target-is-new";
                        return result;
                    }
                    result.Outcome = SelfUpdateApplyOutcome.Indeterminate;
                    result.Reason = "ticket-vanished-target-unknown:" + (digest ?? "unreadable");
                    return result;
                }
                string readError;
                SelfUpdateTicket observed = SelfUpdateTicketStore.Read(paths, out readError);
                // When cleanup is deferred, the Reason lists the remaining items joined by commas.
                if (observed != null && observed.State == SelfUpdateTicketState.Confirmed)
                {
                    Step(result, options, SelfUpdateStep.ConfirmationObserved);
                    SelfUpdateCleanupResult done = CleanupConfirmedTransaction(paths, target, hooks);
                    result.PendingLeftovers = done.Leftovers;
                    result.CleanupComplete = done.Complete;
                    result.Outcome = SelfUpdateApplyOutcome.Succeeded;
                    result.Reason = done.Complete ? "confirmed" : "confirmed-cleanup-deferred:" + string.Join(",", done.Remaining.ToArray());
                    return result;
                }
                // On timeout, Rollback runs only if the ticket still reads AwaitingConfirmation.
                // If the ticket is unreadable or in another state, the outcome is Indeterminate
                // with Read's error attached, and the target is left as it is.
                if (host.UtcNow >= confirmBy)
                {
                    if (observed != null && observed.State == SelfUpdateTicketState.AwaitingConfirmation)
                    {
                        return Rollback(paths, ticket, result, host, target, oldPath);
                    }
                    result.Outcome = SelfUpdateApplyOutcome.Indeterminate;
                    result.Reason = "timeout-ticket-unreadable-or-advanced:" + readError;
                    return result;
                }
                host.Sleep(options.PollInterval);
            }
        }
        /// <summary>
        /// Restores the pre-update binary from oldPath. If that file is missing, it reports
        /// RollbackFailed without touching the target.
        /// </summary>
        private static SelfUpdateApplyResult Rollback(SelfUpdatePaths paths, SelfUpdateTicket ticket, SelfUpdateApplyResult result, ISelfUpdateHost host, string targetPath, string oldPath)
        {
            if (!File.Exists(oldPath))
            {
                result.Outcome = SelfUpdateApplyOutcome.RollbackFailed;
                result.Reason = "rollback-source-missing";
                return result;
            }
            // 原子互换：旧版换回原地址，被换下的新版落到旁路文件，随后尽力删除。
            string discardPath = targetPath + ".discard." + Guid.NewGuid().ToString("N");
            try
            {
                // The discard name gets a fresh GUID so it never clashes with an earlier discard
                // file that could not be deleted.
                File.Replace(oldPath, targetPath, discardPath, false);
                TryDelete(discardPath);
            }
            catch (IOException e) { result.Outcome = SelfUpdateApplyOutcome.RollbackFailed; result.Reason = "rollback-replace-failed:" + e.Message; return result; }
            catch (UnauthorizedAccessException e) { result.Outcome = SelfUpdateApplyOutcome.RollbackFailed; result.Reason = "rollback-replace-denied:" + e.Message; return result; }
            result.RolledBack = true;
            // The RolledBack record is written and the ticket deleted only when the restored
            // target hashes to the original digest. Otherwise the ticket is left in place.
            if (string.Equals(SafeDigest(targetPath), ticket.TargetCurrentSha256, StringComparison.Ordinal))
            {
                SelfUpdateLastResult.TryWrite(paths, "RolledBack", ticket.FromVersion, ticket.ToVersion, host.UtcNow, "");
                DeleteOwnedTicket(paths, result);
            }
            // 回滚必须让用户回到一个可工作的程序：即使票据删除失败也尽力把旧版拉起。
            try
            {
                // Only a StartProcess return value above zero counts as a restart. Exceptions are
                // traced so the RolledBack outcome still stands.
                if (host.StartProcess(targetPath, string.Empty) > 0) { result.OldVersionRestarted = true; }
            }
            catch (Exception e) { result.Trace.Add("restart-after-rollback-failed:" + e.Message); }
            result.Outcome = SelfUpdateApplyOutcome.RolledBack;
            result.Reason = "confirmation-timeout";
            return result;
        }
        /// <summary>
        /// Records the step as LastStep and in the trace. Exceptions from the OnStepCompleted hook
        /// are not caught and propagate out of Run, while exceptions from the Progress callback are
        /// swallowed.
        /// </summary>
        private static void Step(SelfUpdateApplyResult result, SelfUpdateApplyOptions options, SelfUpdateStep step)
        {
            result.LastStep = step;
            result.Trace.Add(step.ToString());
            if (options.Hooks != null && options.Hooks.OnStepCompleted != null) { options.Hooks.OnStepCompleted(step); }
            if (options.Progress != null) { try { options.Progress(step); } catch (Exception) { } }
        }
        /// <summary>
        /// Cleans up after a refusal. It deletes the ticket only if the ticket is still Issued,
        /// carries this pid and has the same token, and then tries to restart the old target.
        /// </summary>
        private static SelfUpdateApplyResult Release(SelfUpdatePaths paths, ISelfUpdateHost host, SelfUpdateApplyOptions options, SelfUpdateTicket ticket, SelfUpdateApplyResult result, bool initiatorStillRunning)
        {
            // 只释放自己仍持有的票据：它可能已被发起方收回或被新一轮复用。
            string readError;
            SelfUpdateTicket current = SelfUpdateTicketStore.Read(paths, out readError);
            if (current != null && current.State == SelfUpdateTicketState.Issued
                && current.HelperPid == host.CurrentProcessId
                && string.Equals(current.Token, ticket.Token, StringComparison.Ordinal))
            {
                DeleteOwnedTicket(paths, result);
            }
            // When the initiator is known to be alive, starting the target would run a second
            // copy, so Release stops here.
            if (initiatorStillRunning) { return result; }
            // Waits again for the initiator so the old version is not launched alongside it. If
            // the initiator is still alive when the limit passes, Release returns without
            // restarting.
            DateTimeOffset giveUp = host.UtcNow.Add(options.InitiatorWaitLimit);
            while (host.IsProcessAlive(ticket.InitiatorPid))
            {
                if (host.UtcNow >= giveUp) { return result; }
                host.Sleep(options.PollInterval);
            }
            try
            {
                string target = SelfUpdatePathSafety.RequireSafeTarget(ticket.TargetPath, options.Hooks);
                if (File.Exists(target) && host.StartProcess(target, string.Empty) > 0) { result.OldVersionRestarted = true; }
            }
            catch (Exception e) { result.Trace.Add("restart-old-version-failed:" + e.Message); }
            return result;
        }
        private static void DeleteOwnedTicket(SelfUpdatePaths paths, SelfUpdateApplyResult result)
        {
            try
            {
                SelfUpdateTicketStore.Delete(paths);
                // TicketReleased reflects whether the file is actually gone afterwards, not just
                // whether Delete returned normally.
                result.TicketReleased = !File.Exists(paths.TicketPath);
            }
            catch (IOException e) { result.Trace.Add("release-ticket-failed:" + e.Message); }
            catch (UnauthorizedAccessException e) { result.Trace.Add("release-ticket-denied:" + e.Message); }
        }
    }
}
