/*
 * Compares every manifest voice file with its live copy without writing anything, and turns the
 * result into counts, a download plan and a fingerprint. Read checks the client layout and the
 * recovery state. It then stamps every target, holds read handles on the files that exist and runs
 * a verify-only scan. Last, it stamps again and fails if anything moved. BuildPlan maps the scan's
 * missing and outdated entries back to manifest records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.VoiceInstall;

namespace Bribetro.UI2Prototype
{
    // Reads the difference between the live voice files and the manifest
    // without changing anything, and builds the matching download plan.
    internal sealed class VoiceDifference
    {
        /// <summary>
        /// Read fills these fields, and each count comes from its own predicate, so one entry can
        /// add to more than one count.
        /// </summary>
        internal VoiceScanResult Scan;
        internal DownloadSpec[] Plan;
        internal string Fingerprint;
        internal int Matched;
        internal int Missing;
        internal int Different;
        internal int Conflicts;

        internal static DownloadSpec[] BuildPlan(VoiceManifestV2 manifest, VoiceScanResult scan)
        {
            // FileName is the text after the last slash of the Url, so x/y/a.wem gives a.wem, and
            // a Url with no slash is used whole because -1 + 1 is 0.
            return scan.ToDownload.Concat(scan.ToUpdate)
                .Select(r => manifest.Find(r.RelativePath))
                .Where(f => f != null)
                .Select(f => new DownloadSpec
                {
                    ComponentId = "voice-file-v2",
                    Label = f.RelativePath,
                    Url = f.Url,
                    FileName = f.Url.Substring(f.Url.LastIndexOf('/') + 1),
                    ExpectedBytes = f.Bytes,
                    ExpectedSha256 = f.Sha256
                })
                .ToArray();
        }

        /// <summary>
        /// Throws instead of returning partial data when the layout, the recovery state,
        /// cancellation, the stability check or the entry count fails.
        /// </summary>
        internal static VoiceDifference Read(VoiceManifestV2 manifest, string client, string stateRoot, CancellationToken token)
        {
            ReadOnlyStateReader.RequireDirectory(client);
            ReadOnlyStateReader.RequireDirectory(Path.Combine(client, "EFGame"));
            ReadOnlyStateReader.RequireFile(Path.Combine(client, "Binaries", "Win64", "LOSTARK.exe"));
            var paths = VoiceRecoveryPaths.ForExactStateRoot(stateRoot, client);
            // Refuse to read while the recovery state is not stable.
            VoiceInstallSafety.RequireStableForInstall(
                new VoiceRecoveryStore(paths, false), new VoiceRecoveryJournal(paths, false));
            // Open existing live files (share mode stops writers while the stamp
            // is observed). Absent files must not be created by opening.
            var open = new List<FileStream>();
            try
            {
                // Keyed by live path with case ignored, so two manifest entries that resolve to
                // one file share a single stamp.
                var stamps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var file in manifest.Files)
                {
                    token.ThrowIfCancellationRequested();
                    var live = paths.LivePathFor(file.RelativePath);
                    // The stamp is taken before the handle opens, and a file that is missing here
                    // gets no handle, so only the second stamp can see it appear.
                    stamps[live] = Stamp(live);
                    if (stamps[live] != "missing")
                        open.Add(new FileStream(live, FileMode.Open, FileAccess.Read, FileShare.Read));
                }
                var scan = new VoiceScanner(new VoiceRecoveryStore(paths, false), new VoiceRecoveryJournal(paths, false))
                    .Scan(manifest, new VoiceScanOptions
                    {
                        Mode = VoiceScanMode.Verify,
                        MetadataPolicy = VoiceMetadataPolicy.ReadOnly,
                        CachePolicy = VoiceCachePolicy.ReadOnly,
                        NowUtc = DateTime.UtcNow
                    });
                token.ThrowIfCancellationRequested();
                // Any change in length, write time or creation time since the first pass aborts
                // the read, and so does a file that appears or vanishes.
                foreach (var stamp in stamps)
                {
                    if (Stamp(stamp.Key) != stamp.Value)
                        throw new IOException("语音目标在读取期间变化，请重新检查");
                }
                // Only entries with a manifest record are kept, so the count check then rejects a
                // scan that skipped or repeated a file.
                var items = scan.UpToDate.Concat(scan.ToDownload).Concat(scan.ToUpdate).Concat(scan.Conflicts)
                    .Where(x => manifest.Find(x.RelativePath) != null)
                    .ToArray();
                // Every manifest file must be accounted for exactly once.
                if (items.Length != manifest.FileCount)
                    throw new InvalidDataException("语音扫描条目与清单身份不一致");
                var result = new VoiceDifference { Scan = scan, Plan = BuildPlan(manifest, scan) };
                // Conflicts and existing files whose digest is unknown both
                // count as conflicts.
                result.Conflicts = items.Count(x => x.Disposition == VoiceScanDisposition.Conflict
                    || (x.LiveExists && string.IsNullOrEmpty(x.LiveSha256)));
                // Matched needs both the digest and the length to equal the manifest, and it
                // ignores Disposition.
                result.Matched = items.Count(x => x.LiveExists
                    && x.LiveSha256 == manifest.Find(x.RelativePath).Sha256
                    && x.LiveBytes == manifest.Find(x.RelativePath).Bytes);
                result.Missing = items.Count(x => !x.LiveExists && x.Disposition == VoiceScanDisposition.ToDownload);
                // Different compares the digest only, and an existing file with an empty digest
                // counts as a conflict instead.
                result.Different = items.Count(x => x.LiveExists && !string.IsNullOrEmpty(x.LiveSha256)
                    && x.LiveSha256 != manifest.Find(x.RelativePath).Sha256);
                // Ordinal sorting keeps the text independent of scan order, and each line reads
                // path|disposition|exists|bytes|sha|stamp, with the stamp holding three
                // bar-separated parts.
                result.Fingerprint = string.Join("\n", items.OrderBy(x => x.RelativePath, StringComparer.Ordinal)
                    .Select(x => x.RelativePath + "|" + x.Disposition + "|" + x.LiveExists
                        + "|" + x.LiveBytes + "|" + x.LiveSha256
                        + "|" + stamps[paths.LivePathFor(x.RelativePath)]));
                return result;
            }
            finally
            {
                // Releases the read handles, which until now stopped other processes from writing
                // these files, on success and on every exception.
                foreach (var handle in open) handle.Dispose();
            }
        }

        /// <summary>
        /// Returns length|lastWriteTicks|creationTicks in UTC, or missing, so a 10-byte file gives
        /// a stamp that starts with 10|.
        /// </summary>
        private static string Stamp(string path)
        {
            // A parent directory that does not exist yet is normal: walk up to
            // the nearest existing one.
            var dir = Path.GetDirectoryName(path);
            while (!Directory.Exists(dir)) dir = Path.GetDirectoryName(dir);
            ReadOnlyStateReader.RequireDirectory(dir);
            // A missing file is absent, not an error.
            try
            {
                ReadOnlyStateReader.RequireFile(path);
                var info = new FileInfo(path);
                return info.Length + "|" + info.LastWriteTimeUtc.Ticks + "|" + info.CreationTimeUtc.Ticks;
            }
            catch (FileNotFoundException) { return "missing"; }
            catch (DirectoryNotFoundException) { return "missing"; }
        }
    }

    // All inputs the worker needs, frozen before the worker starts.
    internal sealed class FrozenVoiceInput
    {
        internal VoiceManifestV2 Manifest;
        internal DownloadSpec[] Prepared;
        internal string OperationId;
        internal string ClientRoot;
        internal string CacheRoot;
        internal int Generation;
        internal int DirectoryGeneration;
    }
}
