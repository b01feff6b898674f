/*
 * The field rules a font component and a font descriptor ordinal must meet. FontUpdateIdentityPolicy
 * fixes the two component ids, the YYYY.MM.DD-rN version form, the size cap, uppercase SHA-256 and
 * the content-addressed download URL on the manager's update host. FontUpdateOrdinalPolicy fixes
 * the YYYYMMDDCC ordinal range and its agreement with the UTC issue date. Every rejection is an
 * InvalidDataException whose message starts with the JSON-style path it concerns.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Bribetro.LostArkManager.FontUpdate
{
    internal static class FontUpdateIdentityPolicy
    {
        /// <summary>
        /// A font file is addressed by its own hash on the manager's update host, in the manner of
        /// the manager executable (…/manager/v1/&lt;SHA256&gt;/&lt;file&gt;) and the voice files
        /// (…/voice/v2/&lt;SHA256&gt;/&lt;file&gt;): https://DownloadHost + DownloadPathPrefix + SHA256 + "/" + DeliveryFileName.
        /// </summary>
        internal const string DownloadHost = "download.updates.example";
        internal const string DownloadPathPrefix = "/lostark-manager/font/v1/";
        internal const string DeliveryFileName = "font.lpk";
        /// <summary>
        /// 256 MiB, the same cap the manager manifest puts on its executable (268,435,456 bytes).
        /// </summary>
        internal const long MaximumBytes = 268435456L;

        private static readonly Regex Sha256Pattern = new Regex(@"\A[A-F0-9]{64}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// The form ReleasePresentation.FontVersion and the content notes expect: a dotted date,
        /// then -r and a revision from 1 to 999999999 without a leading zero.
        /// </summary>
        private static readonly Regex VersionPattern = new Regex(@"\A[0-9]{4}\.[0-9]{2}\.[0-9]{2}-r[1-9][0-9]{0,8}\z", RegexOptions.CultureInvariant);

        internal static bool IsSha256(string value)
        {
            return value != null && Sha256Pattern.IsMatch(value);
        }

        /// <summary>
        /// The download URL of the font with this uppercase SHA-256.
        /// </summary>
        internal static string DownloadUrl(string sha256)
        {
            return "https://" + DownloadHost + DownloadPathPrefix + sha256 + "/" + DeliveryFileName;
        }

        /// <summary>
        /// The same rules apply to a component from the embedded catalog and from a signed remote
        /// descriptor, so the two are always comparable. zh-CN must be font-zh-cn and zh-TW must
        /// be font-zh-tw; the URL must equal DownloadUrl(sha256) exactly.
        /// </summary>
        internal static FontUpdateComponentSnapshot ValidateComponent(string id, string locale, string version, long bytes,
            string sha256, string url, FontUpdateSourceKind source, string path)
        {
            string expectedId = string.Equals(locale, "zh-CN", StringComparison.Ordinal) ? "font-zh-cn"
                : string.Equals(locale, "zh-TW", StringComparison.Ordinal) ? "font-zh-tw" : null;
            if (expectedId == null) Fail(path, "字体语言必须是 zh-CN 或 zh-TW");
            if (!string.Equals(id, expectedId, StringComparison.Ordinal)) Fail(path, "字体组件 id 与语言不匹配");
            if (version == null || !VersionPattern.IsMatch(version)) Fail(path + ".version", "字体版本格式无效");
            if (bytes <= 0 || bytes > MaximumBytes) Fail(path + ".bytes", "字节越界");
            if (!IsSha256(sha256)) Fail(path + ".sha256", "必须是大写 SHA-256");
            if (!string.Equals(url, DownloadUrl(sha256), StringComparison.Ordinal)) Fail(path + ".url", "URL 不符合内容寻址白名单");
            return new FontUpdateComponentSnapshot(id, locale, version, bytes, sha256, url, source);
        }

        private static void Fail(string path, string message) { throw new InvalidDataException(path + "：" + message); }
    }

    internal static class FontUpdateOrdinalPolicy
    {
        /// <summary>
        /// Ordinals are YYYYMMDDCC. The floor is the date of the font client gate the embedded
        /// catalog is pinned to (profile ru291-2026-08-14), counter 00: no font descriptor can
        /// predate the client build its fonts are for. The ceiling is the last counter of
        /// 9999-12-31, as for the manager and voice descriptors.
        /// </summary>
        internal const long MinimumOrdinal = 2026081400L;
        internal const long MaximumOrdinal = 9999123199L;

        internal static void Validate(long ordinal, string path)
        {
            if (ordinal < MinimumOrdinal || ordinal > MaximumOrdinal) Fail(path, "序号越界");
        }

        /// <summary>
        /// Dividing by 100 drops the two-digit counter; the remaining eight digits must equal the
        /// UTC date of issuedAtUtc as Year*10000+Month*100+Day. For example 2026121801 agrees with
        /// 2026-12-18T09:49:21Z.
        /// </summary>
        internal static void RequireDateAgreement(long ordinal, DateTimeOffset issuedAtUtc, string path)
        {
            DateTimeOffset issued = issuedAtUtc.ToUniversalTime();
            long issuedDate = checked(issued.Year * 10000L + issued.Month * 100L + issued.Day);
            if (ordinal / 100L != issuedDate) Fail(path, "前 8 位必须等于 issuedAtUtc 的 UTC 日期");
        }

        private static void Fail(string path, string message) { throw new InvalidDataException(path + "：" + message); }
    }
}
