/*
 * Moves the host between the native loading surface, the revealed page and the native failure
 * surface, and tears the host down. TryReveal is called when navigation completes and when the
 * page reports ready, and shows the page only after both have happened for the current document.
 * ShowFailure is one-way and sets startupFailed, after which reveals, navigations and page
 * messages are refused. ReleaseResources runs once, from FormClosed, Dispose or CancelStartup,
 * removing each service's handler before disposing it; the rest serves the bridge with
 * diagnostics, metrics, viewport captures, reload and the close request event.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bribetro.LostArkManager.Startup;
using Microsoft.Web.WebView2.Core;

namespace Bribetro.UI2Prototype
{
    internal sealed partial class PrototypeHost
    {
        /// <summary>
        /// Can run again after a reload, which the log name distinguishes; auto tests and log
        /// retention start only on the first reveal. The startup listener is told the surface is
        /// available only while startup is still covered, and the conditions are checked again when
        /// the scheduled call runs.
        /// </summary>
        private void TryReveal()
        {
            if (shuttingDown || startupFailed || !navigationComplete || !uiReady || !IsTrustedDocument) return;
            loading.Visible = false;
            web.BringToFront();
            startupTimer.Stop();
            log.Write(revealed ? "reloadReveal" : "firstReveal", new
            {
                navigationId = navigationId,
                sessionId = bridge.SessionId,
                meaning = "application ready, not proof of GPU presented frame"
            });
            var firstReveal = !revealed;
            revealed = true;
            bridge.Event("hostReveal", new { visible = true });
            if (startupCovered)
                Schedule(delegate() { if (!shuttingDown && !startupFailed && navigationComplete
                    && uiReady && IsTrustedDocument && StartupSurfaceAvailable != null) StartupSurfaceAvailable(true); });
            if (firstReveal && autoTest && Development) Schedule(async delegate() { await web.ExecuteScriptAsync("window.m0RunTests && window.m0RunTests()"); });
            if (firstReveal) StartLogRetention();
        }

        /// <summary>
        /// root and the run directory are copied to locals before the worker starts;
        /// logRetentionStop lets ReleaseResources cut pruning short, and a failure to log a failure
        /// is ignored.
        /// </summary>
        private void StartLogRetention()
        {
            var data = root;
            var current = log.RunDirectory;
            // The launcher hands its packages folder, their lock and this payload's id to the
            // domain by name; old packages are cleaned beside the logs.
            var packages = AppDomain.CurrentDomain.GetData("UI2.PackagesRoot") as string;
            var packagesLock = AppDomain.CurrentDomain.GetData("UI2.PackagesLock") as string;
            var payloadId = AppDomain.CurrentDomain.GetData("UI2.PayloadId") as string;
            logRetention = Task.Run(delegate ()
            {
                try
                {
                    log.Write("logRetention", LogRetention.Prune(data, current, DateTime.UtcNow,
                        delegate () { return logRetentionStop; }));
                    if (packages != null && packagesLock != null)
                        log.Write("packageRetention", Bribetro.LostArkManager.Update.PackageRetention.Clean(packages,
                            packagesLock, payloadId, DateTime.UtcNow, delegate () { return logRetentionStop; }));
                }
                catch (Exception ex)
                {
                    try { log.Write("logRetentionFailed", new { error = ex.ToString() }); } catch { }
                }
            });
        }

        /// <summary>
        /// Only the first failure has effect. Clearing uiReady and closeToken sends later close
        /// attempts down OnClosing's native path instead of the page. The text says whether any
        /// task is still busy, and the browser is stopped, with any error only logged. While
        /// startup is covered the listener is told the surface is unavailable; otherwise the panel
        /// is repainted and the exit button focused.
        /// </summary>
        private void ShowFailure(string message)
        {
            if (shuttingDown || IsDisposed || startupFailed) return;
            startupFailed = true;
            uiReady = false; navigationComplete = false; closeToken = null; startupTimer.Stop();
            loadingTitle.Text = FailureTitle;
            var busy = service.Running || downloads.Busy || installs.Busy || voice.Busy
                || ProgramBusy || voiceInstalls.Busy;
            loadingDetail.Text = "本地界面无法显示。" + (busy
                    ? "仍有任务在后台进行；关闭程序时会先安全停止它。"
                    : "当前没有正在执行的下载、安装或恢复任务。") + "\r\n\r\n" + message +
                "\r\n\r\n可关闭程序；详细记录位置：" + log.RunDirectory;
            loading.Visible = true;
            loading.BringToFront();
            if (web != null) web.Visible = false;
            failureExit.Visible = true;
            log.Write("nativeFailureSurface", new
            {
                message = message,
                busy = busy,
                downloadPhase = DownloadState.phase,
                installPhase = InstallState.phase
            });
            try { if (web != null && web.CoreWebView2 != null) web.CoreWebView2.Stop(); }
            catch (Exception ex) { log.Write("failedBrowserStop", new { error = ex.Message }); }
            if (startupCovered)
                Schedule(delegate() { if (!shuttingDown && StartupSurfaceAvailable != null) StartupSurfaceAvailable(false); });
            else Schedule(delegate()
             {
                 if (shuttingDown) return;
                 loading.Refresh(); failureExit.Focus();
                 log.Write("nativeFailurePresented", StartupDiagnostics.Window(Handle));
             });
        }

        /// <summary>
        /// Only browser exit, render exit and an unresponsive renderer count as terminal and raise
        /// the failure surface; other kinds are only logged. Each event detail is read through
        /// StartupDiagnostics.Read.
        /// </summary>
        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            var kind = e.ProcessFailedKind;
            var terminal = kind == CoreWebView2ProcessFailedKind.BrowserProcessExited
                || kind == CoreWebView2ProcessFailedKind.RenderProcessExited
                || kind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive;
            log.Write("processFailed", new {
                kind = kind.ToString(), reason = StartupDiagnostics.Read(delegate() { return e.Reason.ToString(); }),
                exitCode = StartupDiagnostics.Read(delegate() { return e.ExitCode; }),
                exitCodeHex = StartupDiagnostics.Read(delegate() { return ((uint)e.ExitCode).ToString("X8"); }),
                description = StartupDiagnostics.Read(delegate() { return e.ProcessDescription; }),
                sourceModule = StartupDiagnostics.Read(delegate() { return e.FailureSourceModulePath; }),
                runtimeVersion = runtimeVersion,
                userDataFolder = userDataFolder,
                failureReportFolder = StartupDiagnostics.Read(delegate() { return environment.FailureReportFolderPath; }),
                terminal = terminal,
                alreadyFailed = startupFailed
            });
            if (terminal) ShowFailure("WebView2 无法继续显示本地界面（" + kind + "）。");
        }

        internal void FailStartup(string message)
        {
            ShowFailure(message);
        }

        protected override bool ShowWithoutActivation { get { return startupCovered; } }

        /// <summary>
        /// startupCovered is cleared first, so the form shows with activation from now on and
        /// CancelStartup no longer applies; the TryCloak result is logged.
        /// </summary>
        internal void RevealStartupWindow()
        {
            if (shuttingDown || IsDisposed) return;
            startupCovered = false;
            if (!Visible) Show();
            var uncloaked = SplashWindowEffects.TryCloak(Handle, false);
            log.Write("startupHostUncloaked", new { success = uncloaked });
            Activate();
            if (uiReady && web != null) web.Focus();
            if (startupFailed) { loading.Refresh(); failureExit.Focus(); }
            log.Write("startupWindowPresented", StartupDiagnostics.Window(Handle));
        }

        /// <summary>
        /// Does nothing once the window has been revealed. It releases resources directly instead
        /// of going through the close gate; base.Dispose then calls the Dispose override, where the
        /// second ReleaseResources returns at once and the icon is freed.
        /// </summary>
        internal void CancelStartup()
        {
            if (!startupCovered) return;
            ReleaseResources();
            base.Dispose();
        }

        /// <summary>
        /// shuttingDown is set first so Schedule, SendJson and the navigation handlers stop at
        /// once. Each service's Changed handler is removed before the service is disposed,
        /// ExternalNotes is cleared before contentNotes is disposed, and the wait for log retention
        /// is capped at one second, with any exception ignored.
        /// </summary>
        private void ReleaseResources()
        {
            if (resourcesDisposed) return;
            resourcesDisposed = true; shuttingDown = true;
            startupTimer.Stop(); startupTimer.Dispose();
            service.Event -= OnServiceEvent; service.Dispose();
            programUpdates.Dispose();
            ReleasePresentation.ExternalNotes = null;
            contentNotes.Dispose();
            downloads.Changed -= OnDownloadChanged; downloads.Dispose();
            voiceInstalls.Changed -= OnVoiceInstallChanged; voiceInstalls.Dispose();
            voice.Changed -= OnVoiceChanged; voice.Dispose();
            if (voiceSample != null) voiceSample.Dispose();
            installs.Changed -= OnInstallChanged; installs.Dispose();
            if (web != null) web.Dispose();
            logRetentionStop = true; try { logRetention.Wait(1000); } catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) ReleaseResources();
            base.Dispose(disposing);
            // The icon is freed only after base disposal, since the form's Icon still refers to it
            // until then.
            if (disposing && applicationIcon != null)
            {
                applicationIcon.Dispose();
                applicationIcon = null;
            }
        }

        internal object Diagnostics()
        {
            return new {
                hostVersion = HostVersion,
                browserVersion = runtimeVersion,
                process64 = Environment.Is64BitProcess,
                deviceDpi = SplashDpi.Read(this),
                clientWidth = ClientSize.Width,
                clientHeight = ClientSize.Height,
                webWidth = web == null ? 0 : web.ClientSize.Width,
                webHeight = web == null ? 0 : web.ClientSize.Height,
                windowState = WindowState.ToString(),
                left = Left,
                top = Top,
                screen = System.Windows.Forms.Screen.FromControl(this).DeviceName,
                monitors = System.Windows.Forms.Screen.AllScreens.Select(s => new {
                    name = s.DeviceName, primary = s.Primary,
                    bounds = s.Bounds.ToString(), workingArea = s.WorkingArea.ToString()
                }).ToArray(),
                userDataFolder = userDataFolder,
                development = Development,
                offlineTest = offlineTest
            };
        }

        /// <summary>
        /// A uiReady metric stamps the current navigation and bridge session, which UiReady later
        /// must match; every metric is logged with host diagnostics.
        /// </summary>
        internal void RecordMetrics(string name, object metrics)
        {
            if (name == "uiReady") { readyNavigationId = navigationId; readySessionId = bridge.SessionId; }
            log.Write(name, new { web = metrics, host = Diagnostics(), sessionId = bridge.SessionId });
        }

        /// <summary>
        /// Only the Ready, Downloading and Complete phases map to captures, and each is taken once.
        /// After a 260 ms pause the capture is skipped and unmarked, so it can be retried, if the
        /// service has moved to another phase. CreateNew makes an existing file fail, and that
        /// error, like any other, is logged rather than thrown from this async void method.
        /// </summary>
        internal async void CapturePhase(string phase, object snapshot)
        {
            if (!revealed || !IsTrustedDocument) return;
            var capture = phase == "Ready" ? "ui-home" : phase == "Downloading" ? "ui-downloading" : phase == "Complete" ? "ui-complete" : null;
            if (capture == null || captures.Contains(capture)) return;
            captures.Add(capture);
            try
            {
                await Task.Delay(260);
                if (!IsTrustedDocument || shuttingDown) return;
                if (service.Phase != phase) { captures.Remove(capture); log.Write("captureSkipped", new { name = capture, reason = "phase advanced before capture" }); return; }
                var path = System.IO.Path.Combine(log.RunDirectory, capture + ".png");
                using (var output = new System.IO.FileStream(path, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write))
                    await web.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, output);
                log.Write("capturePreview", new { name = capture, path = path, snapshot = snapshot, kind = "unmodified WebView2 viewport capture" });
            }
            catch (Exception ex) { log.Write("captureFailed", new { name = capture, error = ex.Message }); }
        }

        internal void Minimize() { WindowState = FormWindowState.Minimized; }

        internal void RequestClose() { Close(); }

        internal void Reload()
        {
            if (IsTrustedDocument) web.CoreWebView2.Reload();
        }

        /// <summary>
        /// Sends the current token with every service snapshot, so the page can show what a close
        /// would stop and answer with that token.
        /// </summary>
        private void SendCloseIntent()
        {
            web.Focus();
            bridge.Event("closeRequested", new
            {
                token = closeToken,
                state = service.Snapshot(),
                downloadState = DownloadState,
                installState = InstallState,
                voiceState = VoiceState,
                voiceInstallState = VoiceInstallState,
                programUpdateState = ProgramUpdateState
            });
        }
    }
}
