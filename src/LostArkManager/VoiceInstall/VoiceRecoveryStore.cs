/*
 * Reads and writes the voice recovery metadata of one client: one sidecar per managed file under
 * <BackupRoot>\records (<relative path>.json, at most 8192 bytes of strict JSON), the index
 * <state>\index.v1.json that ties the sidecars to the client root, and the inspection of the
 * backups the records point to. A sidecar holds
 *   {"schemaVersion":1,"relativePath","phase","hadOriginal","originalBytes","originalSha256",
 *    "backupRelPath","pendingWriteBytes","pendingWriteSha256","lastWrittenBytes",
 *    "lastWrittenSha256","baselineTransition","capturedAtUtc","updatedAtUtc"
 *    [,"previousRecordBase64"]}
 * with phase the VoiceRecoveryPhase name, -1/null for absent sizes and hashes, and
 * previousRecordBase64 written only while a write carries its previous sidecar. A sidecar that
 * cannot be read or parsed is reported as damaged, never skipped. Every write is atomic and needs
 * a store built with writesAllowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Bribetro.LostArkManager.Catalog;
using Bribetro.LostArkManager.Update;

namespace Bribetro.LostArkManager.VoiceInstall
{
    /// <summary>
    /// Reads work against the folders that Paths names. WriteRecord, DeleteRecord and SaveIndex
    /// call RequireWrites before anything else. So a store built with writesAllowed false can still
    /// load, enumerate and inspect, but any of those three calls throws InvalidOperationException.
    /// </summary>
    internal sealed class VoiceRecoveryStore
    {
        /// <summary>
        /// Bounds a sidecar on both sides: ReadEntry checks the file length before reading,
        /// ParseRecord passes this limit to the parser, and WriteRecord refuses a larger serialized
        /// record. A carried previous sidecar grows by 4/3 as Base64, so a 6144-byte previous
        /// sidecar alone becomes 8192 characters and cannot fit.
        /// </summary>
        private const int MaximumRecordBytes = 8192;
        /// <summary>
        /// 4 * 1024 * 1024 is 4194304 bytes. ReadIndexStatus reports a larger index as corrupt
        /// without reading it.
        /// </summary>
        private const int MaximumIndexBytes = 4 * 1024 * 1024;
        private const string IndexFileName = "index.v1.json";

        /// <summary>
        /// These keys are all required. ParseRecord rejects a missing key, and any other key except
        /// previousRecordBase64. Serialize writes them in this order. A new field has to be added
        /// here, in ParseRecord and in Serialize together.
        /// </summary>
        private static readonly string[] RecordKeys = new string[] {
            "schemaVersion", "relativePath", "phase", "hadOriginal", "originalBytes", "originalSha256",
            "backupRelPath", "pendingWriteBytes", "pendingWriteSha256", "lastWrittenBytes", "lastWrittenSha256",
            "baselineTransition", "capturedAtUtc", "updatedAtUtc" };

        internal readonly VoiceRecoveryPaths Paths;
        internal readonly bool WritesAllowed;

        internal VoiceRecoveryStore(VoiceRecoveryPaths paths, bool writesAllowed)
        {
            if (paths == null) throw new ArgumentNullException("paths");
            Paths = paths;
            WritesAllowed = writesAllowed;
        }

        /// <summary>Creates the folder, then writes through a flushed sibling temp file.</summary>
        internal static void AtomicWriteBytes(string path, byte[] bytes)
        {
            // GetFullPath gives a bare file name a real parent folder; GetDirectoryName of a bare
            // name is empty, and CreateDirectory rejects an empty path. This also creates the
            // nested folders that a sidecar of a deep relative path needs.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            SelfUpdateAtomicFile.WriteBytes(path, bytes);
        }

        /// <summary>Null when the file has no sidecar; otherwise the entry, intact or damaged.</summary>
        internal VoiceRecoveryEntry ReadRecord(string relativePath)
        {
            string sidecar = Paths.SidecarPathFor(relativePath);
            // Only a missing file gives null. A sidecar that exists but cannot be read or parsed
            // comes back as a damaged entry, so a caller cannot mistake it for "never managed".
            if (!File.Exists(sidecar)) return null;
            return ReadEntry(sidecar, relativePath);
        }

        /// <summary>Every sidecar under the records folder, ordered by relative path.</summary>
        internal List<VoiceRecoveryEntry> EnumerateSidecars()
        {
            List<VoiceRecoveryEntry> entries = new List<VoiceRecoveryEntry>();
            string records = Path.Combine(Paths.BackupRoot, "records");
            VoiceRelativePathRules.EnsureNoReparse(Paths.BackupRoot, records, "$records");
            // A records folder that does not exist yet gives an empty list, not an error.
            if (!Directory.Exists(records)) return entries;
            // Depth-first walk with an explicit stack. The order of discovery does not matter
            // because the list is sorted before it is returned.
            Stack<string> pending = new Stack<string>();
            pending.Push(records);
            while (pending.Count > 0)
            {
                string directory = pending.Pop();
                foreach (string child in Directory.GetDirectories(directory))
                {
                    // A linked folder is not followed; it stands as one damaged entry.
                    if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0)
                        entries.Add(Damage(new VoiceRecoveryEntry { RelativePath = RelativeOf(records, child, "") }, "sidecar-reparse-point"));
                    else
                        pending.Push(child);
                }
                foreach (string file in Directory.GetFiles(directory))
                {
                    // Temp files of an interrupted atomic write end in .tmp.<hex> and are not sidecars.
                    if (!file.EndsWith(".json", StringComparison.Ordinal)) continue;
                    // RelativeOf strips the records prefix and the .json suffix. For example,
                    // records\a\b.wav.json gives a\b.wav. If the result is not a valid relative
                    // path, RelativeOf returns null, and ReadEntry then marks the entry
                    // sidecar-path-invalid.
                    entries.Add(ReadEntry(file, RelativeOf(records, file, ".json")));
                }
            }
            // CompareOrdinal orders null before any string, so entries whose location named no
            // valid path come first. Among the rest, casing decides the order byte by byte.
            entries.Sort((a, b) => string.CompareOrdinal(a.RelativePath, b.RelativePath));
            return entries;
        }

        /// <summary>
        /// Sidecars are found by walking the folder, not through the index. A missing or corrupt
        /// index therefore loses no entries; it only changes IndexStatus.
        /// </summary>
        internal VoiceRecoveryInventory Load()
        {
            VoiceRecoveryInventory inventory = new VoiceRecoveryInventory();
            inventory.Entries = EnumerateSidecars();
            inventory.IndexStatus = ReadIndexStatus();
            return inventory;
        }

        internal void WriteRecord(VoiceRecoveryRecord record)
        {
            // Checked before the null argument, so a read-only store reports the read-only error
            // even for a null record.
            RequireWrites();
            if (record == null) throw new ArgumentNullException("record");
            string sidecar = Paths.SidecarPathFor(record.RelativePath);
            byte[] bytes = Serialize(record);
            // The size is checked after serializing but before touching the disk, so an oversized
            // record leaves the existing sidecar as it was.
            if (bytes.Length > MaximumRecordBytes) throw new IOException("恢复记录过大，无法安全保存");
            AtomicWriteBytes(sidecar, bytes);
        }

        internal void DeleteRecord(string relativePath)
        {
            RequireWrites();
            string sidecar = Paths.SidecarPathFor(relativePath);
            // Deleting a sidecar that is already gone does nothing. Unlike writes, the delete does
            // not go through a temp file.
            if (File.Exists(sidecar)) File.Delete(sidecar);
        }

        /// <summary>
        /// Writes the index: the client root and, per sidecar, its path, phase and damage reason.
        /// </summary>
        internal void SaveIndex(List<VoiceRecoveryEntry> entries)
        {
            RequireWrites();
            if (entries == null) throw new ArgumentNullException("entries");
            StringBuilder json = new StringBuilder();
            json.Append("{\"schemaVersion\":1,\"clientRoot\":").Append(SelfUpdateAtomicFile.Quote(Paths.ClientRoot)).Append(",\"entries\":[");
            for (int i = 0; i < entries.Count; i++)
            {
                if (i > 0) json.Append(',');
                // A damaged entry has no Record, so its phase is passed to Quote as null. Its
                // damage reason, and its path if that is null, are passed through the same way.
                json.Append("{\"relativePath\":").Append(SelfUpdateAtomicFile.Quote(entries[i].RelativePath))
                    .Append(",\"phase\":").Append(SelfUpdateAtomicFile.Quote(entries[i].Record == null ? null : entries[i].Record.Phase.ToString()))
                    .Append(",\"damageReason\":").Append(SelfUpdateAtomicFile.Quote(entries[i].DamageReason)).Append('}');
            }
            json.Append("]}");
            AtomicWriteBytes(Path.Combine(Paths.StateRoot, IndexFileName), new UTF8Encoding(false).GetBytes(json.ToString()));
        }

        /// <summary>
        /// The backup the record names (BackupRelPath, else the relative path itself). Sha256 is
        /// filled only when hash is true; Verified needs the hash.
        /// </summary>
        internal VoiceBackupStatus InspectBackup(VoiceRecoveryRecord record, bool hash)
        {
            if (record == null) throw new ArgumentNullException("record");
            VoiceBackupStatus status = new VoiceBackupStatus();
            string path;
            try
            {
                // Without a BackupRelPath, the backup lies under the same relative path as the
                // live file. A path that cannot be built or crosses a link ends the inspection
                // with backup-path-unsafe before the file is looked at.
                path = Paths.BackupPathFor(record.BackupRelPath ?? record.RelativePath);
                VoiceRelativePathRules.EnsureNoReparse(Paths.BackupRoot, path, "$backup");
            }
            catch (InvalidDataException) { status.Reason = "backup-path-unsafe"; return status; }
            catch (IOException) { status.Reason = "backup-path-unsafe"; return status; }
            FileInfo info = new FileInfo(path);
            // Present stays false and Bytes stays -1 when no file is there.
            if (!info.Exists) { status.Reason = "backup-missing"; return status; }
            status.Present = true;
            status.Bytes = info.Length;
            if (hash)
            {
                // If hashing fails, Present stays true and Bytes keeps the size already read,
                // while Sha256 stays null.
                try { status.Sha256 = VoiceFileDigest.Sha256Of(path); }
                catch (IOException) { status.Reason = "backup-unreadable"; return status; }
                catch (UnauthorizedAccessException) { status.Reason = "backup-unreadable"; return status; }
            }
            // The checks run in order and the first failure is named. For example, with
            // OriginalBytes 100, a 100-byte backup and hash false, the result is
            // backup-not-hashed. The same case hashed and matching is Verified with an empty
            // Reason. Size is compared before the hash, so a size mismatch shows even when hashed.
            if (!record.HasOriginalIdentity) status.Reason = "backup-original-unknown";
            else if (status.Bytes != record.OriginalBytes) status.Reason = "backup-size-mismatch";
            else if (!hash) status.Reason = "backup-not-hashed";
            else if (!string.Equals(status.Sha256, record.OriginalSha256, StringComparison.Ordinal)) status.Reason = "backup-sha256-mismatch";
            else status.Verified = true;
            return status;
        }

        /// <summary>
        /// Strict: every key of the format (previousRecordBase64 optional), no other key, hashes in
        /// uppercase hex, valid paths. With relativePath given, the record must name that path
        /// (ignoring case). Throws InvalidDataException.
        /// </summary>
        internal static VoiceRecoveryRecord ParseRecord(byte[] bytes, string relativePath)
        {
            Dictionary<string, object> json = StrictJsonParser.ParseUtf8(bytes, MaximumRecordBytes) as Dictionary<string, object>;
            // An array, string or number at the top level casts to null and is rejected here.
            if (json == null) throw new InvalidDataException("恢复记录必须是 JSON 对象");
            foreach (string key in json.Keys)
            {
                // Unknown keys are checked before missing ones, so a sidecar with both faults
                // reports the unknown key.
                if (Array.IndexOf(RecordKeys, key) < 0 && key != "previousRecordBase64") throw new InvalidDataException("恢复记录包含未知键 " + key);
            }
            foreach (string key in RecordKeys)
            {
                if (!json.ContainsKey(key)) throw new InvalidDataException("恢复记录缺少键 " + key);
            }
            // Number already rejects values below -1, and this check requires exactly 1; a later
            // schema version is refused, not guessed at.
            if (Number(json, "schemaVersion") != 1) throw new InvalidDataException("恢复记录版本不受支持");
            VoiceRecoveryRecord record = new VoiceRecoveryRecord();
            record.RelativePath = VoiceRelativePathRules.Validate(Text(json, "relativePath", false), "relativePath");
            // ReadEntry passes null here and compares the paths itself. That way, a path mismatch
            // gets its own damage reason instead of sidecar-corrupt.
            if (relativePath != null && !string.Equals(record.RelativePath, relativePath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("恢复记录的路径与所在位置不一致");
            string phase = Text(json, "phase", false);
            // IsDefined with a string matches enum names exactly, including case. So "managed" or
            // a numeric string is rejected, and the Parse below cannot fail.
            if (!Enum.IsDefined(typeof(VoiceRecoveryPhase), phase)) throw new InvalidDataException("恢复记录阶段无效");
            record.Phase = (VoiceRecoveryPhase)Enum.Parse(typeof(VoiceRecoveryPhase), phase);
            record.HadOriginal = Flag(json, "hadOriginal");
            // Sizes and hashes are not checked against each other. A size with a null hash still
            // reads as no identity through HasOriginalIdentity.
            record.OriginalBytes = Number(json, "originalBytes");
            record.OriginalSha256 = Sha256(json, "originalSha256");
            string backup = Text(json, "backupRelPath", true);
            record.BackupRelPath = backup == null ? null : VoiceRelativePathRules.Validate(backup, "backupRelPath");
            record.PendingWriteBytes = Number(json, "pendingWriteBytes");
            record.PendingWriteSha256 = Sha256(json, "pendingWriteSha256");
            record.LastWrittenBytes = Number(json, "lastWrittenBytes");
            record.LastWrittenSha256 = Sha256(json, "lastWrittenSha256");
            record.BaselineTransition = Flag(json, "baselineTransition");
            record.CapturedAtUtc = Text(json, "capturedAtUtc", true);
            record.UpdatedAtUtc = Text(json, "updatedAtUtc", true);
            // This key is optional and may be null. It is kept as text and not decoded here.
            record.PreviousRecordBase64 = json.ContainsKey("previousRecordBase64") ? Text(json, "previousRecordBase64", true) : null;
            return record;
        }

        private static byte[] Serialize(VoiceRecoveryRecord record)
        {
            StringBuilder json = new StringBuilder();
            json.Append("{\"schemaVersion\":1");
            Field(json, "relativePath", SelfUpdateAtomicFile.Quote(record.RelativePath));
            Field(json, "phase", SelfUpdateAtomicFile.Quote(record.Phase.ToString()));
            Field(json, "hadOriginal", record.HadOriginal ? "true" : "false");
            // The invariant culture makes -1 come out as "-1" whatever the current culture's
            // negative sign is.
            Field(json, "originalBytes", record.OriginalBytes.ToString(CultureInfo.InvariantCulture));
            Field(json, "originalSha256", SelfUpdateAtomicFile.Quote(record.OriginalSha256));
            Field(json, "backupRelPath", SelfUpdateAtomicFile.Quote(record.BackupRelPath));
            Field(json, "pendingWriteBytes", record.PendingWriteBytes.ToString(CultureInfo.InvariantCulture));
            Field(json, "pendingWriteSha256", SelfUpdateAtomicFile.Quote(record.PendingWriteSha256));
            Field(json, "lastWrittenBytes", record.LastWrittenBytes.ToString(CultureInfo.InvariantCulture));
            Field(json, "lastWrittenSha256", SelfUpdateAtomicFile.Quote(record.LastWrittenSha256));
            Field(json, "baselineTransition", record.BaselineTransition ? "true" : "false");
            Field(json, "capturedAtUtc", SelfUpdateAtomicFile.Quote(record.CapturedAtUtc));
            Field(json, "updatedAtUtc", SelfUpdateAtomicFile.Quote(record.UpdatedAtUtc));
            // The key's presence alone marks a write in flight to a reader of a damaged sidecar,
            // so it is left out when there is no previous sidecar to carry.
            if (record.PreviousRecordBase64 != null) Field(json, "previousRecordBase64", SelfUpdateAtomicFile.Quote(record.PreviousRecordBase64));
            json.Append('}');
            // Written without a byte-order mark, like the index.
            return new UTF8Encoding(false).GetBytes(json.ToString());
        }

        private static void Field(StringBuilder json, string key, string value)
        {
            // The value must already be JSON text: callers quote strings and format numbers and
            // booleans. The leading comma relies on schemaVersion having been written first.
            json.Append(",\"").Append(key).Append("\":").Append(value);
        }

        private VoiceRecoveryEntry ReadEntry(string sidecarPath, string relativePath)
        {
            VoiceRecoveryEntry entry = new VoiceRecoveryEntry();
            entry.RelativePath = relativePath;
            // An invalid location is marked damaged without opening the file.
            if (relativePath == null) return Damage(entry, "sidecar-path-invalid");
            byte[] bytes;
            try
            {
                FileInfo info = new FileInfo(sidecarPath);
                // A linked sidecar is never read.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) return Damage(entry, "sidecar-reparse-point");
                // The length is checked before reading, so an oversized file is never loaded into
                // memory.
                if (info.Length > MaximumRecordBytes) return Damage(entry, "sidecar-too-large");
                bytes = File.ReadAllBytes(sidecarPath);
            }
            catch (IOException) { return Damage(entry, "sidecar-unreadable"); }
            catch (UnauthorizedAccessException) { return Damage(entry, "sidecar-unreadable"); }
            VoiceRecoveryRecord record;
            try { record = ParseRecord(bytes, null); }
            catch (InvalidDataException) { return Damage(entry, "sidecar-corrupt"); }
            // The comparison ignores case, and the record's own casing is kept after it. For
            // example, location a\B.wav with record a\b.wav yields an entry for a\b.wav.
            if (!string.Equals(record.RelativePath, relativePath, StringComparison.OrdinalIgnoreCase)) return Damage(entry, "sidecar-path-mismatch");
            entry.RelativePath = record.RelativePath;
            entry.Record = record;
            return entry;
        }

        private static VoiceRecoveryEntry Damage(VoiceRecoveryEntry entry, string reason)
        {
            entry.Damaged = true;
            entry.DamageReason = reason;
            return entry;
        }

        /// <summary>
        /// The Windows-style relative path of a file or folder below the records folder, without
        /// suffix; null when that is not a valid relative path.
        /// </summary>
        private static string RelativeOf(string records, string path, string suffix)
        {
            // The extra character skips the separator after the records folder. Folders pass an
            // empty suffix, so nothing is cut from their end.
            string relative = path.Substring(records.Length + 1);
            // Converts to the Windows separator so that the result matches the paths stored in
            // records and manifests.
            relative = relative.Substring(0, relative.Length - suffix.Length).Replace(Path.DirectorySeparatorChar, '\\');
            try { return VoiceRelativePathRules.Validate(relative, "$sidecar"); }
            catch (InvalidDataException) { return null; }
        }

        private string ReadIndexStatus()
        {
            string path = Path.Combine(Paths.StateRoot, IndexFileName);
            if (!File.Exists(path)) return "missing";
            if (new FileInfo(path).Length > MaximumIndexBytes) return "corrupt";
            Dictionary<string, object> json;
            try { json = StrictJsonParser.ParseUtf8(File.ReadAllBytes(path), MaximumIndexBytes) as Dictionary<string, object>; }
            catch (InvalidDataException) { return "corrupt"; }
            object version, root, entries;
            // The index must have exactly three keys, and schemaVersion must be the literal 1, so
            // 1.0 counts as corrupt. Only the shape of entries is checked, not what the list
            // holds.
            if (json == null || json.Count != 3
                || !json.TryGetValue("schemaVersion", out version) || !(version is JsonNumber) || ((JsonNumber)version).Raw != "1"
                || !json.TryGetValue("clientRoot", out root) || !(root is string)
                || !json.TryGetValue("entries", out entries) || !(entries is List<object>))
            {
                return "corrupt";
            }
            // An intact index written for another client root reports client-mismatch instead of
            // corrupt.
            return string.Equals((string)root, Paths.ClientRoot, StringComparison.OrdinalIgnoreCase) ? "ok" : "client-mismatch";
        }

        private void RequireWrites()
        {
            if (!WritesAllowed) throw new InvalidOperationException("恢复元数据存储以只读方式打开，不能写入");
        }

        private static string Text(Dictionary<string, object> json, string key, bool nullable)
        {
            // The key is known to be present: ParseRecord has already required every key in
            // RecordKeys, and it guards previousRecordBase64 separately.
            object value = json[key];
            // A null value for a non-nullable key falls through to the string check and is
            // rejected.
            if (value == null && nullable) return null;
            string text = value as string;
            if (text == null) throw new InvalidDataException("恢复记录字段 " + key + " 必须是字符串");
            return text;
        }

        private static long Number(Dictionary<string, object> json, string key)
        {
            JsonNumber number = json[key] as JsonNumber;
            long value;
            // A value outside the range of long fails TryParse and is rejected. AllowLeadingSign
            // lets -1 through, and the lower bound then rejects -2 and below.
            if (number == null || !number.IsInteger
                || !long.TryParse(number.Raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) || value < -1)
            {
                throw new InvalidDataException("恢复记录字段 " + key + " 必须是不小于 -1 的整数");
            }
            return value;
        }

        private static bool Flag(Dictionary<string, object> json, string key)
        {
            if (!(json[key] is bool)) throw new InvalidDataException("恢复记录字段 " + key + " 必须是布尔值");
            return (bool)json[key];
        }

        private static string Sha256(Dictionary<string, object> json, string key)
        {
            string text = Text(json, key, true);
            if (text == null) return null;
            bool valid = text.Length == 64;
            // Only uppercase hex is accepted, so a lowercase hash of the right length makes the
            // whole sidecar corrupt.
            for (int i = 0; valid && i < text.Length; i++) valid = (text[i] >= '0' && text[i] <= '9') || (text[i] >= 'A' && text[i] <= 'F');
            if (!valid) throw new InvalidDataException("恢复记录字段 " + key + " 必须是大写 SHA-256");
            return text;
        }
    }
}
