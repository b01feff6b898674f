/*
 * File helpers shared by the self-update and its stores: an all-or-nothing write through a
 * flushed sibling temp file, the uppercase SHA-256 of a file, and a JSON string literal.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Bribetro.LostArkManager.Update
{
    internal static class SelfUpdateAtomicFile
    {
        /// <summary>
        /// Writes the bytes to a unique temp file beside the target, pushes them to disk and only
        /// then puts the file in place, so a reader sees the old content or the new, never a part.
        /// The directory must already exist.
        /// </summary>
        internal static void WriteBytes(string path, byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            string full = Path.GetFullPath(path);
            string temp = full + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                if (File.Exists(full)) File.Replace(temp, full, null, true);
                else File.Move(temp, full);
            }
            finally
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>64 uppercase hex characters, the form tickets and manifests compare ordinally.</summary>
        internal static string Sha256OfFile(string path)
        {
            byte[] hash;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
            using (SHA256 sha = SHA256.Create())
                hash = sha.ComputeHash(stream);
            StringBuilder text = new StringBuilder(64);
            for (int i = 0; i < hash.Length; i++) text.Append(hash[i].ToString("X2", CultureInfo.InvariantCulture));
            return text.ToString();
        }

        /// <summary>A JSON string literal with the quotes; null becomes JSON null.</summary>
        internal static string Quote(string value)
        {
            if (value == null) return "null";
            StringBuilder json = new StringBuilder(value.Length + 2);
            json.Append('"');
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '"': json.Append("\\\""); break;
                    case '\\': json.Append("\\\\"); break;
                    case '\n': json.Append("\\n"); break;
                    case '\r': json.Append("\\r"); break;
                    case '\t': json.Append("\\t"); break;
                    default:
                        if (ch < 0x20) json.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                        else json.Append(ch);
                        break;
                }
            }
            return json.Append('"').ToString();
        }
    }
}
