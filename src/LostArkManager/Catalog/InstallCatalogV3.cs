/*
 * Holds the embedded install catalog v3 as plain data: its fixed policy fields, the font client
 * gate and the three component records. CatalogV3Loader fills these from the pinned resource;
 * CatalogV3InstallAdapter checks every field before any download or font install uses them.
 */
using System;
using System.Collections.Generic;

namespace Bribetro.LostArkManager.Catalog
{
    internal sealed class InstallCatalogV3
    {
        internal string CatalogId;
        internal int Revision;
        internal string CatalogTrustMode;
        internal string ExecutionPolicy;
        internal bool NetworkAccessAllowed;
        internal bool GameWritesAllowed;
        internal string GameWriteScope;
        internal bool RemoteCatalogUpdatesAllowed;
        internal bool AuthenticodeRequiredForInstall;
        internal string AuthenticodeStatus;
        internal string UnsignedInstallNotice;
        internal InstallClientGateV3 FontClientGate;
        internal IList<InstallComponentV3> Components = new List<InstallComponentV3>();
        /// <summary>Uppercase SHA-256 of the catalog bytes this object was read from.</summary>
        internal string SourceSha256;

        /// <summary>
        /// Returns the component object held by this catalog, so callers can compare by reference.
        /// </summary>
        internal InstallComponentV3 Get(string id)
        {
            foreach (InstallComponentV3 component in Components)
                if (string.Equals(component.Id, id, StringComparison.Ordinal)) return component;
            throw new KeyNotFoundException("catalog 中没有组件 " + id);
        }
    }

    internal sealed class InstallClientGateV3
    {
        internal string ProfileId;
        internal string Region;
        internal bool RequiredForFontInstall;
        internal string VerificationState;
        internal bool VoiceRuntimeCompatibilityClaimed;
        internal IList<string> Fingerprints = new List<string>();
    }

    internal sealed class InstallComponentV3
    {
        internal string Id;
        internal string Type;
        internal string Locale;
        internal string Label;
        internal string Version;
        internal string Availability;
        internal bool DownloadEnabled;
        internal bool InstallEnabled;
        internal string InstallGateId;
        internal string TargetKey;
        internal string Adapter;
        internal string ArchiveFormat;
        internal string ContentIdentityKind;
        internal string ContentSha256;
        internal long ContentBytes;
        internal Uri DeliveryUrl;
        internal string DeliveryFileName;
        internal string DownloadSha256;
        internal long DownloadBytes;
    }
}
