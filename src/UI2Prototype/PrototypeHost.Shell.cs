/*
 * Builds the host: the constructor creates and wires the background services, the bridge and the
 * native chrome, and Initialize, started from Shown, creates the WebView2 environment and
 * navigates to the local page. Every service's Changed event is forwarded to the page through
 * Schedule, and the install, voice preparation and real voice install services read the chosen
 * game folder through SelectedInstallClient. A 15 second timer armed at the start of Initialize
 * turns a page that never reveals into the native failure surface.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Bribetro.LostArkManager.Startup;
using Microsoft.Web.WebView2.WinForms;

namespace Bribetro.UI2Prototype
{
    internal sealed partial class PrototypeHost
    {
        internal PrototypeHost(
            string root, EvidenceLog log, bool development, bool simulateFailure, bool offlineTest, bool autoTest)
        {
            this.root = root;
            this.log = log;
            Development = development;
            this.simulateFailure = simulateFailure;
            this.offlineTest = offlineTest;
            this.autoTest = autoTest;
            // The outer executable and version come from app-domain data, so either may be null
            // when its entry is missing.
            programUpdates = new ProgramUpdateOperations(root,
                new OuterUpdateHost((string)AppDomain.CurrentDomain.GetData("UI2.OuterExecutable"),
                    (string)AppDomain.CurrentDomain.GetData("UI2.OuterVersion")));
            programUpdates.Changed += delegate (ProgramUpdateSnapshot snapshot)
            {
                if (!resourcesDisposed) Schedule(delegate { bridge.Event("programUpdateState", snapshot); });
            };
            // closeCommitPending is set before draining so ClosePending is true at once; the drain
            // runs on the UI thread.
            programUpdates.ExitRequested += delegate
            {
                Schedule(async delegate () { closeCommitPending = true; await ApproveCloseAsync(); });
            };
            // Same test as DownloadUiTest; in that mode downloads work under an evidence folder
            // inside root with a test transport factory.
            var downloadUiTest = development && Environment.GetCommandLineArgs().Contains("--download-ui-test");
            downloads = downloadUiTest
                ? new LocalizationDownloadService(System.IO.Path.Combine(root, "evidence", "u"),
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    new Bribetro.LostArkManager.FontUpdate.HttpFontUpdateManifestTransport(),
                    delegate () { return new DownloadUiTestTransport(); })
                : new LocalizationDownloadService(
                    root,
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            downloads.Changed += OnDownloadChanged;
            string sampleClient = null, sampleAppData = null;
            if (sampleClient != null)
                voiceSample = new VoiceSampleScope(root, sampleClient);
            // Installs are enabled only outside demo, download UI test and voice sample contexts;
            // the selection delegate reads readOnlyState each time it is called, not once here.
            installs = new InstallOperations(root, sampleAppData, downloads,
                delegate() { return SelectedInstallClient(); }, !DemoMode && !downloadUiTest && voiceSample == null);
            installs.Changed += OnInstallChanged;
            voice = voiceSample == null
                ? new VoicePreparationService(root,
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    delegate() { return SelectedInstallClient(); })
                : voiceSample.CreatePreparation();
            voice.Changed += OnVoiceChanged;
            // The reader reads voice manifests through the voice service's ReadEffectiveManifest.
            readOnlyReader = new ReadOnlyStateReader(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                voice.ReadEffectiveManifest);
            // Sample, demo, download test and sample install contexts get VoiceSampleOperations
            // built from the sample scope; only a real session uses ForReal with the chosen game
            // folder.
            voiceInstalls = voiceSample != null || DemoMode || downloadUiTest || installs.SampleMode
                ? new VoiceSampleOperations(voiceSample, voice)
                : VoiceSampleOperations.ForReal(root, voice, delegate(){ return SelectedInstallClient(); });
            voiceInstalls.Changed += OnVoiceInstallChanged;
            if (voiceSample != null) readOnlyState = VoiceSampleReadOnly();
            bridge = new BridgeDispatcher(this, service, log);
            // Release note lookups go through FindContentNotes until ReleaseResources clears the
            // hook.
            ReleasePresentation.ExternalNotes = FindContentNotes;
            Text = LoadingTitle;
            // A missing icon resource throws and aborts construction. The loaded icon is cloned so
            // the copy outlives both the stream and the temporary Icon disposed here.
            using (var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("Bribetro.Manager.ApplicationIcon"))
            {
                if (icon == null) throw new InvalidDataException("缺少内置程序图标。");
                using (var loaded = new Icon(icon)) applicationIcon = (Icon)loaded.Clone();
            }
            Icon = applicationIcon;
            // Layout is authored at 96 DPI and scaled by the form for other DPIs.
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Base;
            ForeColor = Pearl;
            ClientSize = new Size(1040, 780);
            MinimumSize = new Size(760, 600);
            StartPosition = FormStartPosition.CenterScreen;
            // The 6 pixel padding keeps a band of the form itself uncovered by child controls,
            // matching the minimum edge band WndProc uses.
            Padding = new Padding(6);
            var titleBar = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Base };
            var titleText = new Label { Text = string.Empty, Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(179, 169, 158), TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9F) };
            titleBar.Controls.Add(titleText);
            titleText.MouseDown += DragWindow; titleBar.MouseDown += DragWindow;
            var close = new Button { Text = "×", Dock = DockStyle.Right, Width = 40,
                FlatStyle = FlatStyle.Flat, ForeColor = Pearl, TabStop = true,
                AccessibleName = "关闭 BRIBETRO Manager" };
            close.FlatAppearance.BorderSize = 0;
            close.Click += delegate { RequestClose(); };
            var minimize = new Button { Text = "−", Dock = DockStyle.Right, Width = 40,
                FlatStyle = FlatStyle.Flat, ForeColor = Pearl, TabStop = true,
                AccessibleName = "最小化 BRIBETRO Manager" };
            minimize.FlatAppearance.BorderSize = 0;
            minimize.Click += delegate { Minimize(); };
            titleBar.Controls.Add(minimize); titleBar.Controls.Add(close);
            content.Dock = DockStyle.Fill; content.BackColor = Base;
            // titleBar is added last, so it is docked first and content fills what remains below
            // it.
            Controls.Add(content); Controls.Add(titleBar);
            loading.Dock = DockStyle.Fill;
            loading.BackColor = Base;
            loadingTitle.Text = LoadingTitle;
            loadingTitle.Font = new Font("Georgia", 22F);
            loadingTitle.ForeColor = Pearl;
            loadingTitle.SetBounds(48, 100, 850, 60);
            loadingDetail.Text = "正在准备本地界面…";
            loadingDetail.Font = new Font("Microsoft YaHei UI", 11F);
            loadingDetail.ForeColor = Color.FromArgb(203, 191, 177);
            loadingDetail.SetBounds(48, 174, 850, 250);
            loading.Controls.Add(loadingTitle);
            loading.Controls.Add(loadingDetail);
            content.Controls.Add(loading);
            failureExit.Text = Distribution ? "关闭程序" : "关闭原型";
            failureExit.SetBounds(48, 452, 144, 40);
            failureExit.Visible = false;
            failureExit.FlatStyle = FlatStyle.Flat;
            failureExit.ForeColor = Pearl;
            failureExit.AccessibleName = "关闭无法载入的程序";
            failureExit.Click += delegate { RequestClose(); };
            loading.Controls.Add(failureExit);
            service.Event += OnServiceEvent;
            FormClosing += OnClosing;
            // FormClosed releases resources, so they go away only after OnClosing has let the
            // close through.
            FormClosed += delegate { ReleaseResources(); log.Write("hostClosed", new { }); };
            // Resizes before the handle exists are ignored. A change into or out of minimized is
            // sent to the page once a bridge session exists. On restore, a scheduled pass moves
            // back any child window whose screen position differs from where the form expects it,
            // logs any SetWindowPos failure, redraws the form and refocuses the page.
            Resize += delegate {
                if (!IsHandleCreated) return;
                var minimized = WindowState == FormWindowState.Minimized;
                var changed = wasMinimized != minimized;
                var restored = wasMinimized && !minimized;
                wasMinimized = minimized;
                log.Write("windowChanged", Diagnostics());
                if (changed && bridge.SessionId != null)
                    bridge.Event("hostVisibility", new { visible = !minimized });
                if (restored) Schedule(delegate {
                    foreach (Control child in Controls) {
                        var expected = PointToScreen(child.Location); var actual = child.PointToScreen(Point.Empty);
                        if (actual != expected) { var b = child.Bounds; if (!SetWindowPos(child.Handle,IntPtr.Zero,b.X,b.Y,b.Width,b.Height,20u)) log.Write("restoreBoundsFailed",new{error=Marshal.GetLastWin32Error()});
                            log.Write("restoredChildBounds",new{before=actual.ToString(),expected=expected.ToString(),after=child.PointToScreen(Point.Empty).ToString()});}}
                    RedrawWindow(Handle,IntPtr.Zero,IntPtr.Zero,0x181u);
                    if (web != null && uiReady) web.Focus();
                    log.Write("restoredSurface", Diagnostics());
                });
            };
            // Shrinks the window to the working area minus 24 pixels and centres it: with a 1366
            // by 728 working area, a 1040 by 780 window becomes 1040 by 704 at top offset 12.
            // Initialize is skipped if startup has already failed.
            Shown += async delegate {
                var work = Screen.FromControl(this).WorkingArea;
                Size = new Size(Math.Min(Width, work.Width - 24), Math.Min(Height, work.Height - 24));
                Location = new Point(work.Left + (work.Width - Width) / 2, work.Top + (work.Height - Height) / 2);
                log.Write("hostShown", Diagnostics());
                if (!startupFailed) await Initialize();
            };
            startupTimer.Interval = 15000;
            // Fires once; the failure appears only if the page hasn't been revealed by then.
            startupTimer.Tick += delegate
            {
                startupTimer.Stop();
                if (!revealed) ShowFailure("UI handshake timed out. Native recovery surface remains available.");
            };
            log.Write("hostCreated", new { assembly = Assembly.GetExecutingAssembly().GetName().Name,
                hostVersion = HostVersion, process64 = Environment.Is64BitProcess, development = development,
                simulateFailure = simulateFailure, offlineTest = offlineTest, autoTest = autoTest,
                root = root });
        }

        private async System.Threading.Tasks.Task Initialize()
        {
            try
            {
                // The timer starts before any WebView2 work, so a hang in runtime detection or
                // environment creation also ends in the failure surface.
                startupTimer.Start();
                Microsoft.Web.WebView2.Core.CoreWebView2Environment.SetLoaderDllFolderPath(
                AppDomain.CurrentDomain.BaseDirectory);
                runtimeVersion = Microsoft.Web.WebView2.Core.CoreWebView2Environment
                    .GetAvailableBrowserVersionString();
                log.Write("runtimeDetected", new { version = runtimeVersion });
                if (simulateFailure)
                    throw new InvalidOperationException("原型初始化失败模拟；未修改 WebView2 Runtime。");
                // A missing index.html throws here, before a browser profile is created.
                var staticRoot = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web");
                if (!System.IO.File.Exists(System.IO.Path.Combine(staticRoot, "index.html")))
                    throw new System.IO.FileNotFoundException("Local B2 interface is missing.");
                // The browser profile lives under root, and the folder WebView2 reports back
                // replaces this path for later diagnostics.
                userDataFolder = System.IO.Path.Combine(root, "runtime-data",
                    "UI2Prototype", "WebView2", "profile-v1");
                var options = new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions();
                options.AdditionalBrowserArguments = "--disable-background-networking --no-first-run";
                environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                    userDataFolder: userDataFolder, options: options);
                // The form may have closed or failed while awaiting, so each await is followed by
                // this check.
                if (shuttingDown || IsDisposed || startupFailed) return;
                userDataFolder = environment.UserDataFolder;
                log.Write("environmentCreated", new
                {
                    browserVersion = environment.BrowserVersionString,
                    userDataFolder = userDataFolder,
                    failureReportFolder = StartupDiagnostics.Read(delegate() { return environment.FailureReportFolderPath; }),
                    browserArguments = options.AdditionalBrowserArguments
                });
                environment.BrowserProcessExited += OnBrowserProcessExited;
                // The control is placed behind the loading panel, so nothing of the page shows
                // until TryReveal brings it forward.
                web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Base };
                content.Controls.Add(web);
                web.SendToBack();
                loading.BringToFront();
                await web.EnsureCoreWebView2Async(environment);
                if (shuttingDown || IsDisposed || startupFailed) return;
                web.ZoomFactor = 1.0;
                var core = web.CoreWebView2;
                // DevTools and browser accelerator keys are on only in development builds; context
                // menus, host objects and script dialogs are always off.
                core.Settings.AreDevToolsEnabled = Development;
                core.Settings.AreDefaultContextMenusEnabled = false; core.Settings.AreHostObjectsAllowed = false;
                core.Settings.IsWebMessageEnabled = true; core.Settings.AreDefaultScriptDialogsEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = Development;
                core.NavigationStarting += OnNavigationStarting;
                core.NavigationCompleted += OnNavigationCompleted;
                core.FrameNavigationStarting += OnFrameNavigationStarting;
                core.NewWindowRequested += OnNewWindowRequested;
                core.DownloadStarting += OnDownloadStarting;
                core.PermissionRequested += OnPermissionRequested;
                core.ProcessFailed += OnProcessFailed;
                core.WebMessageReceived += OnWebMessageReceived;
                // Every request is routed through OnWebResourceRequested, and the local folder is
                // mapped to the Origin host with access from other origins denied.
                core.AddWebResourceRequestedFilter("*", Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += OnWebResourceRequested;
                core.WebResourceResponseReceived += OnWebResourceResponseReceived;
                core.SetVirtualHostNameToFolderMapping("manager.bribetro.invalid", staticRoot,
                    Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Deny);
                log.Write("coreReady", new { browserVersion = core.Environment.BrowserVersionString, mapping = Origin, dist = staticRoot });
                log.Write("browserProcess", StartupDiagnostics.Process(core.BrowserProcessId));
                // Offline emulation uses DevTools protocol calls on this WebView only.
                if (offlineTest)
                {
                    await core.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
                    await core.CallDevToolsProtocolMethodAsync("Network.emulateNetworkConditions",
                        "{\"offline\":true,\"latency\":0,\"downloadThroughput\":0,\"uploadThroughput\":0}");
                    log.Write("offlineEmulationEnabled", new { scope = "this WebView2 target only; Windows settings unchanged" });
                }
                // Navigation happens only if nothing closed or failed meanwhile; any exception
                // above is logged and shown on the native failure surface.
                if (!shuttingDown && !IsDisposed && !startupFailed)
                    core.Navigate(Origin + "/index.html");
            }
            catch (Exception ex)
            {
                log.Write("initializationFailed", new { error = ex.ToString(), injected = simulateFailure });
                ShowFailure(ex.Message);
            }
        }
    }
}
