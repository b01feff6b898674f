/*
 * Keeps the last accepted signed update manifest on disk and decides what the startup update check
 * reports. ManagerUpdateService.Check computes a minimum ordinal from the embedded baseline and
 * the store's recorded ordinal. It fetches through the transport and verifies the bytes against
 * that floor, saving them on success. When the network gives no usable manifest, it re-verifies
 * the stored envelope with the same clock and floor. ManagerUpdatePresentation then maps the
 * filled ManagerUpdateCheckResult to one of three fixed phrases.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Bribetro.LostArkManager.Catalog;

namespace Bribetro.LostArkManager.Update
{
    // 已接受最新 manifest 的本地快照。一个目录同时承载字节和单调序号: 已知
    // 序号只许写入同时通过验签的字节, 维护者只能撤回最新包、不能把用户回退
    // 到一个各方面都更旧却仍然有效的 manifest。
    internal sealed class ManagerUpdateStore
    {
        /// <summary>
        /// Size cap for the state file: a larger file is treated as ordinal 0, and the same value
        /// is handed to the parser as its limit.
        /// </summary>
        private const int MaximumStateBytes = 4096;

        private readonly string directory;
        private readonly string envelopePath;
        private readonly string statePath;

        /// <summary>
        /// Only rooted paths are accepted; the path is normalised with GetFullPath and trailing
        /// separators are trimmed, so both file paths are built from the same normalised directory.
        /// </summary>
        internal ManagerUpdateStore(string exactDirectory)
        {
            if (String.IsNullOrWhiteSpace(exactDirectory) || !Path.IsPathRooted(exactDirectory))
            {
                throw new ArgumentException("需要绝对目录", "exactDirectory");
            }
            directory = Path.GetFullPath(exactDirectory).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            envelopePath = Path.Combine(directory, "manifest.v1.envelope.json");
            statePath = Path.Combine(directory, "state.v1.json");
        }

        /// <summary>
        /// Resolves the store to a fixed three-level subfolder under the user's
        /// LocalApplicationData and fails if that folder cannot be located.
        /// </summary>
        internal static ManagerUpdateStore CreateProduction()
        {
            string localAppRoot = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            if (String.IsNullOrWhiteSpace(localAppRoot))
            {
                throw new InvalidOperationException("无法定位 LocalApplicationData");
            }
            return new ManagerUpdateStore(Path.Combine(
                Path.Combine(Path.Combine(localAppRoot, "BRIBETRO"), "LostArkManager"),
                "manager-update"));
        }

        internal string Directory
        {
            get { return directory; }
        }

        // 只在 state 完整自洽时回读非负序号; 损坏都按 0 处理, 让更差的情况
        // 落到内置基线上。
        internal long HighestSeenOrdinal
        {
            get
            {
                // Every failure returns 0: a missing file, an empty or oversized file, a
                // non-object document, an absent key, a non-integer number, or a read or parse
                // exception.
                if (!File.Exists(statePath))
                {
                    return 0;
                }
                try
                {
                    byte[] stateBytes = File.ReadAllBytes(statePath);
                    if (stateBytes.Length == 0 || stateBytes.Length > MaximumStateBytes)
                    {
                        return 0;
                    }
                    Dictionary<string, object> stateObject = StrictJsonParser.ParseUtf8(
                        stateBytes, MaximumStateBytes) as Dictionary<string, object>;
                    if (stateObject == null || !stateObject.ContainsKey("highestSeenOrdinal"))
                    {
                        return 0;
                    }
                    JsonNumber number = stateObject["highestSeenOrdinal"] as JsonNumber;
                    long value;
                    // NumberStyles.None rejects a sign, so "-3" yields 0; "9223372036854775808"
                    // overflows Int64.TryParse and also yields 0, while "42" yields 42.
                    if (number == null || !number.IsInteger
                        || !Int64.TryParse(number.Raw, NumberStyles.None,
                            CultureInfo.InvariantCulture, out value))
                    {
                        return 0;
                    }
                    return value;
                }
                catch (InvalidDataException)
                {
                    return 0;
                }
                catch (IOException)
                {
                    return 0;
                }
                catch (UnauthorizedAccessException)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Cached bytes are verified again on every load, with the caller's clock and floor, so a
        /// stored envelope must pass the same checks as a network response; reason ends as
        /// "missing", "ok", "invalid:&lt;message&gt;", "io-error" or "access-denied".
        /// </summary>
        internal ManagerReleaseV1 LoadVerified(
            ManagerUpdateRsaPublicKey publicKey,
            DateTimeOffset nowUtc,
            long minimumOrdinal,
            out string reason)
        {
            // Preset so that the early return for an absent file reports "missing".
            reason = "missing";
            if (!File.Exists(envelopePath))
            {
                return null;
            }
            try
            {
                byte[] bytes = File.ReadAllBytes(envelopePath);
                ManagerReleaseV1 release = SignedManagerManifestV1Verifier.Verify(
                    bytes, publicKey, nowUtc, minimumOrdinal);
                reason = "ok";
                return release;
            }
            catch (InvalidDataException rejected)
            {
                reason = "invalid:" + rejected.Message;
                return null;
            }
            catch (IOException)
            {
                reason = "io-error";
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                reason = "access-denied";
                return null;
            }
        }

        // 只在字节通过验签之后才有意义。写失败只丢失缓存复用, 不影响启动,
        // 也不向用户抛错。
        internal bool Save(byte[] envelope, ManagerReleaseV1 release)
        {
            try
            {
                // Creates the store directory on first save; it does nothing if the directory
                // already exists.
                System.IO.Directory.CreateDirectory(directory);
                // The envelope is written before the state, so a state write that fails still
                // leaves the new envelope stored and returns false.
                SelfUpdateAtomicFile.WriteBytes(envelopePath, envelope);

                // 只写本类自己认得的字段, 不顺带存任何来源 URL 之类的东西。
                System.Text.StringBuilder stateJson = new System.Text.StringBuilder();
                // Produces, for example,
                // {"schemaVersion":1,"highestSeenOrdinal":42,"payloadSha256":"…","version":"1.2.3"};
                // of these fields, this class reads back only highestSeenOrdinal.
                stateJson.Append("{\"schemaVersion\":1");
                stateJson.Append(",\"highestSeenOrdinal\":")
                    .Append(release.Ordinal.ToString(CultureInfo.InvariantCulture));
                stateJson.Append(",\"payloadSha256\":\"").Append(release.PayloadSha256);
                stateJson.Append("\",\"version\":\"").Append(release.Version).Append("\"}");
                // Encodes the state as UTF-8 without a byte-order mark.
                SelfUpdateAtomicFile.WriteBytes(statePath,
                    new System.Text.UTF8Encoding(false).GetBytes(stateJson.ToString()));
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    // 一次检查的结果。"没更新" 和 "检查失败" 是两码事: 两者都不阻断启动,
    // 但界面上只有真检测到时才说 "已是最新"。"连不上" 绝不说最新。
    internal sealed class ManagerUpdateCheckResult
    {
        /// <summary>
        /// Null means no verified manifest came from either the network or the cache; Available is
        /// derived from this field alone.
        /// </summary>
        internal ManagerReleaseV1 Release;
        /// <summary>
        /// Set when network bytes arrived but failed verification; the cache may still fill Release
        /// afterwards.
        /// </summary>
        internal bool HardRejected;
        internal bool UpdateAvailable;
        /// <summary>
        /// When the release version cannot be compared with the running version, Describe reports
        /// "unavailable" instead of "up to date".
        /// </summary>
        internal bool VersionComparable;
        internal bool Stale;
        internal bool ServerBusy;
        internal bool ClockBehind;

        internal bool Available
        {
            get { return Release != null; }
        }

        /// <summary>
        /// Stays Unavailable until Complete records Network or Cache.
        /// </summary>
        internal ManagerUpdateSourceKind Source = ManagerUpdateSourceKind.Unavailable;

        internal string Reason = String.Empty;
    }

    // 框外只许出现这一套措辞: 说 "有新版本" / "已是最新" / "暂时无法检查更新"。
    // 从不说 "安全" / "签名" 这种承诺。
    internal static class ManagerUpdatePresentation
    {
        internal const string Unavailable = "暂时无法检查更新";
        internal const string UpToDate = "已是最新版本";

        internal static string CurrentVersion()
        {
            Version value = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (value == null)
            {
                return "0.0.0";
            }
            return value.Major.ToString(CultureInfo.InvariantCulture) + "."
                + value.Minor.ToString(CultureInfo.InvariantCulture) + "."
                + value.Build.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only Release, UpdateAvailable and VersionComparable are consulted; Stale, HardRejected,
        /// ServerBusy and ClockBehind do not change the phrase.
        /// </summary>
        internal static string Describe(ManagerUpdateCheckResult result)
        {
            if (result == null || !result.Available)
            {
                return Unavailable;
            }
            if (result.UpdateAvailable)
            {
                // 不把安全属性写进去。
                return "有新版本 " + result.Release.Version + " 可更新";
            }
            return !result.VersionComparable ? Unavailable : UpToDate;
        }
    }

    // 启动 manifest 层。失败是 unavailable。
    internal sealed partial class ManagerUpdateService
    {
        private readonly IManagerManifestV1Transport transport;
        private readonly ManagerUpdateRsaPublicKey publicKey;
        private readonly ManagerUpdateStore store;
        private readonly Func<DateTimeOffset> utcNow;

        internal ManagerUpdateService(
            IManagerManifestV1Transport transportValue,
            ManagerUpdateRsaPublicKey publicKeyValue,
            ManagerUpdateStore storeValue,
            Func<DateTimeOffset> utcNowValue)
        {
            transport = transportValue;
            publicKey = publicKeyValue;
            store = storeValue;
            // A null clock falls back to the system UTC clock, so Check can always call utcNow.
            utcNow = utcNowValue != null ? utcNowValue : delegate { return DateTimeOffset.UtcNow; };
        }

        /// <summary>
        /// Production wiring: HTTP transport for the given mirror, the embedded public key, the
        /// per-user store and the system clock.
        /// </summary>
        internal static ManagerUpdateService CreateProduction(Uri manifestMirror)
        {
            return new ManagerUpdateService(
                new HttpManagerManifestV1Transport(manifestMirror),
                ManagerUpdateTrustAnchorV1.CreatePublicKey(),
                ManagerUpdateStore.CreateProduction(),
                delegate { return DateTimeOffset.UtcNow; });
        }

        // 拉取、验签、判断是否比当前新; 网络结果不可用时退回本地已验签的缓存。
        internal ManagerUpdateCheckResult Check(string currentVersion, System.Threading.CancellationToken cancellationToken)
        {
            ManagerUpdateCheckResult result = new ManagerUpdateCheckResult();
            // Without a key or a store, the check returns at once with Release null, so it is
            // shown as unavailable, and no fetch is attempted.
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
            // The floor blocks rollback. With baseline 5 and a stored 7 the floor is 7, while a
            // corrupt state file reads as 0, so the floor falls back to 5.
            long floor = Math.Max(ManagerUpdateTrustAnchorV1.EmbeddedBaselineOrdinal, store.HighestSeenOrdinal);

            if (transport != null)
            {
                byte[] response = null;
                try
                {
                    // Cancellation is rethrown to the caller; the three listed failure types are
                    // recorded in Reason and fall through to the cache.
                    response = transport.Fetch(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (ManagerManifestProtocolException transportRejected)
                {
                    result.Reason = "protocol:" + transportRejected.Message;
                }
                catch (IOException network)
                {
                    result.Reason = "network:" + network.Message;
                    // ServerBusy is only ever set on the IOException path.
                    result.ServerBusy = SignedManifestHttpCore.IsServerBusy(network);
                }
                catch (System.Net.WebException network)
                {
                    result.Reason = "network:" + network.Message;
                }
                if (response != null)
                {
                    try
                    {
                        ManagerReleaseV1 fresh = SignedManagerManifestV1Verifier.Verify(
                            response, publicKey, now, floor);
                        // Save's return value is ignored; a failed write still yields a Network
                        // result.
                        store.Save(response, fresh);
                        Complete(result, fresh, ManagerUpdateSourceKind.Network,
                            "verified", currentVersion, now);
                        return result;
                    }
                    catch (InvalidDataException rejected)
                    {
                        // A rejected response does not end the check: the cache is still tried,
                        // and this reason carries into a cache-sourced result.
                        result.HardRejected = true;
                        result.Reason = "rejected:" + rejected.Message;
                        result.ClockBehind = SignedManagerManifestV1Verifier.IsClockRejection(rejected);
                    }
                }
            }

            string cacheReason;
            // The cache is checked with the same now and floor, so it cannot supply a manifest
            // older than the floor the network response was held to.
            ManagerReleaseV1 cached = store.LoadVerified(publicKey, now, floor, out cacheReason);
            if (cached != null)
            {
                Complete(result, cached, ManagerUpdateSourceKind.Cache,
                    result.Reason.Length == 0 ? "cache" : result.Reason, currentVersion, now);
                return result;
            }
            // "cache-" plus the load reason, such as "cache-missing", appears only when nothing
            // earlier explained the failure.
            if (result.Reason.Length == 0)
            {
                result.Reason = "cache-" + cacheReason;
            }
            return result;
        }

        /// <summary>
        /// Fills the result from a verified release; IsNewerThan's out flag says whether the
        /// comparison with currentVersion was meaningful.
        /// </summary>
        private static void Complete(ManagerUpdateCheckResult result,
            ManagerReleaseV1 release, ManagerUpdateSourceKind source,
            string reason, string currentVersion, DateTimeOffset now)
        {
            result.Release = release;
            result.Source = source;
            result.Reason = reason;
            bool comparable;
            result.UpdateAvailable = release.IsNewerThan(currentVersion, out comparable);
            result.VersionComparable = comparable;
            result.Stale = release.IsStale(now);
        }
    }
}
