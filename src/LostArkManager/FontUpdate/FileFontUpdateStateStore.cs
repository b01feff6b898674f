/*
 * The font updater's local state: the highest descriptor ordinal seen with its payload SHA-256,
 * and per font component the download that was last installed. FileFontUpdateStateStore keeps it
 * as one small JSON document (state.v2.json) in one absolute directory, written atomically. Load
 * never throws: a missing file is an empty state, an unreadable or invalid one is an empty state
 * flagged IgnoredCorruptState, and a flagged state is never overwritten. FontUpdateHashPolicy is the
 * uppercase SHA-256 rule that state readers share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Bribetro.LostArkManager.Catalog;
using Bribetro.LostArkManager.Update;

namespace Bribetro.LostArkManager.FontUpdate
{
    internal static class FontUpdateHashPolicy
    {
        /// <summary>
        /// Throws InvalidDataException with the path as message prefix unless IsSha256 accepts the
        /// value, so null, lowercase hex and any length other than 64 characters all fail.
        /// </summary>
        internal static void ValidateSha256(string value, string path)
        {
            if (!FontUpdateIdentityPolicy.IsSha256(value)) throw new InvalidDataException(path + "：必须是大写 SHA-256");
        }
    }

    /// <summary>
    /// One installed font download as recorded after a confirmed install.
    /// </summary>
    internal sealed class InstalledFontUpdateSnapshot
    {
        internal readonly string Version;
        internal readonly string Sha256;
        internal readonly long Bytes;
        internal readonly long Ordinal;

        internal InstalledFontUpdateSnapshot(string version, string sha256, long bytes, long ordinal)
        {
            Version = version; Sha256 = sha256; Bytes = bytes; Ordinal = ordinal;
        }
    }

    /// <summary>
    /// Immutable view of the stored state. The installed rows are copied in the constructor and
    /// again on every Installed read, so a caller such as RecordInstalled can edit the returned
    /// dictionary without changing this object.
    /// </summary>
    internal sealed class FontUpdateClientState
    {
        private readonly Dictionary<string, InstalledFontUpdateSnapshot> installed;

        internal FontUpdateClientState(long highestSeenOrdinal, string highestSeenPayloadSha256, bool ignoredCorruptState,
            IDictionary<string, InstalledFontUpdateSnapshot> installed)
        {
            HighestSeenOrdinal = highestSeenOrdinal;
            HighestSeenPayloadSha256 = highestSeenPayloadSha256;
            IgnoredCorruptState = ignoredCorruptState;
            // A null map becomes an empty one. Ordinal comparison keeps ids that differ only in
            // case as separate keys.
            this.installed = installed == null ? new Dictionary<string, InstalledFontUpdateSnapshot>(StringComparer.Ordinal)
                : new Dictionary<string, InstalledFontUpdateSnapshot>(installed, StringComparer.Ordinal);
        }

        internal long HighestSeenOrdinal { get; }
        /// <summary>Null while no descriptor has been seen.</summary>
        internal string HighestSeenPayloadSha256 { get; }
        internal bool IgnoredCorruptState { get; }
        /// <summary>
        /// Returns a fresh copy on each call, so repeated reads are independent and writes to one
        /// copy never reach the state.
        /// </summary>
        internal IDictionary<string, InstalledFontUpdateSnapshot> Installed { get { return new Dictionary<string, InstalledFontUpdateSnapshot>(installed, StringComparer.Ordinal); } }

        internal bool TryGetInstalled(string componentId, out InstalledFontUpdateSnapshot snapshot)
        {
            snapshot = null;
            // A null id returns false here, because Dictionary.TryGetValue would throw
            // ArgumentNullException on a null key.
            return componentId != null && installed.TryGetValue(componentId, out snapshot);
        }
    }

    /// <summary>
    /// Document: {"schemaVersion":2,"highestSeenOrdinal":N,"highestSeenPayloadSha256":"&lt;SHA&gt;"|null,
    /// "installed":{"font-zh-cn":{"version":…,"sha256":…,"bytes":N,"ordinal":N}}}, compact UTF-8
    /// without BOM. highestSeenOrdinal 0 goes with a null hash and means nothing seen yet.
    /// </summary>
    internal sealed class FileFontUpdateStateStore : IFontUpdateStateStore
    {
        private const int MaximumStateBytes = 4096;
        private readonly string directory;
        private readonly string statePath;

        private FileFontUpdateStateStore(string exactDirectory)
        {
            // Blank and relative paths are rejected before GetFullPath, so the store never
            // resolves against the current directory.
            if (string.IsNullOrWhiteSpace(exactDirectory) || !Path.IsPathRooted(exactDirectory))
                throw new ArgumentException("需要绝对目录", "exactDirectory");
            // Trailing separators are trimmed. For example, a directory given with a trailing
            // backslash and one given without it yield the same directory and state path.
            directory = Path.GetFullPath(exactDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            statePath = Path.Combine(directory, "state.v2.json");
        }

        internal static FileFontUpdateStateStore CreateForTest(string directory)
        {
            return new FileFontUpdateStateStore(directory);
        }

        /// <summary>
        /// &lt;LocalAppData&gt;\BRIBETRO\LostArkManager\font-update.
        /// </summary>
        internal static FileFontUpdateStateStore CreateProduction()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // GetFolderPath returns an empty string when the folder is unavailable, and that case
            // is turned into an exception here.
            if (string.IsNullOrWhiteSpace(local)) throw new InvalidOperationException("无法定位 LocalApplicationData");
            return new FileFontUpdateStateStore(Path.Combine(local, "BRIBETRO", "LostArkManager", "font-update"));
        }

        internal string StatePathForTest { get { return statePath; } }

        public FontUpdateClientState Load()
        {
            // A missing file is a normal first run. Its state is not flagged, so the record
            // methods may create the file.
            if (!File.Exists(statePath)) return new FontUpdateClientState(0, null, false, null);
            try
            {
                byte[] bytes = File.ReadAllBytes(statePath);
                // Shape errors from Parse arrive as InvalidDataException and become the flagged
                // empty state. Exception types not caught below still propagate.
                return Parse(StrictJsonParser.ParseUtf8(bytes, MaximumStateBytes));
            }
            catch (InvalidDataException) { return Corrupt(); }
            catch (IOException) { return Corrupt(); }
            catch (UnauthorizedAccessException) { return Corrupt(); }
        }

        /// <summary>
        /// Unlike Load, this throws on invalid arguments. It then reloads, checks and writes, and
        /// returns false when it refuses the change or the write fails. For example, if the stored
        /// state holds 2026121801 with hash A, the same pair rewrites and returns true, 2026121801
        /// with hash B returns false, 2026121800 returns false, and 2026121802 is written. An empty
        /// state holds 0, so any valid ordinal passes.
        /// </summary>
        public bool RecordSeen(long ordinal, string manifestPayloadSha256)
        {
            FontUpdateOrdinalPolicy.Validate(ordinal, "ordinal");
            FontUpdateHashPolicy.ValidateSha256(manifestPayloadSha256, "manifestPayloadSha256");
            FontUpdateClientState before = Load();
            // A corrupt state is left as it is, and the seen ordinal never moves back or changes
            // its hash.
            if (before.IgnoredCorruptState || ordinal < before.HighestSeenOrdinal
                || (ordinal == before.HighestSeenOrdinal && !string.Equals(manifestPayloadSha256, before.HighestSeenPayloadSha256, StringComparison.Ordinal)))
                return false;
            // Installed rows are carried over unchanged.
            return Write(ordinal, manifestPayloadSha256, before.Installed);
        }

        public bool RecordInstalled(FontUpdateDownloadSelection selection)
        {
            if (selection == null) throw new ArgumentNullException("selection");
            FontUpdateClientState before = Load();
            // A flagged state is refused, so the unreadable file stays on disk untouched.
            if (before.IgnoredCorruptState) return false;
            IDictionary<string, InstalledFontUpdateSnapshot> installed = before.Installed;
            // Replaces any earlier row for the same component id.
            installed[selection.ComponentId] = new InstalledFontUpdateSnapshot(selection.Version, selection.Sha256, selection.Bytes, selection.Ordinal);
            // The seen fields are kept unless the installed selection comes from a newer descriptor.
            return selection.Ordinal > before.HighestSeenOrdinal
                ? Write(selection.Ordinal, selection.ManifestPayloadSha256, installed)
                : Write(before.HighestSeenOrdinal, before.HighestSeenPayloadSha256, installed);
        }

        /// <summary>
        /// Builds the JSON by hand in the exact key order that Parse requires. Ids are sorted
        /// ordinally, so the same state always produces the same bytes. Returns false instead of
        /// throwing on IO and access failures.
        /// </summary>
        private bool Write(long ordinal, string payloadSha256, IDictionary<string, InstalledFontUpdateSnapshot> installed)
        {
            StringBuilder json = new StringBuilder();
            // Invariant culture guarantees plain ASCII digits with no group separators, which Long
            // can parse back.
            json.Append("{\"schemaVersion\":2,\"highestSeenOrdinal\":").Append(ordinal.ToString(CultureInfo.InvariantCulture));
            json.Append(",\"highestSeenPayloadSha256\":").Append(SelfUpdateAtomicFile.Quote(payloadSha256));
            json.Append(",\"installed\":{");
            List<string> ids = new List<string>(installed.Keys);
            ids.Sort(StringComparer.Ordinal);
            for (int i = 0; i < ids.Count; i++)
            {
                InstalledFontUpdateSnapshot row = installed[ids[i]];
                if (i > 0) json.Append(',');
                json.Append(SelfUpdateAtomicFile.Quote(ids[i])).Append(":{\"version\":").Append(SelfUpdateAtomicFile.Quote(row.Version));
                json.Append(",\"sha256\":").Append(SelfUpdateAtomicFile.Quote(row.Sha256));
                json.Append(",\"bytes\":").Append(row.Bytes.ToString(CultureInfo.InvariantCulture));
                json.Append(",\"ordinal\":").Append(row.Ordinal.ToString(CultureInfo.InvariantCulture)).Append('}');
            }
            json.Append("}}");
            try
            {
                // Creates the directory first, because the first successful write may happen
                // before the directory exists.
                Directory.CreateDirectory(directory);
                SelfUpdateAtomicFile.WriteBytes(statePath, new UTF8Encoding(false).GetBytes(json.ToString()));
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Ordinal 0 with a null hash, but flagged. Both record methods check the flag, so this
        /// state is never written back.
        /// </summary>
        private static FontUpdateClientState Corrupt()
        {
            return new FontUpdateClientState(0, null, true, null);
        }

        /// <summary>
        /// Accepts only the document Write produces. Any deviation throws InvalidDataException,
        /// which Load turns into the flagged state.
        /// </summary>
        private static FontUpdateClientState Parse(object value)
        {
            Dictionary<string, object> root = Object(value, "$state");
            Keys(root, "$state", "schemaVersion", "highestSeenOrdinal", "highestSeenPayloadSha256", "installed");
            JsonNumber schema = root["schemaVersion"] as JsonNumber;
            // The raw number text must be exactly "2".
            if (schema == null || !string.Equals(schema.Raw, "2", StringComparison.Ordinal)) throw new InvalidDataException("$state.schemaVersion：必须为 2");
            long ordinal = Long(root["highestSeenOrdinal"], "$state.highestSeenOrdinal");
            // The cast yields null both for JSON null and for a non-string. The ordinal then
            // decides which of the two is allowed.
            string payloadSha256 = root["highestSeenPayloadSha256"] as string;
            // An ordinal of 0 must pair with a null hash. Any other ordinal must be in the policy
            // range, so values from 1 to MinimumOrdinal-1 fail.
            if (ordinal == 0)
            {
                if (root["highestSeenPayloadSha256"] != null) throw new InvalidDataException("$state.highestSeenPayloadSha256：未见清单时必须为 null");
            }
            else
            {
                FontUpdateOrdinalPolicy.Validate(ordinal, "$state.highestSeenOrdinal");
                FontUpdateHashPolicy.ValidateSha256(payloadSha256, "$state.highestSeenPayloadSha256");
            }
            Dictionary<string, object> rows = Object(root["installed"], "$state.installed");
            Dictionary<string, InstalledFontUpdateSnapshot> installed = new Dictionary<string, InstalledFontUpdateSnapshot>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, object> pair in rows)
            {
                string path = "$state.installed." + pair.Key;
                Dictionary<string, object> row = Object(pair.Value, path);
                Keys(row, path, "version", "sha256", "bytes", "ordinal");
                // The locale is derived from the key. An unknown key such as "font-xx" maps to
                // zh-TW, and ValidateComponent then rejects it because the expected id font-zh-tw
                // differs.
                string locale = string.Equals(pair.Key, "font-zh-cn", StringComparison.Ordinal) ? "zh-CN" : "zh-TW";
                string sha256 = row["sha256"] as string;
                // The same component rules as a descriptor or the catalog: id, version form, size
                // and uppercase hash.
                FontUpdateComponentSnapshot component = FontUpdateIdentityPolicy.ValidateComponent(pair.Key, locale, row["version"] as string,
                    Long(row["bytes"], path + ".bytes"), sha256, FontUpdateIdentityPolicy.DownloadUrl(sha256), FontUpdateSourceKind.SignedRemote, path);
                long rowOrdinal = Long(row["ordinal"], path + ".ordinal");
                // The row ordinal is range-checked only. It is not compared with
                // highestSeenOrdinal.
                FontUpdateOrdinalPolicy.Validate(rowOrdinal, path + ".ordinal");
                // Add cannot meet a duplicate because the rows come from a dictionary whose keys
                // are already unique.
                installed.Add(pair.Key, new InstalledFontUpdateSnapshot(component.Version, component.Sha256, component.Bytes, rowOrdinal));
            }
            return new FontUpdateClientState(ordinal, payloadSha256, false, installed);
        }

        private static Dictionary<string, object> Object(object value, string path)
        {
            // JSON objects arrive as Dictionary<string, object>. Arrays, strings, numbers and null
            // all fail the cast.
            Dictionary<string, object> result = value as Dictionary<string, object>;
            if (result == null) throw new InvalidDataException(path + "：必须是对象");
            return result;
        }

        /// <summary>
        /// Requires the exact key set. A missing key is reported before an unknown one.
        /// </summary>
        private static void Keys(Dictionary<string, object> value, string path, params string[] required)
        {
            HashSet<string> allowed = new HashSet<string>(required, StringComparer.Ordinal);
            foreach (string key in required) if (!value.ContainsKey(key)) throw new InvalidDataException(path + "：缺少键 " + key);
            foreach (string key in value.Keys) if (!allowed.Contains(key)) throw new InvalidDataException(path + "：包含未知键 " + key);
        }

        /// <summary>
        /// Plain digits only (NumberStyles.None), so a sign, fraction or exponent is refused.
        /// </summary>
        private static long Long(object value, string path)
        {
            JsonNumber number = value as JsonNumber;
            long result;
            // Zero passes here; Parse handles it separately. A value above long.MaxValue, such as
            // 9223372036854775808, fails TryParse and is reported as an InvalidDataException.
            if (number == null || !number.IsInteger || !long.TryParse(number.Raw, NumberStyles.None, CultureInfo.InvariantCulture, out result))
                throw new InvalidDataException(path + "：必须是非负整数");
            return result;
        }
    }
}
