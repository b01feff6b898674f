/*
 * Confines the WebView2 control to the local document: navigations, frames, new windows,
 * downloads, permissions and off-origin resource requests are refused and logged, while page
 * messages reach the bridge only before failure and shutdown.
 */
using System;
using Microsoft.Web.WebView2.Core;

namespace Bribetro.UI2Prototype
{
    internal sealed partial class PrototypeHost
    {
        /// <summary>
        /// Accepts only https on the Origin host at its default port, with no user info, a path of
        /// / or /index.html and no query; for example /index.html?debug=1 is rejected. The fragment
        /// isn't examined.
        /// </summary>
        internal static bool IsDocument(string value)
        {
            Uri uri;
            if (Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https"
                && uri.Host == "manager.bribetro.invalid" && uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo))
            {
                if (uri.AbsolutePath == "/" || uri.AbsolutePath == "/index.html")
                    return string.IsNullOrEmpty(uri.Query);
            }
            return false;
        }

        /// <summary>
        /// Applies the same origin test as IsDocument without the path and query rules, and is used
        /// for every resource request.
        /// </summary>
        private static bool IsLocalResource(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https"
                && uri.Host == "manager.bribetro.invalid" && uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo);
        }

        private void OnBrowserProcessExited(object sender, CoreWebView2BrowserProcessExitedEventArgs e)
        {
            log.Write("browserProcessExited", new { browserProcessId = e.BrowserProcessId, kind = e.BrowserProcessExitKind.ToString() });
        }

        /// <summary>
        /// Refused after failure or shutdown and for any URI that isn't the document. An accepted
        /// navigation becomes current, resets the reveal flags and starts a new bridge navigation,
        /// so UiReady waits for a fresh ready report.
        /// </summary>
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (startupFailed || shuttingDown)
            {
                e.Cancel = true; log.Write("navigationCancelledAfterFailure", new { navigationId = e.NavigationId }); return;
            }
            if (!IsDocument(e.Uri))
            {
                e.Cancel = true;
                log.Write("navigationBlocked", new { uri = e.Uri });
                return;
            }
            navigationId = e.NavigationId;
            navigationComplete = false;
            uiReady = false;
            bridge.NewNavigation();
            log.Write("navigationStarted", new { uri = e.Uri, navigationId = navigationId });
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            log.Write("navigationCompleted", new {
                navigationId = e.NavigationId, success = e.IsSuccess, error = e.WebErrorStatus.ToString() });
            if (startupFailed || shuttingDown) return;
            // Completion of an older navigation is ignored, so it can't reveal or fail the current
            // one.
            if (e.NavigationId != navigationId) return;
            if (!e.IsSuccess) { ShowFailure("Local navigation failed: " + e.WebErrorStatus); return; }
            navigationComplete = true;
            TryReveal();
        }

        private void OnFrameNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            e.Cancel = true;
            log.Write("frameBlocked", new { uri = e.Uri });
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            log.Write("newWindowBlocked", new { uri = e.Uri });
        }

        private void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            e.Cancel = true;
            log.Write("downloadBlocked", new { });
        }

        private void OnPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            e.State = CoreWebView2PermissionState.Deny;
            e.Handled = true;
            log.Write("permissionDenied", new { kind = e.PermissionKind.ToString() });
        }

        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (!startupFailed && !shuttingDown) bridge.Receive(e.Source, e.WebMessageAsJson);
        }

        /// <summary>
        /// Initialize registers a filter for every request, so all of them pass through here;
        /// off-origin ones get a 403 response, and local ones are left for the virtual host mapping
        /// to serve.
        /// </summary>
        private void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            if (!IsLocalResource(e.Request.Uri))
            {
                e.Response = environment.CreateWebResourceResponse(null, 403, "Blocked", "Content-Type: text/plain");
                log.Write("resourceBlocked", new { uri = e.Request.Uri });
                return;
            }
            log.Write("localResourceRequested", new { uri = e.Request.Uri, context = e.ResourceContext.ToString() });
        }

        private void OnWebResourceResponseReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            log.Write("resourceResponse", new { uri = e.Request.Uri, status = e.Response.StatusCode });
        }
    }
}
