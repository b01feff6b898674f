/*
 * The records a font transaction keeps in the client's state folder and how they are read and
 * written:
 *   backup.lpk + backup.json  the file that was live before the first install, and its sidecar
 *                             {"schemaVersion":1,"sha256":"<UPPER>","bytes":n,"capturedAtUtc":"..."};
 *   journal.v1.json           the last transaction: {"schemaVersion":1,"operationId","kind"
 *                             (install|restore),"state" (installing|committed|restoring|restored),
 *                             "beforeSha256" (or null),"afterSha256","updatedAtUtc"}; the one it
 *                             replaced is kept as journal.v1.previous.json;
 *   written.v1                the font files this manager has written: the line
 *                             BRIBETRO-FONT-WRITTEN-V1, then one uppercase SHA-256 per line.
 * Every file is read through a checked handle and written whole through a flushed sibling temp
 * file, so a reader sees the old content or the new one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Bribetro.LostArkManager.Catalog;
using Bribetro.LostArkManager.Update;

namespace Bribetro.LostArkManager.Install
{
    /// <summary>
    /// Reads and writes the records a font transaction keeps: the pre-install backup with its
    /// sidecar, the transaction journal, and the ledger of font hashes this manager has written.
    /// Each store keeps the FontInstallPathPolicy it was built with and passes it to
    /// FontFileDigest.ReadBounded, so every read has a size cap and is checked, and every write
    /// goes through SelfUpdateAtomicFile.WriteBytes. JSON goes through StrictJsonParser and then
    /// FontRecordJson, which demands exactly the expected keys and typed values and throws
    /// InvalidDataException otherwise. FontBackupStore turns read failures into an unavailable slot
    /// with a reason, while the journal and ledger readers let them throw.
    /// </summary>
    internal sealed class FontBackupSlot
    {
        /// <summary>
        /// Present is false only when neither backup file exists. Available is set only after the
        /// payload matched the sidecar, so Present without Available means a partial or damaged
        /// backup.
        /// </summary>
        internal bool Present, Available;
        internal string Sha256 = "", UnavailableReason = "";
        /// <summary>
        /// Sha256 and Bytes come from the sidecar and are filled only when the slot is Available.
        /// </summary>
        internal long Bytes;
    }

    internal sealed class FontBackupStore
    {
        /// <summary>
        /// The same cap bounds both the bytes read from disk and the parser's input.
        /// </summary>
        private const int MaximumSidecarBytes = 4096;
        private readonly FontInstallPathPolicy policy;

        internal FontBackupStore(FontInstallPathPolicy policy)
        {
            if (policy == null) throw new ArgumentNullException("policy");
            this.policy = policy;
        }

        /// <summary>
        /// Available only when both files exist, the sidecar is valid and the payload is a plain
        /// file whose size and SHA-256 equal the sidecar's.
        /// </summary>
        internal FontBackupSlot Read(FontInstallPaths paths)
        {
            // Both existence checks come first: neither file means no backup was ever taken, while
            // exactly one means a half-written or damaged backup.
            bool payload = File.Exists(paths.BackupPayloadPath), sidecar = File.Exists(paths.BackupSidecarPath);
            if (!payload && !sidecar) return new FontBackupSlot { UnavailableReason = "尚未保存安装前备份" };
            if (!payload || !sidecar) return Unavailable("备份文件或备份说明缺失");
            string sha; long bytes; FileDigest digest;
            try
            {
                Dictionary<string, object> root = FontRecordJson.Object(StrictJsonParser.ParseUtf8(FontFileDigest.ReadBounded(policy, paths.BackupSidecarPath, MaximumSidecarBytes, "备份说明"), MaximumSidecarBytes), "备份说明");
                // Exactly these four keys are accepted, so a sidecar with an extra key is
                // unavailable too.
                FontRecordJson.Keys(root, "备份说明", "schemaVersion", "sha256", "bytes", "capturedAtUtc");
                if (FontRecordJson.Long(root, "schemaVersion", "备份说明") != 1) throw new InvalidDataException("备份说明版本不受支持");
                sha = FontRecordJson.Sha256(root, "sha256", false, "备份说明");
                bytes = FontRecordJson.Long(root, "bytes", "备份说明");
                // capturedAtUtc must be a non-empty string, but its value is not used.
                FontRecordJson.Text(root, "capturedAtUtc", "备份说明");
            }
            catch (InvalidDataException ex) { return Unavailable("备份说明无法验证：" + ex.Message); }
            catch (IOException ex) { return Unavailable("备份说明无法读取：" + ex.Message); }
            catch (UnauthorizedAccessException ex) { return Unavailable("备份说明无法读取：" + ex.Message); }
            // The payload is hashed only after the sidecar parsed, so a bad sidecar never costs a
            // full read of the payload.
            try { digest = FontFileDigest.Of(policy, paths.BackupPayloadPath, "安装前备份"); }
            catch (IOException ex) { return Unavailable("备份文件无法安全读取：" + ex.Message); }
            catch (UnauthorizedAccessException ex) { return Unavailable("备份文件无法安全读取：" + ex.Message); }
            // For example, a sidecar saying 10 bytes over a 12-byte payload makes the slot
            // unavailable even if the hash field is well formed.
            if (!digest.Matches(bytes, sha)) return Unavailable("备份文件与备份说明的大小或 SHA-256 不一致");
            return new FontBackupSlot { Present = true, Available = true, Sha256 = sha, Bytes = bytes };
        }

        /// <summary>
        /// Read treats a sidecar without its payload as damaged, so the payload has to be at
        /// BackupPayloadPath before this runs.
        /// </summary>
        internal void WriteSidecar(FontInstallPaths paths, FileDigest digest)
        {
            // The byte count is formatted with the invariant culture so no locale digit grouping
            // gets into the JSON.
            string json = "{\"schemaVersion\":1,\"sha256\":" + SelfUpdateAtomicFile.Quote(digest.Sha256)
                + ",\"bytes\":" + digest.Bytes.ToString(CultureInfo.InvariantCulture)
                + ",\"capturedAtUtc\":" + SelfUpdateAtomicFile.Quote(FontRecordJson.Now()) + "}";
            // The encoding is created without a byte-order mark.
            SelfUpdateAtomicFile.WriteBytes(paths.BackupSidecarPath, new UTF8Encoding(false).GetBytes(json));
        }

        /// <summary>
        /// Sets Present, so callers can tell a damaged backup from no backup at all.
        /// </summary>
        private static FontBackupSlot Unavailable(string reason) { return new FontBackupSlot { Present = true, UnavailableReason = reason }; }
    }

    internal sealed class FontInstallJournal
    {
        /// <summary>
        /// BeforeSha256 may be null. Read accepts null for that field only, and AfterSha256 must
        /// always be a hash.
        /// </summary>
        internal string OperationId, Kind, State, BeforeSha256, AfterSha256;

        /// <summary>Only a finished install or restore is stable; any other state is an unfinished transaction.</summary>
        internal bool IsStable { get { return State == "committed" || State == "restored"; } }
    }

    internal sealed class FontInstallJournalStore
    {
        /// <summary>
        /// The same 64 KiB cap bounds reading the journal and copying it to the previous slot.
        /// </summary>
        private const int MaximumBytes = 65536;
        private readonly FontInstallPathPolicy policy;

        internal FontInstallJournalStore(FontInstallPathPolicy policy)
        {
            if (policy == null) throw new ArgumentNullException("policy");
            this.policy = policy;
        }

        /// <summary>Null when there is no journal; a journal that cannot be read as written here throws.</summary>
        internal FontInstallJournal Read(FontInstallPaths paths)
        {
            // A missing journal gives null, which RequireNoUnfinishedWork treats as nothing
            // recorded.
            if (!File.Exists(paths.JournalPath)) return null;
            const string label = "字体事务记录";
            Dictionary<string, object> root = FontRecordJson.Object(StrictJsonParser.ParseUtf8(FontFileDigest.ReadBounded(policy, paths.JournalPath, MaximumBytes, label), MaximumBytes), label);
            FontRecordJson.Keys(root, label, "schemaVersion", "operationId", "kind", "state", "beforeSha256", "afterSha256", "updatedAtUtc");
            if (FontRecordJson.Long(root, "schemaVersion", label) != 1) throw new InvalidDataException(label + " 版本不受支持");
            var journal = new FontInstallJournal
            {
                OperationId = FontRecordJson.Text(root, "operationId", label),
                Kind = FontRecordJson.Text(root, "kind", label),
                State = FontRecordJson.Text(root, "state", label),
                BeforeSha256 = FontRecordJson.Sha256(root, "beforeSha256", true, label),
                AfterSha256 = FontRecordJson.Sha256(root, "afterSha256", false, label)
            };
            // updatedAtUtc must be a non-empty string, but it is not kept.
            FontRecordJson.Text(root, "updatedAtUtc", label);
            // Only four kind and state pairs are valid. For example, kind install with state
            // restored is rejected instead of being read as stable.
            bool install = journal.Kind == "install" && (journal.State == "installing" || journal.State == "committed");
            bool restore = journal.Kind == "restore" && (journal.State == "restoring" || journal.State == "restored");
            if (!install && !restore) throw new InvalidDataException(label + " 的类型或状态无法识别");
            return journal;
        }

        /// <summary>
        /// Writes the journal whole. With keepPrevious, the journal it replaces (if any) is first
        /// kept as journal.v1.previous.json, so a previous journal never exists without a current one.
        /// </summary>
        internal void Write(FontInstallPaths paths, FontInstallJournal journal, bool keepPrevious)
        {
            // The previous copy is written before the current journal is overwritten. A current
            // journal over the cap throws here, and then nothing is written.
            if (keepPrevious && File.Exists(paths.JournalPath))
                SelfUpdateAtomicFile.WriteBytes(paths.PreviousJournalPath, FontFileDigest.ReadBounded(policy, paths.JournalPath, MaximumBytes, "字体事务记录"));
            string json = "{\"schemaVersion\":1,\"operationId\":" + SelfUpdateAtomicFile.Quote(journal.OperationId)
                + ",\"kind\":" + SelfUpdateAtomicFile.Quote(journal.Kind)
                + ",\"state\":" + SelfUpdateAtomicFile.Quote(journal.State)
                + ",\"beforeSha256\":" + SelfUpdateAtomicFile.Quote(journal.BeforeSha256)
                + ",\"afterSha256\":" + SelfUpdateAtomicFile.Quote(journal.AfterSha256)
                + ",\"updatedAtUtc\":" + SelfUpdateAtomicFile.Quote(FontRecordJson.Now()) + "}";
            SelfUpdateAtomicFile.WriteBytes(paths.JournalPath, new UTF8Encoding(false).GetBytes(json));
        }
    }

    internal sealed class FontWrittenLedger
    {
        /// <summary>
        /// The first line must equal this exactly. A file with CRLF line endings fails the check
        /// because its first line keeps a trailing '\r'.
        /// </summary>
        internal const string Header = "BRIBETRO-FONT-WRITTEN-V1";
        private const int MaximumBytes = 65536;
        private readonly FontInstallPathPolicy policy;

        internal FontWrittenLedger(FontInstallPathPolicy policy)
        {
            if (policy == null) throw new ArgumentNullException("policy");
            this.policy = policy;
        }

        /// <summary>The SHA-256 values in the ledger, empty when there is none; a malformed ledger throws.</summary>
        internal IList<string> Read(FontInstallPaths paths)
        {
            var values = new List<string>();
            // A missing ledger reads as empty, so nothing counts as written by this manager.
            if (!File.Exists(paths.WrittenLedgerPath)) return values;
            string text;
            // The decoder is created to throw on invalid bytes, so bad UTF-8 is reported as a
            // malformed ledger instead of being replaced silently.
            try { text = new UTF8Encoding(false, true).GetString(FontFileDigest.ReadBounded(policy, paths.WrittenLedgerPath, MaximumBytes, "安装历史记录")); }
            catch (DecoderFallbackException) { throw new InvalidDataException("安装历史记录异常，未重建。"); }
            string[] lines = text.Split('\n');
            if (lines[0] != Header) throw new InvalidDataException("安装历史记录异常，未重建。");
            for (int i = 1; i < lines.Length; i++)
            {
                // Empty lines are skipped, including the one that follows the final newline.
                if (lines[i].Length == 0) continue;
                if (!FontUpdate.FontUpdateIdentityPolicy.IsSha256(lines[i])) throw new InvalidDataException("安装历史记录异常，未重建。");
                // Duplicate hashes are dropped, and first-seen order is kept.
                if (!values.Contains(lines[i])) values.Add(lines[i]);
            }
            return values;
        }

        /// <summary>Adds one SHA-256 if it is not listed yet and writes the ledger whole.</summary>
        internal void Append(FontInstallPaths paths, string sha256)
        {
            // Append reads first, so a malformed ledger throws before anything is written.
            IList<string> values = Read(paths);
            if (values.Contains(sha256)) return;
            values.Add(sha256);
            var text = new StringBuilder(Header).Append('\n');
            foreach (string value in values) text.Append(value).Append('\n');
            // The character count stands in for bytes because the header and hex hashes are ASCII.
            // With 64-character hashes each entry takes 65 characters, so 25 + 65 × 1007 = 65480
            // fits and the 1008th hash (65545) throws.
            if (text.Length > MaximumBytes) throw new InvalidDataException("安装历史记录已满，未写入。");
            SelfUpdateAtomicFile.WriteBytes(paths.WrittenLedgerPath, new UTF8Encoding(false).GetBytes(text.ToString()));
        }
    }

    /// <summary>Field readers over StrictJsonParser values for the small record files above.</summary>
    internal static class FontRecordJson
    {
        internal static Dictionary<string, object> Object(object value, string label)
        {
            var result = value as Dictionary<string, object>;
            if (result == null) throw new InvalidDataException(label + " 必须是 JSON 对象");
            return result;
        }

        internal static void Keys(Dictionary<string, object> value, string label, params string[] required)
        {
            // A missing key is reported by name first. After that, a count mismatch can only mean
            // extra keys.
            foreach (string key in required) if (!value.ContainsKey(key)) throw new InvalidDataException(label + " 缺少键 " + key);
            if (value.Count != required.Length) throw new InvalidDataException(label + " 包含未知键");
        }

        internal static string Text(Dictionary<string, object> value, string key, string label)
        {
            // A non-string or null value becomes null here and is rejected as empty.
            string result = value[key] as string;
            if (string.IsNullOrEmpty(result)) throw new InvalidDataException(label + " 的 " + key + " 必须是非空字符串");
            return result;
        }

        internal static long Long(Dictionary<string, object> value, string key, string label)
        {
            JsonNumber number = value[key] as JsonNumber;
            long result;
            // NumberStyles.None rejects a sign, and TryParse rejects overflow, so "-1" and
            // "9223372036854775808" both fail.
            if (number == null || !number.IsInteger || !long.TryParse(number.Raw, NumberStyles.None, CultureInfo.InvariantCulture, out result))
                throw new InvalidDataException(label + " 的 " + key + " 必须是非负整数");
            return result;
        }

        internal static string Sha256(Dictionary<string, object> value, string key, bool allowNull, string label)
        {
            // A stored null is accepted only when allowNull is set. Otherwise it becomes null
            // below and fails the hash check.
            if (allowNull && value[key] == null) return null;
            string result = value[key] as string;
            if (!FontUpdate.FontUpdateIdentityPolicy.IsSha256(result)) throw new InvalidDataException(label + " 的 " + key + " 必须是大写 SHA-256");
            return result;
        }

        /// <summary>
        /// The timestamp is in UTC with whole seconds, formatted with the invariant culture so the
        /// digits are fixed.
        /// </summary>
        internal static string Now() { return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture); }
    }
}
