/*
 * Runs the second half of a self-update inside the helper process started from the pending image.
 * Run checks the ticket written by the initiator, proves the helper is the registered pending
 * image, validates the target and waits for the initiator to exit. It then marks the ticket
 * Consumed, stages and verifies a copy, swaps it in with File.Replace while keeping a .old backup,
 * marks the ticket AwaitingConfirmation and starts the new exe. It polls the ticket until the new
 * image confirms or the ticket vanishes; if the wait runs out, the old image is restored. Every
 * outcome goes into a SelfUpdateApplyResult, whose Trace and LastStep record how far the run got.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Bribetro.LostArkManager.Update
{
    internal sealed class SelfUpdateApplyOptions
    {
        internal SelfUpdateTestHooks Hooks;
        /// <summary>
        /// How long Run waits for the initiating process to exit before giving up with the ticket
        /// still Issued.
        /// </summary>
        internal TimeSpan InitiatorWaitLimit = TimeSpan.FromSeconds(60);
        /// <summary>
        /// How long Run polls for Confirmed after starting the new exe before it chooses between
        /// rollback and Indeterminate.
        /// </summary>
        internal TimeSpan ConfirmationWaitLimit = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Pause between polls in both waits; host.Sleep skips values that are not positive, so
        /// zero turns both waits into tight loops.
        /// </summary>
        internal TimeSpan PollInterval = TimeSpan.FromMilliseconds(200);
    }

    internal sealed class SelfUpdateCleanupResult
    {
        /// <summary>
        /// Number of paths still on disk after cleanup; always set equal to Remaining.Count.
        /// </summary>
        internal int Leftovers;
        internal bool TicketDeleted;

        internal bool Complete
        {
            // Complete needs both no leftovers and the ticket gone; cleanup stops before trying
            // the ticket when leftovers exist, so TicketDeleted then stays false.
            get { return Leftovers == 0 && TicketDeleted; }
        }

        internal readonly List<string> Remaining = new List<string>();
    }

    internal sealed class SelfUpdateApplyResult
    {
        internal SelfUpdateApplyOutcome Outcome;
        internal SelfUpdateStep LastStep;
        /// <summary>
        /// TicketConsumed and TargetReplaced are set only after the matching step succeeds, so
        /// together with Outcome they show whether the target exe was touched.
        /// </summary>
        internal bool TicketConsumed;
        internal bool TargetReplaced;
        internal bool RolledBack;
        /// <summary>
        /// PendingLeftovers and CleanupComplete are filled in only on the success paths, after
        /// cleanup has run.
        /// </summary>
        internal int PendingLeftovers;
        internal bool CleanupComplete;

        internal bool Success
        {
            get
            {
                // Both success outcomes mean the target holds the pending image;
                // SucceededTicketVanished is the case where the ticket disappeared instead of
                // showing Confirmed.
                return Outcome == SelfUpdateApplyOutcome.Succeeded
                    || Outcome == SelfUpdateApplyOutcome.SucceededTicketVanished;
            }
        }

        internal string Reason = string.Empty;
        /// <summary>
        /// Holds each step name in order, plus start failures that did not stop the run.
        /// </summary>
        internal readonly List<string> Trace = new List<string>();
    }

    /// <summary>
    /// apply-helper 调度器。以 <c>--apply-update</c> 启动，运行的是 pending 中的新镜像。
    /// <para>
    /// 终态二选一——(a) 已退出且 exe 是新镜像；(b) 已退出且旧镜像已恢复并重启；无法判定时报告 Indeterminate。
    /// </para>
    /// </summary>
    internal static class SelfUpdateApplier
    {
        /// <summary>启动 apply-helper 的命令行开关。</summary>
        internal const string Switch = "--apply-update";

        /// <summary>
        /// 执行一次 apply-helper。参数有效时，结局都体现为 <see cref="SelfUpdateApplyResult"/>。
        /// </summary>
        internal static SelfUpdateApplyResult Run(
            SelfUpdatePaths paths,
            ISelfUpdateHost host,
            SelfUpdateApplyOptions options)
        {
            // Null paths or host throw; every later failure is returned as a result instead.
            if (paths == null) throw new ArgumentNullException("paths");
            if (host == null) throw new ArgumentNullException("host");
            if (options == null) options = new SelfUpdateApplyOptions();
            SelfUpdateTestHooks hooks = options.Hooks;

            SelfUpdateApplyResult result = new SelfUpdateApplyResult();
            string reason;
            // A missing or unreadable ticket means nothing has been changed yet, so Run refuses
            // with the reader's reason.
            SelfUpdateTicket ticket = SelfUpdateTicketStore.Read(paths, out reason);
            if (ticket == null) return Refuse(result, "ticket-unusable:" + reason);

            // Only an Issued ticket may be applied; any later state means a run already passed
            // this point, so a second helper cannot replay it.
            if (ticket.State != SelfUpdateTicketState.Issued)
            {
                return Refuse(result, "ticket-state-not-issued:" + SelfUpdateTicketStore.StateText(ticket.State));
            }

            DateTimeOffset now = host.UtcNow.ToUniversalTime();
            // A ticket is still accepted at exactly its expiry instant; only a later time refuses
            // it.
            if (now > ticket.ExpiresAtUtc)
            {
                return Refuse(result, "ticket-expired"); // 过期票据直接拒绝，绝不应用
            }

            // 单例保护：另一个 helper 还活着 ⇒ 这一次安静撤退。
            if (ticket.HasHelperPid && ticket.HelperPid != host.CurrentProcessId && host.IsProcessAlive(ticket.HelperPid))
            {
                return Refuse(result, "another-helper-alive:" + ticket.HelperPid.ToString(CultureInfo.InvariantCulture));
            }
            // Writing this process id claims the ticket, so other helpers see a live helper and
            // back off; once this process exits the id no longer blocks, so another helper can
            // take over before expiry.
            ticket.HelperPid = host.CurrentProcessId;
            try
            {
                SelfUpdateTicketStore.Write(paths, ticket);
            }
            catch (IOException ex)
            {
                return Refuse(result, "helper-pid-write-failed:" + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return Refuse(result, "helper-pid-write-denied:" + ex.Message);
            }

            // Step records progress and may call a test hook that throws to simulate a kill; Run
            // does not catch that exception, so disk state stays exactly as it was after this
            // step.
            Step(result, hooks, SelfUpdateStep.TicketAccepted);

            // —— 证明自己就是票据登记过的 pending 镜像 ——
            string selfPath = host.SelfExecutablePath;
            string selfDigest;
            try
            {
                // Hashing its own exe ties this helper to the ticket: the digest must equal
                // PendingSha256, which the initiator computed from the pending file.
                selfDigest = SelfUpdateAtomicFile.Sha256OfFile(selfPath);
            }
            catch (IOException ex)
            {
                return Refuse(result, "self-digest-failed:" + ex.Message);
            }
            if (!string.Equals(selfDigest, ticket.PendingSha256, StringComparison.Ordinal))
            {
                return Refuse(result, "self-digest-mismatch"); // 不是登记过的镜像：绝不动手
            }
            Step(result, hooks, SelfUpdateStep.SelfDigestVerified);

            // —— 核验目标路径 ——
            string target;
            try
            {
                // The target path from the ticket file is validated again rather than trusted; an
                // unsafe shape throws InvalidDataException, which is mapped to a refusal like the
                // other cases.
                target = SelfUpdatePathSafety.RequireSafeTarget(ticket.TargetPath, hooks);
                string directory = Path.GetDirectoryName(target);
                if (!File.Exists(target))
                {
                    return Refuse(result, "target-missing");
                }
                if (!SelfUpdatePathSafety.IsDirectoryWritable(directory, hooks))
                {
                    return Refuse(result, "target-directory-not-writable");
                }
            }
            catch (InvalidDataException ex)
            {
                return Refuse(result, "target-unsafe:" + ex.Message);
            }
            catch (IOException ex)
            {
                return Refuse(result, "target-unsafe:" + ex.Message);
            }
            Step(result, hooks, SelfUpdateStep.TargetPathValidated);

            // —— 等待发起方退出 ——
            DateTimeOffset deadline = host.UtcNow.Add(options.InitiatorWaitLimit);
            // Replacement waits until the initiating process has exited; the deadline uses host
            // time, so a fake clock drives it in tests.
            while (host.IsProcessAlive(ticket.InitiatorPid))
            {
                if (host.UtcNow >= deadline)
                {
                    // Timing out returns without consuming the ticket, so it stays Issued and can
                    // be applied again before it expires.
                    result.Outcome = SelfUpdateApplyOutcome.GaveUpInitiatorTimeout;
                    result.Reason = "initiator-still-running";
                    return result; // 票据尚未写成 Consumed
                }
                host.Sleep(options.PollInterval);
            }
            Step(result, hooks, SelfUpdateStep.InitiatorExited);

            string current;
            try
            {
                // The target is hashed only after the initiator exits and is compared with the
                // snapshot taken at prepare time, so a target that changed in between is left
                // alone.
                current = SelfUpdateAtomicFile.Sha256OfFile(target);
            }
            catch (IOException ex)
            {
                return Refuse(result, "target-digest-failed:" + ex.Message);
            }
            if (!string.Equals(current, ticket.TargetCurrentSha256, StringComparison.Ordinal))
            {
                return Refuse(result, "target-digest-mismatch"); // 发起方检查之后又换过 EXE：不碰
            }
            Step(result, hooks, SelfUpdateStep.TargetDigestVerified);

            // —— 先消费票据，再替换 ——
            try
            {
                // Consuming before any file is touched means a crash from here on leaves a
                // non-Issued ticket, which neither this helper nor the initiator treats as fresh;
                // failures after this point go through Fail instead of Refuse.
                SelfUpdateTicketStore.Advance(paths, ticket, SelfUpdateTicketState.Consumed, host.UtcNow);
            }
            catch (IOException ex)
            {
                return Refuse(result, "consume-write-failed:" + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return Refuse(result, "consume-write-denied:" + ex.Message);
            }
            result.TicketConsumed = true;
            Step(result, hooks, SelfUpdateStep.MarkedConsumed);

            // The .new and .old files sit beside the target, in the directory checked as writable
            // above.
            string stagedPath = target + ".new";
            string oldPath = target + ".old";

            // —— 写入暂存副本并刷回磁盘 ——
            try
            {
                if (File.Exists(stagedPath)) File.Delete(stagedPath); // 兜底清理残留
                // CopyWithFlush opens the destination with CreateNew, which fails if the file
                // exists, so the leftover delete above must come first.
                CopyWithFlush(selfPath, stagedPath);
                if (hooks != null && hooks.AfterStagedFileWritten != null)
                {
                    // Only IO and access exceptions from this hook become ReplaceFailed; any other
                    // exception leaves Run with the staged file in place.
                    hooks.AfterStagedFileWritten(stagedPath);
                }
            }
            catch (IOException ex)
            {
                TryDelete(stagedPath);
                return Fail(result, SelfUpdateApplyOutcome.ReplaceFailed, "stage-write-failed:" + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                TryDelete(stagedPath);
                return Fail(result, SelfUpdateApplyOutcome.ReplaceFailed, "stage-write-denied:" + ex.Message);
            }
            Step(result, hooks, SelfUpdateStep.StagedNewFile);

            // —— 暂存副本自己也要和登记对得上：写坏了绝不替换目标。——
            string stagedDigest;
            try
            {
                // Hashing the staged copy rather than the source catches a copy that was truncated
                // or changed on its way to disk; on any mismatch the staged file is removed and
                // the target stays untouched.
                stagedDigest = SelfUpdateAtomicFile.Sha256OfFile(stagedPath);
            }
            catch (IOException ex)
            {
                TryDelete(stagedPath);
                return Fail(result, SelfUpdateApplyOutcome.StagedDigestMismatch, "staged-digest-failed:" + ex.Message);
            }
            if (!string.Equals(stagedDigest, ticket.PendingSha256, StringComparison.Ordinal))
            {
                TryDelete(stagedPath);
                return Fail(result, SelfUpdateApplyOutcome.StagedDigestMismatch, "staged-digest-mismatch");
            }
            Step(result, hooks, SelfUpdateStep.StagedDigestVerified);

            // —— 替换 + 旧镜像留存（File.Replace）。——
            try
            {
                // A stale .old is removed first so File.Replace can write a fresh backup.
                if (File.Exists(oldPath)) File.Delete(oldPath);
                // File.Replace moves the staged file over the target and the previous target to
                // .old in one call; afterwards the staged file is gone and .old is what Rollback
                // restores. Passing false makes metadata-merge errors fail the call.
                File.Replace(stagedPath, target, oldPath, false);
            }
            catch (IOException ex)
            {
                TryDelete(stagedPath);
                return Fail(result, SelfUpdateApplyOutcome.ReplaceFailed, "replace-failed:" + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                TryDelete(stagedPath);
                return Fail(result, SelfUpdateApplyOutcome.ReplaceFailed, "replace-denied:" + ex.Message);
            }
            result.TargetReplaced = true;
            Step(result, hooks, SelfUpdateStep.Replaced);

            // —— 先登记待确认、再启动新镜像。——
            try
            {
                // AwaitingConfirmation is written before the new exe starts, so the state the
                // confirmation loop waits to see advanced already exists; if this write fails, the
                // target is already new but cannot be tracked, hence Indeterminate.
                SelfUpdateTicketStore.Advance(paths, ticket, SelfUpdateTicketState.AwaitingConfirmation, host.UtcNow);
            }
            catch (IOException ex)
            {
                return Fail(result, SelfUpdateApplyOutcome.Indeterminate, "awaiting-write-failed:" + ex.Message);
            }
            Step(result, hooks, SelfUpdateStep.MarkedAwaitingConfirmation);

            try
            {
                host.StartProcess(target, string.Empty);
            }
            catch (Exception ex)
            {
                // 启动失败不立即回滚，交由确认超时处理。
                result.Trace.Add("start-target-failed:" + ex.Message);
            }
            Step(result, hooks, SelfUpdateStep.TargetStarted);

            // The confirmation deadline starts after the launch attempt, so time spent starting
            // the process does not count against it.
            DateTimeOffset confirmDeadline = host.UtcNow.Add(options.ConfirmationWaitLimit);
            while (true)
            {
                // A missing ticket is checked first each round and counts as success only if the
                // target's digest equals the pending one; an unreadable target gives null and
                // Indeterminate rather than a guess.
                if (!File.Exists(paths.TicketPath))
                {
                    // —— 票据已消失：只有当前 EXE 是新镜像时，才是成功。——
                    string currentDigest = SafeDigest(target);
                    if (string.Equals(currentDigest, ticket.PendingSha256, StringComparison.Ordinal))
                    {
                        SelfUpdateCleanupResult cleaned = CleanupConfirmedTransaction(paths, target, hooks);
                        result.PendingLeftovers = cleaned.Leftovers;
                        result.CleanupComplete = cleaned.Leftovers == 0;
                        result.Outcome = SelfUpdateApplyOutcome.SucceededTicketVanished;
                        result.Reason = "ticket-vanished-target-is-new";
                        return result;
                    }
                    result.Outcome = SelfUpdateApplyOutcome.Indeterminate;
                    result.Reason = "ticket-vanished-target-unknown:" + (currentDigest ?? "unreadable");
                    return result;
                }

                string reason2;
                // A failed read in one round is not fatal: the loop keeps polling, and only the
                // timeout branch decides what an unreadable ticket means.
                SelfUpdateTicket observed = SelfUpdateTicketStore.Read(paths, out reason2);
                if (observed != null && observed.State == SelfUpdateTicketState.Confirmed)
                {
                    Step(result, hooks, SelfUpdateStep.ConfirmationObserved);
                    SelfUpdateCleanupResult cleaned = CleanupConfirmedTransaction(paths, target, hooks);
                    result.PendingLeftovers = cleaned.Leftovers;
                    result.CleanupComplete = cleaned.Complete;
                    result.Outcome = SelfUpdateApplyOutcome.Succeeded;
                    // When cleanup leaves files behind, the run still counts as a success, but the
                    // reason lists the remaining paths joined by commas.
                    result.Reason = cleaned.Complete
                        ? "confirmed"
                        : "confirmed-cleanup-deferred:" + string.Join(",", cleaned.Remaining.ToArray());
                    return result;
                }
                // With the default 30-second limit and 200 ms interval, this loop makes roughly
                // 150 checks before the timeout branch runs.
                if (host.UtcNow >= confirmDeadline)
                {
                    // 未看到 Confirmed：只有票据仍可读且确切是 AwaitingConfirmation 时才恢复旧镜像。
                    if (observed != null && observed.State == SelfUpdateTicketState.AwaitingConfirmation)
                    {
                        return Rollback(result, host, target, oldPath);
                    }
                    // Any other state, or no readable ticket, means the transaction moved some
                    // other way, so the image is neither restored nor declared good.
                    result.Outcome = SelfUpdateApplyOutcome.Indeterminate;
                    result.Reason = "timeout-ticket-unreadable-or-advanced:" + reason2;
                    return result;
                }
                host.Sleep(options.PollInterval);
            }
        }

        /// <summary>
        /// Reached only when the confirmation wait timed out with the ticket still
        /// AwaitingConfirmation. It swaps .old back over the target, moves the new image to a
        /// unique discard name and restarts the old exe. A failed restart is only traced, and the
        /// outcome stays RolledBack because the file has been restored.
        /// </summary>
        static SelfUpdateApplyResult Rollback(SelfUpdateApplyResult result, ISelfUpdateHost host, string targetPath, string oldPath)
        {
            if (!File.Exists(oldPath))
            {
                // 没有旧镜像可恢复：绝不伪称回退成功。
                result.Outcome = SelfUpdateApplyOutcome.RollbackFailed;
                result.Reason = "rollback-source-missing";
                return result;
            }

            // A fresh GUID suffix, 32 hex digits in format N, keeps the discard name from
            // colliding with one left by an earlier rollback.
            string discardPath = targetPath + ".discard." + Guid.NewGuid().ToString("N");
            try
            {
                // 旧镜像替换回目标，新镜像移到 discardPath 后删除。
                File.Replace(oldPath, targetPath, discardPath, false);
                // A discard file that cannot be deleted is left behind without error, and the
                // rollback still counts.
                TryDelete(discardPath);
            }
            catch (IOException ex)
            {
                result.Outcome = SelfUpdateApplyOutcome.RollbackFailed;
                result.Reason = "rollback-replace-failed:" + ex.Message;
                return result;
            }
            catch (UnauthorizedAccessException ex)
            {
                result.Outcome = SelfUpdateApplyOutcome.RollbackFailed;
                result.Reason = "rollback-replace-denied:" + ex.Message;
                return result;
            }
            result.RolledBack = true;
            try
            {
                host.StartProcess(targetPath, string.Empty);
            }
            catch (Exception ex)
            {
                result.Trace.Add("restart-after-rollback-failed:" + ex.Message);
            }
            result.Outcome = SelfUpdateApplyOutcome.RolledBack;
            result.Reason = "confirmation-timeout";
            return result;
        }

        /// <summary>
        /// Confirmed 后的清理：删除 <c>.old</c> 旧镜像、删除 pending 目录，全部成功后再删除票据。
        /// 有任何残留时保留票据，残留路径记入 <see cref="SelfUpdateCleanupResult.Remaining"/>。
        /// </summary>
        internal static SelfUpdateCleanupResult CleanupConfirmedTransaction(
            SelfUpdatePaths paths,
            string targetPath,
            SelfUpdateTestHooks hooks)
        {
            // The ticket is the record that a confirmed transaction still needs cleanup, so it is
            // deleted last, and only when .old and the pending tree are fully gone.
            SelfUpdateCleanupResult result = new SelfUpdateCleanupResult();
            if (!string.IsNullOrEmpty(targetPath))
            {
                // An empty target path skips the .old check, and cleanup goes straight to the
                // pending tree.
                string oldPath = targetPath + ".old";
                if (File.Exists(oldPath) && !TryDelete(oldPath, hooks))
                {
                    result.Remaining.Add(oldPath);
                }
            }
            result.Remaining.AddRange(TryDeleteTree(paths.PendingRoot, hooks));
            result.Leftovers = result.Remaining.Count; // 计数 == 清单
            if (result.Leftovers != 0) return result;  // 有残留则保留票据，下一轮重试
            try
            {
                SelfUpdateTicketStore.Delete(paths);
                // Success is judged by the ticket file being absent afterwards, not by Delete
                // returning.
                result.TicketDeleted = !File.Exists(paths.TicketPath);
            }
            catch (IOException) { result.TicketDeleted = false; }
            catch (UnauthorizedAccessException) { result.TicketDeleted = false; }
            if (!result.TicketDeleted)
            {
                result.Remaining.Add(paths.TicketPath);
                result.Leftovers = result.Remaining.Count; // 票据删不掉也是残留
            }
            return result;
        }

        /// <summary>
        /// 删除目录下所有文件后删除目录本身；返回未能删除的路径。
        /// </summary>
        static List<string> TryDeleteTree(string root, SelfUpdateTestHooks hooks)
        {
            // A missing root counts as clean and gives an empty list.
            List<string> remaining = new List<string>();
            if (!Directory.Exists(root)) return remaining;
            string[] files;
            try
            {
                // If the files cannot be listed, the root itself is reported as remaining.
                files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
            }
            catch (IOException) { remaining.Add(root); return remaining; }
            catch (UnauthorizedAccessException) { remaining.Add(root); return remaining; }
            for (int i = 0; i < files.Length; i++)
            {
                // Files are deleted one at a time so that each failure, including one blocked by
                // the hook, is reported by its path.
                if (!TryDelete(files[i], hooks)) remaining.Add(files[i]);
            }
            // The directory and its emptied subfolders are removed only when every file was
            // deleted; otherwise the directory stays and only the failed files are listed.
            if (remaining.Count == 0)
            {
                try
                {
                    Directory.Delete(root, true);
                }
                catch (IOException) { remaining.Add(root); }
                catch (UnauthorizedAccessException) { remaining.Add(root); }
            }
            return remaining;
        }

        /// <summary>
        /// Overload with no hooks, so no test blocking applies.
        /// </summary>
        internal static bool TryDelete(string path)
        {
            return TryDelete(path, (SelfUpdateTestHooks)null);
        }

        internal static bool TryDelete(string path, SelfUpdateTestHooks hooks)
        {
            // A null or empty path counts as already deleted.
            if (string.IsNullOrEmpty(path)) return true;
            // The hook receives the full path, so tests can match it however the caller spelled
            // it.
            if (hooks != null && hooks.BlockDelete != null && hooks.BlockDelete(Path.GetFullPath(path)))
            {
                return false; // 测试钩子阻止删除
            }
            try
            {
                if (File.Exists(path)) File.Delete(path);
                // Success means the file no longer exists, so a path that was never there also
                // returns true.
                return !File.Exists(path);
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Copies in 64 KiB chunks; WriteThrough plus Flush(true) push the bytes to disk before the
        /// copy is hashed and swapped in, and FileShare.None keeps others from opening the staged
        /// file while it is being written.
        /// </summary>
        static void CopyWithFlush(string source, string destination)
        {
            const int BufferSize = 64 * 1024;
            using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan))
            using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize, FileOptions.WriteThrough))
            {
                byte[] buffer = new byte[BufferSize];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                }
                output.Flush(true); // 刷到磁盘
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the file cannot be hashed, so the vanished-ticket
        /// check can report it as unreadable.
        /// </summary>
        static string SafeDigest(string path)
        {
            try
            {
                return SelfUpdateAtomicFile.Sha256OfFile(path);
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        static void Step(SelfUpdateApplyResult result, SelfUpdateTestHooks hooks, SelfUpdateStep step)
        {
            result.LastStep = step;
            result.Trace.Add(step.ToString());
            if (hooks != null && hooks.OnStepCompleted != null)
            {
                hooks.OnStepCompleted(step); // 可能抛出模拟强杀
            }
        }

        /// <summary>
        /// Refuse is used only up to the consume write, so a Refused outcome means the target file
        /// was never touched.
        /// </summary>
        static SelfUpdateApplyResult Refuse(SelfUpdateApplyResult result, string reason)
        {
            result.Outcome = SelfUpdateApplyOutcome.Refused;
            result.Reason = reason;
            return result;
        }

        /// <summary>
        /// Used after the ticket is consumed, where the outcome has to say which later stage
        /// failed.
        /// </summary>
        static SelfUpdateApplyResult Fail(SelfUpdateApplyResult result, SelfUpdateApplyOutcome outcome, string reason)
        {
            result.Outcome = outcome;
            result.Reason = reason;
            return result;
        }

        /// <summary>
        /// Builds a single-line summary with booleans printed as 1 or 0; a refusal at expiry prints
        /// consumed=0 replaced=0 rolledBack=0.
        /// </summary>
        internal static string Describe(SelfUpdateApplyResult result)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(result.Outcome.ToString()).Append(' ').Append(result.Reason);
            builder.Append(" lastStep=").Append(result.LastStep.ToString());
            builder.Append(" consumed=").Append(result.TicketConsumed ? "1" : "0");
            builder.Append(" replaced=").Append(result.TargetReplaced ? "1" : "0");
            builder.Append(" rolledBack=").Append(result.RolledBack ? "1" : "0");
            builder.Append(" pendingLeftovers=").Append(result.PendingLeftovers.ToString(CultureInfo.InvariantCulture));
            builder.Append(" cleanupComplete=").Append(result.CleanupComplete ? "1" : "0");
            return builder.ToString();
        }
    }
}
