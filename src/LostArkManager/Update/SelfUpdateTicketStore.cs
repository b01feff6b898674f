/*
 * Stores the self-update ticket as one strict JSON object and reads it back under tight
 * validation. Read loads at most 8 KiB, requires exactly the seventeen known keys, and checks each
 * value's type, range and format before it returns a ticket. I/O, size and validation failures
 * come back as null with a reason code instead of an exception. Write and Advance produce the text
 * through Serialize, whose keys and value formats match what Read checks. Advance moves the state
 * only forward and stamps the confirmation time on reaching Confirmed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Bribetro.LostArkManager.Catalog;

namespace Bribetro.LostArkManager.Update
{
    internal static class SelfUpdateTicketStore
    {
        /// <summary>
        /// Upper bound on the ticket file in bytes (8 × 1024 = 8192). Read rejects larger files
        /// before parsing and passes the same limit to the parser.
        /// </summary>
        internal const int MaximumTicketBytes = 8 * 1024;
        /// <summary>
        /// Read accepts only a schemaVersion equal to this value, and Serialize always writes it.
        /// </summary>
        private const int SchemaVersionValue = 1;
        /// <summary>
        /// Requires exactly 64 uppercase hex characters, the shape NewToken produces. Lowercase hex
        /// fails because the match is case-sensitive.
        /// </summary>
        private static readonly Regex TokenPattern = new Regex("\\A[A-F0-9]{64}\\z",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Both SHA-256 fields must be 64 uppercase hex characters, so a lowercase digest is
        /// rejected.
        /// </summary>
        private static readonly Regex Sha256Pattern = new Regex("\\A[A-F0-9]{64}\\z",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Accepts only second-precision UTC, the form Iso writes. Fractional seconds, a numeric
        /// offset or a missing trailing Z fail before any date parsing.
        /// </summary>
        private static readonly Regex TimestampPattern = new Regex("\\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}Z\\z",
            RegexOptions.CultureInvariant);
        private static readonly Regex VersionPattern = new Regex("\\A[0-9]{1,5}\\.[0-9]{1,5}\\.[0-9]{1,5}(\\.[0-9]{1,5})?\\z",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Every key here must be present, even when its value is null (helperPid, confirmedAtUtc),
        /// and no other key is allowed. The order matches the order Serialize writes.
        /// </summary>
        private static readonly string[] RequiredKeys = new string[]
        {
            "schemaVersion","token","state","initiatorPid","helperPid","targetPath",
            "targetCurrentBytes","targetCurrentSha256","pendingPath","pendingBytes",
            "pendingSha256","fromVersion","toVersion","manifestOrdinal","createdAtUtc",
            "expiresAtUtc","confirmedAtUtc"
        };
        internal static string NewToken()
        {
            // The cryptographic generator fills 32 random bytes. X2 turns each byte into two
            // uppercase hex digits, giving 64 characters that satisfy TokenPattern.
            byte[] value = new byte[32];
            using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
            { random.GetBytes(value); }
            StringBuilder hex = new StringBuilder(64);
            for (int i = 0; i < value.Length; i++)
            {
                hex.Append(value[i].ToString("X2", CultureInfo.InvariantCulture));
            }
            return hex.ToString();
        }
        /// <summary>
        /// Returns null when the ticket is absent or rejected and reports why through reason:
        /// "missing", "io-error", "access-denied", "size", "not-an-object", or "invalid:" plus the
        /// message. On success the reason is "ok".
        /// </summary>
        internal static SelfUpdateTicket Read(SelfUpdatePaths paths, out string reason)
        {
            reason = "missing";
            if (paths == null) { throw new ArgumentNullException("paths"); }
            // An absent file returns null with the reason still "missing". If the file disappears
            // after this check, the read throws an IOException and reports "io-error".
            if (!File.Exists(paths.TicketPath)) { return null; }
            byte[] bytes;
            try { bytes = File.ReadAllBytes(paths.TicketPath); }
            catch (IOException) { reason = "io-error"; return null; }
            catch (UnauthorizedAccessException) { reason = "access-denied"; return null; }
            // An empty file and a file over 8192 bytes are both reported as "size" and never
            // parsed.
            if (bytes.Length == 0 || bytes.Length > MaximumTicketBytes)
            { reason = "size"; return null; }
            try
            {
                Dictionary<string, object> root =
                    StrictJsonParser.ParseUtf8(bytes, MaximumTicketBytes)
                        as Dictionary<string, object>;
                // Valid JSON whose root is an array or a scalar fails the cast and is rejected
                // here.
                if (root == null) { reason = "not-an-object"; return null; }
                // Key checks run before any value is read, so the dictionary lookups below cannot
                // miss a key.
                CheckKeys(root);
                // A non-integer or negative schemaVersion already fails inside Integer; any other
                // integer except 1 fails here.
                if (Integer(root, "schemaVersion") != SchemaVersionValue)
                { throw new InvalidDataException("schemaVersion 不受支持"); }
                SelfUpdateTicket ticket = new SelfUpdateTicket();
                ticket.Token = Text(root, "token");
                if (!TokenPattern.IsMatch(ticket.Token))
                { throw new InvalidDataException("token 格式无效"); }
                ticket.State = ParseState(Text(root, "state"));
                // initiatorPid must be a positive int. helperPid may be JSON null, which is stored
                // as -1.
                ticket.InitiatorPid = PositiveInteger(root, "initiatorPid");
                ticket.HelperPid = OptionalPositiveInteger(root, "helperPid");
                ticket.TargetPath = Text(root, "targetPath");
                ticket.TargetCurrentBytes = PositiveLong(root, "targetCurrentBytes");
                ticket.TargetCurrentSha256 = Text(root, "targetCurrentSha256");
                if (!Sha256Pattern.IsMatch(ticket.TargetCurrentSha256))
                { throw new InvalidDataException("targetCurrentSha256 格式无效"); }
                ticket.PendingPath = Text(root, "pendingPath");
                ticket.PendingBytes = PositiveLong(root, "pendingBytes");
                ticket.PendingSha256 = Text(root, "pendingSha256");
                if (!Sha256Pattern.IsMatch(ticket.PendingSha256))
                { throw new InvalidDataException("pendingSha256 格式无效"); }
                ticket.FromVersion = Text(root, "fromVersion");
                ticket.ToVersion = Text(root, "toVersion");
                if (!VersionPattern.IsMatch(ticket.FromVersion) ||
                    !VersionPattern.IsMatch(ticket.ToVersion))
                { throw new InvalidDataException("版本号格式无效"); }
                ticket.ManifestOrdinal = PositiveLong(root, "manifestOrdinal");
                ticket.CreatedAtUtc = Timestamp(Text(root, "createdAtUtc"), "createdAtUtc");
                ticket.ExpiresAtUtc = Timestamp(Text(root, "expiresAtUtc"), "expiresAtUtc");
                // An expiry equal to the creation time is rejected as well as an earlier one.
                if (ticket.ExpiresAtUtc <= ticket.CreatedAtUtc)
                { throw new InvalidDataException("expiresAtUtc 必须晚于 createdAtUtc"); }
                // confirmedAtUtc may be JSON null or a timestamp string. Numbers and other types
                // are rejected, and a string must pass the same timestamp rules.
                object confirmed = root["confirmedAtUtc"];
                if (confirmed != null)
                {
                    string confirmedText = confirmed as string;
                    if (confirmedText == null)
                    { throw new InvalidDataException("confirmedAtUtc 必须是字符串或 null"); }
                    ticket.ConfirmedAtUtc = Timestamp(confirmedText, "confirmedAtUtc");
                    ticket.HasConfirmedAt = true;
                }
                // Confirmed requires a confirmation time, while earlier states may carry one
                // without error.
                if (ticket.State == SelfUpdateTicketState.Confirmed &&
                    !ticket.HasConfirmedAt)
                { throw new InvalidDataException("Confirmed 状态必须带 confirmedAtUtc"); }
                SelfUpdatePathSafety.RequireLocalAbsoluteShape(
                    ticket.TargetPath, "targetPath");
                SelfUpdatePathSafety.RequireLocalAbsoluteShape(
                    ticket.PendingPath, "pendingPath");
                reason = "ok";
                return ticket;
            }
            catch (InvalidDataException ex)
            {
                // Validation failures thrown above as InvalidDataException become "invalid:" plus
                // the message. Other exception types are not caught here and reach the caller.
                reason = "invalid:" + ex.Message;
                return null;
            }
        }
        internal static void Write(SelfUpdatePaths paths, SelfUpdateTicket ticket)
        {
            if (paths == null) { throw new ArgumentNullException("paths"); }
            if (ticket == null) { throw new ArgumentNullException("ticket"); }
            // The update root is created before writing so that a first write does not fail on a
            // missing directory. A directory that already exists is left as it is.
            Directory.CreateDirectory(paths.UpdateRoot);
            // Encodes as UTF-8 without a byte order mark, so the file begins with the opening
            // brace.
            UTF8Encoding encoding = new UTF8Encoding(false);
            SelfUpdateAtomicFile.WriteBytes(paths.TicketPath,
                encoding.GetBytes(Serialize(ticket)));
        }
        /// <summary>
        /// Compares the enum's underlying values, so their order defines the only allowed
        /// direction. Staying in the same state is refused, and skipping ahead is allowed.
        /// </summary>
        internal static bool CanAdvance(SelfUpdateTicketState from,
            SelfUpdateTicketState to)
        { return to > from; }
        internal static void Advance(SelfUpdatePaths paths, SelfUpdateTicket ticket,
            SelfUpdateTicketState next, DateTimeOffset nowUtc)
        {
            // A refused transition throws before the ticket object or the file is touched.
            if (!CanAdvance(ticket.State, next))
            {
                throw new InvalidDataException(
                    "ticket 状态只能单向推进：" + ticket.State + " -> " + next);
            }
            ticket.State = next;
            if (next == SelfUpdateTicketState.Confirmed)
            {
                // Stored in UTC. Iso later drops the sub-second digits, so the value read back is
                // cut to whole seconds.
                ticket.ConfirmedAtUtc = nowUtc.ToUniversalTime();
                ticket.HasConfirmedAt = true;
            }
            Write(paths, ticket);
        }
        internal static void Delete(SelfUpdatePaths paths)
        {
            // 不存在按成功处理；存在则失败抛错
            if (File.Exists(paths.TicketPath)) { File.Delete(paths.TicketPath); }
        }
        internal static string StateText(SelfUpdateTicketState value)
        {
            // Mirrors ParseState exactly, so each state name round-trips. A value outside the four
            // named states throws, which makes Serialize fail before anything is written.
            switch (value)
            {
                case SelfUpdateTicketState.Issued: return "Issued";
                case SelfUpdateTicketState.Consumed: return "Consumed";
                case SelfUpdateTicketState.AwaitingConfirmation:
                    return "AwaitingConfirmation";
                case SelfUpdateTicketState.Confirmed: return "Confirmed";
                default:
                    throw new InvalidDataException("未知 ticket 状态");
            }
        }
        internal static string Serialize(SelfUpdateTicket ticket)
        {
            // Emits the keys in RequiredKeys order with no whitespace. Strings go through Quote,
            // and numbers are formatted with the invariant culture.
            StringBuilder json = new StringBuilder(1024);
            json.Append("{\"schemaVersion\":").Append(SchemaVersionValue);
            json.Append(",\"token\":").Append(SelfUpdateAtomicFile.Quote(ticket.Token));
            json.Append(",\"state\":")
                .Append(SelfUpdateAtomicFile.Quote(StateText(ticket.State)));
            json.Append(",\"initiatorPid\":")
                .Append(ticket.InitiatorPid.ToString(CultureInfo.InvariantCulture));
            // A ticket without a helper PID writes JSON null, which Read turns back into -1.
            json.Append(",\"helperPid\":")
                .Append(ticket.HasHelperPid
                            ? ticket.HelperPid.ToString(CultureInfo.InvariantCulture)
                            : "null");
            json.Append(",\"targetPath\":")
                .Append(SelfUpdateAtomicFile.Quote(ticket.TargetPath));
            json.Append(",\"targetCurrentBytes\":")
                .Append(ticket.TargetCurrentBytes.ToString(CultureInfo.InvariantCulture));
            json.Append(",\"targetCurrentSha256\":")
                .Append(SelfUpdateAtomicFile.Quote(ticket.TargetCurrentSha256));
            json.Append(",\"pendingPath\":")
                .Append(SelfUpdateAtomicFile.Quote(ticket.PendingPath));
            json.Append(",\"pendingBytes\":")
                .Append(ticket.PendingBytes.ToString(CultureInfo.InvariantCulture));
            json.Append(",\"pendingSha256\":")
                .Append(SelfUpdateAtomicFile.Quote(ticket.PendingSha256));
            json.Append(",\"fromVersion\":")
                .Append(SelfUpdateAtomicFile.Quote(ticket.FromVersion));
            json.Append(",\"toVersion\":")
                .Append(SelfUpdateAtomicFile.Quote(ticket.ToVersion));
            json.Append(",\"manifestOrdinal\":")
                .Append(ticket.ManifestOrdinal.ToString(CultureInfo.InvariantCulture));
            json.Append(",\"createdAtUtc\":")
                .Append(SelfUpdateAtomicFile.Quote(Iso(ticket.CreatedAtUtc)));
            json.Append(",\"expiresAtUtc\":")
                .Append(SelfUpdateAtomicFile.Quote(Iso(ticket.ExpiresAtUtc)));
            // Stays JSON null until a confirmation time has been set.
            json.Append(",\"confirmedAtUtc\":")
                .Append(ticket.HasConfirmedAt
                            ? SelfUpdateAtomicFile.Quote(Iso(ticket.ConfirmedAtUtc))
                            : "null");
            json.Append('}');
            return json.ToString();
        }
        internal static string Iso(DateTimeOffset value)
        {
            // Converts to UTC first, then formats to whole seconds. For example, a local
            // 10:00:05.7 at +08:00 becomes 02:00:05Z.
            return value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture);
        }
        private static SelfUpdateTicketState ParseState(string value)
        {
            // Matching is ordinal and case-sensitive, so "issued" or "CONFIRMED" is rejected.
            if (string.Equals(value, "Issued", StringComparison.Ordinal))
            { return SelfUpdateTicketState.Issued; }
            if (string.Equals(value, "Consumed", StringComparison.Ordinal))
            { return SelfUpdateTicketState.Consumed; }
            if (string.Equals(value, "AwaitingConfirmation", StringComparison.Ordinal))
            { return SelfUpdateTicketState.AwaitingConfirmation; }
            if (string.Equals(value, "Confirmed", StringComparison.Ordinal))
            { return SelfUpdateTicketState.Confirmed; }
            throw new InvalidDataException("未知 ticket 状态");
        }
        private static void CheckKeys(Dictionary<string, object> value)
        {
            // Missing keys are reported before unknown ones, and the first missing key in
            // RequiredKeys order names the error.
            HashSet<string> allowed = new HashSet<string>(RequiredKeys,
                StringComparer.Ordinal);
            for (int i = 0; i < RequiredKeys.Length; i++)
            {
                if (!value.ContainsKey(RequiredKeys[i]))
                { throw new InvalidDataException("缺少键 " + RequiredKeys[i]); }
            }
            foreach (string key in value.Keys)
            {
                if (!allowed.Contains(key))
                { throw new InvalidDataException("包含未知键 " + key); }
            }
        }
        private static string Text(Dictionary<string, object> value, string key)
        {
            // A number, object, array or null fails the cast and is reported as not a string.
            string result = value[key] as string;
            if (result == null)
            { throw new InvalidDataException(key + " 必须是字符串"); }
            return result;
        }
        private static int Integer(Dictionary<string, object> value, string key)
        {
            JsonNumber number = value[key] as JsonNumber;
            int result;
            // NumberStyles.None allows only digits. A minus sign, surrounding spaces or a value
            // above 2147483647 fail here with the integer error rather than the positive one.
            if (number == null || !number.IsInteger ||
                !int.TryParse(number.Raw, NumberStyles.None,
                    CultureInfo.InvariantCulture, out result))
            { throw new InvalidDataException(key + " 必须是整数"); }
            return result;
        }
        private static int PositiveInteger(Dictionary<string, object> value,
            string key)
        {
            int result = Integer(value, key);
            // Negative text already fails in Integer, so in practice this check rejects zero.
            if (result <= 0)
            { throw new InvalidDataException(key + " 必须是正整数"); }
            return result;
        }
        private static int OptionalPositiveInteger(Dictionary<string, object> value,
            string key)
        {
            // JSON null maps to -1, and a value that is present must still be a positive int.
            if (value[key] == null) { return -1; }
            return PositiveInteger(value, key);
        }
        private static long PositiveLong(Dictionary<string, object> value, string key)
        {
            JsonNumber number = value[key] as JsonNumber;
            long result;
            // Uses the same digit-only parse over the long range. Zero is rejected, and anything
            // above 9223372036854775807 fails the parse.
            if (number == null || !number.IsInteger ||
                !long.TryParse(number.Raw, NumberStyles.None,
                    CultureInfo.InvariantCulture, out result) || result <= 0)
            { throw new InvalidDataException(key + " 必须是正 64 位整数"); }
            return result;
        }
        private static DateTimeOffset Timestamp(string value, string key)
        {
            // The regex fixes the shape only. TryParseExact below then rejects impossible values
            // the regex lets through, such as month 13 or hour 24.
            if (value == null || !TimestampPattern.IsMatch(value))
            {
                throw new InvalidDataException(key + " 必须是秒精度 UTC 时间");
            }
            DateTime parsed;
            // AssumeUniversal together with AdjustToUniversal yields a DateTime of UTC kind, which
            // the zero-offset DateTimeOffset constructor accepts.
            if (!DateTime.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out parsed))
            { throw new InvalidDataException(key + " UTC 时间无效"); }
            return new DateTimeOffset(parsed, TimeSpan.Zero);
        }
    }
}
