/*
 * Names the files of one self-update root: the ticket, the pending tree the new executable is
 * downloaded into, and (through SelfUpdateLastResult) the last-result record. The launcher and the
 * host build the same root, <data>\shared-v1\runtime-data\program\update; CreateProduction names
 * it from LocalApplicationData alone, where the distribution keeps its data.
 */
using System;
using System.IO;

namespace Bribetro.LostArkManager.Update
{
    internal sealed class SelfUpdatePaths
    {
        internal const string TicketFileName = "update-ticket.v1.json";
        internal const string PendingDirectoryName = ".pending";

        internal readonly string UpdateRoot;
        internal readonly string PendingRoot;
        internal readonly string TicketPath;

        internal SelfUpdatePaths(string updateRoot)
        {
            if (string.IsNullOrWhiteSpace(updateRoot) || !Path.IsPathRooted(updateRoot))
                throw new ArgumentException("需要绝对目录", "updateRoot");
            UpdateRoot = Path.GetFullPath(updateRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            PendingRoot = Path.Combine(UpdateRoot, PendingDirectoryName);
            TicketPath = Path.Combine(UpdateRoot, TicketFileName);
        }

        internal static SelfUpdatePaths CreateProduction()
        {
            string localAppRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(localAppRoot)) throw new InvalidOperationException("无法定位 LocalApplicationData");
            return new SelfUpdatePaths(Path.Combine(localAppRoot, "BRIBETRO", "LostArkManager", "ui2", "shared-v1",
                "runtime-data", "program", "update"));
        }

        /// <summary>
        /// True only for a path strictly below the pending tree; the comparison ignores case, as the
        /// file system does.
        /// </summary>
        internal bool IsInsidePending(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string full;
            try { full = Path.GetFullPath(path); }
            catch (ArgumentException) { return false; }
            catch (NotSupportedException) { return false; }
            catch (PathTooLongException) { return false; }
            return full.StartsWith(PendingRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }
}
