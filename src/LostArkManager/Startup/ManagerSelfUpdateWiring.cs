/*
 * Drives the manager's self-update from an update check to a helper launch. A release is kept only
 * from a usable check result, and the download spec is built from that one release.
 * InspectDownload accepts the downloaded file only when its size, digest and location match the
 * same release. Apply then refuses to proceed while any ticket file exists, runs Prepare, launches
 * the helper from the pending file, and requests exit only once a positive helper PID comes back.
 * Each result object carries flags that show how far the sequence got.
 */
using System;
using System.IO;
using Bribetro.LostArkManager.Update;
using Bribetro.LostArkManager.Download;

namespace Bribetro.LostArkManager.Startup
{
    // 桌面 outer confirmation flow 的可测服务层（唯一构造点原则）：
    // 确认步骤必须构造 *同一个* ManagerReleaseV1 身份给下载计划，
    // 调用序列固定为 ticket 门禁 -> Prepare -> LaunchHelper。
    internal sealed class ManagerSelfUpdateDownloadCheck
    {
        /// <summary>
        /// Stays false unless InspectDownload verifies the file, and PendingPath is filled in only
        /// together with it.
        /// </summary>
        internal bool Accepted;
        internal string PendingPath = string.Empty;
        internal string Message = string.Empty;
    }
    internal sealed class ManagerSelfUpdateWiringResult
    {
        internal bool TicketBlocked;
        internal bool PrepareAttempted;
        /// <summary>
        /// Zero when Apply stops before launching; otherwise one, even if the launch throws.
        /// </summary>
        internal int LaunchAttempts;
        internal bool HelperLaunched;
        internal bool ExitRequested;
        /// <summary>
        /// Defaults to an outcome other than Ready, so a result returned before Prepare never looks
        /// successful. PrepareAttempted tells whether this value is real.
        /// </summary>
        internal SelfUpdatePrepareOutcome PrepareOutcome
            = SelfUpdatePrepareOutcome.TargetUnsafe;
        internal string PrepareReason = string.Empty;
        /// <summary>
        /// Stays -1 unless the helper started with a positive PID.
        /// </summary>
        internal int HelperPid = -1;
        internal string Message = string.Empty;
    }
    internal static class ManagerSelfUpdateWiring
    {
        // 仅可用、未被硬拒绝、版本可比较且确有更新的检查结果才交出 ManagerReleaseV1
        internal static ManagerReleaseV1 SelectRetainedRelease(
            ManagerUpdateCheckResult result)
        {
            if (result == null || !result.Available || result.HardRejected)
            { return null; }
            if (!result.UpdateAvailable || !result.VersionComparable)
            { return null; }
            return result.Release;
        }
        internal static string PromptText(ManagerReleaseV1 release)
        {
            if (release == null)
            { throw new ArgumentNullException("release"); }
            return "现在更新管理器？\r\n\r\n"
                + "当前版本：" + ManagerUpdatePresentation.CurrentVersion()
                + "\r\n新版本：" + release.Version
                + "\r\n大小：" + DownloadCacheEngine.FormatBytes(release.Bytes)
                + "\r\n\r\n确认后会先下载并校验，再关闭本程序完成替换；下载期间可以取消。";
        }
        // 下载计划唯一身份构造点：componentId=manager-exe-v1，
        // URL、文件名、大小与 SHA-256 取自同一个 ManagerReleaseV1
        internal static DownloadSpec CreateSpec(ManagerReleaseV1 release)
        {
            if (release == null) { throw new ArgumentNullException("release"); }
            // ExpectedBytes and ExpectedSha256 are the same values that InspectDownload later
            // compares the finished object against.
            return new DownloadSpec
            {
                ComponentId = "manager-exe-v1",
                Label = "BRIBETRO LOST ARK 管理器 " + release.Version,
                Url = release.Url,
                FileName = release.FileName,
                ExpectedBytes = release.Bytes,
                ExpectedSha256 = release.Sha256
            };
        }
        // 把下载引擎结果映射成 Prepare 入参；只有已完成且产物在 pending 树内才接受
        internal static ManagerSelfUpdateDownloadCheck InspectDownload(
            DownloadPlanResult result, ManagerReleaseV1 frozenRelease,
                SelfUpdatePaths paths)
        {
            if (paths == null) { throw new ArgumentNullException("paths"); }
            ManagerSelfUpdateDownloadCheck check = new ManagerSelfUpdateDownloadCheck();
            // Without the release the download cannot be checked, so the result stays unaccepted
            // and carries only a message.
            if (frozenRelease == null)
            {
                check.Message = "程序更新完成下载时缺少已验证的版本身份";
                return check;
            }
            // Exactly one non-null, completed object is required. Zero objects, several objects or
            // an unfinished one are all rejected.
            if (result == null || result.Objects.Count != 1 ||
                result.Objects[0] == null ||
                result.Objects[0].State != DownloadRunState.Completed)
            {
                check.Message = "程序更新下载没有产生唯一的已校验缓存对象";
                return check;
            }
            // 宿主再核对下载产物的大小、SHA-256 与 pending 位置，确保它就是已验证的对象
            DownloadObjectResult item = result.Objects[0];
            // The digest comparison is ordinal, so it must match the release text exactly,
            // including letter case. A null FinalPath is tested as an empty string rather than
            // throwing.
            if (item.Bytes != frozenRelease.Bytes ||
                !string.Equals(item.Sha256, frozenRelease.Sha256,
                    StringComparison.Ordinal) ||
                !paths.IsInsidePending(item.FinalPath ?? string.Empty))
            {
                check.Message = "程序更新下载结果与已验证清单的 bytes / SHA-256 / pending 路径不匹配";
                return check;
            }
            check.Accepted = true;
            check.PendingPath = item.FinalPath;
            return check;
        }
        // 下载与 Prepare 的 pending 校验必须使用同一串规范化 pending 根；
        // 调用方不得自行拼接 pending 目录
        internal static string PendingCacheRoot(SelfUpdatePaths paths)
        {
            if (paths == null) { throw new ArgumentNullException("paths"); }
            return paths.PendingRoot;
        }
        internal static bool FindBlockingTicket(SelfUpdatePaths paths, out string message)
        {
            if (paths == null) { throw new ArgumentNullException("paths"); }
            message = string.Empty;
            // With no ticket file nothing blocks. Any file at all blocks, whether it reads or not,
            // and it is never changed here.
            if (!File.Exists(paths.TicketPath)) { return false; }
            string reason;
            SelfUpdateTicket ticket = SelfUpdateTicketStore.Read(paths, out reason);
            // Null covers every Read failure, including a file removed after the existence check.
            // The reason code is dropped.
            if (ticket == null)
            {
                message = "本机存在一份无法解析的更新凭据，已停止本次更新，未改动它";
                return true;
            }
            // A readable ticket blocks whatever its state, and the message names that state.
            message = "上一次更新尚未收尾（"
                + SelfUpdateTicketStore.StateText(ticket.State)
                + "），已停止本次更新，未改动它。重新启动程序会自动收尾。";
            return true;
        }
        internal static string Describe(SelfUpdatePrepareOutcome outcome, string reason)
        {
            switch (outcome)
            {
                case SelfUpdatePrepareOutcome.Ready:
                    return "更新准备就绪";
                case SelfUpdatePrepareOutcome.TargetDirectoryNotWritable:
                    // For this outcome a non-blank reason replaces the fixed text, whereas the
                    // other outcomes append the reason to theirs.
                    return string.IsNullOrWhiteSpace(reason)
                        ? "程序所在目录不可写，无法更新" : reason;
                case SelfUpdatePrepareOutcome.TargetUnsafe:
                    return "程序自身路径未通过安全检查，已拒绝更新：" + reason;
                case SelfUpdatePrepareOutcome.PendingVerificationFailed:
                    return "下载到的新版本未通过字节校验，已拒绝更新：" + reason;
                case SelfUpdatePrepareOutcome.UpdateAlreadyInProgress:
                    return "已有一次更新正在进行，本次未开始：" + reason;
                case SelfUpdatePrepareOutcome.UnresolvedTransaction:
                    return "上一次更新尚未收尾，本次未开始：" + reason;
                case SelfUpdatePrepareOutcome.TicketWriteFailed:
                    return "无法写入更新凭据，已中止：" + reason;
                default:
                    return "更新未开始：" + reason;
            }
        }
        // 调用序列：ticket 门禁 -> Prepare -> LaunchHelper。
        // 仅 helper PID 可用时才请求退出；任一步失败都不退出
        internal static ManagerSelfUpdateWiringResult Apply(SelfUpdatePaths paths,
            ISelfUpdateHost host, ManagerReleaseV1 release, string pendingPath)
        {
            if (paths == null) { throw new ArgumentNullException("paths"); }
            if (host == null) { throw new ArgumentNullException("host"); }
            if (release == null) { throw new ArgumentNullException("release"); }
            ManagerSelfUpdateWiringResult result = new ManagerSelfUpdateWiringResult();
            string blockMessage;
            // A blocking ticket ends the sequence before Prepare, so PrepareAttempted stays false.
            if (FindBlockingTicket(paths, out blockMessage))
            {
                result.TicketBlocked = true;
                result.Message = blockMessage;
                return result;
            }
            // The target is always the host's own executable path, and fresh default options are
            // used every time.
            SelfUpdatePrepareResult prepared = SelfUpdateInitiator.Prepare(paths, host,
                release, host.SelfExecutablePath, pendingPath,
                new SelfUpdatePrepareOptions());
            result.PrepareAttempted = true;
            result.PrepareOutcome = prepared.Outcome;
            result.PrepareReason = prepared.Reason ?? string.Empty;
            // Any outcome other than Ready ends here without a launch, with the message taken from
            // Describe.
            if (prepared.Outcome != SelfUpdatePrepareOutcome.Ready)
            {
                result.Message = Describe(prepared.Outcome, result.PrepareReason);
                return result;
            }
            // Counted before the call so that a launch which throws still shows one attempt.
            result.LaunchAttempts = 1;
            int helperPid;
            try
            {
                helperPid = SelfUpdateInitiator.LaunchHelper(host, pendingPath);
            }
            catch (Exception ex)
            {
                // Any launch exception becomes a message that includes its type name.
                // ExitRequested stays false, so the program keeps running.
                result.Message = "未能启动更新程序，本次更新没有开始：" + ex.GetType().Name + ": " + ex.Message;
                return result;
            }
            // A PID of zero or below also counts as a failed launch.
            if (helperPid <= 0)
            {
                result.Message = "未能启动更新程序，本次更新没有开始";
                return result;
            }
            result.HelperLaunched = true;
            result.HelperPid = helperPid;
            // Exit is requested only on this path, after a positive helper PID.
            result.ExitRequested = true;
            result.Message = "正在关闭程序以完成更新";
            return result;
        }
    }
}
