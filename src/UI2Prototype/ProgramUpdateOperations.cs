/*
 * Runs the program's self-update as a locked state machine that publishes a copy of its snapshot
 * on every phase change. Check verifies the signed release list on a worker task, and Download
 * runs the cache runner, whose Progress and Finished callbacks drive the phase. Prepare, then
 * Confirm, verifies the downloaded package again and hands it to the apply step, which can request
 * an exit. Every public call needs the operation id from the last Check, and confirmation also
 * needs a short-lived token and the page session. StopForCloseAsync blocks new calls and waits for
 * the worker task and the download to settle.
 */
using System;using System.Linq;using System.IO; using System.Collections.Generic;using System.Globalization;
using System.Reflection; using System.Threading; using System.Threading.Tasks;using System.Windows.Forms; using Microsoft.Web.WebView2.Core; using Microsoft.Web.WebView2.WinForms; using System.Drawing;
using System.Diagnostics;using System.Runtime.CompilerServices;using System.Runtime.Versioning;using System.Drawing.Imaging;
using Bribetro.LostArkManager.Update;
using Bribetro.LostArkManager.Download;using Bribetro.LostArkManager.Startup;

namespace Bribetro.UI2Prototype {
/// <summary>Fail-closed executor for the signed outer distribution update.</summary>
internal sealed class ProgramUpdateOperations:IDisposable
{
  internal event Action<ProgramUpdateSnapshot> Changed;internal event Action ExitRequested;
  /// <summary>
  /// Wraps the manifest transport so fetched bytes are verified and compared with stored releases
  /// before the update service sees them.
  /// </summary>
  private sealed class IdentityTransport:IManagerManifestV1Transport {
    private readonly IManagerManifestV1Transport inner;private readonly ManagerUpdateStore store,baseline;
    private readonly ManagerUpdateRsaPublicKey key;private readonly Func<DateTimeOffset> now;
    internal IdentityTransport(IManagerManifestV1Transport i,ManagerUpdateStore s,ManagerUpdateStore b,
      ManagerUpdateRsaPublicKey k,Func<DateTimeOffset> n){inner=i;store=s;baseline=b;key=k;now=n;}
    public byte[] Fetch(CancellationToken token) {
      byte[] bytes=inner.Fetch(token);
      try {
        // The rollback floor is the highest ordinal seen in the store, the baseline or a fixed
        // constant. For example, a store at 7 and a baseline at 9 both give the constant unless
        // one of them exceeds it.
        long highest=Math.Max(Math.Max(store.HighestSeenOrdinal,baseline==null?0L:baseline.HighestSeenOrdinal),ManagerUpdateTrustAnchorV1.EmbeddedBaselineOrdinal);
        ManagerReleaseV1 candidate=SignedManagerManifestV1Verifier.Verify(bytes,key,now.Invoke(),highest);
        string ignored;
        ManagerReleaseV1 persisted=store.LoadVerified(key,now.Invoke(),highest,out ignored);
        // A release with the same ordinal but a different payload hash counts as a changed
        // release, not an update, so it is rejected.
        if(persisted!=null&&persisted.Ordinal==candidate.Ordinal&&persisted.PayloadSha256!=candidate.PayloadSha256)
          throw new InvalidOperationException("SAME_ORDINAL_IDENTITY_CHANGED");
        ManagerReleaseV1 inside=baseline==null?null:baseline.LoadVerified(key,now.Invoke(),highest,out ignored);
        if(inside!=null&&inside.Ordinal==candidate.Ordinal&&inside.PayloadSha256!=candidate.PayloadSha256)
          throw new InvalidOperationException("BASELINE_ORDINAL_IDENTITY_CHANGED");
      } catch(InvalidDataException error) { throw new InvalidOperationException("UPDATE_MANIFEST_REJECTED: "+error.Message);}
      return bytes;
    }
  }
  private readonly ISelfUpdateHost identity;private readonly SelfUpdatePaths paths;
  private readonly ManagerUpdateStore store,baselineStore;private readonly ManagerUpdateRsaPublicKey key;
  private readonly ManagerUpdateService checks;private readonly object sync=new object();
  private readonly Func<IDownloadTransport> transport;private readonly CancellationTokenSource lifetime=
    new CancellationTokenSource();
  private readonly ProgramUpdateSnapshot state=new ProgramUpdateSnapshot();
  private ManagerReleaseV1 release;private DownloadPlanProjection plan;private DownloadPlanRunner runner;
  private string pendingPath,confirmationSession,confirmedTargetSha;
  private DateTimeOffset expires;private bool stopping,cancelling;
  /// <summary>
  /// Both start already completed, so a close with no check or download in flight does not wait.
  /// </summary>
  private Task work=Task.FromResult(0);private TaskCompletionSource<bool> settled=Signal();
  internal ProgramUpdateOperations() {}
  internal ProgramUpdateOperations(string dataRoot,ISelfUpdateHost host):this(dataRoot,host,
    new HttpManagerManifestV1Transport(),ManagerUpdateTrustAnchorV1.CreatePublicKey(),
    ()=>new HttpDownloadTransport(),ManagerUpdateStore.CreateProduction()){}
  internal ProgramUpdateOperations(string dataRoot,ISelfUpdateHost host,IManagerManifestV1Transport manifest,
    ManagerUpdateRsaPublicKey publicKey,Func<IDownloadTransport> download,ManagerUpdateStore baseline=null) {
    identity=host;key=publicKey;transport=download;baselineStore=baseline;
    paths=new SelfUpdatePaths(Path.Combine(dataRoot,"runtime-data","program","update"));
    store=new ManagerUpdateStore(Path.Combine(dataRoot,"runtime-data","program","trust-v1"));
    checks=new ManagerUpdateService(new IdentityTransport(manifest,store,baselineStore,key,()=>identity.UtcNow),
      key,store,()=>identity.UtcNow);
    // Only this constructor sets enabled. After the parameterless one, every checked operation
    // fails with OUTER_DISTRIBUTION_REQUIRED.
    state.enabled=true;state.currentVersion=host.SelfVersion;
  }
  private static TaskCompletionSource<bool> Signal() { var s=new TaskCompletionSource<bool>();s.SetResult(true);return s;}
  internal ProgramUpdateSnapshot Snapshot() { lock(sync) return state.Copy();}
  /// <summary>
  /// Callers already inside the lock can use this, because Monitor locks are reentrant.
  /// </summary>
  internal bool Busy { get { lock(sync) return state.active||state.awaitingConfirmation;} }
  private void RequireEnabled() {
    if(!state.enabled) throw new InvalidOperationException("OUTER_DISTRIBUTION_REQUIRED");
    if(stopping) throw new InvalidOperationException("CLOSE_PENDING");
  }
  private void RequireIdle() { RequireEnabled();if(Busy) throw new InvalidOperationException("TASK_ACTIVE");}
  /// <summary>
  /// Checked arithmetic makes a revision overflow throw instead of wrapping. Handlers receive a
  /// copy and run while the lock is held.
  /// </summary>
  private void Publish() { state.revision=checked(state.revision+1);var h=Changed;if(h!=null)h(state.Copy());}
  private void Phase(string phase,string message) {
    // All UI flags come from the phase name, and pause and cancel also need the download unfinished
    // (pendingPath is set only once it is verified), so the confirmation's "Preparing" gives
    // neither. For example, "Paused" gives active, canResume and canCancel (unless stopping) but not
    // canPause.
    state.phase=phase;state.message=message;state.awaitingConfirmation=phase=="AwaitingConfirmation";
    state.active=phase=="Checking"||phase=="Preparing"||phase=="Downloading"||phase=="Verifying"||
      phase=="Committing"||phase=="FinalVerification"||phase=="Paused"||phase=="Pausing"||phase=="Cancelling"||
      phase=="Applying"||phase=="Restarting";
    state.canPause=!stopping&&pendingPath==null&&(phase=="Preparing"||phase=="Downloading"||phase=="Verifying");
    state.canResume=!stopping&&phase=="Paused";
    state.canCancel=!stopping&&(state.canPause||state.canResume||phase=="Pausing");
    if(phase!="Downloading") state.bytesPerSecond=0;Publish();
  }
  internal void Check() {
    lock(sync) {
      RequireIdle();release=null;pendingPath=null;state.targetVersion="";state.source="";
      // A fresh operation id invalidates ids held by the page from any earlier check.
      state.operationId=Guid.NewGuid().ToString("N");state.totalBytes=state.completedBytes=0;
      Phase("Checking","正在检查可信程序更新清单…");
      work=Task.Run(()=> {
        try {
          ManagerUpdateCheckResult check=checks.Check(identity.SelfVersion,lifetime.Token);
          lock(sync) {
            // Once a close has started, the result is dropped without changing the phase.
            if(stopping)return;
            if(check.HardRejected||!check.Available||!check.VersionComparable) throw new InvalidOperationException(check.Reason);
            RequireBaseline(check.Release);
            state.source=check.Source.ToString();state.targetVersion=check.Release.Version;
            state.totalBytes=check.Release.Bytes;
            // A null selection means no update to offer, and the phase becomes Current.
            release=ManagerSelfUpdateWiring.SelectRetainedRelease(check);
            if(release!=null)RequireAccepted();
            Phase(release==null?"Current":"Available",release==null?(check.Source==ManagerUpdateSourceKind.Cache?
              "与本地已验证清单一致；本次联网检查未完成。":"与本次已验证的程序版本一致，无需更新。"):
              (check.Source==ManagerUpdateSourceKind.Cache?"本次联网检查未完成；可使用重新验签的已知更新。":
              "可信程序更新检查通过；下载不会自动替换程序。"));
          }
        } catch(Exception error) {
          // This also catches cancellation of the lifetime token and the reason thrown for
          // rejected or unavailable checks.
          lock(sync){release=null;Phase("Failed","程序更新检查未通过："+error.Message);}
        }
      });
    }
  }
  private void RequireAccepted() {
    // The held release must match the verified one in the store by ordinal and payload hash, or
    // downloading and applying are refused.
    string ignored;ManagerReleaseV1 persisted=store.LoadVerified(key,identity.UtcNow,Math.Max(store.HighestSeenOrdinal,ManagerUpdateTrustAnchorV1.EmbeddedBaselineOrdinal),out ignored);
    if(persisted==null||release==null||persisted.PayloadSha256!=release.PayloadSha256||persisted.Ordinal!=release.Ordinal)
      throw new InvalidOperationException("UPDATE_IDENTITY_CHANGED_OR_NOT_PERSISTED");
    RequireBaseline(persisted);
  }
  private void RequireBaseline(ManagerReleaseV1 current) {
    if(baselineStore==null)return;
    long inside=baselineStore.HighestSeenOrdinal;
    // A release below the read-only baseline's highest ordinal is treated as a rollback.
    if(current.Ordinal<inside)throw new InvalidOperationException("BELOW_READ_ONLY_BASELINE");
    string ignored;ManagerReleaseV1 persisted=baselineStore.LoadVerified(key,identity.UtcNow,inside,out ignored);
    if(persisted!=null&&persisted.Ordinal==current.Ordinal&&persisted.PayloadSha256!=current.PayloadSha256)
      throw new InvalidOperationException("BASELINE_ORDINAL_IDENTITY_CHANGED");
  }
  private void RequireOperation(string id) { RequireEnabled();if(string.IsNullOrEmpty(id)||id!=state.operationId)throw new InvalidOperationException("OPERATION_MISMATCH");}
  internal void Download(string id) {
    lock(sync) {
      RequireIdle();RequireOperation(id);
      if(state.phase!="Available"||release==null)throw new InvalidOperationException("CHECK_REQUIRED");
      RequireAccepted();string active;
      // An existing blocking ticket under the update paths stops a new download, and its text
      // becomes the error.
      if(ManagerSelfUpdateWiring.FindBlockingTicket(paths,out active))throw new InvalidOperationException(active);
      DownloadSpec spec=ManagerSelfUpdateWiring.CreateSpec(release);
      // The frozen plan is what every later progress report is checked against.
      plan=DownloadPlanProjection.Freeze(new[]{spec});
      if(runner!=null)runner.Dispose();
      runner=new DownloadPlanRunner(new CachePathPolicy(paths.PendingRoot),transport());
      runner.Progress+=Progress;runner.Finished+=Finished;cancelling=false;
      // A new unfinished signal makes StopForCloseAsync wait until this download pauses, fails or
      // finishes.
      settled=new TaskCompletionSource<bool>();
      Phase("Preparing","正在准备程序更新缓存…");runner.Start(new[]{spec});
    }
  }
  private void Progress(DownloadProgressSnapshot p) {
    lock(sync) {
      string mismatch=plan.DescribeMismatch(p);
      // Progress that does not match the frozen plan cancels the run, and Finished then reports it
      // as not completed.
      if(mismatch!=null) { cancelling=true;runner.Cancel();Phase("Cancelling","进度身份不符，正在停止下载。");return;}
      state.completedBytes=plan.CompletedBytes(p);state.bytesPerSecond=p.BytesPerSecond;
      // Terminal states leave the phase to Finished, which does the final verification.
      if(p.State==DownloadRunState.Completed||p.State==DownloadRunState.Cancelled)return;
      if(p.State==DownloadRunState.Paused||p.State==DownloadRunState.Failed)settled.TrySetResult(true);
      // The phase is the runner state's enum name, so the active and pause flags only apply when
      // those names match the phase strings.
      Phase(cancelling?"Cancelling":p.State.ToString(),p.Message);
    }
  }
  private void VerifyPending() {
    RequireAccepted();
    SelfUpdatePathSafety.RequireSafeRegularFile(pendingPath,"pending");
    // The file must be a regular file inside the pending root, with the exact released byte length
    // and SHA-256.
    if(!paths.IsInsidePending(pendingPath)||new FileInfo(pendingPath).Length!=release.Bytes||
      SelfUpdateAtomicFile.Sha256OfFile(pendingPath)!=release.Sha256)
      throw new InvalidDataException("PENDING_IDENTITY_MISMATCH");
  }
  private void Finished(DownloadPlanResult result) {
    try {
      lock(sync) {
        if(result.State!=DownloadRunState.Completed||cancelling) {
          // A cancelled or failed run never reaches verification. A run that completed after a
          // cancel request still ends as Failed.
          Phase(result.State==DownloadRunState.Cancelled?"Cancelled":"Failed",result.ErrorMessage??"程序下载未完成。");return;}
        Phase("FinalVerification","正在复核程序包身份与完整 SHA-256…");
        ManagerSelfUpdateDownloadCheck check=ManagerSelfUpdateWiring.InspectDownload(result,release,paths);
        if(!check.Accepted)throw new InvalidDataException(check.Message);
        pendingPath=check.PendingPath;VerifyPending();state.completedBytes=state.totalBytes;
        Phase("Ready","程序包已下载并完整校验，尚未替换。选择应用后还需确认重启。");
      }
    } catch(Exception error){lock(sync)Phase("Failed","程序包复核失败："+error.Message);}
    finally{settled.TrySetResult(true);}
  }
  internal void Pause(string id) {lock(sync) { RequireOperation(id);if(!state.canPause)throw new InvalidOperationException("INVALID_PHASE");Phase("Pausing","正在等待下载引擎暂停…");runner.Pause();}}
  /// <summary>
  /// A resume re-checks the stored release and rearms the close signal until the runner pauses or
  /// finishes again.
  /// </summary>
  internal void Resume(string id) {lock(sync) { RequireOperation(id);if(!state.canResume)throw new InvalidOperationException("INVALID_PHASE");RequireAccepted();settled=new TaskCompletionSource<bool>();Phase("Preparing","正在重新验证断点…");runner.Resume();}}
  internal void Cancel(string id) {lock(sync) { RequireOperation(id);if(!state.canCancel)throw new InvalidOperationException("INVALID_PHASE");cancelling=true;settled=new TaskCompletionSource<bool>();Phase("Cancelling","正在等待下载取消与缓存收尾…");runner.Cancel();}}
  internal void Prepare(string id,string session) {
    lock(sync) {
      RequireIdle();RequireOperation(id);
      if(state.phase!="Ready"||string.IsNullOrEmpty(session))throw new InvalidOperationException("VERIFIED_UPDATE_REQUIRED");
      // The session is recorded before the worker starts, so a reload or decline during
      // preparation returns the phase to Ready.
      Phase("Preparing","正在核对外层程序与更新包…");confirmationSession=session;
      work=Task.Run(()=> {
        try {
          lock(sync) {
            VerifyPending();
            SelfUpdatePathSafety.RequireSafeTarget(identity.SelfExecutablePath);
            // The hash of the running executable is recorded so Confirm can refuse a target that
            // changed in between.
            confirmedTargetSha=SelfUpdateAtomicFile.Sha256OfFile(identity.SelfExecutablePath);
            if(confirmationSession!=session||stopping){Phase("Ready","确认已失效；程序包保留，尚未替换。");return;}
            // Confirmation is valid for two minutes from now and needs this new token.
            expires=identity.UtcNow.AddMinutes(2);state.confirmationToken=Guid.NewGuid().ToString("N");
            Phase("AwaitingConfirmation","确认后将关闭并重启程序，以应用已校验的新版本。未确认前不会替换程序。");
          }
        } catch(Exception error) { lock(sync) {state.confirmationToken="";Phase("Failed","无法准备程序更新："+error.Message);} }
      });
    }
  }
  private void RequireConfirmation(string token,string session) {
    RequireEnabled();if(state.phase!="AwaitingConfirmation"||string.IsNullOrEmpty(token)||
      token!=state.confirmationToken||session!=confirmationSession)throw new InvalidOperationException("STALE_UPDATE_CONFIRMATION");
    // An expired confirmation resets to Ready and publishes that state before throwing.
    if(identity.UtcNow>expires) { state.confirmationToken="";Phase("Ready","更新确认已过期，请重新核对。");throw new InvalidOperationException("EXPIRED_UPDATE_CONFIRMATION");}
  }
  internal void Decline(string token,string session){lock(sync) {RequireConfirmation(token,session);state.confirmationToken="";confirmationSession=null;Phase("Ready","已取消更新确认，程序未替换。");}}
  internal void InvalidateSession() {
    lock(sync) { confirmationSession=null; if(state.awaitingConfirmation) { state.confirmationToken=""; Phase("Ready","页面已重载，旧更新确认失效。程序未替换。"); } }
  }
  internal void Confirm(string token,string session) {
    lock(sync) {
      // The token and session are cleared before the worker starts, so a repeated Confirm fails as
      // stale.
      RequireConfirmation(token,session);state.confirmationToken="";confirmationSession=null;Phase("Applying","正在准备原更新票据与 helper…");
      work=Task.Run(()=> {
        try {
          // The package is verified again outside the lock because time has passed since Prepare.
          VerifyPending();
          if(SelfUpdateAtomicFile.Sha256OfFile(identity.SelfExecutablePath)!=confirmedTargetSha)
            throw new InvalidDataException("OUTER_TARGET_CHANGED");
          ManagerSelfUpdateWiringResult result=ManagerSelfUpdateWiring.Apply(paths,identity,release,pendingPath);
          lock(sync) { state.exitRequested=result.ExitRequested;Phase(result.ExitRequested?"Restarting":"Failed",result.Message); }
          // The exit request is raised after the lock is released.
          if(result.ExitRequested) { Action h=ExitRequested;if(h!=null)h(); }
        } catch(Exception error){lock(sync)Phase("Failed","程序更新未完成："+error.Message);}
      });
    }
  }
  internal async Task StopForCloseAsync() {
    Task active,finished;
    lock(sync) {
      stopping=true;lifetime.Cancel();confirmationSession=null;state.confirmationToken="";
      // A running download is paused, not cancelled, so it can resume later, and its settle signal
      // is awaited with the current worker task.
      if(runner!=null&&state.active&&state.phase!="Paused")runner.Pause();active=work;finished=settled.Task;
    }
    await Task.WhenAll(active,finished).ConfigureAwait(false);
  }
  /// <summary>
  /// Cancels pending checks and releases the runner without waiting for either.
  /// </summary>
  public void Dispose(){lifetime.Cancel();if(runner!=null)runner.Dispose();}
}
}
