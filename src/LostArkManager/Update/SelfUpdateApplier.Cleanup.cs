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

    /// <summary>
    /// apply-helper 调度器。以 <c>--apply-update</c> 启动，运行的是 pending 中的新镜像。
    /// <para>
    /// 终态二选一——(a) 已退出且 exe 是新镜像；(b) 已退出且旧镜像已恢复并重启；无法判定时报告 Indeterminate。
    /// </para>
    /// </summary>
    internal static partial class SelfUpdateApplier
    {
        /// <summary>启动 apply-helper 的命令行开关。</summary>
        internal const string Switch = "--apply-update";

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
            return TryDelete(path, null);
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
