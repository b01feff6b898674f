/*
 * Defines the host services and result codes for replacing the manager's own executable.
 * ISelfUpdateHost wraps the process's own path, version and id, the clock, starting a process,
 * checking whether a process is alive, and sleeping. This lets the update logic wait on another
 * process through one interface.
 */
using System;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.Catalog;

namespace Bribetro.LostArkManager.Update
{
    internal interface ISelfUpdateHost
    {
        string SelfExecutablePath { get; }
        string SelfVersion { get; }
        int CurrentProcessId { get; }
        DateTimeOffset UtcNow { get; }
        bool IsProcessAlive(int processId);
        int StartProcess(string executablePath, string arguments);
        void Sleep(TimeSpan duration);
    }

    internal enum SelfUpdatePrepareOutcome
    {
        Ready = 0,
        TargetDirectoryNotWritable = 1,
        TargetUnsafe = 2,
        PendingVerificationFailed = 3,
        UpdateAlreadyInProgress = 4,
        UnresolvedTransaction = 5,
        TicketWriteFailed = 6
    }

    /// <summary>
    /// Refused is the zero value, so an apply result that is never assigned reads as Refused rather
    /// than any form of success.
    /// </summary>
    internal enum SelfUpdateApplyOutcome
    {
        Refused = 0,
        GaveUpInitiatorTimeout = 1,
        StagedDigestMismatch = 2,
        ReplaceFailed = 3,
        Succeeded = 4,
        SucceededTicketVanished = 5,
        Indeterminate = 6,
        RolledBack = 7,
        RollbackFailed = 8
    }

    /// <summary>
    /// NoTicket is the zero value, so a default startup result means no ticket was handled.
    /// </summary>
    internal enum SelfUpdateStartupOutcome
    {
        NoTicket = 0,
        Confirmed = 1,
        StaleCleanup = 2,
        RedirectedToInstalledCopy = 3,
        CanceledConsumedBeforeReplace = 4,
        RecoveredConsumedAfterReplace = 5,
        ConsumedConflict = 6,
        Ignored = 7,
        Unreadable = 8
    }

    /// <summary>
    /// The steps run from 8 through 19 in the listed order, from TicketAccepted to
    /// ConfirmationObserved. Each value is set explicitly, so adding a member does not renumber the
    /// existing ones.
    /// </summary>
    internal enum SelfUpdateStep
    {
        TicketAccepted = 8,
        SelfDigestVerified = 9,
        TargetPathValidated = 10,
        InitiatorExited = 11,
        TargetDigestVerified = 12,
        MarkedConsumed = 13,
        StagedNewFile = 14,
        StagedDigestVerified = 15,
        Replaced = 16,
        MarkedAwaitingConfirmation = 17,
        TargetStarted = 18,
        ConfirmationObserved = 19
    }

    /// <summary>
    /// Ticket states increase in the listed order, from Issued at 0 to Confirmed at 3.
    /// </summary>
    internal enum SelfUpdateTicketState
    {
        Issued = 0,
        Consumed = 1,
        AwaitingConfirmation = 2,
        Confirmed = 3
    }

}
