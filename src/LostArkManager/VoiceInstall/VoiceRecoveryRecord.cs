/*
 * The data of voice recovery: the record one sidecar holds for one managed file (its phase, the
 * original it replaced, the write in flight and the last write), a sidecar as read from disk with
 * its damage reason, the inventory of all sidecars with the state of the index, what an inspected
 * backup looks like, and the outcome of converging one record with the live file.
 */
using System.Collections.Generic;

namespace Bribetro.LostArkManager.VoiceInstall
{
    /// <summary>
    /// Byte counts of -1 and null hashes mean "none": no original, no pending write, nothing
    /// written yet. A new record starts with all three absent.
    /// </summary>
    internal sealed class VoiceRecoveryRecord
    {
        internal string RelativePath;
        internal VoiceRecoveryPhase Phase;
        internal bool HadOriginal;
        internal long OriginalBytes = -1;
        internal string OriginalSha256;
        /// <summary>Relative to VoiceRecoveryPaths.BackupRoot, e.g. baselines\&lt;guid&gt;.bin.</summary>
        internal string BackupRelPath;
        internal long PendingWriteBytes = -1;
        internal string PendingWriteSha256;
        internal long LastWrittenBytes = -1;
        internal string LastWrittenSha256;
        /// <summary>True from the pending intent of a write until its record becomes Managed.</summary>
        internal bool BaselineTransition;
        /// <summary>The exact bytes of the sidecar this write replaced, or null.</summary>
        internal string PreviousRecordBase64;
        internal string CapturedAtUtc;
        internal string UpdatedAtUtc;

        internal bool HasOriginalIdentity
        {
            get { return OriginalBytes >= 0 && OriginalSha256 != null; }
        }

        internal bool HasPendingWrite
        {
            get { return PendingWriteBytes >= 0 && PendingWriteSha256 != null; }
        }

        internal bool HasLastWritten
        {
            get { return LastWrittenBytes >= 0 && LastWrittenSha256 != null; }
        }

        internal VoiceRecoveryRecord Clone()
        {
            return (VoiceRecoveryRecord)MemberwiseClone();
        }
    }

    /// <summary>
    /// One sidecar. An intact one has its Record; a damaged one has Record null and a
    /// DamageReason (sidecar-…). RelativePath is null only when the sidecar's location names no
    /// valid relative path.
    /// </summary>
    internal sealed class VoiceRecoveryEntry
    {
        internal string RelativePath;
        internal VoiceRecoveryRecord Record;
        internal bool Damaged;
        internal string DamageReason;
    }

    /// <summary>IndexStatus is ok, missing, corrupt or client-mismatch.</summary>
    internal sealed class VoiceRecoveryInventory
    {
        internal List<VoiceRecoveryEntry> Entries = new List<VoiceRecoveryEntry>();
        internal string IndexStatus;
    }

    /// <summary>
    /// Verified means present, hashed, and equal in size and SHA-256 to the record's original.
    /// Reason is empty when verified and names the first failed check otherwise.
    /// </summary>
    internal sealed class VoiceBackupStatus
    {
        internal bool Present;
        internal bool Verified;
        internal long Bytes = -1;
        internal string Sha256;
        internal string Reason = string.Empty;
    }

    internal sealed class VoiceConvergence
    {
        internal VoiceConvergenceKind Kind;
        internal string Reason = string.Empty;
        /// <summary>The record to persist, or null when the record on disk stays as it is.</summary>
        internal VoiceRecoveryRecord Converged;

        internal bool NeedsPersist
        {
            get { return Converged != null; }
        }
    }
}
