using System;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
namespace Bribetro.LostArkManager.Update
{
    /// <summary>
    /// TicketIssued is true only for the Ready outcome; Ticket is set only then.
    /// </summary>
    internal sealed class SelfUpdatePrepareResult
    {
        internal SelfUpdatePrepareOutcome Outcome;
        internal SelfUpdateTicket Ticket;
        internal bool TicketIssued { get { return Outcome == SelfUpdatePrepareOutcome.Ready; } }
        internal string Reason = string.Empty;
    }

    internal sealed class SelfUpdatePrepareOptions
    {
        internal SelfUpdateTestHooks Hooks;
        internal TimeSpan TicketLifetime = TimeSpan.FromMinutes(10);
    }

    internal static class SelfUpdateInitiator
    {
        /// <summary>
        /// Checks the pending file against the release manifest and the target's current state,
        /// then writes an Issued ticket that the helper must later accept.
        /// </summary>
        internal static SelfUpdatePrepareResult Prepare(SelfUpdatePaths paths, ISelfUpdateHost host, ManagerReleaseV1 release, string targetPath, string pendingPath, SelfUpdatePrepareOptions options)
        {
            if (paths == null) { throw new ArgumentNullException("paths"); }
            if (host == null) { throw new ArgumentNullException("host"); }
            if (release == null) { throw new ArgumentNullException("release"); }
            if (options == null) { options = new SelfUpdatePrepareOptions(); }
            SelfUpdatePrepareResult result = new SelfUpdatePrepareResult();
            // 只看存在的 consumed/awaiting 票据。
            // 票据若带助手 PID 且该 PID 仍对应存活进程，说明上一轮助手尚未结束。
            string readError;
            SelfUpdateTicket existing = SelfUpdateTicketStore.Read(paths, out readError);
            // A live helper on a Consumed or AwaitingConfirmation ticket means a swap may be under
            // way, so no new ticket is issued.
            if (existing != null && existing.HasHelperPid && host.IsProcessAlive(existing.HelperPid)
                && (existing.State == SelfUpdateTicketState.Consumed || existing.State == SelfUpdateTicketState.AwaitingConfirmation))
            {
                result.Outcome = SelfUpdatePrepareOutcome.UpdateAlreadyInProgress;
                result.Reason = "helper-alive:" + existing.HelperPid.ToString(CultureInfo.InvariantCulture);
                return result;
            }
            // With the helper gone, a Consumed or AwaitingConfirmation ticket still means the
            // target may be half-updated; it blocks a new update until resolved. Issued or
            // unreadable tickets are overwritten.
            if (existing != null && (existing.State == SelfUpdateTicketState.Consumed || existing.State == SelfUpdateTicketState.AwaitingConfirmation))
            {
                result.Outcome = SelfUpdatePrepareOutcome.UnresolvedTransaction;
                result.Reason = "unresolved-transaction:" + SelfUpdateTicketStore.StateText(existing.State);
                return result;
            }
            string target;
            string directory;
            try
            {
                target = SelfUpdatePathSafety.RequireSafeTarget(targetPath, options.Hooks);
                if (!File.Exists(target)) { result.Outcome = SelfUpdatePrepareOutcome.TargetUnsafe; result.Reason = "target-missing"; return result; }
                directory = Path.GetDirectoryName(target);
            }
            catch (InvalidDataException e) { result.Outcome = SelfUpdatePrepareOutcome.TargetUnsafe; result.Reason = "target-unsafe:" + e.Message; return result; }
            catch (IOException e) { result.Outcome = SelfUpdatePrepareOutcome.TargetUnsafe; result.Reason = "target-unsafe:" + e.Message; return result; }
            if (!SelfUpdatePathSafety.IsDirectoryWritable(directory, options.Hooks))
            {
                result.Outcome = SelfUpdatePrepareOutcome.TargetDirectoryNotWritable;
                result.Reason = "target directory not writable: " + directory;
                return result;
            }
            string pending;
            try { pending = SelfUpdatePathSafety.RequireLocalAbsoluteShape(pendingPath, "pendingPath"); }
            catch (InvalidDataException e) { result.Outcome = SelfUpdatePrepareOutcome.PendingVerificationFailed; result.Reason = "pending-unsafe:" + e.Message; return result; }
            // The pending file must lie under the update root so it is removed by the helper's
            // cleanup of the pending tree.
            if (!paths.IsInsidePending(pending)) { result.Outcome = SelfUpdatePrepareOutcome.PendingVerificationFailed; result.Reason = "pending-outside-update-root"; return result; }
            if (!File.Exists(pending)) { result.Outcome = SelfUpdatePrepareOutcome.PendingVerificationFailed; result.Reason = "pending-missing"; return result; }
            long pendingBytes = new FileInfo(pending).Length;
            // The size check runs before hashing so a partial download is rejected without reading
            // the whole file.
            if (pendingBytes != release.Bytes)
            {
                result.Outcome = SelfUpdatePrepareOutcome.PendingVerificationFailed;
                result.Reason = "pending-bytes-mismatch:" + pendingBytes.ToString(CultureInfo.InvariantCulture) + "!=" + release.Bytes.ToString(CultureInfo.InvariantCulture);
                return result;
            }
            string pendingDigest;
            try { pendingDigest = SelfUpdateAtomicFile.Sha256OfFile(pending); }
            catch (IOException e) { result.Outcome = SelfUpdatePrepareOutcome.PendingVerificationFailed; result.Reason = "pending-digest-failed:" + e.Message; return result; }
            if (!string.Equals(pendingDigest, release.Sha256, StringComparison.Ordinal))
            {
                result.Outcome = SelfUpdatePrepareOutcome.PendingVerificationFailed;
                result.Reason = "pending-digest-mismatch";
                return result;
            }
            string currentDigest;
            long currentBytes;
            try
            {
                FileInfo info = new FileInfo(target);
                currentBytes = info.Length;
                currentDigest = SelfUpdateAtomicFile.Sha256OfFile(target);
            }
            catch (IOException e) { result.Outcome = SelfUpdatePrepareOutcome.TargetUnsafe; result.Reason = "target-digest-failed:" + e.Message; return result; }
            DateTimeOffset now = host.UtcNow.ToUniversalTime();
            SelfUpdateTicket ticket = new SelfUpdateTicket();
            ticket.Token = SelfUpdateTicketStore.NewToken();
            ticket.State = SelfUpdateTicketState.Issued;
            ticket.InitiatorPid = host.CurrentProcessId;
            // -1 marks "no helper yet"; the helper writes its own PID when it accepts the ticket.
            ticket.HelperPid = -1;
            ticket.TargetPath = target;
            ticket.TargetCurrentBytes = currentBytes;
            ticket.TargetCurrentSha256 = currentDigest;
            ticket.PendingPath = pending;
            ticket.PendingBytes = pendingBytes;
            ticket.PendingSha256 = pendingDigest;
            ticket.FromVersion = host.SelfVersion;
            ticket.ToVersion = release.Version;
            ticket.ManifestOrdinal = release.Ordinal;
            // Times are cut to whole seconds, matching the second-resolution format the ticket is
            // stored in.
            ticket.CreatedAtUtc = Truncate(now);
            ticket.ExpiresAtUtc = Truncate(now.Add(options.TicketLifetime));
            // A zero or negative lifetime would make the ticket expire on creation; it is forced
            // to at least one second after creation.
            if (ticket.ExpiresAtUtc <= ticket.CreatedAtUtc) { ticket.ExpiresAtUtc = ticket.CreatedAtUtc.AddSeconds(1); }
            try { SelfUpdateTicketStore.Write(paths, ticket); }
            catch (IOException e) { result.Outcome = SelfUpdatePrepareOutcome.TicketWriteFailed; result.Reason = "ticket-write-failed:" + e.Message; return result; }
            catch (UnauthorizedAccessException e) { result.Outcome = SelfUpdatePrepareOutcome.TicketWriteFailed; result.Reason = "ticket-write-denied:" + e.Message; return result; }
            result.Outcome = SelfUpdatePrepareOutcome.Ready;
            result.Reason = "issued";
            result.Ticket = ticket;
            return result;
        }
        // 起助手后不等助手结果。
        internal static int LaunchHelper(ISelfUpdateHost host, string pendingPath)
        {
            if (host == null) { throw new ArgumentNullException("host"); }
            return host.StartProcess(pendingPath, SelfUpdateApplier.Switch);
        }
        /// <summary>
        /// Drops sub-second precision, e.g. 12:00:05.900 becomes 12:00:05 in UTC.
        /// </summary>
        private static DateTimeOffset Truncate(DateTimeOffset value)
        {
            DateTimeOffset utc = value.ToUniversalTime();
            return new DateTimeOffset(utc.Year, utc.Month, utc.Day, utc.Hour, utc.Minute, utc.Second, TimeSpan.Zero);
        }
    }
}
