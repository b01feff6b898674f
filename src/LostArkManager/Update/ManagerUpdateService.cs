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
    internal sealed partial class ManagerUpdateService
    {
        /// <summary>实战构造：正式 transport、编译进体的公钥、标准存储、真实 UTC 时钟。</summary>
        internal static ManagerUpdateService CreateProduction()
        {
            return new ManagerUpdateService(
                new HttpManagerManifestV1Transport(),
                ManagerUpdateTrustAnchorV1.CreatePublicKey(),
                ManagerUpdateStore.CreateProduction(),
                () => DateTimeOffset.UtcNow);
        }
    }
}
