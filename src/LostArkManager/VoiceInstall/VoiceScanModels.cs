/*
 * Holds what a voice scan takes and gives back: the options (mode, cache and metadata policies,
 * clock), one entry per live voice file with its disposition, one restore projection entry per
 * recovery record, and the result that groups them with the recovery counts, the journal and index
 * status and the two figures the disk budget needs.
 */
using System;
using System.Collections.Generic;

namespace Bribetro.LostArkManager.VoiceInstall
{
    /// <summary>
    /// Every field starts at its zero value: Fast mode with read-only cache and metadata policies.
    /// </summary>
    internal sealed class VoiceScanOptions
    {
        internal VoiceScanMode Mode;
        internal VoiceCachePolicy CachePolicy;
        internal VoiceMetadataPolicy MetadataPolicy;
        internal DateTime NowUtc;
    }

    /// <summary>
    /// One live file as the scan saw it. LiveBytes is -1 when the file is absent or could not be
    /// sized; LiveSha256 is null when the file is absent or could not be read. TargetBytes is the
    /// manifest size, or 0 for a retired file.
    /// </summary>
    internal sealed class VoiceScanItem
    {
        internal string RelativePath;
        internal VoiceScanDisposition Disposition;
        internal long TargetBytes;
        internal bool LiveExists;
        internal long LiveBytes = -1;
        internal string LiveSha256;
        internal string Reason = "";
    }

    /// <summary>
    /// What a restore would do with one recovery record, judged from the record and the live file
    /// without writing anything.
    /// </summary>
    internal sealed class VoiceRestoreProjectionItem
    {
        internal string RelativePath;
        internal VoiceRestoreAction Action;
        internal string Reason = "";
    }

    /// <summary>
    /// JournalStatus is the journal's active step, "none" when idle. LargestWriteBytes is the
    /// largest file to be written and FirstOverwriteBackupBytes the live bytes that must be backed
    /// up before they are overwritten.
    /// </summary>
    internal sealed class VoiceScanResult
    {
        internal readonly List<VoiceScanItem> UpToDate = new List<VoiceScanItem>();
        internal readonly List<VoiceScanItem> ToDownload = new List<VoiceScanItem>();
        internal readonly List<VoiceScanItem> ToUpdate = new List<VoiceScanItem>();
        internal readonly List<VoiceScanItem> ToRetire = new List<VoiceScanItem>();
        internal readonly List<VoiceScanItem> Conflicts = new List<VoiceScanItem>();
        internal readonly List<VoiceRestoreProjectionItem> RestoreProjection = new List<VoiceRestoreProjectionItem>();
        internal readonly List<string> Warnings = new List<string>();
        internal int ManagedCount;
        internal int PendingConvergenceCount;
        internal int DamagedSidecarCount;
        internal string JournalStatus = "none";
        internal string IndexStatus = "";
        internal long LargestWriteBytes;
        internal long FirstOverwriteBackupBytes;
    }
}
