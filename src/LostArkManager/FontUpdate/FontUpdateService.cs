/*
 * One font update check. FontUpdateBaseline holds the two font components of the pinned embedded
 * catalog and the ordinal floor. FontUpdateService fetches the signed descriptor on a worker,
 * verifies it against the pinned key above the higher of that floor and the highest ordinal seen,
 * records it as seen and returns a FontUpdateCheckResult; every failure becomes a result naming its
 * reason, with the catalog components as targets, and only cancellation is thrown.
 * FontUpdateDownloadSelection is one verified remote component picked for download, with the
 * download and install specs built from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.Install;
using Bribetro.LostArkManager.Catalog;

namespace Bribetro.LostArkManager.FontUpdate
{
    /// <summary>
    /// Holds the two catalog font components and the lowest ordinal a remote descriptor may have;
    /// the private constructor means instances come only from FromPinnedEmbeddedCatalog.
    /// </summary>
    internal sealed class FontUpdateBaseline
    {
        /// <summary>
        /// Keyed with ordinal comparison and filled with exactly the two ids "font-zh-cn" and
        /// "font-zh-tw"; any other key makes Get throw.
        /// </summary>
        private readonly Dictionary<string, FontUpdateComponentSnapshot> components;
        /// <summary>
        /// Check passes the higher of this and the stored highest seen ordinal to the verifier, so
        /// the stored ordinal can raise the bar above this floor but never lower it below it.
        /// </summary>
        internal readonly long FloorOrdinal;

        private FontUpdateBaseline(Dictionary<string, FontUpdateComponentSnapshot> components, long floorOrdinal)
        {
            this.components = components; FloorOrdinal = floorOrdinal;
        }

        /// <summary>
        /// The catalog's font components pass the same identity rules as a signed descriptor's.
        /// </summary>
        internal static FontUpdateBaseline FromPinnedEmbeddedCatalog(InstallCatalogV3 catalog)
        {
            // Runs before any component is read from the catalog.
            CatalogV3Loader.RequirePinnedForProduction(catalog);
            Dictionary<string, FontUpdateComponentSnapshot> components = new Dictionary<string, FontUpdateComponentSnapshot>(StringComparer.Ordinal);
            foreach (string id in new[] { "font-zh-cn", "font-zh-tw" })
            {
                InstallComponentV3 component = catalog.Get(id);
                // Each snapshot is tagged EmbeddedCatalog, and the last argument is built from the
                // id, for example "$catalog.font-zh-tw".
                components.Add(id, FontUpdateIdentityPolicy.ValidateComponent(id, component.Locale, component.Version, component.DownloadBytes,
                    component.DownloadSha256, component.DeliveryUrl.AbsoluteUri, FontUpdateSourceKind.EmbeddedCatalog, "$catalog." + id));
            }
            return new FontUpdateBaseline(components, FontUpdateTrustAnchorV1.EmbeddedBaselineOrdinal);
        }

        internal FontUpdateComponentSnapshot Get(string componentId)
        {
            FontUpdateComponentSnapshot component;
            // The null test comes first because Dictionary.TryGetValue throws
            // ArgumentNullException on a null key; this way both null and unknown ids give the
            // same ArgumentException.
            if (componentId == null || !components.TryGetValue(componentId, out component)) throw new ArgumentException("未知字体组件 " + componentId, "componentId");
            return component;
        }
    }

    /// <summary>
    /// Copies one remote component's fields together with the descriptor's ordinal and payload
    /// hash, so the download and install specs built later carry the same size and hash.
    /// </summary>
    internal sealed class FontUpdateDownloadSelection
    {
        internal readonly string ComponentId;
        internal readonly string Locale;
        internal readonly string Version;
        internal readonly long Bytes;
        internal readonly string Sha256;
        internal readonly string Url;
        internal readonly long Ordinal;
        internal readonly string ManifestPayloadSha256;

        internal FontUpdateDownloadSelection(FontUpdateComponentSnapshot component, long ordinal, string manifestPayloadSha256)
        {
            ComponentId = component.Id; Locale = component.Locale; Version = component.Version; Bytes = component.Bytes;
            Sha256 = component.Sha256; Url = component.Url; Ordinal = ordinal; ManifestPayloadSha256 = manifestPayloadSha256;
        }

        internal DownloadSpec CreateDownloadSpec()
        {
            // Only an exact ordinal match on "zh-CN" gets the simplified label; any other locale,
            // null included, gets the traditional one.
            string label = string.Equals(Locale, "zh-CN", StringComparison.Ordinal) ? "简体中文汉化 " : "繁體中文漢化 ";
            // Both components use the same DeliveryFileName, so the cached file name does not
            // depend on the locale.
            return new DownloadSpec { ComponentId = ComponentId, Label = label + Version, Url = Url, FileName = FontUpdateIdentityPolicy.DeliveryFileName, ExpectedBytes = Bytes, ExpectedSha256 = Sha256 };
        }

        internal FontInstallSpec CreateFontInstallSpec(string clientRoot)
        {
            // The install spec expects the same byte count and SHA-256 as the download spec, and
            // it looks in the default cache root for the cached file.
            return new FontInstallSpec { ClientRoot = clientRoot, CacheRoot = CachePathPolicy.GetDefaultRoot(), CacheFileName = FontUpdateIdentityPolicy.DeliveryFileName, ExpectedBytes = Bytes, ExpectedSha256 = Sha256 };
        }
    }

    internal sealed class FontUpdateCheckResult
    {
        private static readonly TimeSpan StaleAfter = TimeSpan.FromDays(365);
        private readonly FontUpdateBaseline baseline;
        private readonly FontUpdateManifest manifest;

        /// <summary>
        /// A null manifest is a fallback for the given reason; a verified manifest comes with None.
        /// </summary>
        internal FontUpdateCheckResult(FontUpdateBaseline baseline, FontUpdateManifest manifest, FontUpdateFallbackReason reason, DateTimeOffset nowUtc)
        {
            // A fallback passes DateTimeOffset.MinValue as the time, but with a null manifest
            // StaleWarning is false anyway, so that time is never compared.
            this.baseline = baseline; this.manifest = manifest; FallbackReason = reason;
            // Stale only when strictly more than 365 days have passed since the issue time.
            StaleWarning = manifest != null && nowUtc.ToUniversalTime() - manifest.IssuedAtUtc > StaleAfter;
        }

        internal bool HasVerifiedRemote { get { return manifest != null; } }
        internal FontUpdateFallbackReason FallbackReason { get; }
        internal bool StaleWarning { get; }
        /// <summary>The verified descriptor's history of published font hashes; empty on fallback.</summary>
        internal string[] History { get { return manifest == null ? new string[0] : (string[])manifest.History.Clone(); } }

        internal FontUpdateComponentSnapshot GetTarget(string componentId)
        {
            // On fallback the targets are the catalog components, so callers still get a version
            // to compare against.
            if (manifest == null) return baseline.Get(componentId);
            FontUpdateComponentSnapshot component;
            if (componentId == null || !manifest.Components.TryGetValue(componentId, out component)) throw new ArgumentException("未知字体组件 " + componentId, "componentId");
            return component;
        }

        internal FontUpdateDownloadSelection SelectForDownload(string componentId)
        {
            // Fallback results can report targets but never select one for download, so only a
            // verified remote component reaches CreateDownloadSpec.
            if (manifest == null) throw new InvalidOperationException("CHECK_REQUIRED");
            return new FontUpdateDownloadSelection(GetTarget(componentId), manifest.Ordinal, manifest.PayloadSha256);
        }
    }

    internal sealed class FontUpdateService
    {
        private readonly FontUpdateBaseline baseline;
        private readonly IFontUpdateManifestTransport transport;
        private readonly FontUpdateRsaPublicKey publicKey;
        private readonly IFontUpdateStateStore store;
        private readonly Func<DateTimeOffset> utcNow;

        internal FontUpdateService(FontUpdateBaseline baseline, IFontUpdateManifestTransport transport, FontUpdateRsaPublicKey publicKey,
            IFontUpdateStateStore store, Func<DateTimeOffset> utcNow)
        {
            if (baseline == null) throw new ArgumentNullException("baseline");
            if (transport == null) throw new ArgumentNullException("transport");
            if (store == null) throw new ArgumentNullException("store");
            // A null publicKey is accepted here; Check turns it into a TrustAnchorUnavailable
            // result instead of throwing.
            this.baseline = baseline; this.transport = transport; this.publicKey = publicKey; this.store = store;
            // With no clock supplied, the system UTC clock is used.
            this.utcNow = utcNow ?? delegate { return DateTimeOffset.UtcNow; };
        }

        /// <summary>
        /// The whole check runs on a worker, so the caller's thread never blocks on the state
        /// files or the network.
        /// </summary>
        internal Task<FontUpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
        {
            // The token is not given to Task.Run, so the work always starts, and cancellation is
            // seen only at the checkpoints inside Check and in the transport.
            return Task.Run(() => Check(cancellationToken));
        }

        private FontUpdateCheckResult Check(CancellationToken cancellationToken)
        {
            if (publicKey == null) return Fallback(FontUpdateFallbackReason.TrustAnchorUnavailable);
            FontUpdateClientState state;
            // Only IO and access errors become a fallback; any other exception from Load escapes
            // from the task.
            try { state = store.Load(); }
            catch (IOException) { return Fallback(FontUpdateFallbackReason.StatePersistenceUnavailable); }
            catch (UnauthorizedAccessException) { return Fallback(FontUpdateFallbackReason.StatePersistenceUnavailable); }
            // A state the store flagged as corrupt stops the check before any network call, just
            // like a state that could not be read.
            if (state.IgnoredCorruptState) return Fallback(FontUpdateFallbackReason.StatePersistenceUnavailable);
            // First cancellation checkpoint, placed before the network fetch.
            cancellationToken.ThrowIfCancellationRequested();

            FontUpdateManifestResponse response;
            // Cancellation is rethrown so it never turns into a fallback; protocol errors map to
            // ProtocolRejected, and IO or web errors map to NetworkUnavailable.
            try { response = transport.Fetch(cancellationToken); }
            catch (OperationCanceledException) { throw; }
            catch (FontUpdateManifestProtocolException) { return Fallback(FontUpdateFallbackReason.ProtocolRejected); }
            catch (IOException) { return Fallback(FontUpdateFallbackReason.NetworkUnavailable); }
            catch (WebException) { return Fallback(FontUpdateFallbackReason.NetworkUnavailable); }
            // A missing response or body counts as a protocol failure, not a network one.
            if (response == null || response.Body == null) return Fallback(FontUpdateFallbackReason.ProtocolRejected);

            // The time is read once, and the same value feeds both the verifier and the staleness
            // test of the result.
            DateTimeOffset now = utcNow();
            FontUpdateManifest manifest;
            // Minimum ordinal example: floor 3 and highest seen 7 give 7. Any InvalidDataException
            // from verification becomes ManifestRejected.
            try { manifest = SignedFontUpdateManifestVerifier.Verify(response.Body, publicKey, now, Math.Max(baseline.FloorOrdinal, state.HighestSeenOrdinal)); }
            catch (InvalidDataException) { return Fallback(FontUpdateFallbackReason.ManifestRejected); }
            // A replay of the seen ordinal must be the very same payload.
            if (manifest.Ordinal == state.HighestSeenOrdinal && !string.Equals(manifest.PayloadSha256, state.HighestSeenPayloadSha256, StringComparison.Ordinal))
                return Fallback(FontUpdateFallbackReason.ManifestRejected);
            // Second checkpoint, placed before the state is written, so a canceled check records
            // nothing.
            cancellationToken.ThrowIfCancellationRequested();
            bool recorded;
            // A false return or an IO or access error all lead to the same fallback.
            try { recorded = store.RecordSeen(manifest.Ordinal, manifest.PayloadSha256); }
            catch (IOException) { recorded = false; }
            catch (UnauthorizedAccessException) { recorded = false; }
            // The verified manifest is dropped unless it was recorded, so a result with a verified
            // remote is only returned once its ordinal is stored.
            if (!recorded) return Fallback(FontUpdateFallbackReason.StatePersistenceUnavailable);
            return new FontUpdateCheckResult(baseline, manifest, FontUpdateFallbackReason.None, now);
        }

        private FontUpdateCheckResult Fallback(FontUpdateFallbackReason reason)
        {
            return new FontUpdateCheckResult(baseline, null, reason, DateTimeOffset.MinValue);
        }
    }
}
