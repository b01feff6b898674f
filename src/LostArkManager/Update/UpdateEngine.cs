/*
 * Fetches, authenticates and applies manager self-updates. HttpManagerManifestV1Transport reads
 * raw envelope bytes from the validated stable line and an optional mirror.
 * SignedManifestV1Verifier.Verify checks those bytes against the key from
 * ManagerUpdateTrustAnchorV1.CreatePublicKey and turns the signed payload into a ManagerReleaseV1.
 * That record's IsNewerThan and IsStale then decide whether to act, with ManagerProductVersion
 * supplying the ordering. ManagerCanonicalLaunch separately renames a versioned executable to one
 * fixed file name and starts it. A release is accepted only when its ordinal is at or above the
 * minimum the caller passes to Verify.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Bribetro.LostArkManager.Catalog;

namespace Bribetro.LostArkManager.Update
{
    internal static partial class ManagerCanonicalLaunch
    {
        internal const string FixedName = "BRIBETRO LOST ARK Manager.exe";
        /// <summary>
        /// Matches names such as "BRIBETRO LOST ARK Manager 1.2.3.exe", the same with " (2)" or
        /// "(2)" before ".exe", and "BRIBETRO_LOST_ARK_Manager_v1.2.3.exe", in any letter case.
        /// FixedName carries no version and never matches, so a file that has already been renamed
        /// is left alone.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex VersionedName =
            new System.Text.RegularExpressions.Regex(
                @"\A(BRIBETRO LOST ARK Manager \d+\.\d+\.\d+( ?\(\d+\))?|BRIBETRO_LOST_ARK_Manager_v\d+\.\d+\.\d+)\.exe\z",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        internal static bool IsVersionedName(string fileName)
        {
            // A null name yields false without reaching Regex.IsMatch, which throws
            // ArgumentNullException on null.
            return fileName != null && VersionedName.IsMatch(fileName);
        }

        /// <summary>
        /// Renames a versioned executable to the fixed name and returns the new path.
        /// An existing canonical path is never overwritten.
        /// </summary>
        internal static string RenameOnce(ISelfUpdateHost host)
        {
            // The path returned by RequireSafeTarget, rather than host.SelfExecutablePath itself,
            // is the one tested and moved below.
            string current = SelfUpdatePathSafety.RequireSafeTarget(host.SelfExecutablePath, null);
            // A null result means nothing was renamed, which includes the case where the running
            // file already has FixedName.
            if (!IsVersionedName(System.IO.Path.GetFileName(current))) return null;
            string directory = System.IO.Path.GetDirectoryName(current);
            string target = System.IO.Path.Combine(directory, FixedName);
            SelfUpdatePathSafety.RequireNoReparseAncestors(target, "fixed executable name", null);
            if (System.IO.File.Exists(target) || System.IO.Directory.Exists(target)) return null;
            // File.Move throws if the move fails. RenameOnce does not catch this, so the exception
            // reaches StartConfirmed's caller.
            System.IO.File.Move(current, target);
            return target;
        }

        /// <summary>
        /// Renames and launches only after startup.ConfirmedWritten is set. It returns true when
        /// StartProcess reports a positive id, and false when nothing was confirmed or renamed. If
        /// the launch fails, the file is moved back to the host's path and an IOException is thrown
        /// in every case.
        /// </summary>
        internal static bool StartConfirmed(ISelfUpdateHost host, SelfUpdateStartupResult startup)
        {
            if (!startup.ConfirmedWritten) return false;
            string renamed = RenameOnce(host);
            if (renamed == null) return false;
            bool started;
            // Any exception from StartProcess counts as a failed start, so the move back below
            // still runs.
            try { started = host.StartProcess(renamed, string.Empty) > 0; }
            catch (Exception) { started = false; }
            if (started) return true;
            // Failures of the move back are swallowed, so the IOException below is raised whether
            // or not the original name was restored.
            try { System.IO.File.Move(renamed, host.SelfExecutablePath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            throw new IOException("Renamed executable did not start");
        }
    }
    /// <summary>
    /// Public key handed to VerifySignature. The constructor fixes the modulus at 384 bytes (3072
    /// bits) and the exponent at 1 to 8 bytes. The arrays are stored as the same references that
    /// were passed in.
    /// </summary>
    internal sealed class ManagerUpdateRsaPublicKey
    {
        internal readonly string KeyId;
        internal readonly byte[] Modulus;
        internal readonly byte[] Exponent;
        internal ManagerUpdateRsaPublicKey(string keyId, byte[] modulus, byte[] exponent)
        {
            if (string.IsNullOrEmpty(keyId)) throw new ArgumentException("keyId", "keyId");
            if (modulus == null || modulus.Length != 384) throw new ArgumentException("RSA-3072 模数必须是 384 字节", "modulus");
            if (exponent == null || exponent.Length == 0 || exponent.Length > 8) throw new ArgumentException("RSA 指数长度无效", "exponent");
            KeyId = keyId; Modulus = modulus; Exponent = exponent;
        }
    }

    /// <summary>
    /// Four-part product version, ordered field by field with major first.
    /// </summary>
    internal struct ManagerProductVersion : IComparable<ManagerProductVersion>
    {
        /// <summary>
        /// Up to five digits per part lets "99999" pass the pattern. TryParse then rejects any part
        /// above 65535.
        /// </summary>
        private static readonly Regex Pattern = new Regex(
            @"\A(?<a>[0-9]{1,5})\.(?<b>[0-9]{1,5})\.(?<c>[0-9]{1,5})(\.(?<d>[0-9]{1,5}))?\z",
            RegexOptions.CultureInvariant);
        internal readonly int Major;
        internal readonly int Minor;
        internal readonly int Build;
        internal readonly int Revision;

        private ManagerProductVersion(int major, int minor, int build, int revision)
        {
            Major = major; Minor = minor; Build = build; Revision = revision;
        }

        /// <summary>
        /// Strictly parses the signed decimal product form. Oversized components are rejected.
        /// </summary>
        internal static bool TryParse(string value, out ManagerProductVersion parsed)
        {
            // parsed is reset first, so every false return leaves it at 0.0.0.0.
            parsed = new ManagerProductVersion(0, 0, 0, 0);
            if (string.IsNullOrEmpty(value)) return false;
            Match match = Pattern.Match(value);
            if (!match.Success) return false;
            // revision starts at 0, so "1.2.3" parses as 1.2.3.0.
            int major, minor, build, revision = 0;
            // NumberStyles.None accepts plain digits only, the same form the regex groups capture.
            if (!Int32.TryParse(match.Groups["a"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out major) ||
                !Int32.TryParse(match.Groups["b"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out minor) ||
                !Int32.TryParse(match.Groups["c"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out build))
                return false;
            if (match.Groups["d"].Success &&
                !Int32.TryParse(match.Groups["d"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out revision))
                return false;
            // Example: "70000.0.0" matches the pattern but fails here, because 70000 > 65535.
            if (major > 65535 || minor > 65535 || build > 65535 || revision > 65535) return false;
            parsed = new ManagerProductVersion(major, minor, build, revision);
            return true;
        }

        /// <summary>
        /// Numeric comparison per field, so 1.2.10 is greater than 1.2.9 (10 &gt; 9), where an
        /// ordinal string comparison would say the opposite.
        /// </summary>
        public int CompareTo(ManagerProductVersion other)
        {
            if (Major != other.Major) return Major < other.Major ? -1 : 1;
            if (Minor != other.Minor) return Minor < other.Minor ? -1 : 1;
            if (Build != other.Build) return Build < other.Build ? -1 : 1;
            if (Revision != other.Revision) return Revision < other.Revision ? -1 : 1;
            return 0;
        }

        public override string ToString()
        {
            return Major.ToString(CultureInfo.InvariantCulture) + "." + Minor.ToString(CultureInfo.InvariantCulture) +
                   "." + Build.ToString(CultureInfo.InvariantCulture) + "." + Revision.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Validated signed manager release record.</summary>
    internal sealed class ManagerReleaseV1
    {
        internal const string ProductConstant = "BRIBETRO-LostArkManager";
        /// <summary>Issue age after which the release is considered stale.</summary>
        internal static readonly TimeSpan StaleAfter = TimeSpan.FromDays(365);
        internal readonly long Ordinal;
        internal readonly DateTimeOffset IssuedAtUtc;
        internal readonly string Version;
        /// <summary>
        /// PayloadSha256 is the uppercase hex digest of the signed payload bytes, computed by
        /// Verify. Sha256 below is the executable's declared digest.
        /// </summary>
        internal readonly string PayloadSha256;
        internal readonly string FileName;
        internal readonly long Bytes;
        internal readonly string Sha256;
        internal readonly string Url;

        internal ManagerReleaseV1(long ordinal,
            DateTimeOffset issuedAtUtc,
            string version,
            string payloadSha256,
            string fileName,
            long bytes,
            string sha256,
            string url)
        {
            Ordinal = ordinal;
            IssuedAtUtc = issuedAtUtc;
            Version = version;
            PayloadSha256 = payloadSha256;
            FileName = fileName;
            Bytes = bytes;
            Sha256 = sha256;
            Url = url;
        }

        /// <summary>
        /// Strictly greater than: a release issued exactly 365 days before nowUtc is still fresh,
        /// and one issued a second earlier is stale.
        /// </summary>
        internal bool IsStale(DateTimeOffset nowUtc)
        {
            return nowUtc.ToUniversalTime() - IssuedAtUtc > StaleAfter;
        }

        /// <summary>
        /// If either string fails to parse, comparable is false and the result is false. Callers
        /// must read comparable to tell "not newer" from "cannot tell". Example: a current version
        /// of "1.2" fails the pattern.
        /// </summary>
        internal bool IsNewerThan(string currentVersion, out bool comparable)
        {
            ManagerProductVersion current;
            ManagerProductVersion release;
            bool currentOk = ManagerProductVersion.TryParse(currentVersion, out current);
            bool releaseOk = ManagerProductVersion.TryParse(Version, out release);
            comparable = currentOk && releaseOk;
            if (!comparable) return false;
            return release.CompareTo(current) > 0;
        }
    }

    /// <summary>
    /// Verifies the signed envelope and the exact UTF-8 payload bytes it carries, then validates
    /// the payload fields of the manager release.
    /// </summary>
    internal static class SignedManagerManifestV1Verifier
    {
        /// <summary>
        /// The envelope cap bounds the bytes handed to the JSON parser. The payload cap bounds both
        /// the decoded base64 and the second parse.
        /// </summary>
        internal const int MaximumEnvelopeBytes = 262144;
        internal const int MaximumPayloadBytes = 65536;
        internal const string Algorithm = "RSASSA-PKCS1-v1_5-SHA256";
        // Plausible publisher-date range only; future issue times are rejected by the clock skew
        // check and older ordinals by the per-device accepted ordinal.
        internal const long MinimumOrdinal = 2026081900L; internal const long MaximumOrdinal = 9999123199L;
        /// <summary>
        /// 268435456 is 256 × 1024 × 1024.
        /// </summary>
        internal const long MaximumExecutableBytes = 268435456L;
        internal static readonly TimeSpan MaximumFutureClockSkew = TimeSpan.FromMinutes(10);
        private static readonly Regex TimestampPattern = new Regex(
            @"\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}Z\z", RegexOptions.CultureInvariant);
        private static readonly Regex VersionPattern = new Regex(
            @"\A[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}(\.[0-9]{1,5})?\z", RegexOptions.CultureInvariant);
        private static readonly Regex Sha256Pattern = new Regex(
            @"\A[A-F0-9]{64}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// One alphanumeric lead character, up to 63 more, then ".exe", so at most 68 characters.
        /// That is the same upper bound as the URL's file-name group.
        /// </summary>
        private static readonly Regex FileNamePattern = new Regex(
            @"\A[A-Za-z0-9][A-Za-z0-9._-]{0,63}\.exe\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Group 1 is a 64-character uppercase hex segment and group 2 the file name. Verify
        /// requires them to equal the declared sha256 and fileName.
        /// </summary>
        private static readonly Regex UrlPattern = new Regex(
            @"\Ahttps://download\.updates\.example/lostark-manager/manager/v1/([A-F0-9]{64})/([A-Za-z0-9._-]{1,68})\z",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Marks the single exception raised for an issue time too far in the future, so callers
        /// can separate a lagging local clock from a bad manifest.
        /// </summary>
        internal const string ClockKey = "Bribetro.ManifestClockBehind";
        internal static bool IsClockRejection(Exception exception)
        {
            // Walks the InnerException chain, so the marker is still found after a caller wraps
            // the exception.
            for (Exception current = exception; current != null; current = current.InnerException)
                if (current is System.IO.InvalidDataException && current.Data.Contains(ClockKey)) return true;
            return false;
        }

        /// <summary>
        /// Checks run envelope first, then signature, then payload fields. Violations surface
        /// mostly as InvalidDataException carrying a JSON-style path such as "$payload.ordinal". A
        /// negative minimumAcceptedOrdinal raises ArgumentOutOfRangeException instead.
        /// </summary>
        internal static ManagerReleaseV1 Verify(byte[] envelopeBytes, ManagerUpdateRsaPublicKey publicKey,
            DateTimeOffset nowUtc, long minimumAcceptedOrdinal)
        {
            if (publicKey == null) throw new InvalidDataException("程序更新清单签名信任锚未配置");
            if (minimumAcceptedOrdinal < 0) throw new ArgumentOutOfRangeException("minimumAcceptedOrdinal");
            Dictionary<string, object> envelope = AsObject(
                StrictJsonParser.ParseUtf8(envelopeBytes, MaximumEnvelopeBytes), "$envelope");
            CheckKeys(envelope, "$envelope", new[] { "schemaVersion", "keyId", "algorithm", "payload", "signature" });
            if (Integer(envelope, "schemaVersion", "$envelope") != 1) Fail("$envelope.schemaVersion", "必须为 1");
            RequireExact(StringValue(envelope, "keyId", "$envelope"), publicKey.KeyId, "$envelope.keyId");
            RequireExact(StringValue(envelope, "algorithm", "$envelope"), Algorithm, "$envelope.algorithm");
            byte[] payload = DecodeCanonicalBase64(StringValue(envelope, "payload", "$envelope"),
                MaximumPayloadBytes, "$envelope.payload");
            // The length cap of 384 limits decoding. The next line then requires exactly 384
            // bytes, so a shorter valid base64 signature is still rejected.
            byte[] signature = DecodeCanonicalBase64(StringValue(envelope, "signature", "$envelope"),
                384, "$envelope.signature");
            if (signature.Length != 384) Fail("$envelope.signature", "RSA-3072 签名必须为 384 字节");
            // The signature covers the exact decoded payload bytes and is checked before they are
            // parsed. The payload parser therefore only sees input that verified.
            VerifySignature(payload, signature, publicKey);

            Dictionary<string, object> root = AsObject(
                StrictJsonParser.ParseUtf8(payload, MaximumPayloadBytes), "$payload");
            CheckKeys(root, "$payload", new[] { "schemaVersion", "ordinal", "issuedAtUtc", "product", "version", "executable" });
            if (Integer(root, "schemaVersion", "$payload") != 1) Fail("$payload.schemaVersion", "必须为 1");
            long ordinal = PositiveLong(root, "ordinal", "$payload");
            // The range check runs before the per-device check. An ordinal equal to
            // minimumAcceptedOrdinal passes, so the same manifest can be verified again.
            if (ordinal < MinimumOrdinal || ordinal > MaximumOrdinal) Fail("$payload.ordinal", "序号越界");
            if (ordinal < minimumAcceptedOrdinal) Fail("$payload.ordinal", "低于本机已接受的签名序号");
            DateTimeOffset issued = Timestamp(StringValue(root, "issuedAtUtc", "$payload"), "$payload.issuedAtUtc");
            // Example: with nowUtc at 12:00:00 UTC the limit is 12:10:00, so an issue time of
            // 12:10:00 passes and 12:10:01 throws.
            DateTimeOffset maximumIssued = nowUtc.ToUniversalTime().Add(MaximumFutureClockSkew);
            if (issued > maximumIssued)
            {
                var clock = new InvalidDataException("$payload.issuedAtUtc：超出允许的未来时钟偏差");
                // The data key is what IsClockRejection looks for.
                clock.Data[ClockKey] = true;
                throw clock;
            }
            RequireOrdinalDateAgreement(ordinal, issued, "$payload.ordinal");
            RequireExact(StringValue(root, "product", "$payload"), ManagerReleaseV1.ProductConstant, "$payload.product");
            string version = StringValue(root, "version", "$payload");
            if (!VersionPattern.IsMatch(version)) Fail("$payload.version", "版本号格式无效");
            // CheckKeys above guarantees the key exists, so the indexer cannot throw
            // KeyNotFoundException here.
            Dictionary<string, object> executable = AsObject(root["executable"], "$payload.executable");
            CheckKeys(executable, "$payload.executable", new[] { "fileName", "bytes", "sha256", "url" });
            string fileName = StringValue(executable, "fileName", "$payload.executable");
            if (!FileNamePattern.IsMatch(fileName)) Fail("$payload.executable.fileName", "必须是安全的 .exe 文件名");
            long bytes = PositiveLong(executable, "bytes", "$payload.executable");
            if (bytes > MaximumExecutableBytes) Fail("$payload.executable.bytes", "字节越界");
            string sha256 = StringValue(executable, "sha256", "$payload.executable");
            if (!Sha256Pattern.IsMatch(sha256)) Fail("$payload.executable.sha256", "必须是大写 SHA-256");
            string url = StringValue(executable, "url", "$payload.executable");
            Match utilizedUrl = UrlPattern.Match(url);
            if (!utilizedUrl.Success) Fail("$payload.executable.url", "URL 不符合内容寻址白名单");
            // Ordinal equality ties the download location to the signed digest and file name. A
            // URL for other content or another name fails even though it matches the pattern.
            if (!string.Equals(utilizedUrl.Groups[1].Value, sha256, StringComparison.Ordinal))
                Fail("$payload.executable.url", "URL 内嵌的 SHA-256 与声明值不一致");
            if (!string.Equals(utilizedUrl.Groups[2].Value, fileName, StringComparison.Ordinal))
                Fail("$payload.executable.url", "URL 文件名与声明值不一致");
            return new ManagerReleaseV1(ordinal, issued, version, Sha256Hex(payload), fileName, bytes, sha256, url);
        }

        private static void RequireOrdinalDateAgreement(long ordinal, DateTimeOffset issued, string path)
        {
            // Dividing by 100 drops the two-digit counter of a YYYYMMDDCC ordinal. What remains
            // must equal Year×10000+Month×100+Day of the UTC issue time.
            long ordinalDate = ordinal / 100L;
            long issuedDate = checked(issued.Year * 10000L + issued.Month * 100L + issued.Day);
            if (ordinalDate != issuedDate)
                Fail(path, "前 8 位必须等于 issuedAtUtc 的 UTC 日期");
        }

        /// <summary>
        /// Hashes the payload with SHA-256 and asks the RSA provider to check a PKCS#1 v1.5
        /// signature over that hash under the SHA-256 OID.
        /// </summary>
        private static void VerifySignature(byte[] payload, byte[] signature, ManagerUpdateRsaPublicKey publicKey)
        {
            byte[] hash;
            using (SHA256 sha256 = SHA256.Create()) hash = sha256.ComputeHash(payload);
            CspParameters csp = new CspParameters(24) { Flags = CspProviderFlags.NoPrompt };
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(csp))
            {
                // Keeps the imported public key out of any persistent key container.
                rsa.PersistKeyInCsp = false;
                RSAParameters parameters = new RSAParameters { Modulus = publicKey.Modulus, Exponent = publicKey.Exponent };
                try
                {
                    rsa.ImportParameters(parameters);
                    string sha256Oid = CryptoConfig.MapNameToOID("SHA256");
                    // A missing OID is treated as a failed verification, not passed to VerifyHash.
                    if (string.IsNullOrEmpty(sha256Oid) || !rsa.VerifyHash(hash, sha256Oid, signature))
                        Fail("$envelope.signature", "签名验证失败");
                }
                catch (CryptographicException exception)
                {
                    // Import or verification errors are rewrapped, so every signature failure
                    // surfaces as InvalidDataException. The Fail call above throws
                    // InvalidDataException, which this handler does not catch.
                    throw new InvalidDataException("$envelope.signature：签名验证失败", exception);
                }
            }
        }

        internal static string Sha256Hex(byte[] value)
        {
            byte[] hash;
            using (SHA256 sha256 = SHA256.Create()) hash = sha256.ComputeHash(value);
            StringBuilder output = new StringBuilder(64);
            // "X2" gives two uppercase hex digits per byte, 64 characters in all, the same form
            // Sha256Pattern demands.
            for (int i = 0; i < hash.Length; i++) output.Append(hash[i].ToString("X2", CultureInfo.InvariantCulture));
            return output.ToString();
        }

        private static byte[] DecodeCanonicalBase64(string value, int maximumBytes, string path)
        {
            // Example: maximumBytes 384 allows at most ((384+2)/3)×4 = 512 characters. 65536
            // allows 87384 characters.
            if (string.IsNullOrEmpty(value) || value.Length % 4 != 0 ||
                value.Length > ((maximumBytes + 2) / 3) * 4) Fail(path, "base64 长度无效");
            // Index of the first '='. Data after it fails, and so does more than two characters
            // from it to the end. "AA==" passes; "A===" fails.
            int firstPadding = -1;
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                bool data = (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') ||
                    (ch >= '0' && ch <= '9') || ch == '+' || ch == '/';
                if (data) { if (firstPadding >= 0) Fail(path, "base64 padding 后不得有数据"); continue; }
                if (ch != '=') Fail(path, "base64 包含非法字符");
                if (firstPadding < 0) firstPadding = i;
                if (value.Length - firstPadding > 2) Fail(path, "base64 padding 无效");
            }
            byte[] decoded;
            try { decoded = Convert.FromBase64String(value); }
            catch (FormatException exception) { throw new InvalidDataException(path + "：base64 无效", exception); }
            // Re-encoding must reproduce the input exactly. This rejects texts that decode to the
            // same bytes but differ, for example nonzero unused bits in the last data character.
            // Empty results are rejected too.
            if (decoded.Length == 0 || decoded.Length > maximumBytes ||
                !string.Equals(Convert.ToBase64String(decoded), value, StringComparison.Ordinal))
                Fail(path, "base64 必须为规范编码且大小在限制内");
            return decoded;
        }

        private static Dictionary<string, object> AsObject(object value, string path)
        {
            Dictionary<string, object> result = value as Dictionary<string, object>;
            // Fail always throws, so the return below is reached only with a real dictionary.
            if (result == null) Fail(path, "必须是对象");
            return result;
        }

        private static string StringValue(Dictionary<string, object> value, string key, string path)
        {
            // Callers run CheckKeys first, so the key is present. Any non-string value, including
            // JSON null, fails.
            string result = value[key] as string;
            if (result == null) Fail(path + "." + key, "必须是字符串");
            return result;
        }

        private static int Integer(Dictionary<string, object> value, string key, string path)
        {
            JsonNumber number = value[key] as JsonNumber;
            int result = 0;
            // NumberStyles.None rejects a leading minus, so "-1" is reported as not a 32-bit
            // integer. Values beyond Int32 fail TryParse.
            if (number == null || !number.IsInteger || !Int32.TryParse(number.Raw,
                NumberStyles.None, CultureInfo.InvariantCulture, out result)) Fail(path + "." + key, "必须是 32 位整数");
            return result;
        }

        private static long PositiveLong(Dictionary<string, object> value, string key, string path)
        {
            JsonNumber number = value[key] as JsonNumber;
            long result = 0L;
            if (number == null || !number.IsInteger || !Int64.TryParse(number.Raw,
                NumberStyles.None, CultureInfo.InvariantCulture, out result) || result <= 0) Fail(path + "." + key, "必须是正 64 位整数");
            return result;
        }

        private static DateTimeOffset Timestamp(string value, string path)
        {
            if (value == null || !TimestampPattern.IsMatch(value)) Fail(path, "必须是秒精度 UTC 时间");
            DateTime parsed;
            // The regex fixes the shape only. TryParseExact also rejects impossible values it lets
            // through, such as month 13 or hour 24.
            if (!DateTime.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
                Fail(path, "UTC 时间无效");
            // The offset is zero, matching the UTC-based comparisons in Verify and IsStale.
            return new DateTimeOffset(parsed, TimeSpan.Zero);
        }

        private static void CheckKeys(Dictionary<string, object> value, string path, string[] required)
        {
            // Requires every listed key and no other. For example, an extra "note" key in the
            // payload fails as unknown.
            HashSet<string> expected = new HashSet<string>(required, StringComparer.Ordinal);
            for (int i = 0; i < required.Length; i++)
                if (!value.ContainsKey(required[i])) Fail(path, "缺少键 " + required[i]);
            foreach (string key in value.Keys) if (!expected.Contains(key)) Fail(path, "包含未知键 " + key);
        }

        private static void RequireExact(string value, string expected, string path)
        {
            if (!string.Equals(value, expected, StringComparison.Ordinal)) Fail(path, "与固定值不匹配");
        }

        private static void Fail(string path, string message)
        {
            // Messages join the JSON path and the reason with a full-width colon.
            throw new InvalidDataException(path + "：" + message);
        }
    }

    /// <summary>Compile-time signed update trust anchor.</summary>
    internal static class ManagerUpdateTrustAnchorV1
    {
        internal const string KeyId = "bribetro-manager-update-rsa3072-v1";
        internal const string Algorithm = "RSASSA-PKCS1-v1_5-SHA256";
        internal const string StableManifestUrl = "https://download.updates.example/lostark-manager/manager/update/v1/stable.json";
        internal const string StableManifestHost = "download.updates.example";
        /// <summary>Baseline manifest ordinal anchor; releases use YYYYMMDDCC values at or above it.</summary>
        internal const long EmbeddedBaselineOrdinal = 2026081900L;
        internal const bool Provisioned = true;
        internal const string KeyContainerName = "BRIBETRO.ManagerUpdateManifest.RSA3072.v1";
        internal const string PublicKeyFingerprintSha256 = "D8186F4AB7C4501976BCF074F4427E022EF3A185C69F6C40595DC019E597DB9D";
        private const string ModulusBase64 = "v+YFeklo8DNQHQvyJtsMHEL7Gh+4H922Uapi/JhHL77IV4z0OIxyj4pHY3zomX6AJ0POljUPp+g8tcDnevlLGCNelcx84k/2f1y4wMw5LBvM33bkorpN6yvXFEATrDLPcYTZmmgsxD9Q0onTuA4Ug6nsT0IMcVewgOz0XhmDTrsZlsm35eG0JRobndR0QP5rgkT9gpdR5zw2eVlAddTNg8gfBqRIHJ6EAPdocKuZu8FEdddy9aB0GtyZG/Sfvj08x4v7axoD0rmgN5zRC2MoFpij4R91Xt4GcL6jAq7Nu5/CBbTYAV8cDdG7P316yfhg27QHq5saCD3zIWszhdb5y9Fqo7oEZKmOMaNew2BXHKIjLL41uNtgf4Q0Agry8O0kXSNNAAlPlAwLxthvF2z3hu8ErG/6IgUNh59jOOfUJyC8R+dBnkRnk9vaVFl7yr1m2HgnhVLG1ea6DuMOTpxr0YRVcA7dFuUlHyJbAyEen8/h624PtKx5IyUe6BQdNMdh";
        private const string ExponentBase64 = "AQAB";
        /// <summary>
        /// Recomputes SHA-256 over the modulus bytes followed by the exponent bytes and compares
        /// its uppercase hex with PublicKeyFingerprintSha256. Changing either constant without the
        /// fingerprint makes this throw InvalidOperationException, so no key is returned.
        /// </summary>
        internal static ManagerUpdateRsaPublicKey CreatePublicKey()
        {
            byte[] modulus = Convert.FromBase64String(ModulusBase64);
            byte[] exponent = Convert.FromBase64String(ExponentBase64);
            using (SHA256 hash = SHA256.Create())
            {
                byte[] material = new byte[modulus.Length + exponent.Length];
                Buffer.BlockCopy(modulus, 0, material, 0, modulus.Length);
                Buffer.BlockCopy(exponent, 0, material, modulus.Length, exponent.Length);
                byte[] fingerprint = hash.ComputeHash(material);
                StringBuilder text = new StringBuilder(64);
                for (int i = 0; i < fingerprint.Length; i++)
                    text.Append(fingerprint[i].ToString("X2", CultureInfo.InvariantCulture));
                if (!string.Equals(text.ToString(), PublicKeyFingerprintSha256, StringComparison.Ordinal))
                    throw new InvalidOperationException("manager 更新清单公钥指纹不匹配");
            }
            return new ManagerUpdateRsaPublicKey(KeyId, modulus, exponent);
        }

        internal static Uri ValidateStableManifestUrl(string raw)
        {
            // Delegates to SignedManifestHttpCore with the fixed stable URL and host.
            return SignedManifestHttpCore.ValidateStableManifestUrl(raw, StableManifestUrl, StableManifestHost);
        }
    }

    /// <summary>
    /// Derives from IOException, keeping transport and HTTP failures apart from the verifier's
    /// InvalidDataException.
    /// </summary>
    internal sealed class ManagerManifestProtocolException : IOException
    {
        internal ManagerManifestProtocolException(string message) : base(message) { }
        internal ManagerManifestProtocolException(string message, Exception inner) : base(message, inner) { }
    }

    internal sealed class HttpManagerManifestV1Transport : IManagerManifestV1Transport, IManifestLineReport
    {
        private const string UserAgent = "BRIBETRO-LostArkManager/6 (+manager-update-v1)";
        /// <summary>
        /// Same limit as the verifier's MaximumEnvelopeBytes. It is passed to GetOnce as the
        /// response size cap.
        /// </summary>
        internal const int MaximumEnvelopeBytes = 262144;
        private readonly Uri[] lines; private readonly Func<Uri, CancellationToken, ManifestReply> attempt;
        private readonly TimeSpan deadline; private readonly TimeSpan[] waits;
        /// <summary>
        /// Uses the shared deadline and retry waits. A null attempt selects GetOnce.
        /// </summary>
        internal HttpManagerManifestV1Transport(Uri mirror) : this(mirror, null,
            SignedManifestHttpCore.CheckDeadline, SignedManifestHttpCore.RetryWaits) { }
        // The code names no mirror address, so the default transport has the stable line only.
        internal HttpManagerManifestV1Transport() : this(null) { }
        /// <summary>
        /// volatile, so a read of LastLineResults on another thread sees the latest value written
        /// by Fetch's callback.
        /// </summary>
        private volatile string lastLineResults = string.Empty;
        internal HttpManagerManifestV1Transport(Uri mirror, Func<Uri, CancellationToken, ManifestReply> attemptValue, TimeSpan deadlineValue, TimeSpan[] waitsValue)
        {
            // The stable URL is validated at construction, so a bad constant fails in the
            // constructor rather than on the first Fetch.
            lines = SignedManifestHttpCore.Lines(ManagerUpdateTrustAnchorV1.ValidateStableManifestUrl(
                ManagerUpdateTrustAnchorV1.StableManifestUrl), mirror);
            // A supplied delegate replaces the HTTP request. null selects GetOnce.
            attempt = attemptValue ?? GetOnce;
            deadline = deadlineValue; waits = waitsValue;
        }
        public Action LineSwitching { get; set; }
        public string LastLineResults { get { return lastLineResults; } }

        public byte[] Fetch(CancellationToken cancellationToken)
        {
            // Called before every fetch, ahead of any request on the lines.
            SignedManifestHttpCore.EnableTls12();
            return SignedManifestHttpCore.FetchWithFallback(lines, delegate(Uri line, CancellationToken token)
            {
                ManifestReply reply = attempt(line, token);
                // A non-200 status or an unaccepted content type is passed through RejectLine. The
                // body is returned only after both checks succeed.
                if (reply.StatusCode != 200) throw SignedManifestHttpCore.RejectLine(new ManagerManifestProtocolException(
                    "程序更新清单返回 HTTP " + reply.StatusCode.ToString(CultureInfo.InvariantCulture)));
                SignedManifestHttpCore.ValidateContentType(reply.ContentType, message =>
                    SignedManifestHttpCore.RejectLine(new ManagerManifestProtocolException(message)));
                return reply.Body;
            }, cancellationToken, LineSwitching, deadline, waits,
                results => { lastLineResults = results; });
        }

        private static ManifestReply GetOnce(Uri line, CancellationToken cancellationToken)
        {
            // Supplies this transport's user agent, size cap and message label. Failures are
            // wrapped in ManagerManifestProtocolException.
            return SignedManifestHttpCore.GetOnce(line, UserAgent, MaximumEnvelopeBytes,
                cancellationToken, "程序更新清单", (message, inner) =>
                    new ManagerManifestProtocolException(message, inner));
        }
    }
}
