/*
 * Starts page-dependent work once the page reports ready and runs the read-only scan of the game
 * folder, including the two ways the user picks a different folder. UiReady acts only for the
 * navigation and bridge session that RecordMetrics captured with the uiReady metric, so a ready
 * signal from a replaced page is ignored. Each RefreshReadOnly scan carries a new generation; the
 * worker's cancel test and the UI-thread completion both drop results once a newer generation
 * exists.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Bribetro.UI2Prototype
{
    internal sealed partial class PrototypeHost
    {
        /// <summary>
        /// If a close was requested before the page was ready, the prompt is sent now unless
        /// draining has already started; the first scan and the startup checks are scheduled rather
        /// than run inline.
        /// </summary>
        internal void UiReady()
        {
            if (shuttingDown || startupFailed || navigationId != readyNavigationId
                || bridge.SessionId != readySessionId)
                return;
            uiReady = true; TryReveal();
            if (ClosePending && !closeDraining) SendCloseIntent();
            if (!DemoMode && !readOnlyStarted) Schedule(RefreshReadOnly);
            if (!startupChecksStarted) Schedule(StartStartupChecks);
        }

        /// <summary>
        /// Runs at most once per host and never in demo, sample, download UI test or closing
        /// contexts. The update check runs only when program updates are enabled; the localization
        /// check always runs here, which is why the log records it as true.
        /// </summary>
        private void StartStartupChecks()
        {
            if (startupChecksStarted || shuttingDown || startupFailed || ClosePending || DemoMode
                || installs.SampleMode || voiceSample != null || DownloadUiTest) return;
            startupChecksStarted = true;
            if (programUpdates.Snapshot().enabled) programUpdates.Check();
            downloads.Check();
            contentNotes.Start(delegate (object outcome)
            {
                log.Write("contentNotes", outcome);
            });
            log.Write("startupUpdateChecks", new
            {
                manager = programUpdates.Snapshot().enabled,
                localization = true
            });
        }

        /// <summary>
        /// Returns null while a scan is running, when no game was found, or when the path is empty;
        /// otherwise the path is paired with the generation of the scan that found it.
        /// </summary>
        private InstallClientSelection SelectedInstallClient()
        {
            var snapshot = readOnlyState;
            if (snapshot.reading || snapshot.gameStatus != "Found" || string.IsNullOrEmpty(snapshot.gamePath))
                return null;
            return new InstallClientSelection(snapshot.gamePath, snapshot.generation);
        }

        internal void RefreshReadOnly() { RefreshReadOnly(true); }

        /// <summary>
        /// Sample contexts only refresh their own operation and return. For the real folder nothing
        /// happens while any task other than a program update check runs, or while draining;
        /// otherwise a placeholder with the new generation and chosen path is published and the
        /// reader runs on a worker.
        /// </summary>
        private void RefreshReadOnly(bool refreshInstallFacts)
        {
            if (voiceSample != null)
            {
                readOnlyStarted = true;
                if (!ProgramBusy && !voiceInstalls.Busy && !voice.Busy && !ClosePending) voiceInstalls.Refresh();
                return;
            }
            if (installs.SampleMode)
            {
                readOnlyStarted = true;
                if (!installs.Busy && !downloads.Busy && !ClosePending) installs.Refresh();
                return;
            }
            if (downloads.Snapshot().active || installs.Busy || voice.Busy ||
                (ProgramBusy && ProgramUpdateState.phase != "Checking") ||
                voiceInstalls.Busy || closeDraining)
                return;
            if (shuttingDown || DemoMode) return;
            readOnlyStarted = true;
            // Interlocked because the worker reads this field with Volatile.Read from another
            // thread.
            var generation = Interlocked.Increment(ref readOnlyGeneration);
            var voiceRevision = voiceSummaryRevision = checked(voiceSummaryRevision + 1);
            var selected = sessionGameRoot;
            readOnlyState = new ReadOnlySnapshot { generation = generation, gamePath = selected ?? "" };
            bridge.Event("readOnlyState", readOnlyState);
            Task.Run(delegate ()
            {
                try
                {
                    readOnlyReader.Read(selected, generation, delegate ()
                    {
                        return !resourcesDisposed && generation == Volatile.Read(ref readOnlyGeneration);
                    }, delegate (ReadOnlySnapshot snapshot)
                    {
                        if (resourcesDisposed) return;
                        try
                        {
                            Schedule(delegate ()
                            {
                                if (generation != readOnlyGeneration || shuttingDown) return;
                                // A voice summary applied while this scan ran has bumped the
                                // revision; its newer voice data is merged into the scan result
                                // instead of being overwritten.
                                if (voiceRevision != voiceSummaryRevision)
                                    snapshot = VoiceSummaryProjection.MergeVoice(snapshot, readOnlyState);
                                readOnlyState = snapshot;
                                bridge.Event("readOnlyState", snapshot);
                                // Install facts are refreshed only after a finished scan with no
                                // task busy; voice installs also need a found game.
                                if (refreshInstallFacts && !snapshot.reading && !installs.Busy && !downloads.Busy
                                    && !voice.Busy && !ProgramBusy && !voiceInstalls.Busy && !ClosePending)
                                {
                                    if (installs.Enabled) installs.Refresh();
                                    if (voiceInstalls.Enabled && snapshot.gameStatus == "Found")
                                        voiceInstalls.Refresh();
                                }
                            });
                        }
                        catch (InvalidOperationException) { }
                    });
                }
                catch (Exception ex)
                {
                    // On any reader exception every status still marked Reading becomes
                    // ReadFailed, on a copy so the snapshot already sent isn't changed in place.
                    log.Write("readOnlyScanFailed", new { generation = generation, error = ex.ToString() });
                    try
                    {
                        Schedule(delegate ()
                        {
                            if (generation != readOnlyGeneration || shuttingDown) return;
                            readOnlyState = readOnlyState.Copy();
                            readOnlyState.reading = false;
                            if (readOnlyState.gameStatus == "Reading") readOnlyState.gameStatus = "ReadFailed";
                            if (readOnlyState.localizationStatus == "Reading")
                            {
                                readOnlyState.localizationStatus = "ReadFailed";
                                readOnlyState.localizationNote = "本次读取未能完成，请重新读取。";
                            }
                            if (readOnlyState.voiceStatus == "Reading")
                            {
                                readOnlyState.voiceStatus = "ReadFailed";
                                readOnlyState.voiceNote = "本次读取未能完成，请重新读取。";
                            }
                            bridge.Event("readOnlyState", readOnlyState);
                        });
                    }
                    catch (InvalidOperationException) { }
                }
            });
        }

        /// <summary>
        /// choosingDirectory blocks a second dialog while the modal one runs its own message loop;
        /// the busy and closing checks are repeated after it closes because state can change while
        /// it is open. The chosen path is kept only in memory, and the install session is
        /// invalidated before it is used.
        /// </summary>
        internal void ChooseGameDirectory()
        {
            if (installs.SampleMode || voiceSample != null) return;
            if (choosingDirectory || shuttingDown || ClosePending || downloads.Snapshot().active || installs.Busy || voice.Busy ||
                (ProgramBusy && ProgramUpdateState.phase != "Checking") || voiceInstalls.Busy) return;
            choosingDirectory = true;
            try
            {
                using (var dialog = new FolderBrowserDialog
                {
                    Description = "选择本次 LOST ARK 游戏目录；不会保存正式路径设置，安装仍需单独确认。",
                    ShowNewFolderButton = false
                })
                {
                    if (sessionGameRoot != null) dialog.SelectedPath = sessionGameRoot;
                    if (dialog.ShowDialog(this) == DialogResult.OK && !shuttingDown && !ClosePending
                        && !downloads.Snapshot().active && !installs.Busy && !voice.Busy
                        && !(ProgramBusy && ProgramUpdateState.phase != "Checking") && !voiceInstalls.Busy)
                    {
                        installs.InvalidateSession(); sessionGameRoot = dialog.SelectedPath; RefreshReadOnly();
                    }
                }
            }
            finally { choosingDirectory = false; }
        }

        /// <summary>
        /// The caller must pass the generation it was shown; with generation 4 and three
        /// candidates, index 3 or a generation of 3 throws STALE_READ_ONLY_STATE before any other
        /// check.
        /// </summary>
        internal void SelectGameCandidate(int generation, int index)
        {
            if (generation != readOnlyGeneration || index < 0 || index >= readOnlyState.candidates.Length)
                throw new InvalidOperationException("STALE_READ_ONLY_STATE");
            if (ClosePending) throw new InvalidOperationException("CLOSE_PENDING");
            RequireDirectoryChange();
            installs.InvalidateSession();
            sessionGameRoot = readOnlyState.candidates[index];
            RefreshReadOnly();
        }
    }
}
