/*
 * Checks a signed voice manifest and keeps the newest one accepted. Verify reads the JSON envelope
 * and checks its key id and algorithm, then checks the RSA signature over the raw payload bytes.
 * Only after that does it parse the payload and check every field, file entry and retired entry,
 * before building a VoiceManifestV2 with path lookups that ignore case. Every rejection raised
 * here goes through Fail as InvalidDataException, which VoiceManifestSource catches so that a bad
 * manifest leaves the previous one in place. Each accepted ordinal becomes the floor for the next
 * check, so the accepted manifest never moves backwards.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Bribetro.LostArkManager.Catalog;

namespace Bribetro.LostArkManager.VoiceInstall {
  /// <summary>
  /// One file the manifest installs. Verify ensures a checked relative path, a size from 1 to
  /// 4294967296 bytes, an uppercase SHA-256, and a URL that embeds that same hash.
  /// </summary>
  internal sealed class VoiceManifestFileV2 {
    internal string RelativePath;
    internal long Bytes;
    internal string Sha256;
    internal string Url;
  }

  /// <summary>
  /// A path to be removed or reverted. WrittenSha256 is an uppercase hash and Action is either
  /// RestoreOriginal or Delete.
  /// </summary>
  internal sealed class VoiceRetiredFileV2 {
    internal string RelativePath;
    internal string WrittenSha256;
    internal VoiceRetireAction Action;
  }

  internal sealed class VoiceManifestV2 {
    /// <summary>
    /// Verify rejects any payload whose root field is not exactly this string.
    /// </summary>
    internal const string RootConstant = "EFGame\\ReleasePC\\WwiseAudioPackage\\Russian";
    /// <summary>
    /// Used only by IsStale; Verify does not check staleness.
    /// </summary>
    internal static readonly TimeSpan StaleAfter = TimeSpan.FromDays(365);
    internal readonly long Ordinal;
    internal readonly DateTimeOffset IssuedAtUtc;
    internal readonly string Version;
    internal readonly string PayloadSha256;
    internal readonly List<VoiceManifestFileV2> Files;
    internal readonly List<VoiceRetiredFileV2> RetiredFiles;
    /// <summary>
    /// Both maps use OrdinalIgnoreCase, so lookups ignore the letter case of paths.
    /// </summary>
    private readonly Dictionary<string, VoiceManifestFileV2> byPath;
    private readonly Dictionary<string, VoiceRetiredFileV2> retiredByPath;

    internal VoiceManifestV2(
        long ordinal, DateTimeOffset issuedAtUtc, string version, string payloadSha256,
        List<VoiceManifestFileV2> files, List<VoiceRetiredFileV2> retiredFiles) {
      Ordinal = ordinal;
      IssuedAtUtc = issuedAtUtc;
      Version = version;
      PayloadSha256 = payloadSha256;
      Files = files;
      RetiredFiles = retiredFiles;
      byPath = new Dictionary<string, VoiceManifestFileV2>(StringComparer.OrdinalIgnoreCase);
      // Dictionary.Add throws ArgumentException on a key already present, so two entries differing
      // only in case cannot be built into one manifest.
      for (int i = 0; i < files.Count; i++) {
        byPath.Add(files[i].RelativePath, files[i]);
      }
      retiredByPath = new Dictionary<string, VoiceRetiredFileV2>(StringComparer.OrdinalIgnoreCase);
      for (int i = 0; i < retiredFiles.Count; i++) {
        retiredByPath.Add(retiredFiles[i].RelativePath, retiredFiles[i]);
      }
    }

    internal int FileCount {
      get { return Files.Count; }
    }

    /// <summary>
    /// Checked arithmetic makes an overflowing total throw OverflowException instead of wrapping.
    /// After Verify, at most 4096 files of at most 4294967296 bytes each keep the sum far below
    /// long.MaxValue.
    /// </summary>
    internal long TotalBytes {
      get {
        long total = 0L;
        for (int i = 0; i < Files.Count; i++) {
          total = checked(total + Files[i].Bytes);
        }
        return total;
      }
    }

    internal VoiceManifestFileV2 Find(string relativePath) {
      VoiceManifestFileV2 result;
      // A null path is looked up as the empty string, so it yields null instead of throwing from
      // the dictionary.
      return byPath.TryGetValue(relativePath ?? string.Empty, out result) ? result : null;
    }

    internal VoiceRetiredFileV2 FindRetired(string relativePath) {
      VoiceRetiredFileV2 result;
      return retiredByPath.TryGetValue(relativePath ?? string.Empty, out result) ? result : null;
    }

    internal bool IsStale(DateTimeOffset nowUtc) {
      // The comparison is strict, so a manifest exactly 365 days old is not yet stale.
      return nowUtc.ToUniversalTime() - IssuedAtUtc > StaleAfter;
    }
  }

  /// <summary>
  /// Holds the modulus and exponent bytes that are handed to RSAParameters. The modulus must be
  /// exactly 384 bytes (3072 bits) and the exponent 1 to 8 bytes. The arrays are kept as passed in.
  /// </summary>
  internal sealed class VoiceManifestRsaPublicKey {
    internal readonly string KeyId;
    internal readonly byte[] Modulus;
    internal readonly byte[] Exponent;

    internal VoiceManifestRsaPublicKey(string keyId, byte[] modulus, byte[] exponent) {
      if (string.IsNullOrEmpty(keyId)) {
        throw new ArgumentException("keyId", "keyId");
      }
      if (modulus == null || modulus.Length != 384) {
        throw new ArgumentException("RSA-3072 模数必须是 384 字节", "modulus");
      }
      if (exponent == null || exponent.Length == 0 || exponent.Length > 8) {
        throw new ArgumentException("RSA 指数长度无效", "exponent");
      }
      KeyId = keyId;
      Modulus = modulus;
      Exponent = exponent;
    }
  }

  internal static class SignedVoiceManifestV2Verifier {
    /// <summary>
    /// Base64 grows data by 4/3, so a 1 MiB payload needs about 1.33 MiB of text, which fits within
    /// the 2 MiB envelope alongside the other fields.
    /// </summary>
    internal const int MaximumEnvelopeBytes = 2 * 1024 * 1024;
    internal const int MaximumPayloadBytes = 1024 * 1024;
    internal static readonly TimeSpan MaximumFutureClockSkew = TimeSpan.FromMinutes(10);
    internal const string Algorithm = "RSASSA-PKCS1-v1_5-SHA256";
    internal const long MinimumOrdinal = 2026081600L;
    internal const long MaximumOrdinal = 9999123199L;
    internal const int MaximumFiles = 4096;
    private static readonly System.Text.RegularExpressions.Regex TimestampPattern =
        new System.Text.RegularExpressions.Regex(
            @"\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}Z\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly System.Text.RegularExpressions.Regex VersionPattern =
        new System.Text.RegularExpressions.Regex(
            @"\A[A-Za-z0-9][A-Za-z0-9._-]{0,63}\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly System.Text.RegularExpressions.Regex Sha256Pattern =
        new System.Text.RegularExpressions.Regex(
            @"\A[A-F0-9]{64}\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Group 1 captures the 64-character hash in the URL path, which Verify compares with the
    /// entry's declared sha256.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex UrlPattern =
        new System.Text.RegularExpressions.Regex(
            @"\Ahttps://download\.voice-archive\.example/lostark-manager/voice/v2/([A-F0-9]{64})/[A-Za-z0-9._-]{1,128}\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Fields are checked in this order so that nothing inside the payload is parsed before the
    /// signature over its exact bytes has passed. An ordinal equal to minimumAcceptedOrdinal still
    /// passes, so the same manifest can be accepted again.
    /// </summary>
    internal static VoiceManifestV2 Verify(
        byte[] envelopeBytes, VoiceManifestRsaPublicKey publicKey, DateTimeOffset nowUtc,
        long minimumAcceptedOrdinal) {
      if (publicKey == null) {
        throw new System.IO.InvalidDataException("语音清单签名信任锚未配置");
      }
      if (minimumAcceptedOrdinal < 0L) {
        throw new ArgumentOutOfRangeException("minimumAcceptedOrdinal");
      }
      Dictionary<string, object> envelope = AsObject(
          StrictJsonParser.ParseUtf8(envelopeBytes, MaximumEnvelopeBytes), "$envelope");
      CheckKeys(envelope, "$envelope",
          "schemaVersion", "keyId", "algorithm", "payload", "signature");
      if (Integer(envelope, "schemaVersion", "$envelope") != 2) {
        Fail("$envelope.schemaVersion", "必须为 2");
      }
      RequireExact(StringValue(envelope, "keyId", "$envelope"), publicKey.KeyId, "$envelope.keyId");
      RequireExact(StringValue(envelope, "algorithm", "$envelope"), Algorithm, "$envelope.algorithm");
      byte[] payloadBytes = DecodeCanonicalBase64(
          StringValue(envelope, "payload", "$envelope"), MaximumPayloadBytes, "$envelope.payload");
      byte[] signature = DecodeCanonicalBase64(
          StringValue(envelope, "signature", "$envelope"), 384, "$envelope.signature");
      if (signature.Length != 384) {
        Fail("$envelope.signature", "RSA-3072 签名必须为 384 字节");
      }
      VerifySignature(payloadBytes, signature, publicKey);

      Dictionary<string, object> payload = AsObject(
          StrictJsonParser.ParseUtf8(payloadBytes, MaximumPayloadBytes), "$payload");
      CheckKeys(payload, "$payload",
          "schemaVersion", "ordinal", "issuedAtUtc", "version", "root", "files", "retiredFiles");
      if (Integer(payload, "schemaVersion", "$payload") != 2) {
        Fail("$payload.schemaVersion", "必须为 2");
      }
      long ordinal = PositiveLong(payload, "ordinal", "$payload");
      if (ordinal < MinimumOrdinal || ordinal > MaximumOrdinal) {
        Fail("$payload.ordinal", "序号越界");
      }
      // The fixed range check comes first; this floor check then rejects anything older than the
      // ordinal last accepted on this machine.
      if (ordinal < minimumAcceptedOrdinal) {
        Fail("$payload.ordinal", "低于本机已接受的签名序号");
      }
      DateTimeOffset issuedAt = Timestamp(StringValue(payload, "issuedAtUtc", "$payload"), "$payload.issuedAtUtc");
      // Issue time may be up to ten minutes ahead of the local clock; any time in the past passes
      // here.
      if (issuedAt > nowUtc.ToUniversalTime().Add(MaximumFutureClockSkew)) {
        Fail("$payload.issuedAtUtc", "超出允许的未来时钟偏差");
      }
      RequireOrdinalDateAgreement(ordinal, issuedAt, "$payload.ordinal");
      string version = StringValue(payload, "version", "$payload");
      if (!VersionPattern.IsMatch(version)) {
        Fail("$payload.version", "发布标识格式无效");
      }
      RequireExact(StringValue(payload, "root", "$payload"), VoiceManifestV2.RootConstant, "$payload.root");
      // Indexing payload directly cannot miss a key, because CheckKeys has already required every
      // key.
      List<object> rawFiles = AsArray(payload["files"], "$payload.files");
      if (rawFiles.Count < 1 || rawFiles.Count > MaximumFiles) {
        Fail("$payload.files", "文件数量越界");
      }
      List<VoiceManifestFileV2> files = new List<VoiceManifestFileV2>(rawFiles.Count);
      List<string> currentPaths = new List<string>(rawFiles.Count);
      for (int i = 0; i < rawFiles.Count; i++) {
        string path = "$payload.files[" + i.ToString(
            System.Globalization.CultureInfo.InvariantCulture) + "]";
        Dictionary<string, object> rawFile = AsObject(rawFiles[i], path);
        CheckKeys(rawFile, path, "path", "bytes", "sha256", "url");
        VoiceManifestFileV2 file = new VoiceManifestFileV2();
        file.RelativePath = VoiceRelativePathRules.Validate(
            StringValue(rawFile, "path", path), path + ".path");
        file.Bytes = PositiveLong(rawFile, "bytes", path);
        // 4294967296 is 2^32 bytes, 4 GiB, per file.
        if (file.Bytes > 4294967296L) {
          Fail(path + ".bytes", "单文件字节越界");
        }
        file.Sha256 = StringValue(rawFile, "sha256", path);
        if (!Sha256Pattern.IsMatch(file.Sha256)) {
          Fail(path + ".sha256", "必须是大写 SHA-256");
        }
        file.Url = StringValue(rawFile, "url", path);
        System.Text.RegularExpressions.Match match = UrlPattern.Match(file.Url);
        if (!match.Success) {
          Fail(path + ".url", "URL 不符合内容寻址白名单");
        }
        // UrlPattern only matches uppercase hex and Sha256Pattern forces uppercase, so an ordinal
        // comparison is enough to bind the URL to the hash.
        if (!string.Equals(match.Groups[1].Value, file.Sha256, StringComparison.Ordinal)) {
          Fail(path + ".url", "URL 内嵌的 SHA-256 与声明值不一致");
        }
        files.Add(file);
        currentPaths.Add(file.RelativePath);
      }
      List<object> rawRetired = AsArray(payload["retiredFiles"], "$payload.retiredFiles");
      if (rawRetired.Count > MaximumFiles) {
        Fail("$payload.retiredFiles", "退役数量越界");
      }
      List<VoiceRetiredFileV2> retired = new List<VoiceRetiredFileV2>(rawRetired.Count);
      List<string> retiredPaths = new List<string>(rawRetired.Count);
      for (int i = 0; i < rawRetired.Count; i++) {
        string path = "$payload.retiredFiles[" + i.ToString(
            System.Globalization.CultureInfo.InvariantCulture) + "]";
        Dictionary<string, object> rawFile = AsObject(rawRetired[i], path);
        CheckKeys(rawFile, path, "path", "writtenSha256", "action");
        VoiceRetiredFileV2 entry = new VoiceRetiredFileV2();
        entry.RelativePath = VoiceRelativePathRules.Validate(
            StringValue(rawFile, "path", path), path + ".path");
        entry.WrittenSha256 = StringValue(rawFile, "writtenSha256", path);
        if (!Sha256Pattern.IsMatch(entry.WrittenSha256)) {
          Fail(path + ".writtenSha256", "必须是大写 SHA-256");
        }
        string action = StringValue(rawFile, "action", path);
        // Action names match exactly and case-sensitively; any other string fails.
        if (string.Equals(action, "restore-original", StringComparison.Ordinal)) {
          entry.Action = VoiceRetireAction.RestoreOriginal;
        } else if (string.Equals(action, "delete", StringComparison.Ordinal)) {
          entry.Action = VoiceRetireAction.Delete;
        } else {
          Fail(path + ".action", "未知的退役动作");
        }
        retired.Add(entry);
        retiredPaths.Add(entry.RelativePath);
      }
      // The current and retired path lists are passed to ValidateSets together, only after every
      // entry has been parsed.
      VoiceRelativePathRules.ValidateSets(currentPaths, retiredPaths);
      return new VoiceManifestV2(
          ordinal, issuedAt, version, Sha256Hex(payloadBytes), files, retired);
    }

    // 前 8 位必须等于 UTC 发布日。
    private static void RequireOrdinalDateAgreement(long ordinal, DateTimeOffset issued, string path) {
      // Dividing by 100 drops the last two digits, which act as a sequence of 00 to 99 within one
      // UTC day. The remaining eight digits must equal Year*10000+Month*100+Day. Timestamp returns
      // offset zero, so these date parts are UTC.
      long prefix = ordinal / 100L;
      long datePrefix = checked(issued.Year * 10000L + issued.Month * 100L + issued.Day);
      if (prefix != datePrefix) {
        Fail(path, "前 8 位必须等于 issuedAtUtc 的 UTC 日期");
      }
    }

    /// <summary>
    /// Hashes the payload with SHA-256 and checks a PKCS#1 v1.5 signature over that hash. Both a
    /// failed check and a CryptographicException from import or verification surface as
    /// InvalidDataException.
    /// </summary>
    private static void VerifySignature(
        byte[] payload, byte[] signature, VoiceManifestRsaPublicKey publicKey) {
      byte[] hash;
      using (SHA256 sha = SHA256.Create()) {
        hash = sha.ComputeHash(payload);
      }
      System.Security.Cryptography.CspParameters cspParameters =
          new System.Security.Cryptography.CspParameters(24);
      cspParameters.Flags = System.Security.Cryptography.CspProviderFlags.NoPrompt;
      using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cspParameters)) {
        // The public key is only imported for this check and is not kept in a key container.
        rsa.PersistKeyInCsp = false;
        RSAParameters parameters = default(RSAParameters);
        parameters.Modulus = publicKey.Modulus;
        parameters.Exponent = publicKey.Exponent;
        try {
          rsa.ImportParameters(parameters);
          string oid = System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256");
          // An empty OID is treated as a failed signature instead of being passed to VerifyHash.
          if (string.IsNullOrEmpty(oid) || !rsa.VerifyHash(hash, oid, signature)) {
            Fail("$envelope.signature", "签名验证失败");
          }
        } catch (System.Security.Cryptography.CryptographicException exception) {
          throw new System.IO.InvalidDataException("$envelope.signature：签名验证失败", exception);
        }
      }
    }

    /// <summary>
    /// Uses "X2", so each byte becomes two uppercase hex characters, 64 in all, the same form
    /// Sha256Pattern requires.
    /// </summary>
    internal static string Sha256Hex(byte[] value) {
      byte[] digest;
      using (SHA256 sha = SHA256.Create()) {
        digest = sha.ComputeHash(value);
      }
      System.Text.StringBuilder builder = new System.Text.StringBuilder(64);
      for (int i = 0; i < digest.Length; i++) {
        builder.Append(digest[i].ToString(
            "X2", System.Globalization.CultureInfo.InvariantCulture));
      }
      return builder.ToString();
    }

    /// <summary>
    /// Text is checked before decoding. Its length must be a multiple of 4 and at most
    /// (maximumBytes+2)/3*4 characters; for 384 bytes that is 386/3 = 128 groups, or 512
    /// characters. Only the standard alphabet, '+', '/' and '=' are allowed.
    /// </summary>
    private static byte[] DecodeCanonicalBase64(string value, int maximumBytes, string path) {
      if (string.IsNullOrEmpty(value) || value.Length % 4 != 0 ||
          value.Length > ((maximumBytes + 2) / 3 * 4)) {
        Fail(path, "base64 长度无效");
      }
      int paddingStart = -1;
      for (int i = 0; i < value.Length; i++) {
        char ch = value[i];
        bool ordinary = (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') ||
            (ch >= '0' && ch <= '9') || ch == '+' || ch == '/';
        if (ordinary) {
          if (paddingStart >= 0) {
            Fail(path, "base64 padding 后不得有数据");
          }
          continue;
        }
        if (ch == '=') {
          if (paddingStart < 0) {
            paddingStart = i;
          }
          // Padding must start within two characters of the end. Because an ordinary character
          // after padding also fails, only "=" or "==" at the very end passes.
          if (value.Length - paddingStart > 2) {
            Fail(path, "base64 padding 无效");
          }
          continue;
        }
        Fail(path, "base64 包含非法字符");
      }
      byte[] decoded;
      try {
        decoded = Convert.FromBase64String(value);
      } catch (FormatException exception) {
        throw new System.IO.InvalidDataException(path + "：base64 无效", exception);
      }
      // Encoding the result again and comparing means only the exact text Convert.ToBase64String
      // would produce is accepted. An empty result or one over the limit also fails.
      if (decoded.Length == 0 || decoded.Length > maximumBytes ||
          !string.Equals(Convert.ToBase64String(decoded), value, StringComparison.Ordinal)) {
        Fail(path, "base64 必须为规范编码且大小在限制内");
      }
      return decoded;
    }

    private static Dictionary<string, object> AsObject(object value, string path) {
      Dictionary<string, object> result = value as Dictionary<string, object>;
      if (result == null) {
        Fail(path, "必须是对象");
      }
      return result;
    }

    private static List<object> AsArray(object value, string path) {
      List<object> result = value as List<object>;
      if (result == null) {
        Fail(path, "必须是数组");
      }
      return result;
    }

    private static string StringValue(Dictionary<string, object> value, string key, string path) {
      string result = value[key] as string;
      if (result == null) {
        Fail(path + "." + key, "必须是字符串");
      }
      return result;
    }

    /// <summary>
    /// NumberStyles.None allows digits only, so signs, spaces and decimal points fail, and values
    /// outside int range fail TryParse.
    /// </summary>
    private static int Integer(Dictionary<string, object> value, string key, string path) {
      JsonNumber number = value[key] as JsonNumber;
      int result = 0;
      if (number == null || !number.IsInteger ||
          !int.TryParse(number.Raw, System.Globalization.NumberStyles.None,
              System.Globalization.CultureInfo.InvariantCulture, out result)) {
        Fail(path + "." + key, "必须是 32 位整数");
      }
      return result;
    }

    /// <summary>
    /// Same digit-only parsing, with zero also rejected, so the result is at least 1.
    /// </summary>
    private static long PositiveLong(Dictionary<string, object> value, string key, string path) {
      JsonNumber number = value[key] as JsonNumber;
      long result = 0L;
      if (number == null || !number.IsInteger ||
          !long.TryParse(number.Raw, System.Globalization.NumberStyles.None,
              System.Globalization.CultureInfo.InvariantCulture, out result) || result <= 0L) {
        Fail(path + "." + key, "必须是正 64 位整数");
      }
      return result;
    }

    /// <summary>
    /// The regex fixes the exact shape, including the trailing Z, and TryParseExact then rejects
    /// impossible values such as month 13.
    /// </summary>
    private static DateTimeOffset Timestamp(string value, string path) {
      if (value == null || !TimestampPattern.IsMatch(value)) {
        Fail(path, "必须是秒精度 UTC 时间");
      }
      DateTime parsed;
      if (!DateTime.TryParseExact(
              value, "yyyy-MM-dd'T'HH:mm:ss'Z'",
              System.Globalization.CultureInfo.InvariantCulture,
              System.Globalization.DateTimeStyles.AdjustToUniversal |
                  System.Globalization.DateTimeStyles.AssumeUniversal,
              out parsed)) {
        Fail(path, "UTC 时间无效");
      }
      return new DateTimeOffset(parsed, TimeSpan.Zero);
    }

    /// <summary>
    /// A missing required key and any extra key both fail. Key names compare ordinally, so they are
    /// case-sensitive.
    /// </summary>
    private static void CheckKeys(Dictionary<string, object> value, string path, params string[] required) {
      HashSet<string> allowed = new HashSet<string>(required, StringComparer.Ordinal);
      for (int i = 0; i < required.Length; i++) {
        if (!value.ContainsKey(required[i])) {
          Fail(path, "缺少键 " + required[i]);
        }
      }
      foreach (string key in value.Keys) {
        if (!allowed.Contains(key)) {
          Fail(path, "包含未知键 " + key);
        }
      }
    }

    private static void RequireExact(string value, string expected, string path) {
      if (!string.Equals(value, expected, StringComparison.Ordinal)) {
        Fail(path, "与固定值不匹配");
      }
    }

    /// <summary>
    /// Prefixes the JSON path of the bad field. InvalidDataException is the one type
    /// VoiceManifestSource catches.
    /// </summary>
    private static void Fail(string path, string message) {
      throw new System.IO.InvalidDataException(path + "：" + message);
    }
  }

  // 永不回退的 manifest 来源。验证失败时保留上一份有效清单。
  internal sealed class VoiceManifestSource {
    /// <summary>
    /// Stays null until the first manifest is accepted.
    /// </summary>
    internal VoiceManifestV2 Current;
    internal string LastRejection;
    internal int AcceptedCount;
    internal int RejectedCount;

    internal bool Accept(byte[] envelopeBytes, VoiceManifestRsaPublicKey publicKey, DateTimeOffset nowUtc) {
      // With no manifest yet the floor is 0, so only the fixed ordinal range limits the first one.
      // After that, a lower ordinal is rejected and an equal one is accepted again.
      long floor = Current == null ? 0L : Current.Ordinal;
      try {
        VoiceManifestV2 manifest = SignedVoiceManifestV2Verifier.Verify(
            envelopeBytes, publicKey, nowUtc, floor);
        Current = manifest;
        LastRejection = null;
        // Checked increments throw OverflowException instead of wrapping.
        AcceptedCount = checked(AcceptedCount + 1);
        return true;
      } catch (System.IO.InvalidDataException exception) {
        // Current is left unchanged on rejection. Only InvalidDataException is caught here; other
        // exception types leave Accept without touching the counters.
        LastRejection = exception.Message;
        RejectedCount = checked(RejectedCount + 1);
        return false;
      }
    }
  }

}
