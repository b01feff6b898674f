/*
 * Runs a two-stage voice preparation behind one lock. Check fetches and verifies the signed
 * manifest, compares it with the live client directory and funds the disk budget. Start
 * re-verifies that frozen result and hands the plan to a DownloadPlanRunner, whose Progress and
 * Finished callbacks then drive the phase. All mutable state sits in a VoicePreparationSnapshot
 * guarded by sync, and each change goes out as a copy through Changed. Callers run Check, then
 * Start with the check generation, then pass the returned operation id to Pause, Resume, Cancel
 * and ReadyForSampleInstall.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.VoiceInstall;
using Bribetro.LostArkManager.VoiceUpdate;

namespace Bribetro.UI2Prototype {
internal sealed class VoicePreparationService : IDisposable {
    private readonly PrototypeVoiceTrust trust;
    private readonly IVoiceManifestV2Transport manifestTransport;
    private readonly Func<IDownloadTransport> transport;
    private readonly Func<InstallClientSelection> selected;
    private readonly Func<string, string> recoveryRoot;
    private readonly CachePathPolicy cache;
    private readonly object sync = new object();
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    /// <summary>
    /// Only touched under sync; it leaves the class only as a Copy, so handlers never see later
    /// mutation.
    /// </summary>
    private VoicePreparationSnapshot state = new VoicePreparationSnapshot();
    /// <summary>
    /// Raw signed bytes are kept so trust.Verify can be re-run at Start, Resume, Finished and
    /// ReadyForSampleInstall; CheckCore sets them together with manifest and difference and clears
    /// all three together.
    /// </summary>
    private byte[] envelope;
    private VoiceManifestV2 manifest;
    private VoiceDifference difference;
    private DownloadPlanProjection plan;
    private DownloadPlanRunner runner;
    /// <summary>
    /// Both start already completed, so StopForCloseAsync returns at once when nothing has been
    /// started.
    /// </summary>
    private Task work = Task.FromResult(0);
    private TaskCompletionSource<bool> settled = Completed();
    private bool stopping, pauseRequested, cancelRequested;
    /// <summary>
    /// Set by Progress when a report does not match the frozen plan; Finished turns it into a
    /// failure even if the runner reports Completed.
    /// </summary>
    private string progressMismatch;
    private Action<VoicePreparationSnapshot> changedHandlers;
    /// <summary>
    /// Lock-free add and remove: the CompareExchange loop retries whenever another thread swapped
    /// the handler list between the read and the write, so no subscription is lost.
    /// </summary>
    internal event Action<VoicePreparationSnapshot> Changed {
        add { Action<VoicePreparationSnapshot> expected, observed = changedHandlers;
              do { expected = observed; Action<VoicePreparationSnapshot> desired = (Action<VoicePreparationSnapshot>)Delegate.Combine(expected, value);
                   observed = Interlocked.CompareExchange(ref changedHandlers, desired, expected); } while (!ReferenceEquals(expected, observed)); }
        remove { Action<VoicePreparationSnapshot> expected, observed = changedHandlers;
                 do { expected = observed; Action<VoicePreparationSnapshot> desired = (Action<VoicePreparationSnapshot>)Delegate.Remove(expected, value);
                      observed = Interlocked.CompareExchange(ref changedHandlers, desired, expected); } while (!ReferenceEquals(expected, observed)); } }
    private static TaskCompletionSource<bool> Completed() { var source = new TaskCompletionSource<bool>(); source.SetResult(true); return source; }
    /// <summary>
    /// Production wiring with HTTP transports, the built-in trust anchor, the default recovery root
    /// and the default cache location.
    /// </summary>
    internal VoicePreparationService(string root, string localData, Func<InstallClientSelection> selection) : this(root, localData, selection, new HttpVoiceManifestV2Transport(),
        () => new HttpDownloadTransport(), VoiceManifestTrustAnchorV2.CreatePublicKey(), stateRoot: null, isolatedCache: null) { }
    internal VoicePreparationService(string root, string localData, Func<InstallClientSelection> selection, IVoiceManifestV2Transport manifestTransport, Func<IDownloadTransport> downloadTransport,
        VoiceManifestRsaPublicKey key, Func<string, string> stateRoot, string isolatedCache = null) {
        trust = new PrototypeVoiceTrust(localData, root, key);
        this.manifestTransport = manifestTransport; transport = downloadTransport; selected = selection;
        // The default recovery root is one folder per client, keyed by
        // VoiceRecoveryPaths.ClientKeyOf under localData.
        recoveryRoot = stateRoot ?? (client => Path.Combine(localData, "BRIBETRO", "LostArkManager", "voice", VoiceRecoveryPaths.ClientKeyOf(client)));
        state.cacheRoot = isolatedCache ?? Path.Combine(root, "runtime-data", "voice", "cache", "v1");
        cache = new CachePathPolicy(state.cacheRoot);
    }
    internal VoicePreparationSnapshot Snapshot() { lock (sync) return state.Copy(); }
    internal VoiceManifestV2 ReadEffectiveManifest() => trust.ReadEffectiveManifest();
    /// <summary>
    /// Gate for install: throws TASK_ACTIVE or CLOSE_PENDING while busy or closing, and throws if
    /// the selected directory changed since the check or the check is not Verified.
    /// </summary>
    internal FrozenVoiceInput ReadyForSampleInstall(string operation) {
        lock (sync) {
            Idle(); RequireContext(new InstallClientSelection(state.clientRoot, state.directoryGeneration));
            // Because && binds tighter than ||, this throws when the phase is not Ready while the
            // plan still has files, or when the operation id differs; a null operation counts as
            // the empty id.
            if (state.checkStatus != "Verified" || manifest == null || envelope == null || (state.phase != "Ready" && difference.Plan.Length != 0 ||
                state.operationId != (operation ?? ""))) throw new InvalidOperationException("VOICE_READY_REQUIRED");
            // The stored envelope is verified again, and its payload hash must still equal the one
            // accepted during Check.
            var verified = trust.Verify(envelope);
            if (verified.PayloadSha256 != manifest.PayloadSha256) throw new InvalidDataException("VOICE_MANIFEST_CHANGED");
            // ToArray hands out a separate array, so the caller cannot reorder the frozen plan.
            return new FrozenVoiceInput { Manifest = verified, Prepared = difference.Plan.ToArray(), OperationId = state.operationId,
                Generation = state.checkGeneration, ClientRoot = state.clientRoot, DirectoryGeneration = state.directoryGeneration, CacheRoot = state.cacheRoot };
        }
    }
    /// <summary>
    /// Re-runs the full ready gate with the input's own operation id and then demands that
    /// generation, directory, root, manifest hash and cache root are all unchanged since the input
    /// was frozen.
    /// </summary>
    internal void RequireCurrent(FrozenVoiceInput input) {
        var now = ReadyForSampleInstall(input.OperationId);
        if (now.Generation != input.Generation || now.DirectoryGeneration != input.DirectoryGeneration || now.ClientRoot != input.ClientRoot ||
            now.Manifest.PayloadSha256 != input.Manifest.PayloadSha256 || now.CacheRoot != input.CacheRoot) throw new InvalidOperationException("VOICE_PREPARED_CONTEXT_CHANGED");
    }
    /// <summary>
    /// Monitor locks are re-entrant, so Idle can call this while sync is already held.
    /// </summary>
    internal bool Busy { get { lock (sync) return state.active || state.checkStatus == "Checking"; } }
    /// <summary>
    /// Callers hold sync, so handlers run synchronously inside the lock; each published copy has a
    /// revision one higher than the last.
    /// </summary>
    private void Publish() { state.revision++; var changed = changedHandlers; if (changed != null) changed(state.Copy()); }
    private void Idle() { if (stopping) throw new InvalidOperationException("CLOSE_PENDING"); if (Busy) throw new InvalidOperationException("TASK_ACTIVE"); }
    private InstallClientSelection Current() { var value = selected(); if (value == null) throw new InvalidOperationException("VOICE_DIRECTORY_REQUIRED"); return value; }
    /// <summary>
    /// The generation must match exactly, while the root comparison ignores case.
    /// </summary>
    private void RequireContext(InstallClientSelection expected) {
        var now = Current();
        if (now.Generation != expected.Generation || !string.Equals(now.Root, expected.Root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("VOICE_CONTEXT_CHANGED");
    }
    /// <summary>
    /// A new snapshot drops the earlier progress, operation id and disk facts but carries over
    /// revision and cacheRoot, so revisions keep rising. Clearing manifest, envelope and difference
    /// before publishing stops Start from using a previous result.
    /// </summary>
    internal void Check() {
        lock (sync) { Idle(); var client = Current(); int generation = state.checkGeneration + 1, revision = state.revision;
            state = new VoicePreparationSnapshot { revision = revision, activityOrder = TaskActivity.Next(), checkGeneration = generation, clientRoot = client.Root,
                directoryGeneration = client.Generation, cacheRoot = state.cacheRoot, disk = new VoiceDiskFact[0], checkStatus = "Checking",
                checkMessage = "正在验证语音清单并只读核对本地文件…" };
            envelope = null; manifest = null; difference = null; Publish(); work = Task.Run(() => CheckCore(client)); }
    }
    /// <summary>
    /// Runs on the pool without the lock for network and disk work; RequireContext after each slow
    /// step aborts if the user switched directories meanwhile. Results are committed under the lock
    /// only when not stopping.
    /// </summary>
    private void CheckCore(InstallClientSelection c) { try {
        var bytes = manifestTransport.Fetch(lifetime.Token); var verified = trust.Accept(bytes); RequireContext(c);
        var diff = VoiceDifference.Read(verified, c.Root, recoveryRoot(c.Root), lifetime.Token); RequireContext(c);
        var disk = CheckBudget(diff, c.Root); lock (sync) { if (stopping) return;
        envelope = bytes; manifest = verified; difference = diff;
        state.disk = disk;
        state.version = verified.Version; state.issuedAtUtc = verified.IssuedAtUtc.ToString("o"); state.manifestOrdinal = verified.Ordinal;
        state.manifestSha256 = verified.PayloadSha256;
        state.displayVersion = ReleasePresentation.Voice(verified.Version, verified.PayloadSha256, state.issuedAtUtc, verified.Ordinal).displayVersion;
        state.manifestBytes = verified.TotalBytes; state.totalFiles = verified.FileCount; state.matchedFiles = diff.Matched;
        state.missingFiles = diff.Missing; state.differentFiles = diff.Different; state.conflictFiles = diff.Conflicts;
        state.planFiles = diff.Plan.Length; state.totalBytes = diff.Plan.Sum(x => x.ExpectedBytes); state.checkedAtUtc = DateTimeOffset.UtcNow.ToString("o");
        // Example: 10 manifest files with 7 matched and 3 planned give Verified with canDownload;
        // 0 planned with 10 matched means nothing to download; 0 planned with 9 matched is
        // downgraded to Conflict below.
        var conflict = diff.Conflicts > 0; state.checkStatus = conflict ? "Conflict" : "Verified";
        state.canDownload = !conflict && diff.Plan.Length > 0;
        state.checkMessage = conflict ? "无法安全读取当前语音文件，本次未开始下载。"
            : diff.Plan.Length == 0 && diff.Matched == verified.FileCount ? "与本次已验证清单一致，无需下载"
            : "检测到游戏语音文件已发生变化。需要更新 " + diff.Plan.Length + " 个文件。安装时会先保存当前文件，然后写入韩语语音。";
        if (!conflict && diff.Plan.Length == 0 && diff.Matched != verified.FileCount) { state.checkStatus = "Conflict"; state.checkMessage = "扫描结果无法完整核对，暂不准备内容。"; }
        // Staleness only prefixes a warning; the status stays as decided above.
        if (verified.IsStale(DateTimeOffset.UtcNow)) state.checkMessage = "清单发布时间超过一年；" + state.checkMessage; Publish(); } }
    catch (Exception error) { lock (sync) { if (stopping) return;
        manifest = null; envelope = null; difference = null; state.canDownload = false; state.disk = new VoiceDiskFact[0];
        // InvalidDataException means the manifest or data was rejected, InvalidOperationException
        // means the context changed, and anything else is a plain failure.
        state.checkStatus = error is InvalidDataException ? "Rejected" : error is InvalidOperationException ? "Changed" : "Failed";
        state.diagnostic = error.ToString();
        state.checkMessage = "本次语音检查未完成：" + VoiceFailureText.Reason(error); Publish(); } } }
    private static Func<string, long> FreeSpace() { return null; }
    /// <summary>
    /// Returns no facts for an empty plan. Otherwise it refuses read-only live files, tries the
    /// budget without cache credit, and only if that is short re-budgets with credit for cached
    /// objects that already verify.
    /// </summary>
    private VoiceDiskFact[] CheckBudget(VoiceDifference d, string client) {
        if (d.Plan.Length == 0) return new VoiceDiskFact[0];
        var recovery = VoiceRecoveryPaths.ForExactStateRoot(recoveryRoot(client), client);
        foreach (var scan in d.Scan.ToUpdate)
            if ((File.GetAttributes(recovery.LivePathFor(scan.RelativePath)) & FileAttributes.ReadOnly) != 0)
                throw new IOException("当前语音文件为只读，无法安全替换；本次未开始下载。");
        // The null predicate gives no cached object any credit in this first pass.
        var report = VoiceDiskBudget.Compute(d.Scan, recovery, state.cacheRoot, null, FreeSpace(), false);
        if (report.Sufficient) return VoiceDiskFacts.From(report);
        // A preserved complete verified object may legitimately complete an
        // otherwise large download; reject only when the exact remainder is unfunded.
        var valid = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each candidate path is resolved inside the cache root and its ancestors must not be
        // reparse points; a missing file or folder just skips the entry, while any other error
        // propagates and fails the check.
        foreach (var spec in d.Plan) {
            var policy = new CachePathPolicy(state.cacheRoot);
            var cachePath = policy.ResolveContained(Path.Combine(state.cacheRoot, "objects", spec.ExpectedSha256, spec.FileName));
            try {
                SampleInstallScope.RejectReparseAncestors(cachePath);
                using (var file = CacheFileSafety.OpenVerified(cachePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, FileOptions.SequentialScan))
                using (var sha = SHA256.Create()) if (file.Length == spec.ExpectedBytes && BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "") == spec.ExpectedSha256) valid.Add(spec.Label);
            } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        }
        report = VoiceDiskBudget.Compute(d.Scan, recovery, state.cacheRoot, x => valid.Contains(x.RelativePath), FreeSpace(), false);
        // Still short after cache credit becomes a VoiceDiskSpaceException carrying the shortfall
        // facts.
        if (!report.Sufficient) throw new VoiceDiskSpaceException(VoiceDiskFacts.Shortfall(VoiceDiskFacts.From(report), "", "最多需要约", "释放空间后请重新检查。"));
        return VoiceDiskFacts.From(report);
    }
    /// <summary>
    /// The generation must be the latest check and that check must be Verified with something to
    /// download. A fresh settled source makes close wait for this run, and the returned id guards
    /// every later control call.
    /// </summary>
    internal string Start(int generation) {
        lock (sync) { Idle(); if (generation != state.checkGeneration || state.checkStatus != "Verified" || manifest == null || !state.canDownload)
            throw new InvalidOperationException("VOICE_CHECK_REQUIRED"); var snapshot = new InstallClientSelection(state.clientRoot, state.directoryGeneration); RequireContext(snapshot);
            state.operationId = Guid.NewGuid().ToString("N"); state.activityOrder = TaskActivity.Next(); state.completedBytes = 0; state.cachedFiles = 0; state.queueIndex = 0; pauseRequested = cancelRequested = false;
            progressMismatch = null; settled = new TaskCompletionSource<bool>();
            SetPhase("CheckingPlan", "正在重新核对目录、可信清单与冻结差异计划…");
            work = Task.Run(() => StartCore(snapshot)); return state.operationId; }
    }
    /// <summary>
    /// Repeats verification, the directory read and the budget, then requires the same fingerprint
    /// as at Check, so the files being downloaded match what the user approved.
    /// </summary>
    private void StartCore(InstallClientSelection c) {
        try { var verified = trust.Verify(envelope); if (verified.PayloadSha256 != manifest.PayloadSha256) throw new InvalidDataException("语音清单身份变化");
            var current = VoiceDifference.Read(verified, c.Root, recoveryRoot(c.Root), lifetime.Token); RequireContext(c); CheckBudget(current, c.Root);
            if (current.Fingerprint != difference.Fingerprint) throw new InvalidOperationException("语音目标在检查后变化，请重新检查；没有开始下载");
            // If close began meanwhile, the run ends as Cancelled and settled is released so
            // StopForCloseAsync does not wait for a runner that never started.
            lock (sync) { if (stopping) { SetPhase("Cancelled", "关闭前已停止准备，未开始下载。"); settled.TrySetResult(true); return; }
                // Any earlier runner is disposed before a new one is created with a fresh
                // transport.
                plan = DownloadPlanProjection.Freeze(difference.Plan); if (runner != null) runner.Dispose();
                runner = new DownloadPlanRunner(cache, transport()); runner.Progress += Progress; runner.Finished += Finished;
                SetPhase("Preparing", "正在准备语音缓存，随后开始下载…"); runner.Start(difference.Plan); } }
        catch (Exception e) { lock (sync) { state.diagnostic = e.ToString(); state.disk = new VoiceDiskFact[0]; SetPhase("Failed", "差异计划复核未通过：" + VoiceFailureText.Reason(e)); state.canDownload = false; state.checkStatus = "Changed"; Publish(); settled.TrySetResult(true); } }
    }
    /// <summary>
    /// Flags derive only from the phase and stopping. Example: Paused gives active true, canPause
    /// false, canResume true and canCancel true; while stopping, all three controls are false.
    /// </summary>
    private void SetPhase(string phase, string message) { state.phase = phase; state.message = message; state.active = !new[] { "Idle", "Ready", "Cancelled", "Failed" }.Contains(phase);
        state.canPause = !stopping && new[] { "Preparing", "Downloading", "Verifying" }.Contains(phase);
        state.canResume = !stopping && phase == "Paused"; state.canCancel = !stopping && (state.canPause || phase == "Paused" || phase == "Pausing");
        if (phase != "Downloading") state.bytesPerSecond = 0;
        Publish(); }
    private void RequireOperation(string id) { if (stopping) throw new InvalidOperationException("CLOSE_PENDING"); if (string.IsNullOrEmpty(id) || id != state.operationId) throw new InvalidOperationException("OPERATION_MISMATCH"); }
    /// <summary>
    /// Pausing is shown before the engine confirms; Progress keeps it until the engine reports
    /// Paused, Failed or Committing.
    /// </summary>
    internal void Pause(string id) { lock (sync) { RequireOperation(id); if (!state.canPause) throw new InvalidOperationException("INVALID_PHASE"); pauseRequested = true; SetPhase("Pausing", "正在请求暂停，等待引擎确认…"); runner.Pause(); } }
    internal void Resume(string id) { lock (sync) { RequireOperation(id); if (!state.canResume) throw new InvalidOperationException("INVALID_PHASE");
            // Context and signature are re-checked before the engine continues, and a new settled
            // source lets close wait for the resumed run.
            RequireContext(new InstallClientSelection(state.clientRoot, state.directoryGeneration)); trust.Verify(envelope); pauseRequested = false; settled = new TaskCompletionSource<bool>();
            SetPhase("Preparing", "正在复核断点；缺少强 ETag 时按原规则重新获取当前对象。"); runner.Resume(); } }
    internal void Cancel(string id) { lock (sync) { RequireOperation(id); if (!state.canCancel) throw new InvalidOperationException("INVALID_PHASE"); cancelRequested = true; settled = new TaskCompletionSource<bool>(); SetPhase("Cancelling", "已请求取消，等待引擎清理确认…"); runner.Cancel(); } }
    /// <summary>
    /// Every report is checked against the frozen plan; a mismatch cancels the run and is kept for
    /// Finished to report.
    /// </summary>
    private void Progress(DownloadProgressSnapshot p) { lock (sync) { var mismatch = plan.DescribeMismatch(p); if (mismatch != null) { progressMismatch = mismatch; cancelRequested = true; runner.Cancel(); SetPhase("Cancelling", "队列身份不符，正在安全停止：" + mismatch); return; }
        state.queueIndex = p.QueueIndex + 1; state.currentFile = p.Label; state.completedBytes = plan.CompletedBytes(p); state.bytesPerSecond = p.BytesPerSecond;
        // Completed and Cancelled are left for Finished to settle, so the phase never shows them
        // before final verification.
        if (p.State == DownloadRunState.Completed || p.State == DownloadRunState.Cancelled) return;
        // Paused and Failed are resting states, so they release anyone waiting on settled.
        var name = p.State.ToString(); if (name == "Paused" || name == "Failed") settled.TrySetResult(true);
        // Pending requests override the engine phase name, so the UI keeps showing Cancelling or
        // Pausing until the engine confirms.
        if (cancelRequested && name != "Failed") SetPhase("Cancelling", "已请求取消，等待引擎确认…");
        else if (pauseRequested && name != "Paused" && name != "Failed" && name != "Committing") SetPhase("Pausing", "等待引擎确认暂停…");
        else SetPhase(name, name == "Paused" ? "下载已暂停。缺少强 ETag 时，继续会安全重新获取当前对象；完整缓存仍复核后复用。" : p.Message); } }
    /// <summary>
    /// settled is captured first so the finally releases exactly the waiters of this run, even if
    /// verification throws.
    /// </summary>
    private void Finished(DownloadPlanResult result) { TaskCompletionSource<bool> waiters; lock (sync) waiters = settled;
        try { lock (sync) { if (progressMismatch != null) throw new InvalidDataException(progressMismatch);
            if (result.State != DownloadRunState.Completed) { SetPhase(result.State == DownloadRunState.Cancelled ? "Cancelled" : "Failed", result.ErrorMessage ?? "语音下载未完成。"); return; }
            SetPhase("FinalVerification", "正在复核完整语音计划的身份、SHA-256 与缓存提交…"); }
            // After a completed run, context, signature, every cached object and the directory
            // fingerprint are checked again before the phase becomes Ready; any failure ends as
            // Failed with the verified cache left in place.
            RequireContext(new InstallClientSelection(state.clientRoot, state.directoryGeneration)); trust.Verify(envelope); VerifyResults(plan, result, cache);
            var current = VoiceDifference.Read(manifest, state.clientRoot, recoveryRoot(state.clientRoot), lifetime.Token);
            if (current.Fingerprint != difference.Fingerprint) throw new InvalidOperationException("语音目录内容在准备期间变化，请重新检查；已验证缓存保留，未安装");
            lock (sync) { state.completedBytes = state.totalBytes; state.cachedFiles = result.Objects.Count(x => x.CacheHit);
                SetPhase("Ready", "语音内容已准备好，尚未安装。未写入游戏文件或受管归属记录。"); } }
        catch (Exception e) { lock (sync) SetPhase("Failed", "语音准备结果复核未通过：" + e.Message); }
        finally { waiters.TrySetResult(true); } }
    /// <summary>
    /// Results must match the frozen plan index by index: Completed state, exact bytes, hash and
    /// the full path the cache policy prepares. Each file is then hashed again while holding a
    /// cache lease.
    /// </summary>
    internal static void VerifyResults(DownloadPlanProjection frozen, DownloadPlanResult result, CachePathPolicy cache) {
        if (result.Objects.Count != frozen.Count) throw new InvalidDataException("语音结果数量与冻结计划不一致");
        for (int i = 0; i < frozen.Count; i++) { var expected = frozen[i]; var path = cache.Prepare(expected); var actual = result.Objects[i];
            if (actual.State != DownloadRunState.Completed || actual.Bytes != expected.ExpectedBytes || actual.Sha256 != expected.ExpectedSha256 || !string.Equals(Path.GetFullPath(actual.FinalPath ?? ""), path.FinalPath, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("语音结果身份与冻结计划不符");
            using (var lease = cache.AcquireLease(path)) using (var stream = CacheFileSafety.OpenVerified(actual.FinalPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, FileOptions.SequentialScan)) using (var sha = SHA256.Create())
                if (stream.Length != expected.ExpectedBytes || BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") != expected.ExpectedSha256) throw new InvalidDataException("语音缓存最终 SHA-256 复核失败"); } }
    /// <summary>
    /// Blocks new work, cancels the lifetime token, pauses an active runner and disables all
    /// controls, then waits for both the background task and the current settled signal.
    /// </summary>
    internal async Task StopForCloseAsync() { TaskCompletionSource<bool> waiters; Task work; lock (sync) { stopping = true; lifetime.Cancel(); work = this.work; if (runner != null && state.active && state.phase != "Paused") runner.Pause(); state.canPause = state.canResume = state.canCancel = false; Publish(); waiters = settled; }
        await Task.WhenAll(work, waiters.Task).ConfigureAwait(false); }
    /// <summary>
    /// Cancels in-flight checks and disposes the runner; pending waiters are not released here.
    /// </summary>
    public void Dispose() { lifetime.Cancel(); if (runner != null) runner.Dispose(); }
}
}
