/*
 * Answers whether a newer manager release exists, without downloading or applying anything. Check
 * fetches the signed manifest through the transport and verifies it against the public key, the
 * clock and a minimum ordinal, and saves only a verified body to the store. If the fetch fails or
 * the body is rejected, it falls back to the store's cached copy, which is verified again the same
 * way. Complete then fills in the result with the release, its source, a reason, and the version
 * and staleness comparisons.
 */
using System;
using System.Net;
using System.Threading;

namespace Bribetro.LostArkManager.Update
{
    /// <summary>
    /// 更新检查流程：
    /// 拉取(网络) → verifier → 存证缓存 → 读缓存 → 缓存验签 → 给出“有无新版”。
    /// 结论只回答“有没有更新”，本阶段不下载不应用。
    /// </summary>
    internal sealed class ManagerUpdateService
    {
        readonly IManagerManifestV1Transport transport;
        readonly ManagerUpdateRsaPublicKey publicKey;
        readonly ManagerUpdateStore store;
        /// <summary>
        /// Injected clock, read once per Check so every time-dependent test in that call sees the
        /// same instant.
        /// </summary>
        readonly Func<DateTimeOffset> utcNow;

        internal ManagerUpdateService(
            IManagerManifestV1Transport transportValue,
            ManagerUpdateRsaPublicKey publicKeyValue,
            ManagerUpdateStore storeValue,
            Func<DateTimeOffset> utcNowValue)
        {
            transport = transportValue;
            publicKey = publicKeyValue;
            store = storeValue;
            // A null clock falls back to system UTC time, so tests can pass a fixed clock and
            // callers that don't care can pass null.
            utcNow = utcNowValue ?? (() => DateTimeOffset.UtcNow);
        }

        /// <summary>实战构造：正式 transport、编译进体的公钥、标准存储、真实 UTC 时钟。</summary>
        internal static ManagerUpdateService CreateProduction()
        {
            return new ManagerUpdateService(
                new HttpManagerManifestV1Transport(),
                ManagerUpdateTrustAnchorV1.CreatePublicKey(),
                ManagerUpdateStore.CreateProduction(),
                () => DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// 执行一次更新检查。除取消外不抛出：任何结局都体现为结果对象，
        /// 默认维持安全的“未发现更新”。
        /// </summary>
        internal ManagerUpdateCheckResult Check(string currentVersion, CancellationToken cancellationToken)
        {
            ManagerUpdateCheckResult result = new ManagerUpdateCheckResult();
            // Without a key nothing can be verified, so Check stops before touching the network or
            // the cache, and the result keeps its default of no update.
            if (publicKey == null)
            {
                result.Reason = "trust-anchor-not-provisioned";
                return result;
            }
            if (store == null)
            {
                result.Reason = "store-unavailable";
                return result;
            }

            DateTimeOffset now = utcNow();
            // The ordinal floor is the larger of a fixed constant and the store's highest seen
            // ordinal, so a cleared or lower stored value can never lower it; the same floor
            // applies to the network body and to the cache.
            long highestSeenOrdinal = Math.Max(2026081900L, store.HighestSeenOrdinal);

            // 1) 拉取
            if (transport != null)
            {
                byte[] body = null;
                try
                {
                    // Cancellation is rethrown, while IO and web failures only record a network
                    // reason and leave body null, so control falls through to the cache.
                    body = transport.Fetch(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (System.IO.IOException ioEx)
                {
                    result.Reason = "network:" + ioEx.Message;
                }
                catch (WebException webEx)
                {
                    result.Reason = "network:" + webEx.Message;
                }

                if (body != null)
                {
                    try
                    {
                        ManagerReleaseV1 release = SignedManagerManifestV1Verifier.Verify(
                            body, publicKey, now, highestSeenOrdinal);
                        // Saving happens only after Verify returns, so the store never gets a body
                        // that failed verification, and a rejected body leaves the previous cache
                        // in place.
                        store.Save(body, release);
                        Complete(result, release, ManagerUpdateSourceKind.Network, "verified", currentVersion, now);
                        return result;
                    }
                    catch (System.IO.InvalidDataException ex)
                    {
                        // 收到的清单未通过验证：记为硬拒绝，随后仍读取已验证的缓存。
                        result.HardRejected = true;
                        result.Reason = "rejected:" + ex.Message;
                    }
                }
            }

            // 2) 读缓存
            string code;
            // The cached copy is verified again with the same key, time and floor, so a cache that
            // is no longer acceptable yields null plus a code.
            ManagerReleaseV1 cached = store.LoadVerified(publicKey, now, highestSeenOrdinal, out code);
            if (cached != null)
            {
                // An earlier network or rejection reason is kept, so the caller can tell the cache
                // was a fallback; cache is used as the reason only when nothing was recorded
                // before.
                Complete(
                    result,
                    cached,
                    ManagerUpdateSourceKind.Cache,
                    result.Reason.Length == 0 ? "cache" : result.Reason,
                    currentVersion,
                    now);
                return result;
            }

            // Neither source produced a release; the cache code is reported only when no network
            // or rejection reason was set earlier.
            if (result.Reason.Length == 0)
            {
                result.Reason = "cache-" + code;
            }
            return result;
        }

        static void Complete(ManagerUpdateCheckResult result, ManagerReleaseV1 release, ManagerUpdateSourceKind source, string reason, string currentVersion, DateTimeOffset now)
        {
            result.Release = release;
            result.Source = source;
            result.Reason = reason;
            bool comparable;
            // The out flag records whether the two versions could be ordered, so callers can tell
            // an unknown comparison from a plain no-update.
            result.UpdateAvailable = release.IsNewerThan(currentVersion, out comparable);
            result.VersionComparable = comparable;
            result.Stale = release.IsStale(now);
        }
    }
}
