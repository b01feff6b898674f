/*
 * Runs the first half of a self-update inside the running manager, after the user agrees and
 * before the process exits. Prepare refuses while an earlier transaction is unresolved, then
 * validates the target exe and its directory. It checks that the pending download lies under the
 * update root and matches the release's byte count and SHA-256. It then snapshots the target's
 * size and digest and writes an Issued ticket holding both digests, the initiator pid and an
 * expiry. Only a Ready result should be followed by LaunchHelper, which starts the pending image
 * with the apply switch.
 */
using System;
using System.Globalization;
using System.IO;

namespace Bribetro.LostArkManager.Update
{
    internal sealed class SelfUpdatePrepareResult
    {
        internal SelfUpdatePrepareOutcome Outcome;
        internal SelfUpdateTicket Ticket;

        /// <summary>
        /// True only for Ready, which Prepare sets after the ticket write has succeeded.
        /// </summary>
        internal bool TicketIssued
        {
            get { return Outcome == SelfUpdatePrepareOutcome.Ready; }
        }

        internal string Reason = string.Empty;
    }

    internal sealed class SelfUpdatePrepareOptions
    {
        internal SelfUpdateTestHooks Hooks;
        /// <summary>
        /// Lifetime of a new ticket, measured from its issue time truncated to the second.
        /// </summary>
        internal TimeSpan TicketLifetime = TimeSpan.FromMinutes(10);
    }

    /// <summary>
    /// 发起方调度器。在用户确认更新之后、退出本进程之前被调用：
    /// 核验目标与 pending 镜像并登记票据；helper 由调用方通过 <see cref="LaunchHelper"/> 启动。
    /// </summary>
    internal static class SelfUpdateInitiator
    {
        /// <summary>
        /// 登记一次更新。全部核验成功并写好票据后才返回
        /// <see cref="SelfUpdatePrepareOutcome.Ready"/>。
        /// </summary>
        internal static SelfUpdatePrepareResult Prepare(
            SelfUpdatePaths paths,
            ISelfUpdateHost host,
            ManagerReleaseV1 release,
            string targetPath,
            string pendingPath,
            SelfUpdatePrepareOptions options)
        {
            if (paths == null) throw new ArgumentNullException("paths");
            if (host == null) throw new ArgumentNullException("host");
            if (release == null) throw new ArgumentNullException("release");
            if (options == null) options = new SelfUpdatePrepareOptions();

            SelfUpdatePrepareResult result = new SelfUpdatePrepareResult();

            // —— 已有 helper 正在应用更新时不再登记。——
            string readError;
            // A missing or unreadable ticket is treated as no earlier transaction and may be
            // overwritten below.
            SelfUpdateTicket existingTicket = SelfUpdateTicketStore.Read(paths, out readError);
            // A live helper holding a consumed or awaiting ticket is still applying, and this is
            // reported separately from a stalled transaction.
            if (existingTicket != null && existingTicket.HasHelperPid && host.IsProcessAlive(existingTicket.HelperPid))
            {
                if (existingTicket.State == SelfUpdateTicketState.Consumed ||
                    existingTicket.State == SelfUpdateTicketState.AwaitingConfirmation)
                {
                    result.Outcome = SelfUpdatePrepareOutcome.UpdateAlreadyInProgress;
                    result.Reason = "helper-alive:" + existingTicket.HelperPid.ToString(CultureInfo.InvariantCulture);
                    return result;
                }
            }

            // —— 仍有未决交易时不覆盖票据。——
            if (existingTicket != null &&
                (existingTicket.State == SelfUpdateTicketState.Consumed ||
                 existingTicket.State == SelfUpdateTicketState.AwaitingConfirmation))
            {
                // The same states with no live helper mean a transaction stopped after
                // consumption; overwriting the ticket would lose the record of a possibly
                // half-done replacement. Issued and Confirmed tickets fall through and are
                // replaced.
                result.Outcome = SelfUpdatePrepareOutcome.UnresolvedTransaction;
                result.Reason = "unresolved-transaction:" + SelfUpdateTicketStore.StateText(existingTicket.State);
                return result;
            }

            string target;
            string directory;
            try
            {
                // The normalized path returned here is the one the ticket stores and the one the
                // helper validates again.
                target = SelfUpdatePathSafety.RequireSafeTarget(targetPath, options.Hooks);
                if (!File.Exists(target))
                {
                    result.Outcome = SelfUpdatePrepareOutcome.TargetUnsafe;
                    result.Reason = "target-missing";
                    return result;
                }
                directory = Path.GetDirectoryName(target);
            }
            catch (InvalidDataException ex)
            {
                result.Outcome = SelfUpdatePrepareOutcome.TargetUnsafe;
                result.Reason = "target-unsafe:" + ex.Message;
                return result;
            }
            catch (IOException ex)
            {
                result.Outcome = SelfUpdatePrepareOutcome.TargetUnsafe;
                result.Reason = "target-unsafe:" + ex.Message;
                return result;
            }

            if (!SelfUpdatePathSafety.IsDirectoryWritable(directory, options.Hooks))
            {
                result.Outcome = SelfUpdatePrepareOutcome.TargetDirectoryNotWritable;
                // Unlike the code-style reasons elsewhere, this reason is a user-facing message
                // naming the directory.
                result.Reason = "请把程序移到可写目录后再更新：" + directory;
                return result;
            }

            string pending;
            try
            {
                // Only the path's shape is checked here; the containment check below keeps the
                // helper from being pointed at a file outside the pending area.
                pending = SelfUpdatePathSafety.RequireLocalAbsoluteShape(pendingPath, "pendingPath");
            }
            catch (InvalidDataException ex)
            {
                result.Outcome = SelfUpdatePrepareOutcome.PendingVerificationFailed;
                result.Reason = "pending-unsafe:" + ex.Message;
                return result;
            }

            if (!paths.IsInsidePending(pending))
            {
                result.Outcome = SelfUpdatePrepareOutcome.PendingVerificationFailed;
                result.Reason = "pending-outside-update-root";
                return result;
            }
            if (!File.Exists(pending))
            {
                result.Outcome = SelfUpdatePrepareOutcome.PendingVerificationFailed;
                result.Reason = "pending-missing";
                return result;
            }

            // The cheap size check runs before hashing, so a truncated download is rejected
            // without reading all of it.
            long pendingBytes = new FileInfo(pending).Length;
            if (pendingBytes != release.Bytes)
            {
                result.Outcome = SelfUpdatePrepareOutcome.PendingVerificationFailed;
                result.Reason = "pending-bytes-mismatch:" + pendingBytes.ToString(CultureInfo.InvariantCulture) + "!=" + release.Bytes.ToString(CultureInfo.InvariantCulture);
                return result;
            }
            string pendingDigest;
            try
            {
                pendingDigest = SelfUpdateAtomicFile.Sha256OfFile(pending);
            }
            catch (IOException ex)
            {
                result.Outcome = SelfUpdatePrepareOutcome.PendingVerificationFailed;
                result.Reason = "pending-digest-failed:" + ex.Message;
                return result;
            }
            // The ordinal comparison requires the release digest to use exactly the same text form
            // that Sha256OfFile produces.
            if (!string.Equals(pendingDigest, release.Sha256, StringComparison.Ordinal))
            {
                result.Outcome = SelfUpdatePrepareOutcome.PendingVerificationFailed;
                result.Reason = "pending-digest-mismatch";
                return result;
            }

            // 票据目标摘要绑定当前目标文件快照。
            long targetBytes;
            string targetDigest;
            try
            {
                // The target snapshot is taken just before the ticket is built, so the helper
                // compares against the file as it was when the update was prepared.
                targetBytes = new FileInfo(target).Length;
                targetDigest = SelfUpdateAtomicFile.Sha256OfFile(target);
            }
            catch (IOException ex)
            {
                result.Outcome = SelfUpdatePrepareOutcome.TargetUnsafe;
                result.Reason = "target-digest-failed:" + ex.Message;
                return result;
            }

            // —— 所有验证已过：构造票据。——
            DateTimeOffset writtenAt = host.UtcNow.ToUniversalTime();
            SelfUpdateTicket ticket = new SelfUpdateTicket();
            ticket.Token = SelfUpdateTicketStore.NewToken();
            ticket.State = SelfUpdateTicketState.Issued;
            // Recording this process lets the helper wait for it to exit; a HelperPid of -1 means
            // no helper yet, and IsProcessAlive treats it as not alive.
            ticket.InitiatorPid = host.CurrentProcessId;
            ticket.HelperPid = -1;
            ticket.TargetPath = target;
            ticket.TargetCurrentBytes = targetBytes;
            ticket.TargetCurrentSha256 = targetDigest;
            ticket.PendingPath = pending;
            ticket.PendingBytes = pendingBytes;
            ticket.PendingSha256 = pendingDigest;
            ticket.FromVersion = host.SelfVersion;
            ticket.ToVersion = release.Version;
            ticket.ManifestOrdinal = release.Ordinal;
            // 秒截断。
            ticket.CreatedAtUtc = Truncate(writtenAt);
            ticket.ExpiresAtUtc = Truncate(writtenAt.Add(options.TicketLifetime));
            // A zero or negative lifetime would make the ticket expire at or before creation; the
            // guard moves expiry to one second after creation.
            if (ticket.ExpiresAtUtc <= ticket.CreatedAtUtc)
            {
                ticket.ExpiresAtUtc = ticket.CreatedAtUtc.AddSeconds(1);
            }

            // —— 写票据。失败不启动 helper。——
            try
            {
                // If this write fails, no ticket is issued and Ready is never set.
                SelfUpdateTicketStore.Write(paths, ticket);
            }
            catch (IOException ex)
            {
                result.Outcome = SelfUpdatePrepareOutcome.TicketWriteFailed;
                result.Reason = "ticket-write-failed:" + ex.Message;
                return result;
            }
            catch (UnauthorizedAccessException ex)
            {
                result.Outcome = SelfUpdatePrepareOutcome.TicketWriteFailed;
                result.Reason = "ticket-write-denied:" + ex.Message;
                return result;
            }

            result.Outcome = SelfUpdatePrepareOutcome.Ready;
            result.Reason = "issued";
            result.Ticket = ticket;
            return result;
        }

        /// <summary>
        /// 以 apply-helper 开关启动 pending 中的镜像，返回进程 ID。
        /// </summary>
        internal static int LaunchHelper(ISelfUpdateHost host, string pendingPath)
        {
            if (host == null) throw new ArgumentNullException("host");
            // Running the pending image directly makes the helper's own exe the pending file, so
            // its digest check matches PendingSha256; returns the host's process id, or -1.
            return host.StartProcess(pendingPath, SelfUpdateApplier.Switch);
        }

        static DateTimeOffset Truncate(DateTimeOffset value)
        {
            // Converting to UTC first keeps the result at offset zero whatever offset the input
            // carried.
            DateTimeOffset utc = value.ToUniversalTime();
            return new DateTimeOffset(utc.Year, utc.Month, utc.Day, utc.Hour, utc.Minute, utc.Second, TimeSpan.Zero);
        }
    }
}
