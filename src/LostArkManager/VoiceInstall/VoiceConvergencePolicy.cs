/*
 * Decides what one voice file's recovery record should become after an interrupted install, by
 * comparing the recorded phase and hashes with the file now on disk. Resolve switches on the phase
 * and returns a VoiceConvergence whose Kind and Reason describe what was found. It carries an
 * updated record in Converged only for backup promotion or an observed commit, and that record is
 * built by the private Commit helper or the promotion branch. EffectiveRecord and
 * EffectiveWrittenSha let callers use that updated record when there is one and the record they
 * passed in otherwise.
 */
using System;

namespace Bribetro.LostArkManager.VoiceInstall {
  internal static class VoiceConvergencePolicy {
    /// <summary>
    /// All hash comparisons are ordinal, so liveSha256 must use the same letter case as the
    /// recorded hashes. Only the PromoteBackupCommitted and CommitObserved outcomes set Converged;
    /// every other outcome returns the Kind and Reason alone.
    /// </summary>
    internal static VoiceConvergence Resolve(
        VoiceRecoveryRecord record, bool liveExists, string liveSha256,
        VoiceBackupStatus backup, string nowUtc) {
      if (record == null) {
        throw new ArgumentNullException("record");
      }
      VoiceConvergence result = new VoiceConvergence();
      switch (record.Phase) {
        // The backup was started but is not known to have finished. It is promoted only when it
        // exists and its hash equals the live file, which shows the live file still holds what was
        // copied. Any other case restarts the backup.
        case VoiceRecoveryPhase.BackupPending:
          if (!liveExists) {
            result.Kind = VoiceConvergenceKind.Conflict;
            result.Reason = "backup-pending-live-absent";
            return result;
          }
          if (backup != null && backup.Present &&
              string.Equals(backup.Sha256, liveSha256, StringComparison.Ordinal)) {
            VoiceRecoveryRecord promoted = record.Clone();
            promoted.Phase = VoiceRecoveryPhase.BackupCommitted;
            promoted.HadOriginal = true;
            // An original identity already on the record wins; the backup's size and hash only
            // fill it in when it is missing.
            if (!promoted.HasOriginalIdentity) {
              promoted.OriginalBytes = backup.Bytes;
              promoted.OriginalSha256 = backup.Sha256;
            }
            if (promoted.BackupRelPath == null) {
              promoted.BackupRelPath = record.RelativePath;
            }
            promoted.UpdatedAtUtc = nowUtc;
            result.Kind = VoiceConvergenceKind.PromoteBackupCommitted;
            result.Reason = "backup-pending-promotable";
            result.Converged = promoted;
            return result;
          }
          result.Kind = VoiceConvergenceKind.BackupRedoRequired;
          result.Reason = "backup-pending-redo-from-step-1";
          return result;
        // The original is backed up and a write was announced. A live hash equal to the pending
        // hash means the write landed, and one equal to the original means it never happened. Any
        // other value is left as a conflict for review.
        case VoiceRecoveryPhase.BackupCommitted:
          if (!record.HasPendingWrite) {
            result.Kind = VoiceConvergenceKind.Conflict;
            result.Reason = "backup-committed-missing-pending-intent";
            return result;
          }
          if (!liveExists) {
            result.Kind = VoiceConvergenceKind.Conflict;
            result.Reason = "backup-committed-live-missing";
            return result;
          }
          if (string.Equals(liveSha256, record.PendingWriteSha256, StringComparison.Ordinal)) {
            return Commit(record, nowUtc, "live-commit-observed");
          }
          if (record.HasOriginalIdentity &&
              string.Equals(liveSha256, record.OriginalSha256, StringComparison.Ordinal)) {
            result.Kind = VoiceConvergenceKind.CommitNotPerformed;
            result.Reason = "live-still-original";
            return result;
          }
          result.Kind = VoiceConvergenceKind.Conflict;
          result.Reason = "backup-committed-third-value";
          return result;
        // No original existed before the install, so a missing live file is the expected state
        // before the write, not a conflict.
        case VoiceRecoveryPhase.IntentNoOriginal:
          if (!record.HasPendingWrite) {
            result.Kind = VoiceConvergenceKind.Conflict;
            result.Reason = "intent-no-original-missing-pending-intent";
            return result;
          }
          if (!liveExists) {
            result.Kind = VoiceConvergenceKind.CommitNotPerformed;
            result.Reason = "live-absent-as-before-install";
            return result;
          }
          if (string.Equals(liveSha256, record.PendingWriteSha256, StringComparison.Ordinal)) {
            return Commit(record, nowUtc, "live-commit-observed");
          }
          result.Kind = VoiceConvergenceKind.Conflict;
          result.Reason = "intent-no-original-live-differs";
          return result;
        // This covers Managed and any other phase. Without a pending write, the file is stable
        // only while it still has the last written hash. With a pending write, the pending hash
        // means the upgrade landed and the last written hash means it did not.
        default:
          if (!record.HasPendingWrite) {
            if (liveExists && string.Equals(liveSha256, record.LastWrittenSha256, StringComparison.Ordinal)) {
              result.Kind = VoiceConvergenceKind.Stable;
              result.Reason = "managed-current";
              return result;
            }
            result.Kind = VoiceConvergenceKind.ForeignChange;
            result.Reason = liveExists ? "modified-after-write" : "managed-live-missing";
            return result;
          }
          if (liveExists && string.Equals(liveSha256, record.PendingWriteSha256, StringComparison.Ordinal)) {
            return Commit(record, nowUtc, "upgrade-commit-observed");
          }
          if (liveExists && string.Equals(liveSha256, record.LastWrittenSha256, StringComparison.Ordinal)) {
            result.Kind = VoiceConvergenceKind.CommitNotPerformed;
            result.Reason = "pending-write-not-committed";
            return result;
          }
          result.Kind = VoiceConvergenceKind.Conflict;
          result.Reason = liveExists ? "managed-pending-third-value" : "managed-pending-live-missing";
          return result;
      }
    }

    /// <summary>
    /// Edits are made on the Clone result and returned through Converged; the record passed in is
    /// not assigned to here. The phase becomes Managed, so a later Resolve on the result takes the
    /// default branch.
    /// </summary>
    private static VoiceConvergence Commit(
        VoiceRecoveryRecord record, string nowUtc, string reason) {
      VoiceRecoveryRecord committed = record.Clone();
      committed.Phase = VoiceRecoveryPhase.Managed;
      committed.LastWrittenBytes = record.PendingWriteBytes;
      committed.LastWrittenSha256 = record.PendingWriteSha256;
      committed.PendingWriteBytes = -1L;
      committed.PendingWriteSha256 = null;
      committed.UpdatedAtUtc = nowUtc;
      return new VoiceConvergence {
        Kind = VoiceConvergenceKind.CommitObserved,
        Reason = reason,
        Converged = committed
      };
    }

    // 裁决之后的"应有基线"。
    internal static string EffectiveWrittenSha(VoiceRecoveryRecord record, VoiceConvergence convergence) {
      if (convergence != null && convergence.Converged != null) {
        return convergence.Converged.LastWrittenSha256;
      }
      return record.LastWrittenSha256;
    }

    /// <summary>
    /// Gives callers one record to keep whatever the outcome: the converged record when Resolve
    /// produced one, otherwise the input record unchanged.
    /// </summary>
    internal static VoiceRecoveryRecord EffectiveRecord(VoiceRecoveryRecord record, VoiceConvergence convergence) {
      if (convergence == null || convergence.Converged == null) {
        return record;
      }
      return convergence.Converged;
    }
  }
}
