/*
 * Defines the data passed into and out of a single file write, along with optional hooks and an
 * exception type for injecting failures at named points in that write.
 */
using System;

namespace Bribetro.LostArkManager.VoiceInstall
{
    // One file write request. TargetSha256 must already be verified by the caller;
    // the transaction never writes bytes it has not been given.
    internal sealed class VoiceFileWriteSpec
    {
        internal string RelativePath;
        internal long TargetBytes;
        internal string TargetSha256;
        internal string SourcePath; // staged, verified local file
    }

    internal sealed class VoiceFileWriteResult
    {
        internal string RelativePath;
        internal VoiceWriteOutcome Outcome;
        internal string Reason = string.Empty;
        /// <summary>
        /// LiveCommitted and BackupCaptured default to false, so a result reports neither step
        /// unless something sets it.
        /// </summary>
        internal bool LiveCommitted;
        internal bool BackupCaptured;
        internal string Message = string.Empty;
    }

    /// <summary>
    /// Deterministic fault injection for the file transaction. Every hook is a
    /// no-op by default so production behaviour is unchanged. A hook that throws
    /// simulates process termination at that exact ordering point.
    /// </summary>
    internal sealed class VoiceFileTransactionHooks
    {
        internal Action AfterPendingIntent;
        internal Action AfterBackupStaged;
        internal Action AfterBackupCommitted;
        internal Action AfterMetaBackupCommitted;
        internal Action AfterLiveStaged;
        internal Action AfterLiveCommitted;
        /// <summary>
        /// Unlike the Action hooks, these three are plain switches that can only ask for a failure
        /// and carry no code of their own.
        /// </summary>
        internal bool FailPendingIntentWrite;
        internal bool FailBackupStage;
        internal bool FailMetaManagedWrite;
    }

    internal sealed class VoiceSimulatedTerminationException : Exception
    {
        /// <summary>
        /// Only this message constructor is defined, and it is internal to this assembly.
        /// </summary>
        internal VoiceSimulatedTerminationException(string message)
            : base(message)
        {
        }
    }
}
