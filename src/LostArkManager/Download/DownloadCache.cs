/*
 * Holds the on-disk side of the download cache: where a verified object lives
 * (<cacheRoot>/objects/<SHA-256>/<file name>) together with its partial download and the ETag
 * record a resume needs (CachePathPolicy, CacheObjectPaths), a read lease that keeps a final
 * object in place while it is used, opening cache files with a handle check (CacheFileSafety), and
 * the byte-count text the download messages show (DownloadCacheEngine).
 */
using System;
using System.IO;
using Bribetro.LostArkManager.Install;

namespace Bribetro.LostArkManager.Download
{
    /// <summary>
    /// The files of one cache object, all in one directory so the commit is a rename. PartialPath
    /// receives the bytes while downloading; ETagPath records the strong ETag those bytes came
    /// with, so a later run may resume them with If-Range.
    /// </summary>
    internal sealed class CacheObjectPaths
    {
        internal CacheObjectPaths(string directory, string finalPath)
        {
            ObjectDirectory = directory; FinalPath = finalPath;
            PartialPath = finalPath + ".partial"; ETagPath = finalPath + ".partial.etag";
        }

        internal string ObjectDirectory { get; }
        internal string FinalPath { get; }
        internal string PartialPath { get; }
        internal string ETagPath { get; }
    }

    internal sealed class CachePathPolicy
    {
        private readonly string root;

        internal CachePathPolicy(string cacheRoot)
        {
            if (string.IsNullOrEmpty(cacheRoot)) throw new ArgumentException("缓存根目录为空", "cacheRoot");
            root = Path.GetFullPath(cacheRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>The standing Manager's shared cache under LocalApplicationData.</summary>
        internal static string GetDefaultRoot()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BRIBETRO", "LostArkManager", "cache", "v1");
        }

        /// <summary>
        /// Checks the spec's identity and names its files; nothing is created on disk. The SHA-256
        /// must be 64 uppercase hex digits and the file name a plain name, since both become path
        /// parts.
        /// </summary>
        internal CacheObjectPaths Prepare(DownloadSpec spec)
        {
            if (spec == null) throw new ArgumentNullException("spec");
            string sha = spec.ExpectedSha256 ?? "";
            if (sha.Length != 64) throw new InvalidDataException("下载对象的 SHA-256 格式无效：" + spec.Label);
            foreach (char c in sha)
                if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F')))
                    throw new InvalidDataException("下载对象的 SHA-256 必须是大写十六进制：" + spec.Label);
            string name = spec.FileName ?? "";
            if (name.Length == 0 || name == "." || name.Contains("..") || name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0
                || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Trim() != name)
                throw new InvalidDataException("下载对象的文件名无效：" + spec.Label);
            if (spec.ExpectedBytes <= 0) throw new InvalidDataException("下载对象的大小无效：" + spec.Label);
            string directory = ResolveContained(Path.Combine(root, "objects", sha));
            return new CacheObjectPaths(directory, ResolveContained(Path.Combine(directory, name)));
        }

        /// <summary>Returns the full path, or throws when it is not strictly inside the cache root.</summary>
        internal string ResolveContained(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new InvalidDataException("缓存路径为空");
            string full = Path.GetFullPath(path);
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("路径不在缓存根目录内：" + path);
            return full;
        }

        /// <summary>
        /// Opens the final object for reading with FileShare.Read; while the returned handle is
        /// open the file cannot be written, replaced or deleted. Throws when it does not exist.
        /// </summary>
        internal IDisposable AcquireLease(CacheObjectPaths paths)
        {
            if (paths == null) throw new ArgumentNullException("paths");
            return CacheFileSafety.OpenVerified(ResolveContained(paths.FinalPath), FileMode.Open, FileAccess.Read,
                FileShare.Read, 1, FileOptions.None);
        }
    }

    internal static class CacheFileSafety
    {
        /// <summary>
        /// A missing path is fine; an existing one must be a plain file and not a reparse point
        /// (symbolic link or junction).
        /// </summary>
        internal static void EnsureExistingFileIsSafe(string path)
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(path); }
            catch (FileNotFoundException) { return; }
            catch (DirectoryNotFoundException) { return; }
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("缓存文件是重解析点：" + path);
            if ((attributes & FileAttributes.Directory) != 0) throw new IOException("缓存路径不是普通文件：" + path);
        }

        /// <summary>
        /// Opens through FileStream and then checks the handle itself (NativeFileSafety), so a
        /// path swapped between the attribute check and the open is still refused.
        /// </summary>
        internal static FileStream OpenVerified(string path, FileMode mode, FileAccess access, FileShare share,
            int bufferSize, FileOptions options)
        {
            EnsureExistingFileIsSafe(path);
            FileStream stream = new FileStream(path, mode, access, share, bufferSize, options);
            try
            {
                NativeFileSafety.ValidateOpenFile(stream, path, "缓存文件");
                return stream;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        internal static FileStream OpenOrCreateVerified(string path, FileAccess access, FileShare share,
            int bufferSize, FileOptions options)
        {
            return OpenVerified(path, FileMode.OpenOrCreate, access, share, bufferSize, options);
        }
    }

    internal static class DownloadCacheEngine
    {
        /// <summary>Decimal units, the same text the splash shows (SplashByteFormat).</summary>
        internal static string FormatBytes(long bytes)
        {
            return SplashByteFormat.FormatBytes(bytes);
        }
    }
}
