/*
 * Reads the embedded install catalog v3 (resource Bribetro.ReadOnly.FontCatalog, the file
 * FontCatalog.v3.json beside this one). The bytes must hash to the pinned SHA-256 before they are
 * parsed, and the parse is strict: every key is required, no other key is allowed. A catalog object
 * counts as pinned only when it was built here from those bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;

namespace Bribetro.LostArkManager.Catalog
{
    internal static class CatalogV3Loader
    {
        internal const string ResourceName = "Bribetro.ReadOnly.FontCatalog";
        /// <summary>Uppercase SHA-256 of the catalog that ships; it changes with the file.</summary>
        internal const string PinnedSha256 = "E127C9026455613D482D54AD966942820B74EB0CE0542EFB2701B34454FA7724";
        private const int MaximumBytes = 65536;
        /// <summary>The catalogs this loader built, so a copy or a hand-made object never passes.</summary>
        private static readonly ConditionalWeakTable<InstallCatalogV3, object> Issued = new ConditionalWeakTable<InstallCatalogV3, object>();

        internal static InstallCatalogV3 ValidatePinnedEmbedded(byte[] catalogBytes)
        {
            // A null array and an empty array fail the same way, before any hashing.
            if (catalogBytes == null || catalogBytes.Length == 0) throw new InvalidDataException("内置 catalog 缺失");
            // The hash is taken over the raw bytes before parsing, so the parser only ever sees
            // bytes that already match the pin.
            string sha = Bribetro.LostArkManager.Update.SignedManagerManifestV1Verifier.Sha256Hex(catalogBytes);
            // The comparison is ordinal, so the computed hex must match the pinned string
            // character for character, case included.
            if (!string.Equals(sha, PinnedSha256, StringComparison.Ordinal)) throw new InvalidDataException("内置 catalog 与固定 SHA-256 不一致");
            // "$" is the root of the JSON-path prefixes used in every error message, for example
            // "$.fontClientGate.region".
            Dictionary<string, object> root = Object(StrictJsonParser.ParseUtf8(catalogBytes, MaximumBytes), "$");
            // Runs before any value is read, so a missing or unknown top-level key is reported
            // ahead of any type error.
            Keys(root, "$", "schemaVersion", "catalogId", "revision", "catalogTrustMode", "executionPolicy", "networkAccessAllowed",
                "gameWritesAllowed", "gameWriteScope", "remoteCatalogUpdatesAllowed", "authenticodeRequiredForInstall",
                "authenticodeStatus", "unsignedInstallNotice", "fontClientGate", "components");
            // Long already rejects zero and negatives, so this line only catches positive values
            // other than 3.
            if (Long(root, "schemaVersion", "$") != 3) throw new InvalidDataException("$.schemaVersion：必须为 3");
            // The checked cast makes a revision above int.MaxValue, such as 3000000000, throw
            // OverflowException rather than InvalidDataException.
            var catalog = new InstallCatalogV3
            {
                CatalogId = Text(root, "catalogId", "$"),
                Revision = checked((int)Long(root, "revision", "$")),
                CatalogTrustMode = Text(root, "catalogTrustMode", "$"),
                ExecutionPolicy = Text(root, "executionPolicy", "$"),
                NetworkAccessAllowed = Flag(root, "networkAccessAllowed", "$"),
                GameWritesAllowed = Flag(root, "gameWritesAllowed", "$"),
                GameWriteScope = Text(root, "gameWriteScope", "$"),
                RemoteCatalogUpdatesAllowed = Flag(root, "remoteCatalogUpdatesAllowed", "$"),
                AuthenticodeRequiredForInstall = Flag(root, "authenticodeRequiredForInstall", "$"),
                AuthenticodeStatus = Text(root, "authenticodeStatus", "$"),
                UnsignedInstallNotice = Text(root, "unsignedInstallNotice", "$"),
                SourceSha256 = sha
            };
            // Indexing cannot miss here, because Keys has already confirmed the key exists.
            Dictionary<string, object> gate = Object(root["fontClientGate"], "$.fontClientGate");
            Keys(gate, "$.fontClientGate", "profileId", "region", "requiredForFontInstall", "verificationState", "voiceRuntimeCompatibilityClaimed", "fingerprints");
            catalog.FontClientGate = new InstallClientGateV3
            {
                ProfileId = Text(gate, "profileId", "$.fontClientGate"),
                Region = Text(gate, "region", "$.fontClientGate"),
                RequiredForFontInstall = Flag(gate, "requiredForFontInstall", "$.fontClientGate"),
                VerificationState = Text(gate, "verificationState", "$.fontClientGate"),
                VoiceRuntimeCompatibilityClaimed = Flag(gate, "voiceRuntimeCompatibilityClaimed", "$.fontClientGate")
            };
            // Each entry must pass the SHA-256 check, but duplicates are not removed and an empty
            // array is accepted here.
            foreach (object fingerprint in Array(gate["fingerprints"], "$.fontClientGate.fingerprints"))
                catalog.FontClientGate.Fingerprints.Add(Sha256(fingerprint, "$.fontClientGate.fingerprints"));
            // Ids are compared ordinally, so "Font" and "font" count as different ids.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            List<object> components = Array(root["components"], "$.components");
            for (int i = 0; i < components.Count; i++)
            {
                // For example, the third entry gets the path "$.components[2]", which prefixes all
                // of its messages.
                string path = "$.components[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                InstallComponentV3 component = Component(Object(components[i], path), path);
                // A duplicate is reported at the later entry: if [0] and [2] share an id, the
                // error names "$.components[2].id".
                if (!seen.Add(component.Id)) throw new InvalidDataException(path + ".id：组件 id 重复");
                catalog.Components.Add(component);
            }
            // Registration happens only after every check has passed, so a catalog that failed
            // part-way never becomes issued. The table holds keys by reference and weakly, so it
            // does not keep a catalog alive.
            Issued.Add(catalog, null);
            return catalog;
        }

        /// <summary>Refuses any catalog object that this loader did not build from the pinned bytes.</summary>
        internal static void RequirePinnedForProduction(InstallCatalogV3 catalog)
        {
            object ignored;
            // All three conditions must hold: the object is non-null, it is the exact instance
            // this loader issued, and its recorded hash still equals the pin. If SourceSha256 is
            // changed after issue, the catalog is refused.
            if (catalog == null || !Issued.TryGetValue(catalog, out ignored) || !string.Equals(catalog.SourceSha256, PinnedSha256, StringComparison.Ordinal))
                throw new InvalidDataException("catalog 不是经固定 SHA-256 验证的内置资料");
        }

        private static InstallComponentV3 Component(Dictionary<string, object> value, string path)
        {
            // The two nested objects are key-checked before any field is read, so structural
            // errors surface first.
            Keys(value, path, "id", "type", "locale", "label", "version", "availability", "downloadEnabled", "installEnabled",
                "installGateId", "targetKey", "adapter", "archiveFormat", "contentIdentity", "delivery");
            Dictionary<string, object> content = Object(value["contentIdentity"], path + ".contentIdentity");
            Keys(content, path + ".contentIdentity", "kind", "sha256", "bytes");
            Dictionary<string, object> delivery = Object(value["delivery"], path + ".delivery");
            Keys(delivery, path + ".delivery", "url", "fileName", "sha256", "bytes");
            Uri url;
            if (!Uri.TryCreate(Text(delivery, "url", path + ".delivery"), UriKind.Absolute, out url) || url.Scheme != Uri.UriSchemeHttps)
                throw new InvalidDataException(path + ".delivery.url：必须是 HTTPS 绝对地址");
            // The URL is parsed once above and that same Uri object is stored, so the string is
            // not re-read.
            return new InstallComponentV3
            {
                Id = Text(value, "id", path),
                Type = Text(value, "type", path),
                Locale = Text(value, "locale", path),
                Label = Text(value, "label", path),
                Version = Text(value, "version", path),
                Availability = Text(value, "availability", path),
                DownloadEnabled = Flag(value, "downloadEnabled", path),
                InstallEnabled = Flag(value, "installEnabled", path),
                InstallGateId = Text(value, "installGateId", path),
                TargetKey = Text(value, "targetKey", path),
                Adapter = Text(value, "adapter", path),
                ArchiveFormat = Text(value, "archiveFormat", path),
                ContentIdentityKind = Text(content, "kind", path + ".contentIdentity"),
                ContentSha256 = Sha256(content["sha256"], path + ".contentIdentity.sha256"),
                ContentBytes = Long(content, "bytes", path + ".contentIdentity"),
                DeliveryUrl = url,
                DeliveryFileName = Text(delivery, "fileName", path + ".delivery"),
                DownloadSha256 = Sha256(delivery["sha256"], path + ".delivery.sha256"),
                DownloadBytes = Long(delivery, "bytes", path + ".delivery")
            };
        }

        private static Dictionary<string, object> Object(object value, string path)
        {
            // The `as` cast turns a JSON null or any other kind of value into the same "must be an
            // object" error.
            var result = value as Dictionary<string, object>;
            if (result == null) throw new InvalidDataException(path + "：必须是对象");
            return result;
        }

        private static List<object> Array(object value, string path)
        {
            // A JSON null and any value other than a parsed list both fail here.
            var result = value as List<object>;
            if (result == null) throw new InvalidDataException(path + "：必须是数组");
            return result;
        }

        /// <summary>
        /// The required list also serves as the allowed list, so each object must have exactly
        /// these keys. A missing key is reported before an unknown one.
        /// </summary>
        private static void Keys(Dictionary<string, object> value, string path, params string[] required)
        {
            var allowed = new HashSet<string>(required, StringComparer.Ordinal);
            foreach (string key in required) if (!value.ContainsKey(key)) throw new InvalidDataException(path + "：缺少键 " + key);
            foreach (string key in value.Keys) if (!allowed.Contains(key)) throw new InvalidDataException(path + "：包含未知键 " + key);
        }

        private static string Text(Dictionary<string, object> value, string key, string path)
        {
            // A number, bool, null or "" all produce the same "non-empty string" error.
            string result = value[key] as string;
            if (string.IsNullOrEmpty(result)) throw new InvalidDataException(path + "." + key + "：必须是非空字符串");
            return result;
        }

        private static bool Flag(Dictionary<string, object> value, string key, string path)
        {
            // Only a real boolean passes; a string "true" or the number 1 is rejected.
            if (!(value[key] is bool)) throw new InvalidDataException(path + "." + key + "：必须是布尔值");
            return (bool)value[key];
        }

        private static long Long(Dictionary<string, object> value, string key, string path)
        {
            JsonNumber number = value[key] as JsonNumber;
            long result;
            // The value must be an integer literal that parses with NumberStyles.None, which
            // allows no sign, spaces or decimal point, and must be greater than zero. For example,
            // "42" gives 42, while "0" and "-5" fail, and 9223372036854775808 overflows TryParse
            // and fails the same way.
            if (number == null || !number.IsInteger || !long.TryParse(number.Raw, NumberStyles.None, CultureInfo.InvariantCulture, out result) || result <= 0)
                throw new InvalidDataException(path + "." + key + "：必须是正整数");
            return result;
        }

        private static string Sha256(object value, string path)
        {
            string text = value as string;
            // The decision rests entirely on FontUpdateIdentityPolicy.IsSha256. A non-string value
            // reaches it as null.
            if (!Bribetro.LostArkManager.FontUpdate.FontUpdateIdentityPolicy.IsSha256(text)) throw new InvalidDataException(path + "：必须是大写 SHA-256");
            // The accepted text is returned unchanged, with no case conversion.
            return text;
        }
    }
}
