/*
 * Lists the backup actions, replace kinds and outcomes of installing or restoring a font file in
 * the client. It also defines two guard contracts. One guard runs while the transaction lock is
 * held on the resolved paths. The other runs immediately before each replace and receives the kind
 * of replace, the explicit client root and the target path.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace Bribetro.LostArkManager.Install
{
    internal enum FontBackupAction
    {
        Untouched=0,
        Captured=1,
        SkippedKnownPublishedFile=2,
        SkippedTargetAbsent=3,
        PreserveExistingOriginalBackup=4
    }

    internal enum FontInstallOutcome
    {
        Installed=0,
        Restored=1,
        Recovered=2,
        AlreadyInstalled=3,
        AlreadyRestored=4,
        BackupUnavailable=5
    }

    internal enum FontInstallReplaceKind
    {
        Install=0,
        Restore=1,
        AutomaticRollback=2,
        RollbackRecovery=3
    }

    internal interface IFontInstallEntryGuard
    {
        void ValidateUnderTransactionLock(FontInstallPaths paths);
    }

    internal interface IFontInstallMutationGuard
    {
        void ValidateImmediatelyBeforeReplace(
            FontInstallReplaceKind replaceKind,
            string explicitClientRoot,
            string targetPath);
    }
}
