/*
 * Holds the outcome of a voice client check: its status, block reason, version texts, root path
 * and warnings, where only a Blocked status stops proceeding after confirmation.
 */
namespace Bribetro.LostArkManager.VoiceInstall {

    sealed class VoiceClientCheckResult {
        internal VoiceClientCheckStatus Status;
        internal bool CanProceedAfterConfirmation {
            get {
                return Status != VoiceClientCheckStatus.Blocked;
            }
        }
        internal string BlockReason = string.Empty;
        internal string ClientVersionText = string.Empty;
        internal string TargetVersionText = string.Empty;
        /// <summary>
        /// Defaults to true, so the result reports a match until a check sets it false.
        /// </summary>
        internal bool VersionMatches = true;
        internal string RussianRoot = string.Empty;
        internal readonly System.Collections.Generic.List<string>
            Warnings = new System.Collections.Generic.List<string>();
    }
}
