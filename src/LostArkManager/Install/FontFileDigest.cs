/*
 * Identities of font files: FileDigest is a size with an uppercase SHA-256, FontFileDigest reads
 * one from a file opened for reading (FileShare.Read) after checking the open handle with
 * NativeFileSafety, and FontKnownSet lists the SHA-256 values of published font files, which the
 * transaction never takes as the player's own original.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Bribetro.LostArkManager.Install
{
    internal sealed class FileDigest
    {
        internal readonly long Bytes;
        internal readonly string Sha256;
        internal FileDigest(long bytes, string sha256) { Bytes = bytes; Sha256 = sha256; }
        internal bool Matches(long bytes, string sha256) { return Bytes == bytes && string.Equals(Sha256, sha256, StringComparison.Ordinal); }
    }

    internal static class FontFileDigest
    {
        internal static FileDigest Of(FontInstallPathPolicy policy, string path, string label)
        {
            if (policy == null) throw new ArgumentNullException("policy");
            string full = policy.RequireSafeFilePath(path, label);
            using (FileStream stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
            {
                NativeFileSafety.ValidateOpenFile(stream, full, label);
                byte[] hash;
                using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(stream);
                // The size is what was hashed, not a length read apart from the bytes.
                return new FileDigest(stream.Position, Hex(hash));
            }
        }

        internal static void Require(FontInstallPathPolicy policy, string path, long bytes, string sha256, string label)
        {
            if (!Of(policy, path, label).Matches(bytes, sha256)) throw new InvalidDataException(label + " 的大小或 SHA-256 与预期不一致：" + path);
        }

        /// <summary>Reads a small record file whole, after the same handle checks; larger files are refused.</summary>
        internal static byte[] ReadBounded(FontInstallPathPolicy policy, string path, int maximumBytes, string label)
        {
            string full = policy.RequireSafeFilePath(path, label);
            using (FileStream stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                NativeFileSafety.ValidateOpenFile(stream, full, label);
                if (stream.Length > maximumBytes) throw new InvalidDataException(label + " 超出大小限制：" + path);
                var bytes = new byte[stream.Length];
                int read = 0;
                while (read < bytes.Length)
                {
                    int n = stream.Read(bytes, read, bytes.Length - read);
                    if (n == 0) throw new InvalidDataException(label + " 读取不完整：" + path);
                    read += n;
                }
                return bytes;
            }
        }

        internal static string Hex(byte[] hash)
        {
            var text = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) text.Append(b.ToString("X2", CultureInfo.InvariantCulture));
            return text.ToString();
        }
    }

    internal sealed class FontKnownSet
    {
        private readonly List<string> values = new List<string>();

        /// <summary>Keeps each non-empty value once, upper-cased, in the order given.</summary>
        internal FontKnownSet(IEnumerable<string> sha256s)
        {
            if (sha256s == null) throw new ArgumentNullException("sha256s");
            foreach (string value in sha256s)
                if (!string.IsNullOrEmpty(value) && !values.Contains(value.ToUpperInvariant())) values.Add(value.ToUpperInvariant());
        }

        internal IEnumerable<string> Values { get { return values.AsReadOnly(); } }

        internal bool Contains(string sha256) { return sha256 != null && values.Contains(sha256.ToUpperInvariant()); }
    }
}
