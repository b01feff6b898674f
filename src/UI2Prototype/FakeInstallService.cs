/*
 * Simulates one install run on a background task that moves through preparing, a 90-step download,
 * verification, a wait for confirmation and installation, each timed by delays. All state sits in
 * fields guarded by one lock. Callers call Start, which returns an operation id, and pass that id
 * to Pause, Resume, Cancel or Confirm. Each change is announced through Event as a name plus a
 * fresh Snapshot, and the event is raised outside the lock.
 */
namespace Bribetro.UI2Prototype {
  using System;
  using System.Globalization;
  using System.Threading;
  using System.Threading.Tasks;
  internal sealed class FakeInstallService:IDisposable {
    /// <summary>
    /// starts counts Start calls and goes into the operation id. sequence counts events within one
    /// operation and restarts at zero on each Start. revision rises on every state change and never
    /// resets.
    /// </summary>
    const long Total=111253914L;readonly object sync=new object();int starts;int sequence;int revision;
    CancellationTokenSource cancellation;TaskCompletionSource<Boolean> installConfirmation;long received;bool running;bool paused;string phase="Ready";string operationId="";string language="simplified";string installedLanguage="simplified";
    internal event Action<String,Object> Event;
    internal bool Running { get { lock (sync) { return running; } } }
    internal string Phase { get { lock (sync) { return phase; } } }
    /// <summary>
    /// Reads every field under one lock, so the flags agree with phase. The can-flags mirror the
    /// checks in Pause, Resume, Cancel and Confirm, and the rate is nonzero only while phase is
    /// Downloading.
    /// </summary>
    internal object Snapshot() {
      lock (sync) {
        return new { phase,operationId,operationStarts=starts,sequence,revision,receivedBytes=received.ToString(CultureInfo.InvariantCulture),totalBytes=Total.ToString(CultureInfo.InvariantCulture),bytesPerSecond=((phase=="Downloading"?6180773L:0L)).ToString(CultureInfo.InvariantCulture),queueIndex=0,queueCount=1,running,paused,canPause=running&&phase=="Downloading",canResume=running&&paused,canCancel=running,canConfirm=running&&phase=="Waiting",language,installedLanguage,sample=true,localization=installedLanguage=="traditional"?"繁體中文":"简体中文",localizationVersion="M0.2026.09",localizationStatus="Installed",localizationVersionStatus="Latest",voiceStatus="Ready",voiceLabel="KOREAN VOICE",voiceManagedFiles=36,gameDirectory="C:\\VK Play\\LOST ARK",gameDirectoryIsSample=true };
      }
    }
    internal string Start(string selectedLanguage) {
      CancellationToken token;
      lock (sync) {
        if (running) throw new InvalidOperationException("BUSY");
        if (selectedLanguage!="simplified"&&selectedLanguage!="traditional") throw new InvalidOperationException("INVALID_LANGUAGE");
        language=selectedLanguage;
        // The token is copied into a local, so the worker keeps watching its own run's source.
        if (cancellation!=null) cancellation.Dispose();cancellation=new CancellationTokenSource();token=cancellation.Token;
        // Continuations run asynchronously, so Confirm, which completes this while holding the
        // lock, does not run the worker inline.
        installConfirmation=new TaskCompletionSource<Boolean>(TaskCreationOptions.RunContinuationsAsynchronously);
        // For example, the second Start yields an id like "fake-2-" followed by eight hex digits.
        running=true;paused=false;received=0;starts=checked(starts+1);sequence=0;operationId="fake-"+starts+"-"+Guid.NewGuid().ToString("N").Substring(0,8);phase="Preparing";revision=checked(revision+1);
      }
      Emit("stateChanged");
      _=Task.Run(async () => {
        try {
          await Task.Delay(450,token);SetPhase("Downloading","downloadStarted");
          // Step i sets received to Total*i/90, so i=45 gives 55626957 and i=90 gives exactly
          // Total. While paused, the loop polls every 50 ms without advancing.
          for (var i=1;i<=90;i++) {await Task.Delay(200,token);while(true){token.ThrowIfCancellationRequested();bool changed;lock(sync){token.ThrowIfCancellationRequested();changed=!paused;if(changed){received=checked(Total*i)/90;revision=checked(revision+1);}}if(changed)break;await Task.Delay(50,token);}Emit("downloadProgress");}
          SetPhase("Downloaded","stateChanged");await Task.Delay(650,token);SetPhase("Verifying","stateChanged");await Task.Delay(2300,token);SetPhase("Waiting","downloadFinished");
          // The registration turns cancellation into cancellation of this wait, so a Cancel during
          // Waiting ends in the catch.
          using(token.Register(() => installConfirmation.TrySetCanceled())) await installConfirmation.Task;
          // Catches a confirmation that completed at the same moment as a cancel.
          token.ThrowIfCancellationRequested();
          SetPhase("Installing","installStarted");
          await Task.Delay(2800,token);
          // installedLanguage changes only here, so a cancelled or failed run keeps the previous
          // one.
          lock(sync){token.ThrowIfCancellationRequested();running=false;phase="Complete";installedLanguage=language;revision=checked(revision+1);}Emit("installFinished");Emit("stateChanged");
        } catch (OperationCanceledException) {lock(sync){running=false;paused=false;phase="Cancelled";revision=checked(revision+1);}Emit("downloadCancelled");Emit("stateChanged");} catch (Exception e) {lock(sync){running=false;phase="Failed";revision=checked(revision+1);}var evt=Event;if(evt!=null)evt("error",new{code="FAKE_SERVICE_FAILED",message=e.Message});Emit("stateChanged");}
      });
      lock (sync) { return operationId; }
    }
    /// <summary>
    /// Callers must hold sync. Ids from an earlier Start are rejected, as is any id once the run
    /// has ended.
    /// </summary>
    void RequireOperation(String id) {if(!running||id!=operationId)throw new InvalidOperationException("OPERATION_MISMATCH");}
    internal void Pause(String id) {lock(sync){RequireOperation(id);if(phase!="Downloading")throw new InvalidOperationException("INVALID_PHASE");paused=true;phase="Paused";revision=checked(revision+1);}Emit("downloadPaused");Emit("stateChanged");}
    internal void Resume(String id) {lock(sync){RequireOperation(id);if(!paused)throw new InvalidOperationException("INVALID_PHASE");paused=false;phase="Downloading";revision=checked(revision+1);}Emit("downloadResumed");Emit("stateChanged");}
    internal void Cancel(String id) {
      // Only signals the token. The phase becomes Cancelled, and the events fire, when the worker
      // reaches its catch.
      lock (sync) { RequireOperation(id);cancellation.Cancel(); }
    }
    internal void Confirm(String id) {lock(sync){RequireOperation(id);if(phase!="Waiting"||cancellation.IsCancellationRequested)throw new InvalidOperationException("INVALID_PHASE");installConfirmation.TrySetResult(true);}}
    /// <summary>
    /// Throws once cancelled so the phase cannot advance. It clears paused, emits the named event,
    /// then stateChanged unless that was the name.
    /// </summary>
    void SetPhase(String next,String name) {lock(sync){cancellation.Token.ThrowIfCancellationRequested();phase=next;paused=false;revision=checked(revision+1);}Emit(name);if (name!="stateChanged") Emit("stateChanged");}
    void Emit(String name) {lock(sync){sequence=checked(sequence+1);}var handler=Event;if(handler!=null)handler(name,Snapshot());}
    /// <summary>
    /// Cancels any running operation, so the worker ends through the cancelled path.
    /// </summary>
    public void Dispose() {lock(sync){if(cancellation!=null)cancellation.Cancel();}}
  }
}
