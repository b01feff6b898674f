/*
 * Drives voice-file install, restore and transaction convergence for either an isolated sample or
 * the real client through two steps. Prepare runs read-only checks on a background task and parks
 * a Confirmation under a token. Confirm repeats those checks under a write lock before any file
 * changes. All page-visible status lives in one snapshot guarded by sync; each phase change bumps
 * its revision and raises Changed with a copy. An epoch counter plus the page session string void
 * parked confirmations, Refresh only reads managed records, and StopForCloseAsync blocks new work
 * and then awaits the last task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.VoiceInstall;

namespace Bribetro.UI2Prototype
{
    // 隔离样本与真实客户端共用同一安装、恢复和收敛事务链。
    internal sealed class VoiceSampleOperations : IDisposable
    {
        /// <summary>真实安装或恢复会替换 live 游戏文件，只能读取变化前核对过的目录。</summary>
        internal static VoiceSampleOperations ForReal(string root,
            VoicePreparationService preparation, Func<InstallClientSelection> selected)
        {
            // No game-process probe is passed here. Each operation builds a fresh scope for its
            // frozen selection through the factory, so the root is only bound to a directory when
            // Open runs.
            return new VoiceSampleOperations(preparation, selected, (s) => VoiceOperationScope.ForReal(root, s), null);
        }

        /// <summary>
        /// Replaced by every Open and read by Store, Journal, Fingerprint and Fail. It is null from
        /// the start of Open until the factory's scope has opened.
        /// </summary>
        private VoiceOperationScope scope;
        private readonly VoiceSampleScope sample;
        private readonly Func<InstallClientSelection> selection;
        private readonly Func<InstallClientSelection, VoiceOperationScope> scopeFactory;
        private readonly VoicePreparationService preparation;
        private readonly Func<bool> gameRunning;
        private readonly object sync = new object();
        /// <summary>
        /// Bumped by Prepare, Decline, InvalidateSession and confirmation expiry. A Prepare task
        /// compares its ticket against this value to decide whether its result may still be shown.
        /// </summary>
        private int epoch;
        /// <summary>
        /// Set once by StopForCloseAsync and never cleared, so every later RequireEnabled call
        /// throws CLOSE_PENDING.
        /// </summary>
        private bool stopping;
        /// <summary>
        /// Used by Facts and Fingerprint when the caller passes no manifest. Bind clears it when
        /// the directory root or generation changes, so a manifest never carries over to another
        /// folder.
        /// </summary>
        private VoiceManifestV2 lastManifest;
        /// <summary>
        /// Only copies leave this object, through Snapshot and the Changed event.
        /// </summary>
        private VoiceSampleSnapshot state = new VoiceSampleSnapshot();
        /// <summary>
        /// The single parked confirmation. A new Prepare clears it, and Confirm takes it, so a
        /// token can be used at most once.
        /// </summary>
        private Confirmation pending;
        /// <summary>
        /// Starts as a completed task, so StopForCloseAsync can await it even before any operation
        /// has run.
        /// </summary>
        private Task work = Task.FromResult(0);

        internal event Action<VoiceSampleSnapshot> Changed;

        /// <summary>
        /// Sample mode passes no game-running probe.
        /// </summary>
        internal VoiceSampleOperations(VoiceSampleScope sample, VoicePreparationService preparation)
            : this(sample, preparation, null)
        {
        }

        /// <summary>
        /// When sample is null, scope and scopeFactory stay null. Enabled is then false and
        /// state.enabled is never set. A sample always reports generation 1 and its own client
        /// root, so RequireSelection cannot see it change.
        /// </summary>
        private VoiceSampleOperations(VoiceSampleScope sample, VoicePreparationService preparation,
            Func<bool> gameRunning)
        {
            this.sample = sample; this.preparation = preparation; this.gameRunning = gameRunning;
            if (sample != null)
            {
                scope = VoiceOperationScope.ForSample(sample);
                selection = () => new InstallClientSelection(sample.ClientRoot, 1);
                scopeFactory = (s) => VoiceOperationScope.ForSample(sample);
            }
            if (scope != null)
            {
                state.enabled = true; state.phase = "Idle"; state.clientRoot = scope.ClientRoot;
                state.stateRoot = scope.StateRoot; state.message = "隔离语音样本 · 仅此样本可以安装、恢复与收敛事务记录。";
            }
        }

        /// <summary>
        /// Real-game mode keeps scope null until the first Open, so stateRoot stays unknown until
        /// Facts fills it.
        /// </summary>
        private VoiceSampleOperations(VoicePreparationService preparation,
            Func<InstallClientSelection> selected, Func<InstallClientSelection, VoiceOperationScope> factory,
            Func<bool> gameRunning)
        {
            this.preparation = preparation; selection = selected; scopeFactory = factory; this.gameRunning = gameRunning;
            state.enabled = true; state.realGame = true; state.phase = "Idle";
            state.message = "语音安装与受管恢复需单独确认；尚未读取受管记录。";
        }

        internal bool Enabled { get { return scopeFactory != null; } }

        internal bool SampleMode { get { return sample != null; } }

        private InstallClientSelection Selected()
        {
            // The page must have chosen a directory; a null selection stops every operation before
            // any scan.
            InstallClientSelection s = selection(); if (s == null) throw new InvalidOperationException("VOICE_DIRECTORY_REQUIRED"); return s;
        }
        /// <summary>
        /// Both generation and root must match, with the root compared case-insensitively. For
        /// example, a frozen (C:\Game, 3) against a current (c:\game, 3) passes, while a current
        /// (C:\Game, 4) throws STALE_VOICE_DIRECTORY.
        /// </summary>
        private void RequireSelection(InstallClientSelection frozen)
        {
            InstallClientSelection s = Selected();
            if (s.Generation != frozen.Generation || !string.Equals(s.Root, frozen.Root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("STALE_VOICE_DIRECTORY");
        }
        private VoiceOperationScope Open(InstallClientSelection selected)
        {
            // Clearing scope first means a failed selection check or factory call leaves no scope
            // from an earlier directory. The new scope is assigned only after its Open succeeds.
            scope = null; RequireSelection(selected);
            VoiceOperationScope next = scopeFactory(selected); next.Open();
            scope = next; return scope;
        }
        /// <summary>
        /// Resets counters and flags to unknown for the directory about to be read. stateRoot stays
        /// blank until Facts has proven it through an opened scope.
        /// </summary>
        private void Bind(InstallClientSelection selected)
        {
            if (state.directoryGeneration != selected.Generation
                || !string.Equals(state.clientRoot, selected.Root, StringComparison.OrdinalIgnoreCase)) lastManifest = null;
            state.clientRoot = selected.Root; state.directoryGeneration = selected.Generation;
            state.stateRoot = "";
            state.canRestore = state.canRecover = state.factsKnown = false;
            state.managedFiles = state.matchedFiles = state.conflicts = state.failed = state.pendingFiles = 0;
        }

        /// <summary>
        /// A parked confirmation counts as busy, so Idle refuses new work until it is confirmed,
        /// declined or invalidated.
        /// </summary>
        internal bool Busy { get { lock (sync) return state.active || state.awaitingConfirmation; } }
        internal VoiceSampleSnapshot Snapshot() { lock (sync) return state.Copy(); }

        /// <summary>
        /// Callers hold sync, so subscribers run on the publishing thread while the lock is held.
        /// They receive a copy, not the live state.
        /// </summary>
        private void Publish()
        { state.revision++; var changed = Changed; if (changed != null) changed(state.Copy()); }

        /// <summary>
        /// The two flags are derived only from the phase name. For example, Phase("Cancelled", ...)
        /// sets both to false and blanks the token, so the page can never confirm outside
        /// AwaitingConfirmation.
        /// </summary>
        private void Phase(string phase, string message)
        {
            state.phase = phase; state.message = message;
            state.awaitingConfirmation = phase == "AwaitingConfirmation";
            state.active = new[] { "Checking", "Validating", "Installing", "Restoring",
                "Recovering", "Reading" }.Contains(phase);
            if (!state.awaitingConfirmation) state.confirmationToken = "";
            Publish();
        }

        internal void RequireEnabled()
        {
            if (!Enabled) throw new InvalidOperationException("VOICE_SAMPLE_REQUIRED");
            if (stopping) throw new InvalidOperationException("CLOSE_PENDING");
        }

        /// <summary>
        /// Also refuses while the preparation service is busy, so an install never starts while
        /// cached content could still be changing.
        /// </summary>
        private void Idle()
        {
            RequireEnabled();
            if (Busy || preparation.Busy) throw new InvalidOperationException("TASK_ACTIVE");
        }

        /// <summary>
        /// Each call makes a new view over the current scope's paths. These views are only valid
        /// after Open has set scope.
        /// </summary>
        private VoiceRecoveryStore Store(bool writable) { return new VoiceRecoveryStore(scope.Paths, writable); }
        private VoiceRecoveryJournal Journal(bool writable) { return new VoiceRecoveryJournal(scope.Paths, writable); }
        private VoiceScanResult Scan(VoiceManifestV2 manifest)
        {
            // Verify mode with read-only metadata and cache policies, so scanning never writes
            // records or cache entries.
            return new VoiceScanner(Store(false), Journal(false)).Scan(manifest, new VoiceScanOptions
            {
                Mode = VoiceScanMode.Verify, MetadataPolicy = VoiceMetadataPolicy.ReadOnly,
                CachePolicy = VoiceCachePolicy.ReadOnly,
                NowUtc = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Taken before checks and compared afterwards. A differing value means the client or its
        /// records changed between the two points.
        /// </summary>
        private string Fingerprint() { return scope.Fingerprint(lastManifest); }

        /// <summary>
        /// Gate for restore. Any conflict, damaged sidecar, pending convergence, non-"none" journal
        /// status, or a corrupt or client-mismatched index aborts before anything is overwritten.
        /// </summary>
        private void RequireStable(VoiceScanResult scan, VoiceManifestV2 manifest)
        {
            if (scan.Conflicts.Count > 0 || scan.RestoreProjection.Any(
                (x) => x.Action == VoiceRestoreAction.Conflict) || scan.DamagedSidecarCount > 0
                || scan.PendingConvergenceCount > 0
                || scan.JournalStatus != "none" || scan.IndexStatus == "corrupt" || scan.IndexStatus == "client-mismatch")
                throw new InvalidOperationException(
                    "安装后游戏文件又发生了变化，或恢复记录无法验证。为避免覆盖新的文件，"
                    + "本次没有恢复。如需重新使用韩语，请重新安装；安装时会先保存当前文件。");
            // Every sidecar that recorded an original file must have a backup that verifies;
            // otherwise restore could not bring that original back.
            VoiceRecoveryStore store = Store(false);
            List<VoiceRecoveryEntry> sidecars = store.EnumerateSidecars();
            foreach (VoiceRecoveryEntry item in sidecars)
                if (item.Record != null && item.Record.HadOriginal
                    && !store.InspectBackup(item.Record, true).Verified)
                    throw new InvalidOperationException("VOICE_BACKUP_UNAVAILABLE");
            // 当前目录中有受管备份但没有记录时不能推断归属；这比覆盖一个未知备份文件更安全。
            if (manifest != null)
                foreach (VoiceManifestFileV2 item in manifest.Files)
                    if (store.ReadRecord(item.RelativePath) == null
                        && File.Exists(scope.Paths.BackupPathFor(item.RelativePath)))
                        throw new InvalidOperationException("ORPHAN_BACKUP_REFUSED");
        }

        /// <summary>
        /// A passed manifest becomes lastManifest; a null one falls back to it. The counts come
        /// from a read-only scan plus the sidecar list, and the state is updated under sync in one
        /// block.
        /// </summary>
        private void Facts(VoiceManifestV2 manifest)
        {
            if (manifest != null) lastManifest = manifest;
            manifest = manifest ?? lastManifest;
            VoiceScanResult scan = Scan(manifest);
            List<VoiceRecoveryEntry> sidecars = Store(false).EnumerateSidecars();
            lock (sync)
            {
                state.factsKnown = true; state.stateRoot = scope.StateRoot;
                state.managedFiles = sidecars.Count(x => !x.Damaged);
                state.pendingFiles = scan.PendingConvergenceCount;
                // Recovery is offered when files await convergence or the journal is in any state
                // other than "none".
                state.canRecover = scan.PendingConvergenceCount > 0 || scan.JournalStatus != "none";
                // On the real client, restore is hidden while recovery is possible. For example,
                // three restore entries with journal status "open" give canRecover true and
                // therefore canRestore false.
                state.canRestore = scan.RestoreProjection.Count > 0 && (!state.realGame || !state.canRecover);
                // Math.Max keeps a higher conflict count already set by Progress or convergence,
                // so a later scan cannot lower it.
                state.conflicts = Math.Max(state.conflicts, state.kind == "install"
                    ? scan.Conflicts.Count : scan.RestoreProjection.Count(x =>
                        x.Action == VoiceRestoreAction.Conflict));
                if (manifest != null)
                {
                    // Counts only up-to-date files that the manifest lists, so unrelated files in
                    // the client are not reported as matched.
                    state.matchedFiles = scan.UpToDate.Count(x => manifest.Find(x.RelativePath) != null);
                    state.version = manifest.Version; state.manifestSha256 = manifest.PayloadSha256;
                    state.displayVersion = ReleasePresentation.Voice(manifest.Version, manifest.PayloadSha256,
                        manifest.IssuedAtUtc.ToString("o"), manifest.Ordinal).displayVersion;
                }
            }
        }

        /// <summary>显式读取受管记录；未知游戏文件不属于此快照。</summary>
        internal void Refresh()
        {
            // Idle, Selected and Bind run under sync, so two page calls cannot both pass the busy
            // check.
            lock (sync)
            {
                Idle(); InstallClientSelection selected = Selected(); Bind(selected);
                state.operationId = ""; state.outcome = "";
                Phase("Reading", "正在只读核对语音受管记录…");
                // The scope is disposed when the read ends. Any exception goes to Fail, which
                // leaves the phase at Failed.
                work = Task.Run(delegate
                {
                    try
                    {
                        using (Open(selected)) Facts(null);
                        lock (sync) Phase("Idle", "受管记录已只读核对；未维护索引或修复事务。");
                    }
                    catch (Exception ex) { Fail(ex); }
                });
            }
        }

        /// <summary>
        /// The writing variant of the install check is requested only from Execute. The restore
        /// check does not use the manifest.
        /// </summary>
        private VoiceClientCheckResult Preflight(string kind, VoiceManifestV2 manifest, bool writes = false)
        {
            VoiceClientCheckResult check = kind == "install"
                ? (writes ? VoiceClientPreflight.ValidateForInstall(scope.Paths, manifest.Version, gameRunning)
                    : VoiceClientPreflight.ValidateForInstallReadOnly(scope.Paths, manifest.Version, gameRunning))
                : VoiceClientPreflight.ValidateForRestore(scope.Paths, gameRunning);
            // CanProceedAfterConfirmation false blocks every kind, and BlockReason is shown to the
            // page.
            if (!check.CanProceedAfterConfirmation) throw new InvalidOperationException("语音原预检阻止：" + check.BlockReason);
            return check;
        }

        /// <summary>
        /// The input must still be current and rooted in this scope. In sample mode it is also
        /// capped at 16 files and 32L &lt;&lt; 20 = 33,554,432 bytes. The caller owns the returned
        /// leases and streams.
        /// </summary>
        private List<IDisposable> VerifyCache(FrozenVoiceInput input, DownloadSpec[] writes)
        {
            preparation.RequireCurrent(input);
            if (!string.Equals(input.ClientRoot, scope.ClientRoot, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(input.CacheRoot, scope.CacheRoot, StringComparison.OrdinalIgnoreCase)
                || (SampleMode && (input.Manifest.FileCount > 16 || input.Manifest.TotalBytes > 32L << 20)))
                throw new InvalidOperationException("VOICE_INPUT_SCOPE");
            CachePathPolicy resolver = new CachePathPolicy(scope.CacheRoot);
            List<IDisposable> held = new List<IDisposable>();
            try
            {
                foreach (DownloadSpec spec in writes)
                {
                    // Every planned write must match a prepared item on label, SHA-256 and byte
                    // count; a write the preparation service never produced is refused.
                    if (!input.Prepared.Any(item => item.Label == spec.Label
                        && item.ExpectedSha256 == spec.ExpectedSha256
                        && item.ExpectedBytes == spec.ExpectedBytes))
                        throw new InvalidOperationException("VOICE_CONTENT_NOT_PREPARED");
                    CacheObjectPaths paths = resolver.Prepare(spec);
                    // The lease and the open read stream are held together so the cached file
                    // stays in place while it is hashed and, in Execute, copied.
                    held.Add(resolver.AcquireLease(paths));
                    FileStream stream = CacheFileSafety.OpenVerified(paths.FinalPath, FileMode.Open,
                        FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
                    held.Add(stream);
                    // Length and hash are recomputed from disk, not trusted from the cache record.
                    if (stream.Length != spec.ExpectedBytes
                        || VoiceFileDigest.Sha256Of(paths.FinalPath) != spec.ExpectedSha256)
                        throw new InvalidDataException("VOICE_CACHE_IDENTITY_MISMATCH");
                }
                // On any failure, the catch releases the handles acquired so far before
                // rethrowing.
                return held;
            }
            catch { Release(held); throw; }
        }

        private static void Release(List<IDisposable> held)
        {
            // Releases in reverse order, so each stream is closed before the lease acquired just
            // ahead of it.
            for (int i = held.Count - 1; i >= 0; i--) held[i].Dispose();
        }

        /// <summary>
        /// Computes the per-file difference, then requires stable records. An unreadable current
        /// file stops the install. The disk budget is checked only when something will be written,
        /// and its figures are stored for the page.
        /// </summary>
        private DownloadSpec[] Plan(FrozenVoiceInput input)
        {
            VoiceDifference diff = VoiceDifference.Read(input.Manifest, scope.ClientRoot, scope.StateRoot, CancellationToken.None);
            VoiceInstallSafety.RequireStableForInstall(Store(false), Journal(false));
            if (diff.Conflicts > 0) throw new IOException("无法读取当前语音文件，无法安全保存，本次安装已停止。");
            if (diff.Plan.Length > 0)
            {
                VoiceDiskBudgetReport disk = VoiceDiskBudget.Compute(diff.Scan, scope.Paths, scope.CacheRoot, x => true, null, false);
                VoiceDiskFact[] facts = VoiceDiskFacts.From(disk);
                if (!disk.Sufficient) throw new VoiceDiskSpaceException(VoiceDiskFacts.Shortfall(facts,
                    "安装前需要先备份当前语音文件，", "需要约", ""));
                lock (sync) state.disk = facts;
            }
            return diff.Plan;
        }

        /// <summary>
        /// kind is "install", "restore" or "recover". The task ends either with a parked
        /// confirmation, a NoChange result, a Cancelled phase or Failed.
        /// </summary>
        internal void Prepare(string kind, string sourceId, string session)
        {
            lock (sync)
            {
                Idle();
                // Recover is accepted only in sample mode, and an empty session is rejected
                // because confirmations are bound to it.
                if ((!SampleMode && kind == "recover")
                    || !new[] { "install", "restore", "recover" }.Contains(kind)
                    || string.IsNullOrEmpty(session)) throw new InvalidOperationException("INVALID_VOICE_INTENT");
                InstallClientSelection selected = Selected(); Bind(selected);
                // The ticket captures this run's epoch; any later Prepare, Decline or session
                // change makes it stale.
                int ticket = ++epoch; pending = null;
                state.kind = kind; state.manifestSha256 = state.version = state.displayVersion = "";
                state.outcome = "";
                state.operationId = Guid.NewGuid().ToString("N");
                state.activityOrder = TaskActivity.Next();
                // The download operation id and check generation are kept so Execute can detect
                // that the prepared content changed.
                VoicePreparationSnapshot source = preparation.Snapshot();
                state.sourceDownloadId = source.operationId; state.checkGeneration = source.checkGeneration;
                state.processedFiles = state.conflicts = state.failed = state.pendingFiles = state.totalFiles = 0;
                state.items = new VoiceSampleItem[0]; state.disk = new VoiceDiskFact[0]; state.warning = state.diagnostic = "";
                Phase("Checking", "正在核对目录、缓存身份和原语音预检条件…");
                work = Task.Run(delegate
                {
                    Confirmation context = null;
                    bool noChange = false;
                    try
                    {
                        using (VoiceOperationScope opened = Open(selected))
                        {
                            // Only install reads frozen prepared input; restore and recover work
                            // from the managed records alone.
                            FrozenVoiceInput input = kind == "install"
                                ? preparation.ReadyForSampleInstall(sourceId) : null;
                            if (input != null)
                            {
                                lastManifest = input.Manifest;
                                preparation.RequireCurrent(input);
                                if (input.DirectoryGeneration != selected.Generation
                                    || !string.Equals(input.ClientRoot, selected.Root, StringComparison.OrdinalIgnoreCase))
                                    throw new InvalidOperationException("STALE_VOICE_DIRECTORY");
                            }
                            // Frozen before the plan, cache and preflight checks, and compared
                            // after them to catch changes made while they ran.
                            string frozen = Fingerprint();
                            DownloadSpec[] writes = input == null ? new DownloadSpec[0] : Plan(input);
                            // Here the cache is only proven and released immediately; Execute
                            // acquires it again and holds it while writing.
                            if (input != null) Release(VerifyCache(input, writes));
                            VoiceScanResult scan = Scan(null);
                            if (kind == "restore") RequireStable(scan, null);
                            else if (kind == "install") VoiceInstallSafety.RequireStableForInstall(Store(false), Journal(false));
                            Facts(input == null ? null : input.Manifest);
                            VoiceClientCheckResult preflight = Preflight(kind, input == null ? null : input.Manifest);
                            RequireSelection(selected);
                            if (Fingerprint() != frozen) throw new InvalidOperationException("STALE_VOICE_STATE");
                            // install counts planned writes, restore counts projected entries, and
                            // recover counts every sidecar.
                            lock (sync)
                                state.totalFiles = kind == "install" ? writes.Length
                                    : kind == "restore" ? scan.RestoreProjection.Count : Store(false).EnumerateSidecars().Count;
                            // An install with an empty plan ends as NoChange and never parks a
                            // confirmation.
                            noChange = kind == "install" && writes.Length == 0;
                            if (kind == "restore" && scan.RestoreProjection.Count == 0)
                                throw new InvalidOperationException("没有可恢复的受管记录；不会删除未受管文件。");
                            if (kind == "recover" && scan.PendingConvergenceCount == 0 && scan.JournalStatus == "none")
                                throw new InvalidOperationException("没有待恢复事务");
                            // The confirmation carries everything Execute re-checks, and it lapses
                            // two minutes after the checks finish.
                            context = new Confirmation
                            {
                                Token = Guid.NewGuid().ToString("N"), Session = session, Kind = kind,
                                Input = input, Writes = writes, Selection = selected,
                                Fingerprint = frozen, DownloadId = source.operationId,
                                CheckGeneration = source.checkGeneration,
                                Expires = DateTime.UtcNow.AddMinutes(2)
                            };
                            lock (sync) state.warning = string.Join("；", preflight.Warnings);
                        }
                        lock (sync)
                        {
                            // A newer Prepare, a decline, a session change or a close has happened
                            // since the ticket was taken, so this result is discarded.
                            if (ticket != epoch || stopping)
                            {
                                Phase("Cancelled", "页面会话已变化，旧确认作废；未执行语音事务。");
                                return;
                            }
                            RequireSelection(selected);
                            if (noChange)
                            {
                                state.outcome = "AlreadyCurrent";
                                Phase("NoChange", "内容已匹配，无需修改；未重写文件，未创建受管归属或备份。");
                                return;
                            }
                            // The token is published to the page only together with the
                            // AwaitingConfirmation phase.
                            pending = context; state.confirmationToken = context.Token;
                            Phase("AwaitingConfirmation", kind == "install"
                                ? "目录与语音内容已核对：保存当前语音文件作为新的恢复点，再安装已准备内容。"
                                : kind == "restore"
                                    ? "恢复最近一次成功安装前保存的内容；仅移除该次安装新增且未再改变的文件。"
                                    : "仅收敛本样本的未完成事务记录与可证明归属的临时文件，不自动补装内容。");
                        }
                    }
                    catch (Exception ex) { Fail(ex); }
                });
            }
        }

        /// <summary>
        /// Runs with sync held. An expired confirmation is cancelled and the epoch bumped first, so
        /// the page sees Cancelled rather than a silent refusal.
        /// </summary>
        private Confirmation RequireConfirmation(string token, string session)
        {
            RequireEnabled();
            if (pending != null && DateTime.UtcNow > pending.Expires)
            { pending = null; epoch++; Phase("Cancelled", "确认已过期；未执行语音事务。"); }
            if (pending == null || !state.awaitingConfirmation || pending.Token != token ||
                pending.Session != session || DateTime.UtcNow > pending.Expires)
                throw new InvalidOperationException("STALE_VOICE_CONFIRMATION");
            return pending;
        }

        internal void Decline(string token, string session)
        {
            lock (sync)
            {
                RequireConfirmation(token, session);
                // Bumping the epoch also voids any Prepare task still running.
                epoch++; pending = null; Phase("Cancelled", "已取消语音操作确认；未执行安装、恢复或事务收敛。");
            }
        }

        // 页面会话失效时只撤销尚未执行的确认，不打断当前文件。
        internal void InvalidateSession()
        {
            // Does not touch work that is already executing; only the parked confirmation and
            // running Prepare tickets are voided.
            lock (sync)
            {
                epoch++;
                pending = null;
                if (state.awaitingConfirmation)
                    Phase("Cancelled", "页面会话已变化，旧确认作废；未执行语音事务。");
            }
        }

        /// <summary>
        /// pending is cleared before the task starts, so a second Confirm with the same token
        /// fails.
        /// </summary>
        internal void Confirm(string token, string session)
        {
            lock (sync)
            {
                Confirmation context = RequireConfirmation(token, session); pending = null;
                Phase("Validating", "正在再次复核确认上下文；替换文件期间不可取消。");
                work = Task.Run(delegate { Execute(context); });
            }
        }

        /// <summary>
        /// Repeats every Prepare check with the write lock held, then runs the chosen kind. It
        /// stores the final phase and runs Fail only after the cache handles are released in
        /// finally.
        /// </summary>
        private void Execute(Confirmation c)
        {
            List<IDisposable> cache = new List<IDisposable>();
            string finalPhase = null, finalMessage = null; Exception executionError = null;
            bool materializationIncomplete = false;
            int changed = 0;
            try
            {
                // The write lock stays held through the whole file loop and the final Facts read.
                using (VoiceOperationScope opened = Open(c.Selection))
                using (scope.AcquireWrite())
                {
                    if (Fingerprint() != c.Fingerprint) throw new InvalidOperationException("STALE_VOICE_STATE");
                    VoicePreparationSnapshot source = preparation.Snapshot();
                    // Any new download or check generation, or an active preparation, means the
                    // confirmed content may differ from what is in the cache.
                    if (source.operationId != c.DownloadId || source.checkGeneration != c.CheckGeneration
                        || preparation.Busy) throw new InvalidOperationException("VOICE_PREPARED_CONTEXT_CHANGED");
                    if (c.Kind == "restore") RequireStable(Scan(null), null);
                    else if (c.Kind == "install") VoiceInstallSafety.RequireStableForInstall(Store(false), Journal(false));
                    Dictionary<string, string> sources = new Dictionary<string, string>();
                    if (c.Input != null)
                    {
                        // The plan is rebuilt and compared as ordered label:hash strings, such as
                        // "a.wav:ab12|b.wav:cd34". A change in files, hashes or order fails the
                        // run.
                        DownloadSpec[] current = Plan(c.Input);
                        string rebuiltPlan = string.Join("|", current.Select(x => x.Label + ":" + x.ExpectedSha256));
                        string confirmedPlan = string.Join("|", c.Writes.Select(x => x.Label + ":" + x.ExpectedSha256));
                        if (rebuiltPlan != confirmedPlan) throw new InvalidOperationException("VOICE_PLAN_CHANGED");
                        // Maps each label to its verified cache path, which is used as the
                        // transaction's source file.
                        foreach (DownloadSpec spec in c.Writes) sources[spec.Label] = new CachePathPolicy(scope.CacheRoot).Prepare(spec).FinalPath;
                        // These handles stay held until finally, keeping the cached sources in
                        // place during the writes.
                        cache = VerifyCache(c.Input, c.Writes);
                    }
                    if (Fingerprint() != c.Fingerprint) throw new InvalidOperationException("STALE_VOICE_STATE");
                    RequireSelection(c.Selection); scope.Validate(false);
                    // Expiry is checked again because the checks above can take time.
                    if (DateTime.UtcNow > c.Expires) throw new InvalidOperationException("STALE_VOICE_CONFIRMATION");
                    Preflight(c.Kind, c.Input == null ? null : c.Input.Manifest, true);
                    lock (sync) Phase(c.Kind == "install" ? "Installing" : c.Kind == "restore"
                        ? "Restoring" : "Recovering", "正在执行原语音逐文件事务；等待当前文件安全完成，不强行中断。");
                    var rows = new List<VoiceSampleItem>();
                    if (c.Kind == "install")
                    {
                        // Scope validation and the writing preflight run again before each file.
                        // The loop stops at the first outcome other than Written or
                        // AlreadyCurrent.
                        foreach (DownloadSpec spec in c.Writes)
                        {
                            scope.Validate(false);
                            Preflight("install", c.Input.Manifest, true);
                            VoiceFileTransaction tx = new VoiceFileTransaction(Store(true), Journal(true), null);
                            VoiceFileWriteResult result = tx.Write(new VoiceFileWriteSpec
                            {
                                RelativePath = spec.Label, TargetBytes = spec.ExpectedBytes,
                                TargetSha256 = spec.ExpectedSha256, SourcePath = sources[spec.Label]
                            }, DateTime.UtcNow);
                            // The live file is re-read after each write; a size or hash that
                            // differs from the plan aborts the run.
                            if (result.Outcome == VoiceWriteOutcome.Written || result.Outcome == VoiceWriteOutcome.AlreadyCurrent)
                            {
                                string live = scope.Paths.LivePathFor(spec.Label);
                                if (new FileInfo(live).Length != spec.ExpectedBytes
                                    || VoiceFileDigest.Sha256Of(live) != spec.ExpectedSha256)
                                    throw new IOException("VOICE_POST_WRITE_MISMATCH");
                            }
                            rows.Add(new VoiceSampleItem
                            {
                                path = result.RelativePath, outcome = result.Outcome.ToString(),
                                reason = result.Reason, liveCommitted = result.LiveCommitted
                            });
                            Progress(rows);
                            if (result.Outcome != VoiceWriteOutcome.Written
                                && result.Outcome != VoiceWriteOutcome.AlreadyCurrent) break;
                        }
                        // A failed index refresh leaves the per-file records in place but marks
                        // the run incomplete.
                        if (!new VoiceFileTransaction(Store(true), Journal(true), null).RefreshIndex())
                        { materializationIncomplete = true; state.warning = "索引未写入；逐文件受管记录保留，需要核对。"; }
                    }
                    else if (c.Kind == "restore")
                    {
                        // Records captured before RestoreAll, used afterwards to check each
                        // restored file's size and hash against its saved original.
                        var originals = Store(false).EnumerateSidecars()
                            .Where(x => !x.Damaged && x.Record != null)
                            .ToDictionary(x => x.RelativePath, x => x.Record);
                        VoiceScanResult scan = Scan(null);
                        VoiceRestoreReport report = new VoiceRestoreRunner(Store(true), Journal(true))
                            .RestoreAll(scan, DateTime.UtcNow);
                        foreach (VoiceRestoreItemResult item in report.Items)
                        {
                            string live = scope.Paths.LivePathFor(item.RelativePath);
                            if (item.Outcome == VoiceRestoreItemOutcome.Restored)
                            {
                                if (new FileInfo(live).Length != originals[item.RelativePath].OriginalBytes
                                    || VoiceFileDigest.Sha256Of(live) != originals[item.RelativePath].OriginalSha256)
                                    throw new IOException("VOICE_POST_RESTORE_MISMATCH");
                            }
                            // A file reported as Deleted must really be gone from the live client.
                            if (item.Outcome == VoiceRestoreItemOutcome.Deleted && File.Exists(live))
                                throw new IOException("VOICE_ADDED_FILE_STILL_PRESENT");
                            rows.Add(new VoiceSampleItem { path = item.RelativePath, outcome = item.Outcome.ToString(), reason = item.Reason });
                        }
                        Progress(rows);
                    }
                    else
                    {
                        // Convergence reports counts rather than per-file rows, so state is filled
                        // from the report directly.
                        VoiceConvergenceReport report = new VoiceFileTransaction(Store(true), Journal(true), null)
                            .Converge(DateTime.UtcNow);
                        changed = report.Converged;
                        lock (sync)
                        {
                            state.conflicts = report.Conflicts + report.Damaged;
                            state.failed = report.Failed;
                            state.processedFiles = report.Converged + report.Stable;
                        }
                    }
                    Facts(c.Input == null ? null : c.Input.Manifest);
                    lock (sync)
                    {
                        // Any conflict, failure, pending convergence, recoverable journal or
                        // unwritten index makes the result need attention.
                        bool bad = state.conflicts > 0 || state.failed > 0 || state.pendingFiles > 0
                            || state.canRecover || materializationIncomplete;
                        // For example, five planned writes with the loop stopped after three gives
                        // processedFiles 3 < 5, so the result is bad.
                        if (c.Kind == "install" && state.processedFiles < c.Writes.Length) bad = true;
                        // For recover, changed already holds report.Converged. For the other kinds
                        // it counts rows whose outcome shows a file was settled.
                        changed += rows.Count(x => new[] { "Written", "AlreadyCurrent", "Restored", "Deleted", "AlreadyRestored", "CanceledPendingInstall" }.Contains(x.outcome));
                        // When the result is bad, pending work gives RecoveryRequired; otherwise
                        // changed > 0 gives Partial, then failures give Failed, else Conflict. For
                        // example, bad with changed 2 and nothing pending is Partial.
                        state.outcome = bad ? (state.pendingFiles > 0 || state.canRecover ? "RecoveryRequired" : (changed > 0 ? "Partial" : (state.failed > 0 ? "Failed" : "Conflict"))) : (c.Kind == "install" ? "Installed" : c.Kind == "restore" ? "Restored" : "Recovered");
                        finalPhase = bad ? "Attention" : "Complete";
                        finalMessage = bad ? "语音操作未完整完成：请核对逐文件结果与待恢复记录。"
                            : c.Kind == "install" ? (SampleMode ? "隔离语音样本安装完成，实际文件已复核。" : "语音安装完成，实际文件已复核。")
                            : c.Kind == "restore" ? (SampleMode ? "已恢复隔离语音样本的安装前内容，实际文件已复核。" : "已按受管记录恢复安装前语音内容，实际文件已复核。")
                            : "隔离语音样本事务记录已收敛；未自动补装内容。";
                    }
                }
            }
            catch (Exception ex) { executionError = ex; }
            finally { Release(cache); }
            // Fail runs only after finally has released the cache leases and streams.
            if (executionError != null) Fail(executionError);
            else lock (sync) Phase(finalPhase, finalMessage);
        }

        /// <summary>
        /// Rebuilds the page's counters from all rows so far, so each publish shows running totals
        /// and the last file handled.
        /// </summary>
        private void Progress(List<VoiceSampleItem> items)
        {
            lock (sync)
            {
                state.items = items.ToArray(); state.processedFiles = items.Count;
                state.currentFile = items.Last().path; state.failed = items.Count(x => x.outcome == "Failed");
                state.conflicts = items.Count(x => x.outcome == "Conflict");
                state.pendingFiles = items.Count(x => x.outcome == "MetadataPendingConvergence");
                Publish();
            }
        }

        private void Fail(Exception ex)
        {
            // Refreshing facts is attempted on a best-effort basis; any error here is dropped so
            // the original failure is still reported.
            try { scope.Validate(false); Facts(null); } catch { }
            lock (sync)
            {
                pending = null; state.outcome = "Failed"; state.failed++;
                // The full exception text goes to diagnostic, while the message uses
                // VoiceFailureText for the reason.
                state.diagnostic = ex.ToString();
                Phase("Failed", (state.phase == "Reading" ? "本次没有完成只读核对。" : state.kind == "restore" ? "本次没有完成恢复。" : state.kind == "recover" ? "本次没有完成事务恢复。" : "无法安全保存或写入当前语音文件，本次安装已停止。") + VoiceFailureText.Reason(ex) + " 已完成的文件以实际结果为准。");
            }
        }

        /// <summary>
        /// Marks the object as stopping and voids any parked confirmation, then waits for the
        /// current task. A running Execute is allowed to finish its file work.
        /// </summary>
        internal async Task StopForCloseAsync()
        {
            Task current;
            lock (sync) { stopping = true; InvalidateSession(); current = work; }
            await current.ConfigureAwait(false);
        }

        public void Dispose() { }

        /// <summary>
        /// Everything Execute needs to repeat the Prepare checks against the same selection,
        /// fingerprint, download context and plan.
        /// </summary>
        private sealed class Confirmation
        {
            internal string Token;
            internal string Session;
            internal string Kind;
            internal string Fingerprint;
            internal string DownloadId;
            internal int CheckGeneration;
            internal DateTime Expires;
            internal FrozenVoiceInput Input;
            internal InstallClientSelection Selection;
            internal DownloadSpec[] Writes;
        }
    }
}
