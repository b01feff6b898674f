/*
 * Checks the paths used by the self-update before any file is touched. RequireLocalAbsoluteShape
 * only accepts a drive-rooted absolute path that contains no "." or ".." segments and is more than
 * a bare drive root. It returns that path normalized, with trailing separators removed. The
 * reparse checks walk a directory chain up to the volume root and then test the file itself.
 * RequireSafeTarget and RequireSafeRegularFile build on these checks, and IsSafeRegularFile turns
 * their exceptions into a reason string. SelfUpdateTestHooks can force a path to count as a
 * reparse point, or decide whether a directory is writable.
 */
using System;
using System.IO;
using Bribetro.LostArkManager.Install;

namespace Bribetro.LostArkManager.Update
{
    // 自更新专用的路径安全措施。
    internal static class SelfUpdatePathSafety
    {
        // 解析完整路径：绝对路径、盘符形状、没有 . / .. 段。
        internal static string RequireLocalAbsoluteShape(string value, string label)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException(label + " 为空");
            // A leading double backslash covers both UNC shares and device-prefixed forms such as
            // \\?\. These are rejected before the rooted test, because Path.IsPathRooted would
            // accept them.
            if (value.StartsWith(@"\\", StringComparison.Ordinal)) throw new InvalidDataException(label + " 只接受本地盘符路径，不接受 UNC 或设备路径");
            if (!Path.IsPathRooted(value)) throw new InvalidDataException(label + " 必须是显式绝对路径");
            // Segments are read from the raw text, before Path.GetFullPath can collapse ".." and
            // hide it. Empty entries are dropped, so doubled separators are not mistaken for
            // segments.
            string[] segments = value.Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            int index;
            for (index = 0; index < segments.Length; index = checked(index + 1))
            {
                if (string.Equals(segments[index], ".", StringComparison.Ordinal) || string.Equals(segments[index], "..", StringComparison.Ordinal))
                {
                    throw new InvalidDataException(label + " 不得包含 . 或 .. 路径段");
                }
            }

            // Trailing separators are trimmed so that "C:\Games\" and "C:\Games" normalize alike.
            // A bare "C:\" trims to "C:", whose two-character root then fails the shape test
            // below.
            string full = Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string rootText = Path.GetPathRoot(full);
            // Under Mono on Linux the root "/" stands for a drive root such as "C:\".
            bool slashRoot = Path.DirectorySeparatorChar == '/' && rootText == "/";
            // "C:\" 形状：盘符 + : + 分隔符。只接受这一种根形状。
            if (!slashRoot && (string.IsNullOrEmpty(rootText) || rootText.Length != 3 || !char.IsLetter(rootText[0]) || rootText[1] != ':' || (rootText[2] != Path.DirectorySeparatorChar && rootText[2] != Path.AltDirectorySeparatorChar)))
            {
                throw new InvalidDataException(label + " 只接受本地盘符绝对路径");
            }

            // The shortest acceptable path is one character past the root. That means four
            // characters for "C:\x", or two for "/x" when the root is a slash.
            if (full.Length < (slashRoot ? 2 : 4) || string.Equals(full, rootText, StringComparison.OrdinalIgnoreCase))
            {
                // 盘根本身范围过大，不允许作为路径。
                throw new InvalidDataException(label + " 范围过大");
            }

            // Startup code compares this normalized form with OrdinalIgnoreCase, so it must stay
            // trimmed in the same way as its own paths.
            return full;
        }

        // 遍历从 path（含自身）到卷根的每个祖先目录，任何一个是重解析点即拒绝。
        internal static void RequireNoReparseAncestors(string path, string label, SelfUpdateTestHooks hooks = null)
        {
            // DirectoryInfo.Parent becomes null above the root, so the root directory itself is
            // checked as the last step of the loop.
            DirectoryInfo directory = new DirectoryInfo(path);
            while (directory != null)
            {
                // Attributes are read only for directories that exist. A missing ancestor is
                // skipped, not rejected.
                if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException(label + " 包含重解析点：" + directory.FullName);
                }

                // The test hook is consulted even for directories that do not exist.
                if (IsForcedReparse(directory.FullName, hooks)) throw new IOException(label + " 包含重解析点：" + directory.FullName);
                directory = directory.Parent;
            }
        }

        // 存在的文件自身也不得是重解析点。不存在则什么都不说。
        internal static void RequireExistingFileNotReparse(string path, string label, SelfUpdateTestHooks hooks)
        {
            // A missing file passes, which lets RequireSafeTarget accept a target that has not
            // been written yet.
            if (!File.Exists(path)) return;
            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0 || IsForcedReparse(path, hooks))
            {
                throw new IOException(label + " 不得是重解析点：" + path);
            }
        }

        // targetPath 的父目录必须存在，父目录链与目标文件自身都不得是重解析点。
        internal static string RequireSafeTarget(string rawPath, SelfUpdateTestHooks hooks = null)
        {
            // The shape check runs first, so every later step works on the normalized full path
            // rather than the raw ticket text.
            string full = RequireLocalAbsoluteShape(rawPath, "targetPath");
            string parent = Path.GetDirectoryName(full);
            if (string.IsNullOrEmpty(parent)) throw new InvalidDataException("targetPath 没有父目录");
            // The parent directory must exist, although the target file itself may be absent.
            if (!Directory.Exists(parent)) throw new DirectoryNotFoundException("targetPath 的父目录不存在：" + parent);
            RequireNoReparseAncestors(parent, "targetPath 父目录", hooks);
            RequireExistingFileNotReparse(full, "targetPath", hooks);
            return full;
        }

        // 文件必须存在，父目录链与文件自身都不是重解析点。
        internal static void RequireSafeRegularFile(string path, string label, SelfUpdateTestHooks hooks = null)
        {
            // Unlike RequireExistingFileNotReparse, here a missing file is an error.
            // IsSafeRegularFile reports that case as "missing".
            if (!File.Exists(path)) throw new FileNotFoundException(label + " 不存在", path);
            string directory = Path.GetDirectoryName(path);
            // A path with no directory part skips the ancestor walk.
            if (!string.IsNullOrEmpty(directory)) RequireNoReparseAncestors(directory, label + " 父目录", hooks);
            RequireExistingFileNotReparse(path, label, hooks);
            // 打开后再验证一次句柄。
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan))
            {
                // The stream is opened only to hand its handle to
                // NativeFileSafety.ValidateOpenFile. It is closed right after, and any exception
                // from the check reaches the caller.
                NativeFileSafety.ValidateOpenFile(stream, path, label);
            }
        }

        // 安全判定（不抛异常），原因写入 reason。
        internal static bool IsSafeRegularFile(string path, string label, SelfUpdateTestHooks hooks, out string reason)
        {
            // FileNotFoundException derives from IOException, so it is caught first to report
            // "missing". Other IOExceptions, including the reparse rejections above, become
            // "unsafe:". Exceptions of any other type are not caught.
            try
            {
                RequireSafeRegularFile(path, label, hooks);
                reason = "ok";
                return true;
            }
            catch (FileNotFoundException)
            {
                reason = "missing";
                return false;
            }
            catch (IOException ex)
            {
                reason = "unsafe:" + ex.Message;
                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                reason = "denied:" + ex.Message;
                return false;
            }
        }

        // 用 CreateNew + WriteThrough + 真实写入 + Flush(true) 探测当前进程能否写入该目录。
        internal static bool IsDirectoryWritable(string directory, SelfUpdateTestHooks hooks)
        {
            // When the test hook is set, it decides instead of the disk and receives the
            // normalized full path.
            if (hooks != null && hooks.DirectoryWritableOverride != null) return hooks.DirectoryWritableOverride(Path.GetFullPath(directory));
            // The "N" format gives 32 hex digits with no dashes. CreateNew then fails on a name
            // clash instead of overwriting an existing file.
            string probe = Path.Combine(directory, ".bribetro-update-probe-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (FileStream stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 512, FileOptions.WriteThrough))
                {
                    // Writing a real byte and flushing to disk makes a full or unavailable volume
                    // fail here, and not only at file creation.
                    stream.WriteByte(0);
                    stream.Flush(true);
                }
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (IOException)
            {
                // 无盘符、设备不可用、磁盘已满等都按不可写处理。
                return false;
            }
            finally
            {
                // Delete failures are swallowed so they cannot change the answer already chosen.
                // In that case the probe file may stay behind.
                try { if (File.Exists(probe)) File.Delete(probe); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        // 测试钩子可把指定路径当作重解析点。
        private static bool IsForcedReparse(string path, SelfUpdateTestHooks hooks)
        {
            // The hook receives the normalized full path, so test setups can match the same form
            // that RequireLocalAbsoluteShape produces.
            return hooks != null && hooks.TreatAsReparsePoint != null && hooks.TreatAsReparsePoint(Path.GetFullPath(path));
        }
    }
}
