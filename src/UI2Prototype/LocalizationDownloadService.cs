/*
 * Drives a font package from a trust-checked manifest to a verified cache file that is ready for
 * install confirmation. Check starts an asynchronous manifest check that fills the offers and
 * bumps a check generation. Start then demands a verified check of that same generation, freezes a
 * one-item plan, and launches a runner whose Progress and Finished callbacks map engine states
 * onto phases. OnFinished re-derives the expected cache path and recomputes the size and SHA-256
 * before reaching Ready. ReadyForInstall and RequireCurrentInstallInput hand out the frozen
 * selection and re-validate it. A settled signal is replaced whenever a start, resume or cancel
 * begins, and StopForCloseAsync waits on it until the engine comes to rest.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.FontUpdate;
using Bribetro.LostArkManager.Catalog;

namespace Bribetro.UI2Prototype
{
    // Owns the remote-font workflow: manifest check, download, pause, resume,
    // cancel and final verification.  Every state mutation is taken under one
    // lock, and each change is published as a snapshot copy.
    internal sealed class LocalizationDownloadService : IDisposable
    {
        private readonly FontUpdateService updates;
        private readonly PrototypeFontStateStore store;
        private readonly CachePathPolicy cache;
        /// <summary>
        /// Factory called once per Start, so every new runner gets its own download transport.
        /// </summary>
        private readonly Func<IDownloadTransport> transport;
        private readonly string cacheRoot;
        private readonly object sync = new object();
        /// <summary>
        /// Cancelled by StopForCloseAsync and Dispose; its token is the only cancellation handed to
        /// the manifest check.
        /// </summary>
        private readonly CancellationTokenSource lifetime =
            new CancellationTokenSource();
        private LocalizationSnapshot state = new LocalizationSnapshot();
        /// <summary>
        /// Set only by a check that verified the remote manifest, and cleared when a new check
        /// begins or fails, so Start's CHECK_REQUIRED guard sees null while a check is running.
        /// </summary>
        private FontUpdateCheckResult check;
        private FontUpdateDownloadSelection selection;
        private string[] selectedHistory = new string[0];
        /// <summary>
        /// The check generation the selection came from; ReadyForInstall refuses once a later Check
        /// has incremented the generation.
        /// </summary>
        private int selectedGeneration;
        private DownloadPlanProjection plan;
        private DownloadPlanRunner runner;
        /// <summary>
        /// Starts as an already finished task, so StopForCloseAsync can await it even when no check
        /// has ever run.
        /// </summary>
        private Task checkTask = Task.FromResult(0);
        /// <summary>
        /// Starts completed, so closing with no operation does not wait; a pending source is
        /// installed by Start, Resume and Cancel and later completed by a Paused or Failed progress
        /// report or by OnFinished.
        /// </summary>
        private TaskCompletionSource<bool> settled = CompletedSignal();
        private bool stopping;
        /// <summary>
        /// Intent flags that persist until the engine confirms, so intermediate progress reports
        /// keep showing Pausing or Cancelling instead of reverting to the engine's own phase.
        /// </summary>
        private bool pauseRequested, cancelRequested;
        /// <summary>
        /// Non-null forces OnFinished to fail whatever result the runner reports.
        /// </summary>
        private string progressMismatch;
        internal event Action<LocalizationSnapshot> Changed;

        internal LocalizationDownloadService(string prototypeRoot,
            string localData)
            : this(prototypeRoot, localData,
                new HttpFontUpdateManifestTransport(),
                () => new HttpDownloadTransport())
        {
        }

        // Manifest transport and file transport are independently
        // replaceable, while the cache root and state-store locations remain
        // fixed.
        internal LocalizationDownloadService(string prototypeRoot,
            string localData, IFontUpdateManifestTransport manifestTransport,
            Func<IDownloadTransport> downloadTransport)
        {
            // The cache root is fixed under the prototype root, and the same string is later
            // passed into every FrozenInstallInput.
            cacheRoot = Path.Combine(prototypeRoot, "runtime-data",
                "localization", "cache", "v1");
            cache = new CachePathPolicy(cacheRoot);
            transport = downloadTransport;
            store = new PrototypeFontStateStore(
                FileFontUpdateStateStore.CreateForTest(Path.Combine(
                    localData, "BRIBETRO", "LostArkManager", "font-update")),
                FileFontUpdateStateStore.CreateForTest(Path.Combine(
                    prototypeRoot, "runtime-data", "localization", "font-update")));
            // The embedded catalog bytes are validated by CatalogV3Loader before they become the
            // update baseline.
            byte[] pinned;
            using (Stream source = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Bribetro.ReadOnly.FontCatalog"))
            using (MemoryStream output = new MemoryStream())
            {
                source.CopyTo(output); pinned = output.ToArray();
            }
            updates = new FontUpdateService(
                FontUpdateBaseline.FromPinnedEmbeddedCatalog(
                    CatalogV3Loader.ValidatePinnedEmbedded(pinned)),
                manifestTransport,
                FontUpdateTrustAnchorV1.CreatePublicKey(), store,
                () => DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Produces an already-completed signal, used as the initial settled value.
        /// </summary>
        private static TaskCompletionSource<bool> CompletedSignal()
        {
            TaskCompletionSource<bool> source =
                new TaskCompletionSource<bool>();
            source.SetResult(true);
            return source;
        }

        internal LocalizationSnapshot Snapshot()
        {
            lock (sync) { return state.Copy(); }
        }

        /// <summary>
        /// Uses the same activity test as RequireIdle but ignores the stopping flag.
        /// </summary>
        internal bool Busy
        {
            get
            {
                lock (sync)
                    return state.active || state.checkStatus == "Checking";
            }
        }

        /// <summary>
        /// Callers always hold the lock, so Changed handlers run synchronously inside it; the
        /// checked increment makes revision overflow throw instead of wrapping, and handlers
        /// receive a copy rather than the live state.
        /// </summary>
        private void Publish()
        {
            state.revision = checked(state.revision + 1);
            var changed = Changed;
            if (changed != null) changed(state.Copy());
        }

        private void RequireIdle()
        {
            if (stopping) throw new InvalidOperationException("CLOSE_PENDING");
            if (state.active || state.checkStatus == "Checking")
                throw new InvalidOperationException("TASK_ACTIVE");
        }

        internal void Check()
        {
            lock (sync)
            {
                RequireIdle();
                // The new generation makes any offer shown from the previous check stale for
                // Start.
                state.activityOrder = TaskActivity.Next();
                check = null;
                state.offers = new DownloadOffer[0];
                state.checkedAtUtc = "";
                state.checkStatus = "Checking";
                state.checkMessage = "正在检查可信汉化清单…";
                state.checkGeneration = checked(state.checkGeneration + 1);
                Publish();
                // Assigned inside the lock; CheckAsync runs on this thread until its first await,
                // and re-entering the lock from the same thread is allowed.
                checkTask = CheckAsync();
            }
        }

        // The check continues on the thread pool; every state mutation is
        // lock-owned, and any failure while applying the result is reported
        // as a failed check.
        private async Task CheckAsync()
        {
            FontUpdateCheckResult result;
            try
            {
                result = await updates.CheckAsync(lifetime.Token)
                    .ConfigureAwait(false);
                lock (sync)
                {
                    // A result that arrives after close began is dropped without publishing.
                    if (stopping) return;
                    // On an unverified result, check stays null and the offers stay empty from
                    // Check, so Start keeps refusing.
                    if (!result.HasVerifiedRemote)
                    {
                        state.checkStatus = "Failed";
                        state.checkMessage = "检查没有完成：" +
                            FailureText(result.FallbackReason) + "。请稍后重试。";
                    }
                    else
                    {
                        check = result;
                        state.checkStatus = "Verified";
                        state.checkedAtUtc = DateTimeOffset.UtcNow.ToString("o");
                        state.checkMessage = result.StaleWarning
                            ? "更新信息已核对，但它是一年多以前发布的，请留意。"
                            : "更新信息已核对，可以下载。下载后不会自动安装。";
                        // Offers are always listed simplified first, then traditional.
                        state.offers = new[] {
                            Offer(result.GetTarget("font-zh-cn")),
                            Offer(result.GetTarget("font-zh-tw")) };
                    }
                    Publish();
                }
            }
            catch (Exception error)
            {
                // This path also catches cancellation by the lifetime token, which the stopping
                // test then swallows silently.
                lock (sync)
                {
                    if (stopping) return;
                    check = null;
                    state.offers = new DownloadOffer[0];
                    state.checkStatus = "Failed";
                    state.checkMessage = "本次检查失败：" + error.Message;
                    Publish();
                }
            }
        }

        /// <summary>
        /// Any reason not listed, including unnamed enum values, falls to the trust-anchor message.
        /// </summary>
        private static string FailureText(FontUpdateFallbackReason reason)
        {
            switch (reason)
            {
                case FontUpdateFallbackReason.NetworkUnavailable:
                    return "网络出了问题，没能从更新服务器收全信息";
                case FontUpdateFallbackReason.ProtocolRejected:
                    return "发布来源响应不符合安全规则";
                case FontUpdateFallbackReason.ManifestRejected:
                    return "清单签名、身份或防回退验证失败";
                case FontUpdateFallbackReason.StatePersistenceUnavailable:
                    return "可信状态冲突或无法保存应用验证状态";
                default: return "信任锚不可用";
            }
        }

        /// <summary>
        /// Any locale other than exactly zh-CN is labelled traditional.
        /// </summary>
        private static DownloadOffer Offer(FontUpdateComponentSnapshot target)
        {
            return new DownloadOffer {
                language = target.Locale == "zh-CN" ? "simplified" : "traditional",
                version = target.Version,
                displayVersion = ReleasePresentation.FontVersion(target.Version),
                sha256 = target.Sha256, bytes = target.Bytes
            };
        }

        /// <summary>
        /// Returns a fresh operation id. The generation must equal the current checkGeneration: if
        /// the UI shows offers from generation 2 but a newer check made it 3, Start throws
        /// CHECK_REQUIRED.
        /// </summary>
        internal string Start(string language, int generation)
        {
            lock (sync)
            {
                RequireIdle();
                if (language != "simplified" && language != "traditional")
                    throw new InvalidOperationException("INVALID_LANGUAGE");
                if (check == null || !check.HasVerifiedRemote ||
                    state.checkStatus != "Verified" ||
                    generation != state.checkGeneration)
                    throw new InvalidOperationException("CHECK_REQUIRED");
                FontUpdateDownloadSelection chosen = check.SelectForDownload(language == "simplified"
                    ? "font-zh-cn" : "font-zh-tw");
                // Acceptance is confirmed against the state store before the selection, plan,
                // runner or published state is replaced.
                store.RequireAccepted(chosen);
                selection = chosen;
                selectedHistory = check.History;
                selectedGeneration = generation;
                DownloadSpec spec = selection.CreateDownloadSpec();
                // The spec frozen here is what OnProgress compares every report against.
                plan = DownloadPlanProjection.Freeze(new[] { spec });
                // Only one runner exists at a time; the previous one is disposed before being
                // replaced.
                if (runner != null) runner.Dispose();
                runner = new DownloadPlanRunner(cache, transport());
                // Handlers are attached before runner.Start so the first report reaches
                // OnProgress.
                runner.Progress += OnProgress; runner.Finished += OnFinished;
                state.activityOrder = TaskActivity.Next();
                state.operationId = Guid.NewGuid().ToString("N");
                state.language = language;
                state.version = selection.Version;
                state.displayVersion = ReleasePresentation.FontVersion(selection.Version);
                state.sha256 = selection.Sha256;
                state.manifestSha256 = selection.ManifestPayloadSha256;
                state.manifestOrdinal = selection.Ordinal;
                state.totalBytes = plan.TotalBytes;
                state.completedBytes = 0; state.bytesPerSecond = 0; state.cacheHit = false;
                state.cachePath = "";
                progressMismatch = null;
                pauseRequested = cancelRequested = false;
                // A new pending signal is installed before the runner starts, so closing waits for
                // this operation to settle.
                settled = new TaskCompletionSource<bool>();
                SetPhase("Preparing", "正在准备应用独立缓存…");
                runner.Start(new[] { spec });
                return state.operationId;
            }
        }

        /// <summary>
        /// Because of the empty-id test, an empty id never matches, even before any operation has
        /// set operationId.
        /// </summary>
        private void RequireOperation(string id)
        {
            if (id != state.operationId || String.IsNullOrEmpty(id))
                throw new InvalidOperationException("OPERATION_MISMATCH");
            if (stopping) throw new InvalidOperationException("CLOSE_PENDING");
        }

        internal void Pause(string id)
        {
            lock (sync)
            {
                RequireOperation(id);
                if (!state.canPause) throw new InvalidOperationException("INVALID_PHASE");
                // The flag is set before runner.Pause so reports arriving in between show Pausing;
                // settled is not replaced, and the one from Start or Resume completes when Paused
                // is reported.
                pauseRequested = true; SetPhase("Pausing", "正在请求暂停，等待下载引擎确认…");
                runner.Pause();
            }
        }

        internal void Resume(string id)
        {
            lock (sync)
            {
                RequireOperation(id);
                if (!state.canResume) throw new InvalidOperationException("INVALID_PHASE");
                // Acceptance is checked again because the store may have changed while the
                // download was paused.
                store.RequireAccepted(selection);
                pauseRequested = false;
                settled = new TaskCompletionSource<bool>();
                SetPhase("Preparing", "正在恢复本次冻结的下载计划…");
                runner.Resume();
            }
        }

        internal void Cancel(string id)
        {
            lock (sync)
            {
                RequireOperation(id);
                // canCancel also allows cancelling while Paused or Pausing.
                if (!state.canCancel) throw new InvalidOperationException("INVALID_PHASE");
                cancelRequested = true;
                settled = new TaskCompletionSource<bool>();
                SetPhase("Cancelling", "已请求取消，正在等待缓存清理结果…");
                runner.Cancel();
            }
        }

        /// <summary>
        /// Only Idle, Ready, Cancelled and Failed count as inactive, so a Paused download still
        /// makes Busy true and blocks Check and Start. Every control flag is false once stopping is
        /// set.
        /// </summary>
        private void SetPhase(string phase, string message)
        {
            state.phase = phase; state.message = message;
            state.active = phase != "Idle" && phase != "Ready" &&
                phase != "Cancelled" && phase != "Failed";
            state.canPause = !stopping && (phase == "Preparing" ||
                phase == "Downloading" || phase == "Verifying");
            state.canResume = !stopping && phase == "Paused";
            state.canCancel = !stopping && (state.canPause || phase == "Paused" ||
                phase == "Pausing");
            if (phase != "Downloading") state.bytesPerSecond = 0;
            Publish();
        }

        private void OnProgress(DownloadProgressSnapshot p)
        {
            string mismatch;
            lock (sync)
            {
                // Any report that does not match the frozen plan cancels the runner and skips all
                // further handling of that report.
                mismatch = plan.DescribeMismatch(p);
                if (mismatch != null)
                {
                    progressMismatch = mismatch;
                    cancelRequested = true;
                    runner.Cancel();
                    SetPhase("Cancelling", "进度身份不匹配，正在停止任务：" + mismatch);
                    return;
                }
                state.completedBytes = plan.CompletedBytes(p);
                state.bytesPerSecond = p.BytesPerSecond;
                // Completed reports are ignored; OnFinished alone decides whether the download
                // reaches Ready.
                if (p.State == DownloadRunState.Completed) return;
                string phase = p.State.ToString();
                // Paused or Failed releases a close that is waiting. Cancelled leaves the phase at
                // Cancelling until OnFinished sets Cancelled.
                if (phase == "Paused" || phase == "Failed") settled.TrySetResult(true);
                if (phase == "Cancelled") return;
                // Cancel intent outranks pause intent. For example, while cancelRequested is set,
                // a Downloading report is shown as Cancelling, but Failed still shows through;
                // under pause intent, Paused, Failed and Committing are shown as reported.
                if (cancelRequested && phase != "Failed")
                    SetPhase("Cancelling", "已请求取消，等待引擎确认…");
                else if (pauseRequested && phase != "Paused" && phase != "Failed" &&
                    phase != "Committing") SetPhase("Pausing", "等待引擎确认暂停…");
                else SetPhase(phase, phase == "Paused"
                    ? "下载已暂停。继续时由引擎验证断点；不满足安全续传条件时会重新获取。"
                    : p.Message);
            }
        }

        private void OnFinished(DownloadPlanResult result)
        {
            // The signal is captured up front, so finally completes the signal that was in effect
            // when finishing began, even if a later call replaces settled.
            TaskCompletionSource<bool> signal;
            lock (sync) { signal = settled; }
            try
            {
                lock (sync)
                {
                    // A recorded mismatch overrides even a completed result.
                    if (progressMismatch != null)
                        throw new InvalidDataException("下载进度身份不匹配：" + progressMismatch);
                    if (result.State != DownloadRunState.Completed)
                    {
                        SetPhase(result.State == DownloadRunState.Cancelled ? "Cancelled" : "Failed",
                            result.ErrorMessage ?? "下载未完成。"); return;
                    }
                    SetPhase("FinalVerification", "正在复核目标身份、SHA-256 与缓存提交结果…");
                }
                // The spec is rebuilt from the selection, and cache.Prepare gives the expected
                // final path; the reported path is compared as a full path, ignoring case.
                DownloadSpec spec = selection.CreateDownloadSpec();
                CacheObjectPaths paths = cache.Prepare(spec);
                if (result.Objects.Count != 1) throw new InvalidDataException("下载结果不是唯一目标");
                DownloadObjectResult o = result.Objects[0];
                if (o.State != DownloadRunState.Completed || o.Bytes != spec.ExpectedBytes ||
                    o.Sha256 != spec.ExpectedSha256 || !String.Equals(Path.GetFullPath(o.FinalPath ?? ""),
                    paths.FinalPath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("下载结果身份与冻结计划不符");
                // The lease is held while the file is re-read. BitConverter yields uppercase hex
                // with dashes, which are stripped, and the result is compared ordinally, so
                // ExpectedSha256 must use the same uppercase form.
                using (var lease = cache.AcquireLease(paths))
                using (var fs = CacheFileSafety.OpenVerified(o.FinalPath, FileMode.Open,
                    FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
                using (var sha = SHA256.Create())
                {
                    if (fs.Length != spec.ExpectedBytes || BitConverter.ToString(
                        sha.ComputeHash(fs)).Replace("-", "") != spec.ExpectedSha256)
                        throw new InvalidDataException("最终缓存 SHA-256 复核失败");
                }
                lock (sync)
                {
                    // completedBytes is forced to the total, so Ready always shows a full count.
                    state.completedBytes = state.totalBytes; state.cachePath = o.FinalPath;
                    state.cacheHit = o.CacheHit; SetPhase("Ready", "下载及校验完成，尚未安装。");
                }
            }
            catch (Exception error)
            {
                // Any error from re-verification, including a mismatch, ends in Failed rather than
                // reaching the caller.
                lock (sync) { SetPhase("Failed", "下载结果复核未通过：" + error.Message); }
            }
            finally { signal.TrySetResult(true); }
        }

        internal FrozenInstallInput ReadyForInstall(string operationId)
        {
            lock (sync)
            {
                // The operation id must match and closing must not have begun, as for pause,
                // resume and cancel.
                RequireOperation(operationId);
                if (state.phase != "Ready" || selection == null ||
                    selectedGeneration != state.checkGeneration)
                    throw new InvalidOperationException("VERIFIED_CACHE_REQUIRED");
                // Re-check acceptance of the selection while the lock is held.
                store.RequireAccepted(selection);
                return new FrozenInstallInput(selection, cacheRoot,
                    operationId, selectedGeneration, selectedHistory);
            }
        }

        /// <summary>
        /// Re-runs every ReadyForInstall check, then requires the identical selection object and
        /// generation, so a confirmation built before a newer Start or Check is refused.
        /// </summary>
        internal void RequireCurrentInstallInput(FrozenInstallInput input)
        {
            FrozenInstallInput current = ReadyForInstall(input.OperationId);
            if (!ReferenceEquals(current.Selection, input.Selection) ||
                current.Generation != input.Generation)
                throw new InvalidOperationException("STALE_INSTALL_CONFIRMATION");
        }

        internal async Task StopForCloseAsync()
        {
            Task work, current;
            lock (sync)
            {
                // Setting stopping first makes every later command throw CLOSE_PENDING and makes
                // pending check results be dropped.
                stopping = true; lifetime.Cancel();
                work = checkTask;
                // A download already Paused is not paused again, because its signal has already
                // completed.
                if (runner != null && state.active && state.phase != "Paused") runner.Pause();
                state.canPause = state.canResume = state.canCancel = false;
                Publish();
                current = settled.Task;
            }
            // Waits for both the manifest check and the current operation's signal to settle.
            await Task.WhenAll(work, current).ConfigureAwait(false);
        }

        public void Dispose()
        {
            // Cancels and disposes without waiting for the check or the runner to finish.
            lifetime.Cancel();
            if (runner != null) runner.Dispose();
        }
    }
}
