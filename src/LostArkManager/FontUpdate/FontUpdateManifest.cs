/*
 * Holds what a verified font update descriptor yields: the RSA-3072 public key it is checked
 * against, the manifest itself (ordinal, issue time, payload identity, one component per
 * language and the history of published font hashes) and the per-language component snapshot.
 */
using System;
using System.Collections.Generic;

namespace Bribetro.LostArkManager.FontUpdate
{
    internal sealed class FontUpdateRsaPublicKey
    {
        internal readonly string KeyId;
        internal readonly byte[] Modulus;
        internal readonly byte[] Exponent;

        internal FontUpdateRsaPublicKey(string keyId, byte[] modulus, byte[] exponent)
        {
            if (string.IsNullOrEmpty(keyId)) throw new ArgumentException("keyId", "keyId");
            // Only RSA-3072 keys are accepted, so the modulus must be exactly 384 bytes. The
            // exponent must be between 1 and 8 bytes long.
            if (modulus == null || modulus.Length != 384) throw new ArgumentException("RSA-3072 模数必须是 384 字节", "modulus");
            if (exponent == null || exponent.Length == 0 || exponent.Length > 8) throw new ArgumentException("RSA 指数长度无效", "exponent");
            KeyId = keyId; Modulus = modulus; Exponent = exponent;
        }
    }

    /// <summary>
    /// Built only by SignedFontUpdateManifestVerifier after every check has passed. Components is
    /// keyed by component id (font-zh-cn, font-zh-tw) with ordinal comparison; History lists the
    /// uppercase SHA-256 of every published font, the current ones included. PayloadSha256 is the
    /// uppercase SHA-256 of the signed payload bytes, the manifest's identity.
    /// </summary>
    internal sealed class FontUpdateManifest
    {
        internal readonly long Ordinal;
        internal readonly DateTimeOffset IssuedAtUtc;
        internal readonly string PayloadSha256;
        internal readonly Dictionary<string, FontUpdateComponentSnapshot> Components;
        internal readonly string[] History;

        internal FontUpdateManifest(long ordinal, DateTimeOffset issuedAtUtc, string payloadSha256,
            Dictionary<string, FontUpdateComponentSnapshot> components, string[] history)
        {
            Ordinal = ordinal;
            IssuedAtUtc = issuedAtUtc;
            PayloadSha256 = payloadSha256;
            Components = components;
            History = history;
        }
    }

    /// <summary>
    /// One font component as FontUpdateIdentityPolicy.ValidateComponent accepted it. Bytes and
    /// Sha256 are the identity of the raw font.lpk at Url; Source says whether it came from the
    /// embedded catalog or a signed remote descriptor.
    /// </summary>
    internal sealed class FontUpdateComponentSnapshot
    {
        internal readonly string Id;
        internal readonly string Locale;
        internal readonly string Version;
        internal readonly long Bytes;
        internal readonly string Sha256;
        internal readonly string Url;
        internal readonly FontUpdateSourceKind Source;

        internal FontUpdateComponentSnapshot(string id, string locale, string version, long bytes, string sha256,
            string url, FontUpdateSourceKind source)
        {
            Id = id;
            Locale = locale;
            Version = version;
            Bytes = bytes;
            Sha256 = sha256;
            Url = url;
            Source = source;
        }
    }
}
