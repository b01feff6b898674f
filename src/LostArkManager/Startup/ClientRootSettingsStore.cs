/*
 * The remembered game client folder, one small file (client-root.v1 under the manager's Settings
 * folder): UTF-8 without BOM, the line "BRIBETRO-CLIENT-ROOT-V1", then the absolute folder path on
 * a line of its own, each line ending in "\n". Anything else reads as nothing remembered.
 */
using System;
using System.IO;
using System.Text;
using Bribetro.LostArkManager.Update;

namespace Bribetro.LostArkManager.Startup
{
    internal sealed class ClientRootSettingsStore
    {
        private const string Header = "BRIBETRO-CLIENT-ROOT-V1\n";
        private const int MaximumBytes = 4096;

        internal readonly string Path;

        internal ClientRootSettingsStore(string path)
        {
            Path = ClientRootPathSafety.NormalizeLocalAbsolutePath(path, false);
        }

        /// <summary>
        /// True only for a well-formed file whose path is a local absolute path; a missing,
        /// unreadable, oversized or malformed file gives false and root null.
        /// </summary>
        internal bool TryRead(out string root)
        {
            root = null;
            try
            {
                string text = new UTF8Encoding(false, true).GetString(ClientRootPathSafety.ReadBoundedPlainFile(Path, MaximumBytes));
                if (!text.StartsWith(Header, StringComparison.Ordinal) || !text.EndsWith("\n", StringComparison.Ordinal)) return false;
                string value = text.Substring(Header.Length, text.Length - Header.Length - 1);
                if (value.IndexOfAny(new[] { '\r', '\n' }) >= 0) return false;
                root = ClientRootPathSafety.NormalizeLocalAbsolutePath(value, false);
                return true;
            }
            catch (Exception) { root = null; return false; }
        }

        /// <summary>Replaces the file in one step, creating the Settings folder when needed.</summary>
        internal void WriteValidatedRoot(string validatedClientRoot)
        {
            string root = ClientRootPathSafety.NormalizeLocalAbsolutePath(validatedClientRoot, false);
            if (root.IndexOfAny(new[] { '\r', '\n' }) >= 0) throw new InvalidDataException("游戏目录路径包含换行");
            string directory = System.IO.Path.GetDirectoryName(Path);
            Directory.CreateDirectory(directory);
            ClientRootPathSafety.EnsurePlainDirectoryAndAncestors(directory);
            SelfUpdatePathSafety.RequireExistingFileNotReparse(Path, "游戏目录设置文件", null);
            SelfUpdateAtomicFile.WriteBytes(Path, new UTF8Encoding(false).GetBytes(Header + root + "\n"));
        }
    }
}
