/*
 * Pins the RSA-3072 public key that verifies font update descriptors, together with the one stable
 * descriptor endpoint. CreatePublicKey decodes the embedded modulus and exponent and returns a key
 * only if the SHA-256 of the modulus bytes followed by the exponent bytes equals the pinned
 * fingerprint. ValidateStableManifestUrl passes the pinned URL and host to the shared checker.
 * FontUpdateManifestProtocolException derives from IOException and marks a response that broke
 * the fetch rules, as opposed to a network failure.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Bribetro.LostArkManager.Update;

namespace Bribetro.LostArkManager.FontUpdate
{
    internal static class FontUpdateTrustAnchorV1
    {
        internal const string KeyId = "bribetro-font-update-rsa3072-v1";
        internal const string Algorithm = "RSASSA-PKCS1-v1_5-SHA256";
        internal const string StableManifestUrl = "https://download.updates.example/lostark-manager/font/update/v2/stable.json";
        internal const string StableManifestHost = "download.updates.example";
        internal const long EmbeddedBaselineOrdinal = FontUpdateOrdinalPolicy.MinimumOrdinal;
        /// <summary>
        /// Uppercase SHA-256 of the modulus bytes followed by the exponent bytes.
        /// </summary>
        internal const string PublicKeyFingerprintSha256 = "E500F0A9D44FDE2E69926FAAA5F2B4E4EB782833F6FF28C02ED4403603609D5C";
        private const string ModulusBase64 =
            "unQu4EwsDEB6an4EvpsCUXwn9eOTKCFWu4d2q+g+tfg0HWx2hP3qEpToN0KAWUD9srfAYsj/"
            + "u+nVSG0ntQrUyJr6G1N8vasq5UtUaCKY/p6PwYozo5DfNUj/JHrdtyVK0XCtN2kANP9q5Zgz"
            + "1TiBFziuclcxoPZ0355UcoXbUs0DBQ0t2y1sFmqGxBSfs2wKtXAk+tcS18cK4HuRNSX13dAG"
            + "JN2eNn6P6eCK9xdWEjUnNKEIchlESVBOwYBUuL2qBBN901/PEGs4cI0drfkHUN1epFudt1FT"
            + "yhDGwxZM2dbY8I6ZH3is89zG/bb6AJqRJ+Gau89+7XLBs1mXhlnoZ43XNwyygxSmSUbXyxND"
            + "+OIUhBBiAozdhxldhCaNOWYITj7q5/U4j0tp3gl8LCxJMsEXIcFHh8qD8ArNpECYumNO/0E1"
            + "hv/kcRfL7XZsr81xe7Vy6MvqBbxENgy+s/G6xynxavQQf3qd0m+JoYPxEEQaAP12AFD9bn3H"
            + "8UkvFA8D";
        private const string ExponentBase64 = "AQAB";

        internal static FontUpdateRsaPublicKey CreatePublicKey()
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
                // A mismatch throws rather than returning a key, so no descriptor can be verified
                // with an altered key.
                if (!string.Equals(text.ToString(), PublicKeyFingerprintSha256, StringComparison.Ordinal))
                    throw new InvalidOperationException("字体更新清单公钥指纹不匹配");
            }
            return new FontUpdateRsaPublicKey(KeyId, modulus, exponent);
        }

        internal static Uri ValidateStableManifestUrl(string raw)
        {
            return SignedManifestHttpCore.ValidateStableManifestUrl(raw, StableManifestUrl, StableManifestHost);
        }
    }

    internal sealed class FontUpdateManifestProtocolException : IOException
    {
        internal FontUpdateManifestProtocolException(string message) : base(message) { }
        internal FontUpdateManifestProtocolException(string message, Exception inner) : base(message, inner) { }
    }
}
