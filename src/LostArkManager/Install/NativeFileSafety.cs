/*
 * Checks a file that is already open, through its handle, so a path that was swapped after the
 * name-based checks is still caught: the handle must be a plain file with one link, no reparse
 * point, and the system must resolve it to the same path that was opened.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace Bribetro.LostArkManager.Install
{
    internal static class NativeFileSafety
    {
        internal static void ValidateOpenFile(FileStream stream, string path, string label)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            SafeFileHandle handle = stream.SafeFileHandle;
            FileInfoNative info;
            if (handle.IsInvalid || !GetFileInformationByHandle(handle, out info))
                throw new IOException(label + " 无法读取句柄信息（Win32 " + Marshal.GetLastWin32Error() + "）：" + path);
            // 0x400 is FILE_ATTRIBUTE_REPARSE_POINT and 0x10 FILE_ATTRIBUTE_DIRECTORY.
            if ((info.attributes & 0x400) != 0) throw new IOException(label + " 是重解析点：" + path);
            if ((info.attributes & 0x10) != 0) throw new IOException(label + " 不是普通文件：" + path);
            // A second link would let the same bytes be changed under another name.
            if (info.links != 1) throw new IOException(label + " 存在多个硬链接：" + path);
            var raw = new StringBuilder(32768);
            uint length = GetFinalPathNameByHandle(handle, raw, (uint)raw.Capacity, 0);
            string resolved = raw.ToString();
            if (resolved.StartsWith(@"\\?\", StringComparison.Ordinal)) resolved = resolved.Substring(4);
            if (length == 0 || length >= raw.Capacity
                || !string.Equals(resolved, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                throw new IOException(label + " 的实际位置与请求的路径不一致：" + path);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FileInfoNative { public uint attributes; public ComTypes.FILETIME creation, access, write; public uint volume, sizeHigh, sizeLow, links, indexHigh, indexLow; }
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInfoNative info);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path, uint length, uint flags);
    }
}
