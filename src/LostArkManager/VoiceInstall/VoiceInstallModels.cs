/*
 * Collects the enumerations used by voice pack installation: client readiness, cache and metadata
 * write policies, scan modes and per-file scan results. It also covers the journal steps and
 * recovery phases of a write, and the per-item outcomes of write, restore and retire operations.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.Catalog;
using Bribetro.LostArkManager.VoiceInstall;
using Bribetro.LostArkManager.VoiceUpdate;

namespace Bribetro.LostArkManager.VoiceInstall
{
    internal enum VoiceClientCheckStatus
    {
        Ready = 0,
        NeedsConfirmation = 1,
        Blocked = 2
    }

    /// <summary>
    /// ReadOnly is the zero value of both this policy and VoiceMetadataPolicy, so an unset policy
    /// of either kind is ReadOnly.
    /// </summary>
    internal enum VoiceCachePolicy
    {
        ReadOnly=0,
        ReadWrite=1
    }

    internal enum VoiceMetadataPolicy
    {
        ReadOnly=0,
        MaintainIndex=1
    }

    internal enum VoiceConvergenceKind
    {
        Stable=0,
        ForeignChange=1,
        CommitObserved=2,
        CommitNotPerformed=3,
        PromoteBackupCommitted=4,
        BackupRedoRequired=5,
        Conflict=6
    }

    /// <summary>
    /// The journal steps are numbered 0 to 6 in the listed order, so comparing values follows that
    /// sequence.
    /// </summary>
    internal enum VoiceJournalStep
    {
        MetaIntentWritten=0,
        BackupStagePending=1,
        BackupCommitPending=2,
        MetaBackupCommitted=3,
        LiveStagePending=4,
        LiveReplacePending=5,
        MetaManagedPending=6
    }

    internal enum VoiceRecoveryPhase
    {
        BackupPending=0,
        BackupCommitted=1,
        IntentNoOriginal=2,
        Managed=3
    }

    internal enum VoiceJournalOperation
    {
        Update=0,
        Restore=1,
        Retire=2
    }

    internal enum VoiceRestoreAction
    {
        RestoreFromBackup=0,
        DeleteAddedFile=1,
        AlreadyReleased=2,
        CancelPendingInstall=3,
        Conflict=4
    }

    /// <summary>
    /// Values 0–4 line up by position with VoiceRestoreAction: Restored with RestoreFromBackup,
    /// Deleted with DeleteAddedFile, and so on. Failed at 5 has no action counterpart.
    /// </summary>
    internal enum VoiceRestoreItemOutcome
    {
        Restored=0,
        Deleted=1,
        AlreadyRestored=2,
        CanceledPendingInstall=3,
        Conflict=4,
        Failed=5
    }

    internal enum VoiceRetireAction
    {
        RestoreOriginal=0,
        Delete=1
    }

    /// <summary>
    /// Adds AlreadyAbsent, Skipped and Failed to the two retire actions. Unlike the restore pair,
    /// values do not line up beyond the first two.
    /// </summary>
    internal enum VoiceRetireItemOutcome
    {
        RestoredOriginal=0,
        Deleted=1,
        AlreadyAbsent=2,
        Skipped=3,
        Failed=4
    }

    internal enum VoiceScanMode
    {
        Fast=0,
        Verify=1
    }

    /// <summary>
    /// Ignored, at 5, is a disposition separate from UpToDate and Conflict.
    /// </summary>
    internal enum VoiceScanDisposition
    {
        UpToDate=0,
        ToDownload=1,
        ToUpdate=2,
        ToRetire=3,
        Conflict=4,
        Ignored=5
    }

    internal enum VoiceWriteOutcome
    {
        Written=0,
        AlreadyCurrent=1,
        MetadataPendingConvergence=2,
        Conflict=3,
        Failed=4
    }

}
