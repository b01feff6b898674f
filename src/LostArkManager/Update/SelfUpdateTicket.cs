/*
 * One self-update ticket as SelfUpdateTicketStore reads and writes it: the state, the processes
 * involved, the target and pending executables with their sizes and SHA-256 digests, the versions,
 * the manifest ordinal and the UTC times. A HelperPid of -1 means no helper has claimed it yet.
 */
using System;

namespace Bribetro.LostArkManager.Update
{
    internal sealed class SelfUpdateTicket
    {
        internal string Token;
        internal SelfUpdateTicketState State;
        internal int InitiatorPid;
        internal int HelperPid = -1;
        internal string TargetPath;
        internal long TargetCurrentBytes;
        internal string TargetCurrentSha256;
        internal string PendingPath;
        internal long PendingBytes;
        internal string PendingSha256;
        internal string FromVersion;
        internal string ToVersion;
        internal long ManifestOrdinal;
        internal DateTimeOffset CreatedAtUtc;
        internal DateTimeOffset ExpiresAtUtc;
        internal DateTimeOffset ConfirmedAtUtc;
        internal bool HasConfirmedAt;

        internal bool HasHelperPid
        {
            get { return HelperPid > 0; }
        }
    }
}
