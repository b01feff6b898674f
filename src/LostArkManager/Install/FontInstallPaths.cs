/*
 * Where a font install reads and writes. FontInstallSpec names the client and the completed
 * download it installs, CompletedFontCache is that download's object in the cache
 * (<cacheRoot>\objects\<sha256>\<fileName>), and FontInstallPaths are the resolved paths of one
 * client: its EFGame\font.lpk and its own state folder under the backup root (backup, sidecar,
 * journals, written ledger and the transaction lock), one folder per client. FontInstallPathPolicy
 * checks every root (local, absolute, no reparse point on it or above it) before it hands out
 * paths, and holds the cache object open while it is checked and copied.
 */
using System;
using System.IO;
using Bribetro.LostArkManager.Update;

namespace Bribetro.LostArkManager.Install
{
    internal sealed class FontInstallSpec
    {
        internal string ClientRoot;
        internal string CacheRoot;
        internal string CacheFileName;
        internal long ExpectedBytes;
        internal string ExpectedSha256;
    }

    internal sealed class CompletedFontCache
    {
        internal readonly string SourcePath;
        internal CompletedFontCache(string sourcePath) { SourcePath = sourcePath; }
    }

    /// <summary>
    /// Test switches of the font transaction. The transaction consults none of them at present;
    /// callers pass null or a fixture.
    /// </summary>
    internal sealed class FontInstallTestHooks
    {
    }

    internal sealed class FontInstallPaths
    {
        internal readonly string ClientRoot, TargetDirectory, TargetPath, BackupRoot, StateDirectory;
        internal readonly string BackupPayloadPath, BackupSidecarPath, JournalPath, PreviousJournalPath, WrittenLedgerPath, LockPath;

        internal FontInstallPaths(string clientRoot, string backupRoot, string stateDirectory)
        {
            ClientRoot = clientRoot;
            TargetDirectory = Path.Combine(clientRoot, "EFGame");
            TargetPath = Path.Combine(TargetDirectory, "font.lpk");
            BackupRoot = backupRoot;
            StateDirectory = stateDirectory;
            BackupPayloadPath = Path.Combine(stateDirectory, "backup.lpk");
            BackupSidecarPath = Path.Combine(stateDirectory, "backup.json");
            JournalPath = Path.Combine(stateDirectory, "journal.v1.json");
            PreviousJournalPath = Path.Combine(stateDirectory, "journal.v1.previous.json");
            WrittenLedgerPath = Path.Combine(stateDirectory, "written.v1");
            LockPath = Path.Combine(stateDirectory, "operation.lock");
        }
    }

    internal sealed class FontInstallPathPolicy
    {
        private readonly string backupRoot;

        internal FontInstallPathPolicy(string backupRoot) : this(backupRoot, null) { }

        internal FontInstallPathPolicy(string backupRoot, FontInstallTestHooks hooks)
        {
            this.backupRoot = SelfUpdatePathSafety.RequireLocalAbsoluteShape(backupRoot, "字体备份根目录");
        }

        internal static string GetDefaultBackupRoot()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRIBETRO", "LostArkManager", "font-backup");
        }

        /// <summary>Checks the client and returns its paths; nothing is created.</summary>
        internal FontInstallPaths ResolveClientReadOnly(string clientRoot) { return Resolve(clientRoot, false); }

        /// <summary>As ResolveClientReadOnly, and creates the client's state folder.</summary>
        internal FontInstallPaths PrepareClient(string clientRoot) { return Resolve(clientRoot, true); }

        internal CompletedFontCache PrepareCompletedCache(FontInstallSpec spec)
        {
            if (spec == null) throw new ArgumentNullException("spec");
            string cacheRoot = SelfUpdatePathSafety.RequireLocalAbsoluteShape(spec.CacheRoot, "下载缓存目录");
            if (!FontUpdate.FontUpdateIdentityPolicy.IsSha256(spec.ExpectedSha256)) throw new InvalidDataException("字体缓存的 SHA-256 无效");
            if (spec.ExpectedBytes <= 0) throw new InvalidDataException("字体缓存的大小无效");
            string name = spec.CacheFileName;
            // One plain file name: no folder part, no . or .., nothing the file system refuses.
            if (string.IsNullOrEmpty(name) || name == "." || name == ".." || name.IndexOfAny(new[] { '\\', '/', ':' }) >= 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new InvalidDataException("字体缓存文件名无效");
            string source = Path.Combine(cacheRoot, "objects", spec.ExpectedSha256, name);
            SelfUpdatePathSafety.RequireNoReparseAncestors(Path.GetDirectoryName(source), "下载缓存目录");
            return new CompletedFontCache(source);
        }

        /// <summary>
        /// Holds the cache object open for reading with FileShare.Read, so it cannot be written,
        /// renamed or deleted until the lease is disposed.
        /// </summary>
        internal IDisposable AcquireCacheLease(CompletedFontCache cache)
        {
            if (cache == null) throw new ArgumentNullException("cache");
            return new FileStream(cache.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>The cache object must be where the spec puts it, a plain file, of exactly the expected size.</summary>
        internal void ValidateCompletedCacheUnderLease(CompletedFontCache cache, FontInstallSpec spec)
        {
            if (cache == null) throw new ArgumentNullException("cache");
            if (!string.Equals(PrepareCompletedCache(spec).SourcePath, cache.SourcePath, StringComparison.Ordinal)) throw new InvalidDataException("字体缓存位置与安装规格不一致");
            using (FileStream stream = new FileStream(cache.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                NativeFileSafety.ValidateOpenFile(stream, cache.SourcePath, "字体缓存");
                if (stream.Length != spec.ExpectedBytes) throw new InvalidDataException("字体缓存大小与预期不一致");
            }
        }

        /// <summary>Shape and reparse checks of a file this transaction reads; returns its full path.</summary>
        internal string RequireSafeFilePath(string path, string label)
        {
            string full = SelfUpdatePathSafety.RequireLocalAbsoluteShape(path, label);
            SelfUpdatePathSafety.RequireNoReparseAncestors(Path.GetDirectoryName(full), label + " 所在目录");
            return full;
        }

        private FontInstallPaths Resolve(string clientRoot, bool create)
        {
            string root = SelfUpdatePathSafety.RequireLocalAbsoluteShape(clientRoot, "游戏目录");
            if (!Directory.Exists(root)) throw new DirectoryNotFoundException("游戏目录不存在：" + root);
            var paths = new FontInstallPaths(root, backupRoot, Path.Combine(backupRoot, Bribetro.LostArkManager.VoiceInstall.VoiceRecoveryPaths.ClientKeyOf(root)));
            if (!Directory.Exists(paths.TargetDirectory)) throw new DirectoryNotFoundException("游戏目录缺少 EFGame：" + root);
            // The walk from EFGame covers the client root and every folder above it.
            SelfUpdatePathSafety.RequireNoReparseAncestors(paths.TargetDirectory, "游戏目录");
            SelfUpdatePathSafety.RequireNoReparseAncestors(paths.StateDirectory, "字体备份目录");
            if (create)
            {
                Directory.CreateDirectory(paths.StateDirectory);
                SelfUpdatePathSafety.RequireNoReparseAncestors(paths.StateDirectory, "字体备份目录");
            }
            return paths;
        }
    }
}
