/*
 * Path rules for the game client folder and the small files read while looking for it: a local
 * absolute path with a drive root (never the drive root itself unless asked), a fixed drive root
 * such as "C:\", a plain directory with no reparse point in its ancestors, and a bounded read of a
 * plain regular file.
 */
using System.IO;
using Bribetro.LostArkManager.Install;
using Bribetro.LostArkManager.Update;

namespace Bribetro.LostArkManager.Startup
{
    internal static class ClientRootPathSafety
    {
        /// <summary>
        /// Returns the full path without trailing separators. A drive root such as "C:\" is
        /// refused unless allowDriveRoot is set, and then it comes back as "C:\".
        /// </summary>
        internal static string NormalizeLocalAbsolutePath(string path, bool allowDriveRoot)
        {
            if (IsDriveRoot(path))
            {
                if (!allowDriveRoot) throw new InvalidDataException("路径 范围过大");
                return path == "/" ? "/" : char.ToUpperInvariant(path[0]) + @":\";
            }
            return SelfUpdatePathSafety.RequireLocalAbsoluteShape(path, "路径");
        }

        /// <summary>Accepts only a drive root, for example "c:/" gives "C:\".</summary>
        internal static string NormalizeFixedDriveRoot(string driveRoot)
        {
            if (!IsDriveRoot(driveRoot)) throw new InvalidDataException("不是固定磁盘根目录：" + driveRoot);
            return NormalizeLocalAbsolutePath(driveRoot, true);
        }

        /// <summary>
        /// The path must be an existing directory, and neither it nor any existing ancestor may be a
        /// reparse point. A missing directory throws DirectoryNotFoundException, a file IOException.
        /// </summary>
        internal static void EnsurePlainDirectoryAndAncestors(string path)
        {
            string full = NormalizeLocalAbsolutePath(path, false);
            FileAttributes attributes;
            try { attributes = File.GetAttributes(full); }
            catch (FileNotFoundException) { throw new DirectoryNotFoundException("目录不存在：" + full); }
            if ((attributes & FileAttributes.Directory) == 0) throw new IOException("不是目录：" + full);
            SelfUpdatePathSafety.RequireNoReparseAncestors(full, "目录");
        }

        /// <summary>
        /// Reads a whole plain regular file of at most maximumBytes. The file and its folders must
        /// not be reparse points and the open handle is checked as well; a larger file throws
        /// InvalidDataException, a missing one FileNotFoundException or DirectoryNotFoundException.
        /// </summary>
        internal static byte[] ReadBoundedPlainFile(string path, int maximumBytes)
        {
            string full = NormalizeLocalAbsolutePath(path, false);
            SelfUpdatePathSafety.RequireNoReparseAncestors(Path.GetDirectoryName(full), "文件所在目录");
            if ((File.GetAttributes(full) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new IOException("不是普通文件：" + full);
            using (FileStream stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                NativeFileSafety.ValidateOpenFile(stream, full, "文件");
                if (stream.Length > maximumBytes) throw new InvalidDataException("文件超出大小限制：" + full);
                var bytes = new byte[stream.Length];
                int read = 0;
                while (read < bytes.Length)
                {
                    int n = stream.Read(bytes, read, bytes.Length - read);
                    if (n == 0) throw new InvalidDataException("文件读取不完整：" + full);
                    read += n;
                }
                // A file that grew while it was read is not taken as it is.
                if (stream.ReadByte() >= 0) throw new InvalidDataException("文件在读取期间变化：" + full);
                return bytes;
            }
        }

        private static bool IsDriveRoot(string value)
        {
            if (value == null) return false;
            // Under Mono on Linux the root "/" stands for a fixed drive root such as "C:\".
            if (Path.DirectorySeparatorChar == '/') return value == "/";
            return value.Length == 3 && ((value[0] >= 'A' && value[0] <= 'Z') || (value[0] >= 'a' && value[0] <= 'z'))
                && value[1] == ':' && (value[2] == '\\' || value[2] == '/');
        }
    }
}
