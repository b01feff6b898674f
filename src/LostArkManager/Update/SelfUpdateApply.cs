/*
 * Carries the settings for applying a self-update (wait limits, poll interval, test hooks and a
 * progress callback) and the result that records each stage reached and a trace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;

namespace Bribetro.LostArkManager.Update
{
    internal sealed class SelfUpdateApplyOptions
    {
        internal TimeSpan InitiatorWaitLimit = TimeSpan.FromSeconds(60);
        internal TimeSpan ConfirmationWaitLimit = TimeSpan.FromSeconds(120);
        internal TimeSpan PollInterval = TimeSpan.FromMilliseconds(200);
        internal SelfUpdateTestHooks Hooks;
        internal Action<SelfUpdateStep> Progress;
    }

    internal sealed class SelfUpdateApplyResult
    {
        internal SelfUpdateApplyOutcome Outcome;
        internal SelfUpdateStep LastStep;
        internal bool TicketConsumed;
        internal bool TargetReplaced;
        internal bool RolledBack;
        internal bool TicketReleased;
        internal bool OldVersionRestarted;
        internal int PendingLeftovers;
        internal bool CleanupComplete;
        internal string Reason = String.Empty;

        /// <summary>
        /// Two outcomes count as success, so a vanished ticket after a completed apply is not
        /// reported as failure.
        /// </summary>
        internal bool Success
        {
            get
            {
                return Outcome == SelfUpdateApplyOutcome.Succeeded
                    || Outcome == SelfUpdateApplyOutcome.SucceededTicketVanished;
            }
        }

        internal readonly List<string> Trace = new List<string>();
    }
}
