/*
 * Runs a two-step install or restore of a font file, confined to one explicitly named sample
 * client folder. Prepare checks the download cache, the client and the backup on a background
 * task. It then freezes what it saw (the live file digest, the backup digest and a stamp of the
 * transaction files) into a pending confirmation with a token and a two-minute expiry. Confirm or
 * Decline must present that token and the same session; Confirm rechecks the frozen facts before
 * running the file transaction, and a guard rechecks the live file right before each replace. All
 * state changes go through the sync lock, an epoch counter voids stale background results, and
 * every change is published as a copied snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading.Tasks;
using Bribetro.LostArkManager.Install;
using Bribetro.LostArkManager.FontUpdate;
using Bribetro.LostArkManager.Catalog;

namespace Bribetro.UI2Prototype {
    sealed class SampleInstallService : IDisposable {
        /// <summary>
        /// Null when no sample client was given; Enabled is true only then, and in that case
        /// catalog and installedStore also stay null.
        /// </summary>
        readonly SampleInstallScope scope;
        readonly LocalizationDownloadService downloads;
        readonly InstallCatalogV3 catalog;
        readonly ClientInstallGuard clientGuard;
        readonly FontInstallTestHooks fixtureHooks;
        readonly FileFontUpdateStateStore installedStore;
        readonly Func<DateTimeOffset> clock;
        /// <summary>
        /// Guards state, pending, epoch, work and stopping; background tasks take it again only to
        /// apply results and change phase.
        /// </summary>
        readonly object sync = new object();
        SampleInstallSnapshot state = new SampleInstallSnapshot();
        /// <summary>
        /// Starts as a completed task, so WaitForWork and StopForCloseAsync can await it before any
        /// operation has run.
        /// </summary>
        Task work = Task.FromResult(0);
        /// <summary>
        /// Set by StopForCloseAsync and never cleared; after that RequireEnabled rejects every new
        /// operation.
        /// </summary>
        bool stopping;
        /// <summary>
        /// Incremented by each Prepare, Decline and InvalidateSession; a Prepare task captures the
        /// value as its ticket and discards its result if the epoch has moved on.
        /// </summary>
        int epoch;
        /// <summary>
        /// Context from the latest successful Prepare; cleared when it is consumed, declined,
        /// expired, invalidated or when a task fails.
        /// </summary>
        Confirmation pending;

        /// <summary>
        /// Uses the real client guard, no test hooks, and the UTC wall clock for confirmation
        /// expiry.
        /// </summary>
        internal SampleInstallService(string root, string explicitClient, LocalizationDownloadService downloadService)
            : this(root, explicitClient, downloadService, new ClientInstallGuard(), null,
                () => DateTimeOffset.UtcNow) {
        }

        internal SampleInstallService(
            string root,
            string explicitClient,
            LocalizationDownloadService downloadService,
            ClientInstallGuard guard,
            FontInstallTestHooks hooks,
            Func<DateTimeOffset> now) {
            downloads = downloadService;
            clientGuard = guard;
            fixtureHooks = hooks;
            clock = now;
            // With no explicit sample client the service stays disabled, and every public
            // operation throws SAMPLE_CONTEXT_REQUIRED through RequireEnabled.
            if (explicitClient == null) return;
            scope = new SampleInstallScope(root, explicitClient);
            // The caller never receives the object if loading the catalog or creating the state
            // store throws, so the scope is disposed here before rethrowing.
            try {
                using (var stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("Bribetro.ReadOnly.FontCatalog"))
                using (var memory = new MemoryStream()) {
                    stream.CopyTo(memory);
                    // The whole resource is buffered, so the pinned-catalog validation sees the
                    // complete byte array.
                    catalog = CatalogV3Loader.ValidatePinnedEmbedded(memory.ToArray());
                }
                installedStore = FileFontUpdateStateStore.CreateForTest(scope.StateRoot);
                state.enabled = true;
                state.clientRoot = scope.ClientRoot;
                state.phase = "Idle";
                state.message = "隔离样本 · 仅此显式样本客户端可安装与恢复。";
            } catch {
                scope.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns the value after --sample-client, or null when the flag is absent. Example:
        /// {"--sample-client", "s"} returns "s". A flag with no following value, a repeated flag,
        /// or a flag combined with --demo, --self-test or --download-ui-test throws
        /// INVALID_SAMPLE_CONTEXT.
        /// </summary>
        internal static string ParseExplicitSample(string[] args) {
            int index = Array.IndexOf(args, "--sample-client");
            if (index < 0) return null;
            if (index + 1 >= args.Length
                || Array.LastIndexOf(args, "--sample-client") != index
                || args.Contains("--demo") || args.Contains("--self-test") || args.Contains("--download-ui-test")) {
                throw new InvalidOperationException("INVALID_SAMPLE_CONTEXT");
            }
            return args[index + 1];
        }

        internal bool Enabled { get { return scope != null; } }
        internal bool Busy {
            get {
                // Counts a pending confirmation as busy too, so a new Prepare cannot start while a
                // user decision is outstanding.
                lock (sync) return state.active || state.awaitingConfirmation;
            }
        }
        internal SampleInstallSnapshot Snapshot() { lock (sync) return state.Copy(); }
        internal event Action<SampleInstallSnapshot> Changed;

        /// <summary>
        /// Callers hold sync, so subscribers run under the lock. The revision uses checked
        /// arithmetic, so overflow throws instead of wrapping. Each subscriber call receives its
        /// own copy of the state.
        /// </summary>
        void Publish() {
            state.revision = checked(state.revision + 1);
            var changed = Changed;
            if (changed != null) changed(state.Copy());
        }

        /// <summary>
        /// Derives both flags from the phase name. Only AwaitingConfirmation sets
        /// awaitingConfirmation, and Checking, Validating, Installing, Restoring and Reading set
        /// active. Any other phase, such as Idle, Cancelled, Failed, Installed or Restored, also
        /// clears the visible confirmation token.
        /// </summary>
        void Phase(string phase, string message) {
            state.phase = phase;
            state.message = message;
            state.awaitingConfirmation = phase == "AwaitingConfirmation";
            state.active = phase == "Checking" || phase == "Validating" || phase == "Installing";
            state.active = state.active || phase == "Restoring" || phase == "Reading";
            if (!state.awaitingConfirmation) state.confirmationToken = "";
            Publish();
        }

        /// <summary>
        /// Disabled and closing states are reported before the scope is re-validated.
        /// </summary>
        void RequireEnabled() {
            if (!Enabled) throw new InvalidOperationException("SAMPLE_CONTEXT_REQUIRED");
            if (stopping) throw new InvalidOperationException("CLOSE_PENDING");
            scope.Validate();
        }
        /// <summary>
        /// Also refuses while the download service is busy, so a sample operation never starts
        /// during a download task.
        /// </summary>
        void RequireIdle() {
            RequireEnabled();
            if (Busy) throw new InvalidOperationException("TASK_ACTIVE");
            if (downloads.Busy) throw new InvalidOperationException("TASK_ACTIVE");
        }

        FontInstallPathPolicy Policy() {
            return new FontInstallPathPolicy(scope.BackupRoot);
        }
        /// <summary>
        /// Size and SHA-256 of the sample's EFGame\font.lpk, read through the backup-rooted path
        /// policy.
        /// </summary>
        FileDigest Live() {
            return FontFileDigest.Of(Policy(), Path.Combine(scope.ClientRoot, "EFGame", "font.lpk"), "隔离样本目标");
        }
        /// <summary>
        /// Hashes treated as known fonts: every embedded catalog history entry, plus, for an
        /// install, the history carried by the frozen download input.
        /// </summary>
        FontKnownSet Known(FrozenInstallInput input) {
            var history = new List<string>(CatalogV3InstallAdapter.EmbeddedFontHistory(catalog).Values);
            if (input != null) history.AddRange(input.History);
            return new FontKnownSet(history);
        }
        /// <summary>
        /// A null context gives an inspection-only transaction whose guard skips the live-file
        /// recheck.
        /// </summary>
        FontInstallTransaction Transaction(Confirmation context) {
            return new FontInstallTransaction(
                scope.BackupRoot,
                fixtureHooks,
                new MutationGuard(this, context),
                Known(context == null ? null : context.Input));
        }

        /// <summary>
        /// The download service must still consider the input current, and its cache root must be
        /// this scope's cache folder (compared case-insensitively). The completed cache file is
        /// then validated and hashed against the expected size and SHA-256 while the cache lease is
        /// held.
        /// </summary>
        void VerifyCache(FrozenInstallInput input) {
            scope.Validate();
            downloads.RequireCurrentInstallInput(input);
            if (!string.Equals(input.CacheRoot, scope.CacheRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("SAMPLE_CACHE_SCOPE_MISMATCH");
            var spec = input.Spec(scope.ClientRoot);
            var policy = Policy();
            var completed = policy.PrepareCompletedCache(spec);
            using (policy.AcquireCacheLease(completed)) {
                policy.ValidateCompletedCacheUnderLease(completed, spec);
                FontFileDigest.Require(policy, completed.SourcePath, spec.ExpectedBytes,
                    spec.ExpectedSha256, "安装前完整缓存复核");
            }
        }

        /// <summary>
        /// Throws when the live target's size or hash differs from what Prepare recorded, meaning
        /// the file changed after the user saw it.
        /// </summary>
        void RequireSameLive(Confirmation context) {
            var now = Live();
            if (!now.Matches(context.BeforeBytes, context.BeforeSha))
                throw new InvalidOperationException("STALE_INSTALL_CONFIRMATION");
        }

        /// <summary>
        /// Each present transaction file contributes its SHA-256 and each missing one contributes
        /// "absent", joined with "|". Example: a journal and a backup payload only give
        /// hash|absent|absent|hash|absent. Any journal, ledger or backup change between Prepare and
        /// Confirm alters the stamp.
        /// </summary>
        string TransactionStateStamp() {
            scope.Validate();
            var policy = Policy();
            var paths = policy.PrepareClient(scope.ClientRoot);
            return string.Join("|", new string[] {
                paths.JournalPath, paths.PreviousJournalPath, paths.WrittenLedgerPath,
                paths.BackupPayloadPath, paths.BackupSidecarPath
            }.Select(path => File.Exists(path)
                ? FontFileDigest.Of(policy, path, "确认上下文中的事务文件").Sha256 : "absent").ToArray());
        }

        /// <summary>
        /// Identifies the live file by hash. Each later match overrides the earlier ones: catalog
        /// download hash for zh-cn, then zh-tw, then an installed-state record, and finally the
        /// selection just installed. A file matching nothing is shown with empty language and
        /// version. All facts are written under the lock in one step.
        /// </summary>
        void RefreshFacts(FontInstallResult result, FontUpdateDownloadSelection selected) {
            var live = Live();
            var backup = Transaction(null).InspectBackup(scope.ClientRoot);
            string language = "";
            string version = "";
            foreach (var id in new[] { "font-zh-cn", "font-zh-tw" }) {
                var component = catalog.Get(id);
                if (component.DownloadSha256 == live.Sha256) {
                    language = id == "font-zh-cn" ? "simplified" : "traditional";
                    version = component.Version;
                }
                InstalledFontUpdateSnapshot installed;
                if (installedStore.Load().TryGetInstalled(id, out installed) && installed.Sha256 == live.Sha256) {
                    language = id == "font-zh-cn" ? "simplified" : "traditional";
                    version = installed.Version;
                }
            }
            if (selected != null && selected.Sha256 == live.Sha256) {
                language = selected.Locale == "zh-CN" ? "simplified" : "traditional";
                version = selected.Version;
            }
            lock (sync) {
                state.currentReadable = true;
                state.currentSha256 = live.Sha256;
                state.currentBytes = live.Bytes;
                state.currentLanguage = language;
                state.currentVersion = version;
                state.backupAvailable = backup.Available;
                state.backupSha256 = backup.Sha256;
                state.backupBytes = backup.Bytes;
                state.backupReason = backup.UnavailableReason;
                // The displayed backup path is built from the state directory, not taken from the
                // inspection result.
                state.backupPath = Path.Combine(Policy().PrepareClient(scope.ClientRoot).StateDirectory, "backup.lpk");
                if (result != null) state.outcome = result.Outcome.ToString();
            }
        }

        /// <summary>
        /// Reading keeps Busy true until the task ends in Idle or Failed.
        /// </summary>
        internal void Refresh() {
            lock (sync) {
                RequireIdle();
                Phase("Reading", "正在读取隔离样本与安装前备份…");
                work = Task.Run(() => {
                    try {
                        scope.Validate();
                        RefreshFacts(null, null);
                        lock (sync) Phase("Idle", "隔离样本已读取；不会读取或写入真实游戏状态。");
                    } catch (Exception error) {
                        Fail(error);
                    }
                });
            }
        }

        /// <summary>
        /// First of two steps. Intent and session are validated under the lock, then all file
        /// checks run on a background task, which ends in AwaitingConfirmation, Cancelled or
        /// Failed.
        /// </summary>
        internal void Prepare(string kind, string downloadOperation, string session) {
            lock (sync) {
                RequireIdle();
                if (kind != "install" && kind != "restore") throw new InvalidOperationException("INVALID_INSTALL_INTENT");
                if (string.IsNullOrEmpty(session)) throw new InvalidOperationException("STALE_SESSION");
                // The ticket lets the task detect a later Prepare, Decline or session
                // invalidation.
                int ticket = ++epoch;
                pending = null;
                state.kind = kind;
                state.outcome = "";
                state.operationId = Guid.NewGuid().ToString("N");
                state.sourceDownloadId = downloads.Snapshot().operationId;
                Phase("Checking", "正在重新核对样本目录、文件身份与事务条件…");
                work = Task.Run(() => {
                    try {
                        scope.Validate();
                        // Restore carries no download input. For install, the named download
                        // operation must be ready, and its cache is verified before the client
                        // guard runs and the live digest is read.
                        FrozenInstallInput input = kind == "install"
                            ? downloads.ReadyForInstall(downloadOperation) : null;
                        if (input != null) VerifyCache(input);
                        clientGuard.ValidateForInstall(scope.ClientRoot);
                        var before = Live();
                        var backup = Transaction(null).InspectBackup(scope.ClientRoot);
                        if (kind == "restore" && !backup.Available) {
                            // A restore that has no available backup fails here, before any
                            // confirmation is offered.
                            throw new InvalidOperationException("备份暂不可用：" + backup.UnavailableReason);
                        }
                        var context = new Confirmation {
                            Token = Guid.NewGuid().ToString("N"), Session = session, Kind = kind,
                            BeforeSha = before.Sha256, BeforeBytes = before.Bytes,
                            BackupSha = backup.Sha256, BackupBytes = backup.Bytes,
                            Input = input, Expires = clock().AddMinutes(2)
                        };
                        RefreshFacts(null, null);
                        // The stamp is taken last, so it freezes the transaction files as they are
                        // at the end of the checks.
                        context.StateStamp = TransactionStateStamp();
                        lock (sync) {
                            // A stale ticket or a close request drops the context without storing
                            // it, so a late task cannot revive a cancelled confirmation.
                            if (ticket != epoch || stopping) {
                                Phase("Cancelled", "页面会话已变化，准备结果已作废；未执行安装或恢复。");
                                return;
                            }
                            pending = context;
                            state.confirmationToken = context.Token;
                            state.language = input == null ? "" : input.Selection.Locale == "zh-CN" ? "simplified" : "traditional";
                            state.version = input == null ? "" : input.Selection.Version;
                            state.displayVersion = input == null ? "安装前文件" : ReleasePresentation.FontVersion(input.Selection.Version);
                            // For restore the target is the backup itself, so the shown target
                            // hash and size are the backup's.
                            state.targetSha256 = input == null ? backup.Sha256 : input.Selection.Sha256;
                            state.targetBytes = input == null ? backup.Bytes : input.Spec(scope.ClientRoot).ExpectedBytes;
                            Phase("AwaitingConfirmation", kind == "install"
                                ? "缓存与样本安装前检查通过，等待你的明确确认。"
                                : "备份已校验；恢复的是事务保存的安装前文件，不承诺为官方原版。");
                        }
                    } catch (Exception error) {
                        Fail(error);
                    }
                });
            }
        }

        /// <summary>
        /// Second step. It uses RequireEnabled rather than RequireIdle because Busy is true while
        /// awaiting. The context is taken and cleared under the lock, so a token works only once.
        /// </summary>
        internal void Confirm(string token, string session) {
            lock (sync) {
                RequireEnabled();
                var context = RequireConfirmation(token, session);
                pending = null;
                Phase("Validating", "正在复核确认上下文；通过后进入不可中断的文件事务…");
                work = Task.Run(() => {
                    try {
                        scope.Validate();
                        // The live file and the transaction stamp are checked both before and
                        // after the slower cache or backup re-verification. A change during those
                        // checks still stops the operation before any write.
                        RequireSameLive(context);
                        if (TransactionStateStamp() != context.StateStamp)
                            throw new InvalidOperationException("STALE_INSTALL_CONFIRMATION");
                        clientGuard.ValidateForInstall(scope.ClientRoot);
                        if (context.Input != null) VerifyCache(context.Input);
                        else {
                            // Restore requires the backup to still be available with the same hash
                            // and size that were shown for confirmation.
                            var backup = Transaction(null).InspectBackup(scope.ClientRoot);
                            if (!backup.Available || backup.Sha256 != context.BackupSha || backup.Bytes != context.BackupBytes)
                                throw new InvalidOperationException("STALE_INSTALL_CONFIRMATION");
                        }
                        RequireSameLive(context);
                        if (TransactionStateStamp() != context.StateStamp)
                            throw new InvalidOperationException("STALE_INSTALL_CONFIRMATION");
                        // From here the phase cannot be cancelled, though the transaction's guard
                        // still checks again right before replacing.
                        lock (sync) Phase(context.Kind == "install" ? "Installing" : "Restoring",
                            context.Kind == "install" ? "正在执行原字体安装事务；此阶段不可取消。"
                                : "正在恢复事务保存的安装前文件；此阶段不可取消。");
                        var transaction = Transaction(context);
                        var result = context.Kind == "install"
                            ? transaction.Install(context.Input.Spec(scope.ClientRoot))
                            : transaction.Restore(scope.ClientRoot);
                        // Only an Installed or AlreadyInstalled install is recorded. If the store
                        // returns false, the file result still stands and a note is appended to
                        // the message.
                        bool recorded = true;
                        if (context.Input != null
                            && (result.Outcome == FontInstallOutcome.Installed
                                || result.Outcome == FontInstallOutcome.AlreadyInstalled)) {
                            scope.Validate();
                            recorded = installedStore.RecordInstalled(context.Input.Selection);
                        }
                        // Facts are re-read from disk after the transaction, so the displayed
                        // state reflects the actual file.
                        RefreshFacts(result, context.Input == null ? null : context.Input.Selection);
                        lock (sync) {
                            // BackupUnavailable is the only outcome shown as Failed; every other
                            // outcome shows as Installed or Restored, and RefreshFacts has already
                            // stored its name.
                            if (result.Outcome == FontInstallOutcome.BackupUnavailable) {
                                Phase("Failed", "备份不可用，未执行恢复：" + result.BackupUnavailableReason);
                            } else Phase(context.Kind == "install" ? "Installed" : "Restored",
                                (context.Kind == "install" ? "样本安装结果已重新读取并核对 SHA-256。" : "样本已恢复至保存的安装前文件，并重新核对 SHA-256。") +
                                (recorded ? "" : " 安装状态记录未能保存；当前显示仍以实际文件为准。"));
                        }
                    } catch (Exception error) { Fail(error); }
                });
            }
        }

        /// <summary>
        /// Callers hold sync. A mismatched token, session or phase throws without changing state.
        /// An expired context is dropped and the phase moves to Cancelled before throwing.
        /// </summary>
        Confirmation RequireConfirmation(string token, string session) {
            if (pending == null || state.phase != "AwaitingConfirmation"
                || pending.Token != token || pending.Session != session) {
                throw new InvalidOperationException("STALE_INSTALL_CONFIRMATION");
            }
            if (clock() > pending.Expires) {
                pending = null;
                Phase("Cancelled", "确认已过期，请重新检查样本安装条件。");
                throw new InvalidOperationException("STALE_INSTALL_CONFIRMATION");
            }
            return pending;
        }

        internal void Decline(string token, string session) {
            lock (sync) {
                RequireEnabled();
                RequireConfirmation(token, session);
                pending = null;
                ++epoch;
                Phase("Cancelled", "已取消确认；未执行安装或恢复。");
            }
        }

        /// <summary>
        /// Called on page session changes and during close. It voids in-flight Prepare results and
        /// any pending confirmation, but does not stop a running Confirm.
        /// </summary>
        internal void InvalidateSession() {
            lock (sync) {
                ++epoch;
                pending = null;
                if (state.awaitingConfirmation) Phase("Cancelled", "页面会话已变化，请重新检查并确认；未执行安装或恢复。");
            }
        }

        /// <summary>
        /// First tries to re-read facts, so the UI shows the real file after an error. If that also
        /// fails, current and backup facts are cleared to unreadable. It always ends in Failed,
        /// with the error message and no pending confirmation.
        /// </summary>
        void Fail(Exception error) {
            try {
                if (Enabled) RefreshFacts(null, null);
            } catch {
                lock (sync) {
                    state.currentReadable = false;
                    state.currentSha256 = "";
                    state.currentLanguage = "";
                    state.currentVersion = "";
                    state.backupAvailable = false;
                }
            }
            lock (sync) {
                pending = null;
                Phase("Failed", "操作未完成：" + error.Message + " 当前结果以重新读取的样本文件为准。");
            }
        }
        internal Task WaitForWork() { lock (sync) return work; }
        /// <summary>
        /// Marks the service as closing and cancels confirmations under the lock, then awaits the
        /// task outside the lock, because background tasks need the lock to finish. A running
        /// install or restore is awaited, not interrupted.
        /// </summary>
        internal async Task StopForCloseAsync() {
            Task current;
            lock (sync) {
                stopping = true;
                InvalidateSession();
                current = work;
            }
            await current.ConfigureAwait(false);
        }
        public void Dispose() { if (scope != null) scope.Dispose(); }

        /// <summary>
        /// Facts frozen at Prepare and shown to the user; Confirm and the mutation guard compare
        /// against them.
        /// </summary>
        sealed class Confirmation {
            internal string Token;
            internal string Session;
            internal string Kind;
            internal string BeforeSha;
            internal string BackupSha;
            internal string StateStamp;
            internal long BeforeBytes;
            internal long BackupBytes;
            internal DateTimeOffset Expires;
            internal FrozenInstallInput Input;
        }

        /// <summary>
        /// Adds sample limits around the catalog-based guard. It is called right before a replace
        /// and re-validates the scope. It allows only the sample's font.lpk as the target, then
        /// runs the catalog guard. For install or restore with a confirmation, it also re-checks
        /// that the live file is unchanged.
        /// </summary>
        sealed class MutationGuard : IFontInstallMutationGuard {
            readonly SampleInstallService owner;
            readonly Confirmation confirmation;
            readonly CatalogV3FontMutationGuard original;
            internal MutationGuard(SampleInstallService service, Confirmation context) {
                owner = service;
                confirmation = context;
                original = new CatalogV3FontMutationGuard(service.catalog, service.clientGuard);
            }
            public void ValidateImmediatelyBeforeReplace(
                FontInstallReplaceKind kind, string root, string target) {
                owner.scope.Validate();
                if (!string.Equals(root, owner.scope.ClientRoot, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(target, Path.Combine(owner.scope.ClientRoot, "EFGame", "font.lpk"),
                    StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("OUTSIDE_CONTROLLED_SAMPLE");
                original.ValidateImmediatelyBeforeReplace(kind, root, target);
                if (confirmation != null
                    && (kind == FontInstallReplaceKind.Install
                        || kind == FontInstallReplaceKind.Restore)) {
                    owner.RequireSameLive(confirmation);
                }
            }
        }
    }
}
