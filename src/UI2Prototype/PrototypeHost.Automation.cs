/*
 * Implements the close gate. OnClosing cancels every close until one is approved: with the page
 * ready it sends a prompt carrying a token, and otherwise, if tasks are busy, it asks with a
 * native dialog. A confirmed close goes to ApproveCloseAsync, which stops the services one after
 * another and then closes with closeApproved set.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Bribetro.UI2Prototype
{
    internal sealed partial class PrototypeHost
    {
        /// <summary>
        /// The token is single use: a wrong or repeated token throws STALE_CLOSE_REQUEST. A No
        /// answer returns null; a Yes answer returns the drain for the caller to run.
        /// </summary>
        internal Action CloseDecision(string token, bool confirm)
        {
            if (closeToken == null || token != closeToken)
                throw new InvalidOperationException("STALE_CLOSE_REQUEST");
            closeToken = null;
            log.Write("closeGateResult", new
            {
                answer = confirm ? "Yes" : "No",
                surface = "B2", state = service.Snapshot()
            });
            if (!confirm) return null;
            closeCommitPending = true;
            return async delegate () { await ApproveCloseAsync(); };
        }

        private async Task ApproveCloseAsync()
        {
            // A second call while draining returns at once. Services stop in a fixed order,
            // program update first and voice preparation last; if any stop throws, both close
            // flags are reset and the user is told to try again.
            if (closeDraining) return;
            closeDraining = true;
            try
            {
                await programUpdates.StopForCloseAsync();
                await voiceInstalls.StopForCloseAsync();
                await installs.StopForCloseAsync();
                await downloads.StopForCloseAsync();
                await voice.StopForCloseAsync();
                log.Write("downloadCloseDrained", downloads.Snapshot());
                closeApproved = true; Close();
            }
            catch (Exception ex)
            {
                closeDraining = false;
                closeCommitPending = false;
                log.Write("closeDrainFailed", new { error = ex.ToString() });
                MessageBox.Show(this, "任务尚未安全结束，请重试关闭。",
                    "BRIBETRO", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // With no busy task and no page, the close goes ahead uncancelled. The native dialog
            // defaults to No, and after Yes the drain is scheduled rather than run inside the
            // closing event.
            if (closeApproved) return;
            if (closeDialog || closeDraining) { e.Cancel = true; return; }
            if (uiReady && IsTrustedDocument && web.Visible)
            {
                e.Cancel = true;
                if (closeToken == null) closeToken = Guid.NewGuid().ToString("N");
                log.Write("closeGateShown", new
                {
                    reason = e.CloseReason.ToString(), surface = "B2",
                    state = service.Snapshot()
                });
                SendCloseIntent();
                return;
            }
            if (service.Running || downloads.Busy || installs.Busy || voice.Busy
                || ProgramBusy || voiceInstalls.Busy)
            {
                e.Cancel = true;
                closeDialog = true;
                log.Write("closeGateShown", new { reason = e.CloseReason.ToString() });
                var answer = MessageBox.Show(this,
                    "任务仍在运行。界面暂不可用，是否安全停止任务并关闭程序？",
                    LoadingTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);
                closeDialog = false;
                log.Write("closeGateResult", new { answer = answer.ToString() });
                if (answer == DialogResult.Yes)
                    Schedule(async delegate
                    {
                        await ApproveCloseAsync();
                    });
            }
        }
    }
}
