/*
 * Reads the font file a game folder holds now (EFGame\font.lpk): whether the folder is known,
 * whether the file is there, and its size and uppercase SHA-256. The file is read with FileShare.Read
 * so no writer can change it while it is hashed; read failures are thrown to the caller.
 */
using System.IO;
using System.Security.Cryptography;

namespace Bribetro.LostArkManager.FontUpdate
{
    internal sealed class FontLocalTarget
    {
        internal bool ClientRootKnown { get; private set; }
        internal bool Exists { get; private set; }
        internal long Bytes { get; private set; }
        /// <summary>Empty unless Exists.</summary>
        internal string Sha256 { get; private set; }

        internal static FontLocalTarget Read(string clientRoot)
        {
            FontLocalTarget target = new FontLocalTarget { Sha256 = "" };
            if (string.IsNullOrEmpty(clientRoot) || !Directory.Exists(clientRoot)) return target;
            target.ClientRootKnown = true;
            string path = Path.Combine(clientRoot, "EFGame", "font.lpk");
            if (!File.Exists(path)) return target;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
            using (SHA256 sha = SHA256.Create())
            {
                target.Bytes = stream.Length;
                target.Sha256 = Bribetro.LostArkManager.Install.FontFileDigest.Hex(sha.ComputeHash(stream));
            }
            target.Exists = true;
            return target;
        }
    }
}
