/*
 * Coordinates a two-step font install or restore for the chosen game folder. Refresh and Prepare
 * read the live file, the backup and the download cache on a background task. Prepare then parks a
 * Confirmation holding a token, the session and a two-minute expiry, and Confirm checks that
 * context again before handing it to a transaction. Every entry point takes the sync lock and
 * bumps epoch, so results from superseded background work are dropped. Each phase change publishes
 * a copied snapshot through Changed, and the nested Guard lets the transaction call back in to
 * repeat the checks at its lock and just before replacement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Bribetro.LostArkManager.FontUpdate;
using Bribetro.LostArkManager.Install;
using Bribetro.LostArkManager.Catalog;
namespace Bribetro.UI2Prototype
{
    internal sealed class RealInstallService : IDisposable
    {
        /// <summary>
        /// Guards state, pending, epoch, stopping and work. Phase writes state, so it must only be
        /// called with this lock held.
        /// </summary>
        private readonly object sync = new object();
        private readonly LocalizationDownloadService downloads;
        private readonly Func<InstallClientSelection> selected;
        private readonly Func<InstallClientSelection, RealInstallScope> scopeFactory;
        private readonly Func<RealInstallScope, IFontInstallMutationGuard, FontKnownSet, FontInstallTransaction> transactionFactory;
        private readonly ClientInstallGuard clientGuard;
        private readonly InstallCatalogV3 catalog;
        private readonly Func<DateTimeOffset> clock;
        /// <summary>
        /// Starts as an already completed task, so WaitForWork and StopForCloseAsync can await it
        /// before any operation has run.
        /// </summary>
        private Task work = Task.FromResult(0);
        private SampleInstallSnapshot state = new SampleInstallSnapshot { enabled = true, realGame = true, phase = "Idle", message = "检查与下载不会自动安装，安装需单独确认。" };
        private Confirmation pending;
        /// <summary>
        /// Each new operation, decline or invalidation increments this counter. A background task
        /// captures the value as its ticket and discards its result once the two no longer match.
        /// The increment is checked, so an overflow throws instead of wrapping.
        /// </summary>
        private int epoch;
        private bool stopping;
        internal event Action<SampleInstallSnapshot> Changed;
        /// <summary>
        /// Production wiring: the real scope under the prototype root, the client guard, a
        /// transaction on the scope's backup root, and the system clock.
        /// </summary>
        internal RealInstallService(string root, LocalizationDownloadService downloads, Func<InstallClientSelection> selected)
            : this(downloads, selected, s => RealInstallScope.Production(root, s), new ClientInstallGuard(),
                (scope, guard, known) => new FontInstallTransaction(scope.Paths.BackupRoot, null, guard, known), () => DateTimeOffset.UtcNow) { }
        internal RealInstallService(LocalizationDownloadService downloads, Func<InstallClientSelection> selected, Func<InstallClientSelection, RealInstallScope> scopes, ClientInstallGuard guard, Func<RealInstallScope, IFontInstallMutationGuard, FontKnownSet, FontInstallTransaction> transactions, Func<DateTimeOffset> now)
        {
            this.downloads = downloads; this.selected = selected; scopeFactory = scopes; clientGuard = guard; transactionFactory = transactions; clock = now;
            // The catalog is loaded and validated once, at construction. If ValidatePinnedEmbedded
            // throws, the service is never created.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Bribetro.ReadOnly.FontCatalog"))
            using (MemoryStream bytes = new MemoryStream()) { stream.CopyTo(bytes); catalog = CatalogV3Loader.ValidatePinnedEmbedded(bytes.ToArray()); }
        }
        /// <summary>
        /// A parked confirmation counts as busy. Refresh and Prepare are therefore refused until
        /// Confirm, Decline or InvalidateSession clears it.
        /// </summary>
        internal bool Busy { get { lock (sync) return state.active || state.awaitingConfirmation; } }
        /// <summary>
        /// Callers get a copy, so later writes to state under the lock cannot change a snapshot
        /// already handed out.
        /// </summary>
        internal SampleInstallSnapshot Snapshot() { lock (sync) return state.Copy(); }
        private void Phase(string phase, string message)
        {
            state.phase = phase; state.message = message; state.awaitingConfirmation = phase == "AwaitingConfirmation";
            // Only these five phases count as active. Idle, Installed, Restored, Cancelled and
            // Failed release Busy unless a confirmation is still parked.
            state.active = new[] { "Reading", "Checking", "Validating", "Installing", "Restoring" }.Contains(phase);
            // The token is cleared whenever the phase leaves AwaitingConfirmation, so an old token
            // never stays visible.
            if (!state.awaitingConfirmation) state.confirmationToken = "";
            // The revision rises by exactly one per change. Changed is raised while sync is held,
            // so handlers run under the lock on the thread that called Phase.
            state.revision = checked(state.revision + 1); if (Changed != null) Changed(state.Copy());
        }
        private void RequireIdle()
        {
            // Stopping is tested first, so callers during close get CLOSE_PENDING rather than
            // TASK_ACTIVE.
            if (stopping) throw new InvalidOperationException("CLOSE_PENDING");
            if (Busy || downloads.Busy) throw new InvalidOperationException("TASK_ACTIVE");
        }
        /// <summary>
        /// The scope is checked against the current selection before any read, so a folder change
        /// fails the read. underLock is passed on when the call comes from inside the transaction
        /// lock.
        /// </summary>
        private RealInstallFacts Read(RealInstallScope scope, bool underLock = false) { scope.Validate(selected()); return RealInstallFacts.Read(scope.Policy, scope.Paths, scope.Store, underLock); }
        /// <summary>
        /// The known set is the embedded catalog history plus the download's own history. A restore
        /// has no input, so it uses the catalog history alone.
        /// </summary>
        private FontKnownSet Known(FrozenInstallInput input) { return new FontKnownSet(CatalogV3InstallAdapter.EmbeddedFontHistory(catalog).Values.Concat(input == null ? new string[0] : input.History)); }
        private void VerifyCache(Confirmation c)
        {
            c.Scope.Validate(selected());
            downloads.RequireCurrentInstallInput(c.Input);
            // The folder comparison ignores case, matching Windows path rules.
            if (!string.Equals(c.Input.CacheRoot, c.Scope.CacheRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("INSTALL_CACHE_SCOPE_MISMATCH");
            FontInstallSpec spec = c.Input.Spec(c.Scope.Paths.ClientRoot); FontInstallPathPolicy policy = c.Scope.Policy;
            CompletedFontCache cache = policy.PrepareCompletedCache(spec);
            // The cache file is validated and hashed against the expected size and SHA-256 while
            // the lease is held, so it cannot change between the check and the hash.
            using (policy.AcquireCacheLease(cache)) { policy.ValidateCompletedCacheUnderLease(cache, spec); FontFileDigest.Require(policy, cache.SourcePath, spec.ExpectedBytes, spec.ExpectedSha256, "安装前完整缓存复核"); }
            // Checked again after hashing, because the download may have been superseded while the
            // file was being read.
            downloads.RequireCurrentInstallInput(c.Input);
        }
        /// <summary>
        /// Two missing files count as equal, a missing and a present file differ, and otherwise
        /// size and hash must both match.
        /// </summary>
        private static bool SameLive(FileDigest a, FileDigest b) { return a == null ? b == null : b != null && a.Matches(b.Bytes, b.Sha256); }
        /// <summary>
        /// The confirmation is stale if the live file or the recorded Stamp differs from what was
        /// read at Prepare.
        /// </summary>
        private void RequireContext(Confirmation c, bool underLock = false) { RealInstallFacts now = Read(c.Scope, underLock); if (!SameLive(c.Before.Live, now.Live) || now.Stamp != c.Before.Stamp) throw new InvalidOperationException("STALE_INSTALL_CONFIRMATION"); if (c.Input != null) downloads.RequireCurrentInstallInput(c.Input); }
        private void BindFacts(RealInstallScope scope, RealInstallFacts facts, FrozenInstallInput input = null)
        {
            state.clientRoot = scope.Paths.ClientRoot; state.currentReadable = facts.Live != null; state.currentSha256 = facts.Live == null ? "" : facts.Live.Sha256; state.currentBytes = facts.Live == null ? 0 : facts.Live.Bytes;
            state.currentLanguage = ""; state.currentVersion = ""; FontUpdateClientState installed = RealInstallFacts.ReadInstalled(scope.Store);
            // Later matches overwrite earlier ones. Precedence runs: selected input, then the
            // zh-tw installed record, zh-tw catalog, zh-cn installed record, and zh-cn catalog.
            // Example: a hash equal to the zh-cn catalog entry and to a zh-tw installed row ends
            // as traditional, with the row's version.
            foreach (string product in new[] { "font-zh-cn", "font-zh-tw" })
            {
                InstallComponentV3 component = catalog.Get(product);
                if (component.DownloadSha256 == state.currentSha256) { state.currentLanguage = product == "font-zh-cn" ? "simplified" : "traditional"; state.currentVersion = component.Version; }
                InstalledFontUpdateSnapshot row; if (installed.TryGetInstalled(product, out row) && row.Sha256 == state.currentSha256) { state.currentLanguage = product == "font-zh-cn" ? "simplified" : "traditional"; state.currentVersion = row.Version; }
            }
            if (input != null && input.Selection.Sha256 == state.currentSha256) { state.currentLanguage = input.Selection.Locale == "zh-CN" ? "simplified" : "traditional"; state.currentVersion = input.Selection.Version; }
            state.backupAvailable = facts.Backup.Available; state.backupSha256 = facts.Backup.Sha256; state.backupBytes = facts.Backup.Bytes; state.backupReason = facts.Backup.UnavailableReason;
            state.backupPath = scope.Paths.BackupPayloadPath;
        }
        internal void Refresh()
        {
            lock (sync)
            {
                RequireIdle(); InstallClientSelection choice = selected();
                // The backup flag is cleared before reading, so the previous folder's backup is
                // not shown as available while the new one is read.
                int ticket = epoch = checked(epoch + 1); state.operationId = ""; state.outcome = ""; state.backupAvailable = false; state.clientRoot = choice == null ? "" : choice.Root;
                // With no folder selected, Refresh ends in Idle without starting a task.
                if (choice == null) { Phase("Idle", "先确认本次游戏目录；不会自动安装。"); return; }
                Phase("Reading", "正在只读核对既有备份与事务状态…");
                work = Task.Run(delegate
                {
                    try
                    {
                        // Facts are bound only if no newer operation or close began during the
                        // read. The scope is disposed either way.
                        using (RealInstallScope scope = scopeFactory(choice)) { RealInstallFacts facts = Read(scope); lock (sync) { if (ticket != epoch || stopping) { Phase("Idle", "读取上下文已变化，请重新读取；未写入。"); return; } BindFacts(scope, facts); Phase("Idle", "沿用原 Manager 的安装前备份与记录；写入前仍需明确确认。"); } }
                    }
                    catch (Exception ex) { Fail(ex, ticket); }
                });
            }
        }
        internal void Prepare(string kind, string downloadId, string session)
        {
            lock (sync)
            {
                // Checked in order: idle, a valid intent, a non-empty session, then a selected
                // folder.
                RequireIdle(); if (kind != "install" && kind != "restore") throw new InvalidOperationException("INVALID_INSTALL_INTENT"); if (string.IsNullOrEmpty(session)) throw new InvalidOperationException("STALE_SESSION"); InstallClientSelection choice = selected(); if (choice == null) throw new InvalidOperationException("GAME_DIRECTORY_REQUIRED");
                // Each Prepare gets a new operation id and records which download operation it was
                // based on.
                int ticket = epoch = checked(epoch + 1); state.operationId = Guid.NewGuid().ToString("N"); state.sourceDownloadId = downloads.Snapshot().operationId; state.kind = kind; state.outcome = "";
                Phase("Checking", "正在复核目录、可信缓存与既有事务条件…");
                work = Task.Run(delegate
                {
                    Confirmation context = null;
                    try
                    {
                        context = new Confirmation { Token = Guid.NewGuid().ToString("N"), Session = session, Kind = kind, Scope = scopeFactory(choice) };
                        // The scope is pinned first. For an install, the cache is verified before
                        // Before is read. A restore has no input and skips the cache check.
                        context.Scope.Pin(); context.Input = kind == "install" ? downloads.ReadyForInstall(downloadId) : null; if (context.Input != null) VerifyCache(context); context.Before = Read(context.Scope);
                        clientGuard.ValidateForInstall(context.Scope.Paths.ClientRoot);
                        if (kind == "restore" && !context.Before.Backup.Available) throw new InvalidOperationException("安装前备份不可用：" + context.Before.Backup.UnavailableReason);
                        // The two minutes run from the end of these checks, not from the request.
                        context.Expires = clock().AddMinutes(2);
                        lock (sync)
                        {
                            if (ticket != epoch || stopping) { Phase("Cancelled", "准备上下文已失效，未写入。"); return; }
                            // An install targets the selected download's hash and expected size. A
                            // restore targets the saved backup's hash and size.
                            BindFacts(context.Scope, context.Before, context.Input); state.language = context.Input == null ? "" : context.Input.Selection.Locale == "zh-CN" ? "simplified" : "traditional"; state.version = context.Input == null ? "" : context.Input.Selection.Version; state.displayVersion = context.Input == null ? "安装前文件" : ReleasePresentation.FontVersion(state.version); state.targetSha256 = context.Input == null ? context.Before.Backup.Sha256 : context.Input.Selection.Sha256; state.targetBytes = context.Input == null ? context.Before.Backup.Bytes : context.Input.Spec(context.Scope.Paths.ClientRoot).ExpectedBytes;
                            // When the live file already matches the target, the operation
                            // finishes without asking for confirmation. context stays set, so the
                            // finally block disposes its scope.
                            if (context.Before.Live != null && context.Before.Live.Matches(state.targetBytes, state.targetSha256)) { RequireContext(context); state.outcome = kind == "install" ? "AlreadyInstalled" : "AlreadyRestored"; Phase(kind == "install" ? "Installed" : "Restored", kind == "install" ? "已安装，无需修改。实际文件与所选可信目标一致；未执行文件替换或更新备份。" : "当前文件已与安装前备份一致，无需恢复；未执行替换。"); return; }
                            // Ownership of the scope passes to pending. Clearing context keeps the
                            // finally block from disposing it.
                            pending = context; context = null; state.confirmationToken = pending.Token; Phase("AwaitingConfirmation", kind == "install" ? "只读复核通过；确认后将修改此目录的 EFGame\\font.lpk，并沿用既有备份规则。" : "备份已核对。将恢复为第一次用 Manager 安装汉化之前保存的文件。这份备份不会随游戏更新，可能比现在的官方文件旧。");
                        }
                    }
                    catch (Exception ex) { Fail(ex, ticket); }
                    finally { if (context != null) context.Dispose(); }
                });
            }
        }
        private Confirmation RequireConfirmation(string token, string session)
        {
            // A wrong token or session throws but leaves the parked confirmation in place.
            if (pending == null || state.phase != "AwaitingConfirmation" || pending.Token != token || pending.Session != session) throw new InvalidOperationException("STALE_INSTALL_CONFIRMATION");
            // An expired confirmation, or one found during close, is discarded through
            // InvalidateSession before throwing. The lock is re-entrant, so the nested lock is
            // allowed.
            if (stopping || clock() > pending.Expires) { InvalidateSession(); throw new InvalidOperationException("STALE_INSTALL_CONFIRMATION"); }
            return pending;
        }
        internal void Confirm(string token, string session)
        {
            lock (sync)
            {
                // pending is cleared before the task starts, so a second Confirm with the same
                // token fails. The epoch is not bumped, so the ticket stays current until another
                // operation or an invalidation.
                Confirmation c = RequireConfirmation(token, session); pending = null; int ticket = epoch; Phase("Validating", "正在重新复核确认上下文；通过后执行不可中断的文件事务…");
                work = Task.Run(delegate
                {
                    try
                    {
                        // These checks run outside the lock. The context is read again after the
                        // client check, and the expiry is retested because the checks take time.
                        RequireContext(c); if (c.Input != null) VerifyCache(c);
                        clientGuard.ValidateForInstall(c.Scope.Paths.ClientRoot); RequireContext(c);
                        if (clock() > c.Expires) throw new InvalidOperationException("STALE_INSTALL_CONFIRMATION");
                        lock (sync)
                        {
                            if (ticket != epoch || stopping) { Phase("Cancelled", "确认上下文已失效，未写入。"); return; }
                            Phase(c.Kind == "install" ? "Installing" : "Restoring", c.Kind == "install" ? "正在执行原汉化安装事务；此阶段不可取消。" : "正在恢复安装前备份；此阶段不可取消。");
                        }
                        // The Guard gives the transaction the same confirmation context, so it can
                        // run the checks again at its own lock and just before replacement.
                        FontInstallTransaction transaction = transactionFactory(c.Scope, new Guard(this, c), Known(c.Input));
                        FontInstallResult result = c.Kind == "install" ? transaction.Install(c.Input.Spec(c.Scope.Paths.ClientRoot)) : transaction.Restore(c.Scope.Paths.ClientRoot);
                        RealInstallFacts after = Read(c.Scope); long bytes = c.Input == null ? c.Before.Backup.Bytes : c.Input.Spec(c.Scope.Paths.ClientRoot).ExpectedBytes; string sha = c.Input == null ? c.Before.Backup.Sha256 : c.Input.Selection.Sha256;
                        FontInstallOutcome[] valid = c.Kind == "install" ? new[] { FontInstallOutcome.Installed, FontInstallOutcome.AlreadyInstalled } : new[] { FontInstallOutcome.Restored, FontInstallOutcome.AlreadyRestored };
                        // Success needs both an allowed outcome reported by the transaction and an
                        // independent read of the live file matching the target.
                        if (!valid.Contains(result.Outcome) || after.Live == null || !after.Live.Matches(bytes, sha) || result.CurrentSha256 != sha || result.CurrentBytes != bytes) throw new IOException("事务结果或实际文件复核不一致，请保留现场。");
                        // The record is written only for a real replacement. AlreadyInstalled and
                        // restores leave it alone. A failed write only adds a note to the message.
                        bool recorded = true; if (c.Input != null && result.Outcome == FontInstallOutcome.Installed) recorded = c.Scope.Store.RecordInstalled(c.Input.Selection);
                        lock (sync)
                        {
                            BindFacts(c.Scope, after, c.Input); state.outcome = result.Outcome.ToString(); string message = result.Outcome == FontInstallOutcome.AlreadyInstalled ? "已安装，无需修改；事务确认实际文件已匹配，本次未替换。" : result.Outcome == FontInstallOutcome.AlreadyRestored ? "已与安装前备份一致，本次未替换。" : c.Kind == "install" ? "汉化安装事务完成，实际文件已复核。" : "安装前备份恢复完成，实际文件已复核。";
                            Phase(c.Kind == "install" ? "Installed" : "Restored", message + (recorded ? "" : " 安装记录保存失败；当前文件状态仍以实际读取为准。"));
                        }
                    }
                    catch (Exception ex) { Fail(ex, ticket); }
                    finally { c.Dispose(); }
                });
            }
        }
        internal void Decline(string token, string session)
        {
            lock (sync)
            {
                // Disposing releases the scope, and bumping epoch makes any pending callback from
                // older work stale.
                Confirmation c = RequireConfirmation(token, session); pending = null; c.Dispose(); epoch = checked(epoch + 1); Phase("Cancelled", "已取消确认；未执行安装或恢复。");
            }
        }
        internal void InvalidateSession()
        {
            lock (sync)
            {
                epoch = checked(epoch + 1); if (pending != null) { pending.Dispose(); pending = null; }
                // The phase changes only when a confirmation was being awaited. Running tasks
                // instead notice the changed epoch.
                if (state.awaitingConfirmation) Phase("Cancelled", "页面或目录上下文已变化，请重新确认；未执行安装或恢复。");
            }
        }
        /// <summary>
        /// A failure is dropped only when it is stale and nothing is active. An error during
        /// Installing or Restoring is always reported. Readable and backup flags are cleared, so
        /// old facts are not trusted.
        /// </summary>
        private void Fail(Exception ex, int ticket) { lock (sync) { if (ticket != epoch && !state.active) return; state.currentReadable = false; state.backupAvailable = false; state.outcome = ""; Phase("Failed", "操作未完成：" + ex.Message + " 处理好后请点「重新读取」再试。"); } }
        internal Task WaitForWork() { lock (sync) return work; }
        /// <summary>
        /// stopping is set and the parked confirmation discarded under the lock. The last task is
        /// then awaited outside the lock, because that task takes sync itself.
        /// </summary>
        internal async Task StopForCloseAsync() { Task active; lock (sync) { stopping = true; InvalidateSession(); active = work; } await active.ConfigureAwait(false); }
        /// <summary>
        /// Only a parked confirmation is released here. Running work is not awaited.
        /// </summary>
        public void Dispose() { lock (sync) { if (pending != null) pending.Dispose(); pending = null; } }
        /// <summary>
        /// Owns its Scope, and disposing the confirmation releases it.
        /// </summary>
        private sealed class Confirmation : IDisposable { internal string Token, Session, Kind; internal DateTimeOffset Expires; internal RealInstallScope Scope; internal RealInstallFacts Before; internal FrozenInstallInput Input; public void Dispose() { if (Scope != null) Scope.Dispose(); } }
        private sealed class Guard : IFontInstallMutationGuard, IFontInstallEntryGuard { private readonly RealInstallService owner; private readonly Confirmation confirmation; private readonly CatalogV3FontMutationGuard original;
            internal Guard(RealInstallService owner, Confirmation context) { this.owner = owner; confirmation = context; original = new CatalogV3FontMutationGuard(owner.catalog, owner.clientGuard); }
            /// <summary>
            /// Called by the transaction under its lock. The paths must equal the confirmed scope
            /// exactly as ordinal strings, and then the full context is read again.
            /// </summary>
            public void ValidateUnderTransactionLock(FontInstallPaths paths) { if (paths.ClientRoot != confirmation.Scope.Paths.ClientRoot || paths.StateDirectory != confirmation.Scope.Paths.StateDirectory) throw new InvalidOperationException("INSTALL_SCOPE_MISMATCH"); owner.RequireContext(confirmation, true); }
            /// <summary>
            /// Just before replacement the scope, root and target are checked, and then the catalog
            /// guard runs. For a new install or a restore, the target is hashed again and must
            /// still match what Prepare saw. Other replace kinds skip that hash.
            /// </summary>
            public void ValidateImmediatelyBeforeReplace(FontInstallReplaceKind kind, string root, string target) { confirmation.Scope.Validate(owner.selected()); if (root != confirmation.Scope.Paths.ClientRoot || target != confirmation.Scope.Paths.TargetPath) throw new InvalidOperationException("INSTALL_SCOPE_MISMATCH"); original.ValidateImmediatelyBeforeReplace(kind, root, target); if (kind == FontInstallReplaceKind.Install || kind == FontInstallReplaceKind.Restore) { FileDigest now = RealInstallFacts.Exists(target, false) ? FontFileDigest.Of(confirmation.Scope.Policy, target, "替换前目标") : null; if (!RealInstallService.SameLive(confirmation.Before.Live, now)) throw new InvalidOperationException("STALE_INSTALL_CONFIRMATION"); } }
        }
    }
}
