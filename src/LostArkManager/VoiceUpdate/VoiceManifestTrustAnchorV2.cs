/*
 * Pins the RSA public key that verifies voice update manifests, together with the one stable
 * manifest endpoint. CreatePublicKey decodes the embedded modulus and exponent and returns a key
 * only if the SHA-256 of the modulus bytes followed by the exponent bytes equals the pinned
 * fingerprint. ValidateStableManifestUrl passes the pinned URL and host to the shared checker.
 * VoiceManifestProtocolException derives from IOException, so existing IOException handlers also
 * catch it.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using Bribetro.LostArkManager.Update;
using Bribetro.LostArkManager.VoiceInstall;

namespace Bribetro.LostArkManager.VoiceUpdate
{
    /// <summary>
    /// 语音更新清单 v2 的信任根：固定公钥与稳定清单端点。
    /// </summary>
    internal static class VoiceManifestTrustAnchorV2
    {
        /// <summary>
        /// Passed to the key object that CreatePublicKey returns.
        /// </summary>
        internal const string KeyId = "bribetro-voice-update-rsa3072-v1";
        internal const string Algorithm = "RSASSA-PKCS1-v1_5-SHA256";
        internal const string StableManifestUrl = "https://download.updates.example/lostark-manager/voice/update/v2/stable.json";
        internal const string StableManifestHost = "download.updates.example";
        internal const long EmbeddedBaselineOrdinal = 2026081600L;
        /// <summary>
        /// Uppercase hex. The comparison below is ordinal against "X2" output, so this value must
        /// stay uppercase.
        /// </summary>
        internal const string PublicKeyFingerprintSha256 =
            "D7F838542DB4CBFD6662FE4D7D608B95A5771F60AA16634C2290E48BE2D3C114";

        internal static VoiceManifestRsaPublicKey CreatePublicKey()
        {
            byte[] modulus = Convert.FromBase64String(
                "01wvGgNOBI/lUwQzJnp2H2cgLqPxTZg7nhKVLX1JYheLL5yu2Ni7yzVN/0cTBgoYmLfavl2V"
                + "vbvyWxsWhKnWid1IHXYRGor/WAYSfvcgH7xog3k0SAOmzvtWl+0oP4mX+BC5oANXRIoVCNJJ"
                + "wj2FmLuHQjJ36j26PmsWvjF+uOhoyns7HV1RJyGcYWY/X+8TcampKu9UNmKFLGvuwRYMceJs"
                + "WyzmUMn2i9e+4idf4ZcPlWuPc/mP/NYiChPx6GVWd9j9HcQF7dnkmdi6YxG4J2luUHihfWl7"
                + "V7WDuFkh/Y3cgPQUPQ3zKUowMXm8CqV1T7iRoxSfzsNfLalfo4c41hze+Rk0q0gctFiBHgDE"
                + "mDWwibYt1Jq+gGF84DhPMHHgH9tjy1908adPzHwO9jP9qe6VPekHkTeh/Z96Gp6Y8wQ6mbpW"
                + "Xuf5YPzpLd+qtdhsyDgw+lshnAjVnUI1Oxww3Yl2ZeDXXaC2sy+tXqGwxzBS6V1lZ7uKPiDz"
                + "qw5dGIa5");
            byte[] exponent = Convert.FromBase64String("AQAB");
            using (SHA256 digest = SHA256.Create())
            {
                // checked makes a length overflow throw instead of producing a short buffer.
                byte[] material = new byte[checked(modulus.Length + exponent.Length)];
                Buffer.BlockCopy(modulus, 0, material, 0, modulus.Length);
                Buffer.BlockCopy(exponent, 0, material, modulus.Length, exponent.Length);
                byte[] hash = digest.ComputeHash(material);
                var builder = new System.Text.StringBuilder(64);
                for (int scan = 0; scan < hash.Length; scan++)
                {
                    // Each byte becomes two uppercase hex digits, independent of the current
                    // culture.
                    builder.Append(hash[scan].ToString("X2", CultureInfo.InvariantCulture));
                }
                // Any change to the embedded modulus or exponent makes key creation fail here.
                if (!string.Equals(builder.ToString(), PublicKeyFingerprintSha256, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("语音清单 v2 公钥指纹不匹配");
                }
            }
            return new VoiceManifestRsaPublicKey(KeyId, modulus, exponent);
        }

        /// <summary>
        /// Supplies the pinned URL and host; SignedManifestHttpCore decides what is accepted.
        /// </summary>
        internal static Uri ValidateStableManifestUrl(string raw)
        {
            return SignedManifestHttpCore.ValidateStableManifestUrl(
                raw, StableManifestUrl, StableManifestHost);
        }
    }

    /// <summary>
    /// 语音清单的签名或稳定端点验证失败。
    /// </summary>
    internal sealed class VoiceManifestProtocolException : System.IO.IOException
    {
        internal VoiceManifestProtocolException(string message) : base(message) { }
        internal VoiceManifestProtocolException(string message, Exception inner)
            : base(message, inner) { }
    }
}
