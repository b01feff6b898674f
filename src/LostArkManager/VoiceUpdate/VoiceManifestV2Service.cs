/*
 * Decides which v2 manifest one check uses: a freshly fetched and verified envelope, otherwise the
 * verified local cache, otherwise none. Check reads an ordinal floor from the store, asks the
 * transport for bytes, and verifies them. On success it saves and returns them. On a network
 * failure or a rejection it falls back to the cache, using the same floor and clock. The result
 * records where the manifest came from, a short reason string, and whether a fetched envelope was
 * rejected.
 */
namespace Bribetro.LostArkManager.VoiceUpdate {
    using System;
    using System.IO;
    using System.Net;
    using System.Threading;
    using Bribetro.LostArkManager.VoiceInstall;

    /// <summary>
    /// 一次 v2 检查的结果：要么一份验证通过的清单，要么由 Reason 说明如何退化
    /// （网络失败、远端拒绝、缓存不可用等）。
    /// </summary>
    internal sealed class VoiceManifestV2CheckResult {
        internal VoiceManifestV2 Manifest;
        /// <summary>
        /// The defaults describe the no-manifest case: Unavailable source, empty reason, not
        /// rejected. Check fills them in.
        /// </summary>
        internal VoiceManifestV2SourceKind Source = VoiceManifestV2SourceKind.Unavailable;
        internal string Reason = "";
        internal bool HardRejected;

        internal bool Available {
            get { return Manifest != null; }
        }
    }

    /// <summary>
    /// v2 检查的编排者：每次都优先拉远端；远端清单验证通过则保存并使用，
    /// 否则回退到已验证的本地缓存。远端清单被拒绝时标记 HardRejected 并记录拒绝原因。
    /// </summary>
    internal sealed class VoiceManifestV2Service {
        private readonly IVoiceManifestV2Transport transport;
        private readonly VoiceManifestRsaPublicKey publicKey;
        private readonly VoiceManifestV2Store store;
        private readonly Func<DateTimeOffset> utcNow;

        internal VoiceManifestV2Service(
            IVoiceManifestV2Transport transportValue,
            VoiceManifestRsaPublicKey publicKeyValue,
            VoiceManifestV2Store storeValue,
            Func<DateTimeOffset> utcNowValue) {
            transport = transportValue;
            publicKey = publicKeyValue;
            store = storeValue;
            // A null clock falls back to the system UTC time, so a caller may inject a fixed
            // instant instead.
            utcNow = utcNowValue ?? delegate { return DateTimeOffset.UtcNow; };
        }

        internal static VoiceManifestV2Service CreateProduction() {
            return new VoiceManifestV2Service(
                new HttpVoiceManifestV2Transport(),
                VoiceManifestTrustAnchorV2.CreatePublicKey(),
                VoiceManifestV2Store.CreateProduction(),
                delegate { return DateTimeOffset.UtcNow; });
        }

        internal VoiceManifestV2CheckResult Check(CancellationToken cancellationToken) {
            VoiceManifestV2CheckResult result = new VoiceManifestV2CheckResult();
            // Without a key or a store nothing can be verified, so the result is returned
            // unavailable without fetching.
            if (publicKey == null || store == null) {
                result.Reason = "trust-anchor-unavailable";
                return result;
            }
            DateTimeOffset now = utcNow();
            // The floor is the larger of the built-in constant and the stored highest ordinal.
            // With no state file the stored value is 0, so the constant wins.
            long minimumOrdinal = Math.Max(
                VoiceManifestTrustAnchorV2.EmbeddedBaselineOrdinal, store.HighestSeenOrdinal);

            byte[] envelope = null;
            if (transport != null) {
                try {
                    envelope = transport.Fetch(cancellationToken);
                } catch (OperationCanceledException) {
                    throw;
                } catch (IOException ex) {
                    result.Reason = "network:" + ex.Message;
                } catch (WebException ex) {
                    result.Reason = "network:" + ex.Message;
                }
                if (envelope != null) {
                    try {
                        VoiceManifestV2 fresh = SignedVoiceManifestV2Verifier.Verify(
                            envelope, publicKey, now, minimumOrdinal);
                        // The manifest is returned whether or not the store write succeeds.
                        store.Save(envelope, fresh);
                        result.Manifest = fresh;
                        result.Source = VoiceManifestV2SourceKind.Network;
                        result.Reason = "verified";
                        return result;
                    } catch (InvalidDataException ex) {
                        // A rejected download still falls back to the cache. HardRejected and the
                        // rejected: reason stay set even when the cache supplies a manifest.
                        result.HardRejected = true;
                        result.Reason = "rejected:" + ex.Message;
                    }
                }
            }

            string cacheReason;
            VoiceManifestV2 cached = store.LoadVerified(publicKey, now, minimumOrdinal, out cacheReason);
            if (cached != null) {
                result.Manifest = cached;
                result.Source = VoiceManifestV2SourceKind.Cache;
                // Any earlier network or rejection reason is kept over the cache reasons. For
                // example, with a null transport and no envelope file, Reason ends up as
                // cache-missing.
                if (result.Reason.Length == 0) {
                    result.Reason = "cache";
                }
                return result;
            }
            if (result.Reason.Length == 0) {
                result.Reason = "cache-" + cacheReason;
            }
            return result;
        }
    }
}
