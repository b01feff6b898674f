/*
 * Holds the host's command gates, state projections and service change handlers, linking the
 * WebView2 page's bridge to the background services for program updates, localization downloads,
 * font installs, voice preparation and voice installs. Each Require* method runs before a bridge
 * command and throws an InvalidOperationException with a short code when a close is under way, the
 * mode doesn't match, or another task is busy, so a new task is refused while another runs.
 * Service Changed callbacks can arrive off the UI thread; each goes through Schedule onto the form
 * thread, where it updates readOnlyState and forwards a snapshot with bridge.Event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bribetro.LostArkManager.Startup;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Bribetro.UI2Prototype
{
    internal sealed partial class PrototypeHost : Form
    {
        internal ProgramUpdateOperations ProgramUpdates { get { return programUpdates; } }
        internal ProgramUpdateSnapshot ProgramUpdateState { get { return programUpdates.Snapshot(); } }
        private bool ProgramBusy { get { return programUpdates != null && programUpdates.Busy; } }
        /// <summary>
        /// Checks run in a fixed order, so a caller sees CLOSE_PENDING before a mode failure and a
        /// mode failure before TASK_ACTIVE; service.Running is included, so work in
        /// FakeInstallService also blocks an update command.
        /// </summary>
        internal void RequireProgramUpdateCommand()
        {
            if (ClosePending || closeDraining) throw new InvalidOperationException("CLOSE_PENDING");
            if (DemoMode || installs.SampleMode || voiceSample != null) throw new InvalidOperationException("OUTER_DISTRIBUTION_REQUIRED");
            if (downloads.Busy || installs.Busy || voice.Busy || voiceInstalls.Busy || service.Running) throw new InvalidOperationException("TASK_ACTIVE");
        }
        internal VoiceSampleOperations VoiceInstalls { get { return voiceInstalls; } }
        internal VoiceSampleSnapshot VoiceInstallState { get { return voiceInstalls.Snapshot(); } }
        /// <summary>
        /// RequireEnabled runs before any other check; sampleCommand must equal
        /// voiceInstalls.SampleMode, so a sample command is refused in a real session and a real
        /// command is refused in a sample session.
        /// </summary>
        internal void RequireVoiceInstallCommand(bool sampleCommand)
        {
            voiceInstalls.RequireEnabled();
            if (voiceInstalls.SampleMode != sampleCommand) throw new InvalidOperationException("VOICE_CONTEXT_REQUIRED");
            if (ClosePending || closeDraining) throw new InvalidOperationException("CLOSE_PENDING");
            if (ProgramBusy || downloads.Busy || installs.Busy || voice.Busy) throw new InvalidOperationException("TASK_ACTIVE");
        }
        internal VoicePreparationSnapshot VoiceState { get { return voice.Snapshot(); } }
        internal VoicePreparationService Voice { get { return voice; } }
        internal void RequireVoiceCommand()
        {
            if (DemoMode || installs.SampleMode) throw new InvalidOperationException("REAL_MODE_REQUIRED");
            if (ClosePending || closeDraining) throw new InvalidOperationException("CLOSE_PENDING");
            if (downloads.Busy || installs.Busy || ProgramBusy || voiceInstalls.Busy) throw new InvalidOperationException("TASK_ACTIVE");
        }
        internal InstallOperations Installs { get { return installs; } }
        internal SampleInstallSnapshot InstallState { get { return installs.Snapshot(); } }
        /// <summary>
        /// Busy tasks are checked before the context and closing, so during a close the caller may
        /// see TASK_ACTIVE rather than CLOSE_PENDING; installs must also be enabled and in the same
        /// sample or real mode as the command.
        /// </summary>
        internal void RequireInstallCommand(bool sampleCommand)
        {
            if (downloads.Busy || voice.Busy || ProgramBusy || voiceInstalls.Busy) throw new InvalidOperationException("TASK_ACTIVE");
            if (DemoMode || !installs.Enabled || installs.SampleMode != sampleCommand) throw new InvalidOperationException("INSTALL_CONTEXT_REQUIRED");
            if (ClosePending) throw new InvalidOperationException("CLOSE_PENDING");
        }
        internal LocalizationSnapshot DownloadState { get { return downloads.Snapshot(); } }
        internal LocalizationDownloadService Downloads { get { return downloads; } }
        internal void RequireDownloadCommand()
        {
            if (voiceSample != null) throw new InvalidOperationException("VOICE_SAMPLE_ONLY");
            if (DemoMode) throw new InvalidOperationException("REAL_MODE_REQUIRED");
            if (ClosePending || closeDraining) throw new InvalidOperationException("CLOSE_PENDING");
            if (installs.Busy || voice.Busy || ProgramBusy || voiceInstalls.Busy) throw new InvalidOperationException("TASK_ACTIVE");
        }
        /// <summary>
        /// Download activity is read from the snapshot's active flag rather than Busy, and a
        /// program update still in its Checking phase doesn't block, so the game folder can change
        /// while an update check runs.
        /// </summary>
        internal void RequireDirectoryChange()
        {
            if (installs.SampleMode || voiceSample != null) throw new InvalidOperationException("SAMPLE_DIRECTORY_FIXED");
            if (ClosePending) throw new InvalidOperationException("CLOSE_PENDING");
            if (downloads.Snapshot().active || installs.Busy || voice.Busy ||
                (ProgramBusy && ProgramUpdateState.phase != "Checking") || voiceInstalls.Busy)
                throw new InvalidOperationException("TASK_ACTIVE");
        }
        internal void RequireReadOnlyRefresh()
        {
            if (ClosePending) throw new InvalidOperationException("CLOSE_PENDING");
            if (downloads.Snapshot().active || installs.Busy || voice.Busy ||
                (ProgramBusy && ProgramUpdateState.phase != "Checking") || voiceInstalls.Busy)
                throw new InvalidOperationException("TASK_ACTIVE");
        }
        /// <summary>
        /// Slots installed and voice describe what the last read-only scan found; voiceAvailable
        /// describes the live voice preparation, and only once its check is Verified or Conflict;
        /// available takes the first download offer whose language equals the argument. The
        /// language argument is used only by available; any other slot, or no matching offer,
        /// throws RELEASE_UNAVAILABLE.
        /// </summary>
        internal ReleaseInfo ReleaseInfo(string slot, string language)
        {
            if (slot == "installed")
                return ReleasePresentation.Font(readOnlyState.installedLanguage,
                    readOnlyState.contentVersion, readOnlyState.fontSha256);
            if (slot == "voiceAvailable")
            {
                var voice = VoiceState;
                if (voice.checkStatus != "Verified" && voice.checkStatus != "Conflict")
                    throw new InvalidOperationException("RELEASE_UNAVAILABLE");
                return ReleasePresentation.Voice(voice.version, voice.manifestSha256,
                    voice.issuedAtUtc, voice.manifestOrdinal);
            }
            if (slot == "voice")
                return ReleasePresentation.Voice(readOnlyState.voiceVersion,
                    readOnlyState.voiceManifestSha256, readOnlyState.voiceIssuedAtUtc,
                    readOnlyState.voiceOrdinal);
            if (slot == "available")
            {
                var offer = DownloadState.offers.FirstOrDefault(x => x.language == language);
                if (offer != null)
                    return ReleasePresentation.Font(offer.language, offer.version, offer.sha256);
            }
            throw new InvalidOperationException("RELEASE_UNAVAILABLE");
        }
        /// <summary>
        /// For font notes the locale follows the requested language: traditional gives zh-TW,
        /// simplified gives zh-CN, and anything else gives null with no lookup. Every other type
        /// ignores the language argument and uses zh-TW only when the installed language is
        /// traditional, otherwise zh-CN, including when nothing is installed. Assigned to
        /// ReleasePresentation.ExternalNotes in the constructor and cleared in ReleaseResources.
        /// </summary>
        private string FindContentNotes(string type, string language, string version, string identity)
        {
            var locale = type == "font"
                ? language == "traditional" ? "zh-TW" : language == "simplified" ? "zh-CN" : null
                : readOnlyState.installedLanguage == "traditional" ? "zh-TW" : "zh-CN";
            return locale == null ? null
                : contentNotes.Find(type, locale, version, identity);
        }
        internal event Action<bool> StartupSurfaceAvailable;
        /// <summary>
        /// True from the moment OnClosing issues a close token, while services drain, and after a
        /// close is committed; ShowFailure clears the token, so a failure surface drops a prompt
        /// the page hadn't answered.
        /// </summary>
        internal bool ClosePending { get { return closeToken != null || closeDraining || closeCommitPending; } }
        internal bool DownloadUiTest
        {
            get { return Development && Environment.GetCommandLineArgs().Contains("--download-ui-test"); }
        }
        internal bool Distribution { get { return true; } }
        internal object OpenPersonalWebsite()
        {
            var result = PersonalWebsite.Open(delegate(ProcessStartInfo info) { Process.Start(info); });
            log.Write("personalWebsite", new { opened = result.opened });
            return result;
        }
        internal object OpenGemTool()
        {
            var result = GemTool.Open(delegate(ProcessStartInfo info) { Process.Start(info); });
            log.Write("gemTool", new { opened = result.opened });
            return result;
        }
        internal object OpenMoonTool()
        {
            var result = MoonTool.Open(delegate(ProcessStartInfo info) { Process.Start(info); });
            log.Write("moonTool", new { opened = result.opened });
            return result;
        }
        internal bool Development { get; private set; }
        internal bool DemoMode { get { return Development && (autoTest || Environment.GetCommandLineArgs().Contains("--demo")); } }
        internal ReadOnlySnapshot ReadOnlyState { get { return readOnlyState; } }
        internal string HostVersion
        {
            get
            {
                return (string)AppDomain.CurrentDomain.GetData("UI2.OuterVersion")
                    ?? Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }
        /// <summary>
        /// Requires that startup hasn't failed and that the current WebView source passes
        /// IsDocument; SendJson, TryReveal, Reload, CapturePhase and the close gate all depend on
        /// it.
        /// </summary>
        internal bool IsTrustedDocument
        {
            get { return !startupFailed && web != null && web.CoreWebView2 != null && IsDocument(web.CoreWebView2.Source); }
        }

        private const string Origin = "https://manager.bribetro.invalid";
        private const string LoadingTitle = "BRIBETRO LOST ARK Manager";
        private const string FailureTitle = "BRIBETRO / 无法载入界面";
        private static readonly Color Base = Color.FromArgb(42, 36, 33);
        private static readonly Color Pearl = Color.FromArgb(241, 232, 220);
        private readonly string root;
        private readonly EvidenceLog log;
        private readonly FakeInstallService service = new FakeInstallService();
        private readonly BridgeDispatcher bridge;
        private readonly ProgramUpdateOperations programUpdates;
        private readonly LocalizationDownloadService downloads;
        private readonly Bribetro.LostArkManager.ContentNotes.ContentNotesV1 contentNotes =
            new Bribetro.LostArkManager.ContentNotes.ContentNotesV1();
        private readonly VoicePreparationService voice;
        private readonly VoiceSampleScope voiceSample;
        private readonly VoiceSampleOperations voiceInstalls;
        private readonly InstallOperations installs;
        private bool closeDraining;
        /// <summary>
        /// Set once a close is confirmed or requested by the update service, before draining
        /// starts, so ClosePending stays true across the gap.
        /// </summary>
        private bool closeCommitPending;
        private readonly bool simulateFailure;
        private readonly bool offlineTest;
        private readonly bool autoTest;
        private readonly Panel content = new Panel();
        private readonly Panel loading = new Panel();
        private readonly Label loadingTitle = new Label();
        private readonly Label loadingDetail = new Label();
        private readonly Button failureExit = new Button();
        private readonly HashSet<string> captures = new HashSet<string>();
        private readonly System.Windows.Forms.Timer startupTimer = new System.Windows.Forms.Timer();
        private WebView2 web;
        private Icon applicationIcon;
        private CoreWebView2Environment environment;
        private bool navigationComplete;
        private bool uiReady;
        private bool revealed;
        private bool shuttingDown;
        private bool closeDialog;
        private bool closeApproved;
        private bool wasMinimized;
        /// <summary>
        /// True until RevealStartupWindow runs; while true the window shows without activation and
        /// CancelStartup may dispose it.
        /// </summary>
        private bool startupCovered = true;
        private bool startupFailed;
        private bool resourcesDisposed;
        /// <summary>
        /// One-time token sent with closeRequested; CloseDecision accepts only this value and then
        /// clears it.
        /// </summary>
        private string closeToken;
        /// <summary>
        /// navigationId tracks the latest allowed navigation; readyNavigationId and readySessionId
        /// record the navigation and bridge session current when the page reported uiReady, and
        /// UiReady acts only if both still match.
        /// </summary>
        private ulong navigationId;
        private ulong readyNavigationId;
        private string readySessionId;
        private string runtimeVersion = "";
        private string userDataFolder;
        private readonly ReadOnlyStateReader readOnlyReader;
        private ReadOnlySnapshot readOnlyState = new ReadOnlySnapshot();
        /// <summary>
        /// Incremented for every new read-only snapshot; read-only results and candidate selections
        /// tagged with an older value are rejected.
        /// </summary>
        private int readOnlyGeneration;
        /// <summary>
        /// Incremented whenever the voice part of readOnlyState is replaced, so voice rescans and
        /// full scans started earlier can tell their voice data is out of date.
        /// </summary>
        private int voiceSummaryRevision;
        private int voiceSummaryCheckGeneration = -1;
        private bool readOnlyStarted;
        private bool choosingDirectory;
        private bool startupChecksStarted;
        /// <summary>
        /// Game folder chosen by the user for this session only; it stays null until one is chosen,
        /// and the reader then gets null.
        /// </summary>
        private string sessionGameRoot;
        /// <summary>
        /// Starts as a completed task so ReleaseResources can wait on it even when retention never
        /// started; logRetentionStop is volatile because the retention worker polls it.
        /// </summary>
        private Task logRetention = Task.FromResult(0);
        private volatile bool logRetentionStop;

        /// <summary>
        /// Messages are dropped without error while shutting down or when the loaded page isn't the
        /// expected document; each posted message is logged.
        /// </summary>
        internal void SendJson(string value)
        {
            if (!shuttingDown && IsTrustedDocument)
            {
                web.CoreWebView2.PostWebMessageAsJson(value);
                log.Write("postWebMessage", new { json = value });
            }
        }

        /// <summary>
        /// Posts the action to the form's message loop and returns at once; BeginInvoke can still
        /// throw InvalidOperationException if the handle disappears, which is why callers wrap
        /// Schedule in try/catch.
        /// </summary>
        internal void Schedule(Action action)
        {
            if (!shuttingDown && !IsDisposed)
            {
                BeginInvoke(action);
            }
        }

        /// <summary>
        /// Builds the read-only view for an isolated voice sample from the voice install and
        /// preparation snapshots, with generation fixed at 1. Voice status stays Unavailable until
        /// the install snapshot carries a manifest hash; after that, with 12 total files, 12
        /// matched gives Matched and 11 gives Different.
        /// </summary>
        private ReadOnlySnapshot VoiceSampleReadOnly()
        {
            var operation = VoiceInstallState;
            var voice = VoiceState;
            var inspected = !string.IsNullOrEmpty(operation.manifestSha256);
            return new ReadOnlySnapshot
            {
                generation = 1, reading = false, gameStatus = "Found",
                gamePath = voiceSample.ClientRoot,
                gameNote = "隔离语音样本；未发现或读取真实游戏目录。",
                localizationStatus = "Unavailable",
                localizationNote = "此入口仅验证隔离语音样本，汉化操作不可用。",
                voiceStatus = !inspected ? "Unavailable"
                    : operation.matchedFiles == voice.totalFiles ? "Matched" : "Different",
                voiceFiles = voice.totalFiles,
                voiceMatched = inspected ? (int?)operation.matchedFiles : null,
                voiceVersion = operation.version, voiceManifestSha256 = operation.manifestSha256,
                voiceLanguage = "韩语（隔离小样本）",
                voiceNote = "隔离语音样本 · 受管记录 " + operation.managedFiles + " 个 · " + operation.message
            };
        }

        /// <summary>
        /// When a real-game voice operation ends in Complete, Attention, Failed or NoChange and no
        /// close is pending, the actual voice files are read again.
        /// </summary>
        private void OnVoiceInstallChanged(VoiceSampleSnapshot snapshot)
        {
            if (resourcesDisposed) return;
            try
            {
                Schedule(delegate ()
                {
                    if (voiceSample != null)
                    {
                        readOnlyState = VoiceSampleReadOnly();
                        bridge.Event("readOnlyState", readOnlyState);
                    }
                    bridge.Event("voiceInstallState", snapshot);
                    if (snapshot.realGame && !snapshot.active && new[] { "Complete", "Attention", "Failed", "NoChange" }.Contains(snapshot.phase)
                        && !ClosePending)
                        RefreshVoiceResult(snapshot);
                });
            }
            catch (InvalidOperationException) { }
        }
        /// <summary>
        /// The rescan result is applied only while the same operation is still the latest one and
        /// is neither running nor waiting for confirmation, so a new operation started during the
        /// scan discards it.
        /// </summary>
        private void RefreshVoiceResult(VoiceSampleSnapshot operation)
        {
            RefreshVoiceSummary(operation.directoryGeneration, operation.clientRoot, delegate
                {
                    var current = VoiceInstallState;
                    return current.operationId == operation.operationId && !current.active && !current.awaitingConfirmation;
                });
        }
        /// <summary>
        /// Does nothing unless the current state belongs to the given generation and game path,
        /// compared case-insensitively. It publishes a Reading placeholder with all counts cleared,
        /// scans a separate copy on a worker thread, and merges the result back on the UI thread
        /// only if no newer revision, generation, path or shutdown has overtaken it and
        /// stillCurrent still agrees.
        /// </summary>
        private void RefreshVoiceSummary(int generation, string client, Func<bool> stillCurrent)
        {
            if (readOnlyState.generation != generation
                || !string.Equals(readOnlyState.gamePath, client, StringComparison.OrdinalIgnoreCase)) return;
            var revision = voiceSummaryRevision = checked(voiceSummaryRevision + 1);
            var checking = readOnlyState.Copy();
            checking.voiceStatus = "Reading";
            checking.voiceFiles = checking.voiceMatched = checking.voiceMissing = checking.voiceDifferent = checking.voiceUnreadable = null;
            checking.voiceNote = "正在重新读取操作后的实际语音文件…";
            readOnlyState = checking;
            bridge.Event("readOnlyState", checking);
            // The worker fills its own copy, so the snapshot already sent to the page isn't
            // changed off the UI thread.
            var scanned = checking.Copy();
            Task.Run(delegate ()
            {
                readOnlyReader.ReadVoice(scanned);
                if (resourcesDisposed) return;
                try
                {
                    Schedule(() =>
                    {
                        if (shuttingDown || revision != voiceSummaryRevision
                            || readOnlyState.generation != generation
                            || !string.Equals(readOnlyState.gamePath, client, StringComparison.OrdinalIgnoreCase)
                            || !stillCurrent()) return;
                        readOnlyState = VoiceSummaryProjection.MergeVoice(readOnlyState, scanned);
                        bridge.Event("readOnlyState", readOnlyState);
                    });
                }
                catch (InvalidOperationException) { }
            });
        }
        /// <summary>
        /// Every preparation snapshot goes to the page, but the read-only summary is updated at
        /// most once per check generation, and only in a real session with no close pending and a
        /// finished check. A non-null result from Apply is published directly, and the revision
        /// bump voids rescans in flight; a null result starts a rescan that is kept only while the
        /// same check is current and no voice install is active.
        /// </summary>
        private void OnVoiceChanged(VoicePreparationSnapshot snapshot)
        {
            if (resourcesDisposed) return;
            try
            {
                Schedule(delegate ()
                {
                    bridge.Event("voicePreparationState", snapshot);
                    if (voiceSample != null || installs.SampleMode || DemoMode || ClosePending
                        || snapshot.checkGeneration == voiceSummaryCheckGeneration
                        || new[] { "Checking", "NotChecked" }.Contains(snapshot.checkStatus)) return;
                    // Recorded before projecting, so later snapshots of the same check don't start
                    // a second update, whatever Apply returns.
                    voiceSummaryCheckGeneration = snapshot.checkGeneration;
                    var updated = VoiceSummaryProjection.Apply(readOnlyState, snapshot);
                    if (updated != null)
                    {
                        voiceSummaryRevision = checked(voiceSummaryRevision + 1);
                        readOnlyState = updated;
                        bridge.Event("readOnlyState", updated);
                    }
                    else RefreshVoiceSummary(snapshot.directoryGeneration, snapshot.clientRoot, delegate
                        {
                            return voice.Snapshot().checkGeneration == snapshot.checkGeneration
                                && !VoiceInstallState.active;
                        });
                });
            }
            catch (InvalidOperationException) { }
        }
        private void OnDownloadChanged(LocalizationSnapshot snapshot)
        {
            if (resourcesDisposed) return;
            try { Schedule(() => bridge.Event("localizationState", snapshot)); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// For the real game the snapshot is forwarded, and once an Installed, Restored or Failed
        /// operation stops, the folder is read again. For an isolated sample a read-only view is
        /// built from the sample's own facts: unreadable current files give ReadFailed, readable
        /// ones without a language give Unknown, and all others give Recognized.
        /// </summary>
        private void OnInstallChanged(SampleInstallSnapshot snapshot)
        {
            if (resourcesDisposed) return;
            try
            {
                Schedule(delegate()
                {
                    if (resourcesDisposed) return;
                    if (snapshot.realGame)
                    {
                        bridge.Event("sampleInstallState", snapshot);
                        if (new[] { "Installed", "Restored", "Failed" }.Contains(snapshot.phase)
                            && !snapshot.active && !ClosePending)
                        {
                            // false skips the follow-up installs.Refresh and
                            // voiceInstalls.Refresh, so finishing an operation doesn't start
                            // another refresh of it.
                            RefreshReadOnly(false);
                        }
                        return;
                    }
                    readOnlyState = new ReadOnlySnapshot
                    {
                        generation = readOnlyGeneration = checked(readOnlyGeneration + 1),
                        reading = snapshot.active && !snapshot.currentReadable, gameStatus = "Found",
                        gamePath = snapshot.clientRoot, gameNote = "显式隔离样本；未读取真实游戏目录。",
                        localizationStatus = snapshot.currentReadable ? (string.IsNullOrEmpty(snapshot.currentLanguage) ? "Unknown" : "Recognized") : "ReadFailed",
                        installedLanguage = snapshot.currentLanguage,
                        contentVersion = snapshot.currentVersion, fontSha256 = snapshot.currentSha256,
                        fontBytes = snapshot.currentReadable ? (long?)snapshot.currentBytes : null,
                        localizationNote = "隔离样本实际文件 · " + snapshot.message,
                        voiceStatus = "Unavailable", voiceNote = "隔离样本不读取或写入语音。"
                    };
                    bridge.Event("readOnlyState", readOnlyState);
                    bridge.Event("sampleInstallState", snapshot);
                });
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Logged on the calling thread before marshalling, so the event is recorded even if
        /// delivery to the page fails.
        /// </summary>
        private void OnServiceEvent(string name, object data)
        {
            log.Write("fakeServiceEvent", new { type = name, data = data });
            if (!shuttingDown && !IsDisposed)
            {
                try
                {
                    BeginInvoke(new Action(delegate() { bridge.Event(name, data); }));
                }
                catch (InvalidOperationException)
                {
                    // Shutdown may remove the handle between the guard and BeginInvoke.
                }
            }
        }
    }
}
