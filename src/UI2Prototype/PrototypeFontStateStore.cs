/*
 * Merges two font update state stores so that the newest seen update can never move backwards.
 * Load reads both stores through LoadChecked and keeps the state with the higher seen ordinal. It
 * marks the result corrupt when either side is corrupt, or when both sides claim the same ordinal
 * with different hashes. RecordSeen and RequireAccepted both call Load first and apply the same
 * rollback rule. Only the local store is ever written, and recording an install is refused.
 */
using System;
using System.IO;
using Bribetro.LostArkManager.FontUpdate;

namespace Bribetro.UI2Prototype
{
    internal sealed class PrototypeFontStateStore : IFontUpdateStateStore
    {
        private readonly IFontUpdateStateStore formal;
        private readonly IFontUpdateStateStore local;

        internal PrototypeFontStateStore(IFontUpdateStateStore formal, IFontUpdateStateStore local)
        {
            this.formal = formal;
            this.local = local;
        }

        public FontUpdateClientState Load()
        {
            FontUpdateClientState fromFormal = LoadChecked(formal);
            FontUpdateClientState fromLocal = LoadChecked(local);
            // On a tie the local state wins. For example, formal 4 and local 4 select local, while
            // formal 5 and local 4 select formal.
            FontUpdateClientState selected = fromFormal.HighestSeenOrdinal > fromLocal.HighestSeenOrdinal ? fromFormal : fromLocal;
            // Equal ordinals with different hashes set the corrupt flag, for example when both
            // sides are at 5 but hold different payload hashes. That flag later makes RecordSeen
            // return false and RequireAccepted throw.
            bool conflict = fromFormal.HighestSeenOrdinal == fromLocal.HighestSeenOrdinal && fromFormal.HighestSeenPayloadSha256 != fromLocal.HighestSeenPayloadSha256;
            return new FontUpdateClientState(selected.HighestSeenOrdinal, selected.HighestSeenPayloadSha256, fromFormal.IgnoredCorruptState || fromLocal.IgnoredCorruptState || conflict, null);
        }

        private static FontUpdateClientState LoadChecked(IFontUpdateStateStore source)
        {
            // Only file-backed stores get the attribute and open checks; any other store is loaded
            // directly.
            FileFontUpdateStateStore file = source as FileFontUpdateStateStore;
            if (file == null) return source.Load();
            // A missing file or folder is passed on to the store's own Load. Those catches sit
            // above the IOException catch because both exception types derive from it. Any other
            // read, access or security failure yields ordinal 0 marked corrupt.
            try
            {
                FileAttributes attributes = File.GetAttributes(file.StatePathForTest);
                // Directories and reparse points are refused, so the state is never read through a
                // link.
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new IOException("可信状态不是普通文件");
                // Opening the file for read first proves it is readable before the store parses
                // it. The stream is closed once Load returns.
                using (FileStream ignored = new FileStream(file.StatePathForTest, FileMode.Open, FileAccess.Read, FileShare.Read)) { return source.Load(); }
            }
            catch (FileNotFoundException) { return source.Load(); }
            catch (DirectoryNotFoundException) { return source.Load(); }
            catch (IOException) { return new FontUpdateClientState(0, null, true, null); }
            catch (UnauthorizedAccessException) { return new FontUpdateClientState(0, null, true, null); }
            catch (System.Security.SecurityException) { return new FontUpdateClientState(0, null, true, null); }
        }

        public bool RecordSeen(long ordinal, string sha)
        {
            FontUpdateClientState before = Load();
            // Refuses when the state is corrupt, when the ordinal is older, or when it repeats the
            // current ordinal with a different hash. For example, with 7 seen, 6 is refused and 7
            // with the same hash passes.
            if (before.IgnoredCorruptState || ordinal < before.HighestSeenOrdinal || (ordinal == before.HighestSeenOrdinal && sha != before.HighestSeenPayloadSha256)) return false;
            return local.RecordSeen(ordinal, sha);
        }

        public bool RecordInstalled(FontUpdateDownloadSelection selection)
        {
            // Always throws, so installs cannot be recorded through this store.
            throw new InvalidOperationException("INSTALL_NOT_SUPPORTED");
        }

        internal void RequireAccepted(FontUpdateDownloadSelection selection)
        {
            FontUpdateClientState before = Load();
            // Applies the same acceptance rule as RecordSeen but reports a refusal by throwing.
            // Returning normally means the selection may proceed.
            if (before.IgnoredCorruptState || selection.Ordinal < before.HighestSeenOrdinal || (selection.Ordinal == before.HighestSeenOrdinal && selection.ManifestPayloadSha256 != before.HighestSeenPayloadSha256)) throw new InvalidOperationException("CHECK_REQUIRED");
        }
    }
}
