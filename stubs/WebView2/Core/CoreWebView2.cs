/*
 * Stand-in for the WebView2 SDK (Microsoft.Web.WebView2.Core): CoreWebView2 with only the members
 * the host calls. There is no browser engine. A navigation raises NavigationStarting (Cancel is
 * honoured), then the document request goes through WebResourceRequested when a filter matches,
 * and, unless the handler answered it, is served from the virtual-host folder mapping (the file
 * must exist); NavigationCompleted follows. The page is played over a loopback line channel: when
 * WEBVIEW2_STANDIN_PORT is set, each line a client sends is raised as WebMessageReceived from the
 * current document, and each PostWebMessageAsJson is written to every client as one line. All
 * events are raised on the UI thread of the owning control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly Control owner;
        private readonly SynchronizationContext ui;
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<KeyValuePair<Regex, CoreWebView2WebResourceContext>> filters = new List<KeyValuePair<Regex, CoreWebView2WebResourceContext>>();
        // Lines that arrived while no document was loaded; the next loaded document receives them.
        private readonly List<KeyValuePair<LineChannel.Client, string>> held = new List<KeyValuePair<LineChannel.Client, string>>();
        private readonly LineChannel channel;
        private ulong lastNavigationId;
        private ulong pendingNavigationId;
        private bool documentLoaded;
        private bool closed;

        internal CoreWebView2(CoreWebView2Environment environment, Control owner, SynchronizationContext ui)
        {
            Environment = environment;
            this.owner = owner;
            this.ui = ui;
            Settings = new CoreWebView2Settings();
            Source = "about:blank";
            var port = System.Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_PORT");
            if (!string.IsNullOrEmpty(port))
                channel = new LineChannel(int.Parse(port), delegate(LineChannel.Client client, string line)
                {
                    ui.Post(delegate { Deliver(client, line); }, null);
                });
        }

        public CoreWebView2Environment Environment { get; }

        public CoreWebView2Settings Settings { get; }

        /// <summary>The URI of the current document ("about:blank" before the first navigation).</summary>
        public string Source { get; private set; }

        /// <summary>There is no browser process; the host process stands for it.</summary>
        public uint BrowserProcessId
        {
            get { using (var process = System.Diagnostics.Process.GetCurrentProcess()) return (uint)process.Id; }
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;
        // A page played over the line channel has no frames, windows, downloads, permissions or
        // processes, so these are never raised.
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        /// <summary>Serves https://hostName/... from folderPath; the access kind is not used.</summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            if (string.IsNullOrEmpty(hostName)) throw new ArgumentException("A host name is required.", "hostName");
            if (string.IsNullOrEmpty(folderPath)) throw new ArgumentException("A folder is required.", "folderPath");
            folders[hostName] = Path.GetFullPath(folderPath);
        }

        /// <summary>The URI pattern takes * and ? wildcards.</summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
            if (uri == null) throw new ArgumentNullException("uri");
            var pattern = "^" + Regex.Escape(uri).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            filters.Add(new KeyValuePair<Regex, CoreWebView2WebResourceContext>(new Regex(pattern, RegexOptions.Singleline), ResourceContext));
        }

        public void Navigate(string uri)
        {
            Uri parsed;
            if (uri == null || !Uri.TryCreate(uri, UriKind.Absolute, out parsed))
                throw new ArgumentException("The URI is not absolute.", "uri");
            Start(parsed.AbsoluteUri);
        }

        /// <summary>Navigates to the current document again, under a new navigation id.</summary>
        public void Reload()
        {
            Start(Source);
        }

        /// <summary>A navigation that has not been served yet completes as cancelled.</summary>
        public void Stop()
        {
            pendingNavigationId = 0;
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            if (webMessageAsJson == null) throw new ArgumentNullException("webMessageAsJson");
            // JSON carries line breaks only as whitespace between tokens, so this keeps it one line.
            if (channel != null) channel.Send(webMessageAsJson.Replace('\r', ' ').Replace('\n', ' '));
        }

        /// <summary>There is no DevTools target: every method answers an empty result.</summary>
        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            return Task.FromResult("{}");
        }

        /// <summary>Nothing is rendered, so the capture is the control's area in its background colour.</summary>
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            if (imageStream == null) throw new ArgumentNullException("imageStream");
            var size = owner.ClientSize;
            using (var image = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height)))
            {
                using (var graphics = Graphics.FromImage(image)) graphics.Clear(owner.BackColor);
                image.Save(imageStream, ImageFormat.Png);
            }
            return Task.CompletedTask;
        }

        /// <summary>Called when the control is disposed: no more events, and the channel closes.</summary>
        internal void Close()
        {
            closed = true;
            pendingNavigationId = 0;
            held.Clear();
            if (channel != null) channel.Dispose();
        }

        private void Start(string uri)
        {
            var id = ++lastNavigationId;
            pendingNavigationId = id;
            ui.Post(delegate { Begin(id, uri); }, null);
        }

        private void Begin(ulong id, string uri)
        {
            if (closed) return;
            if (pendingNavigationId != id) { Complete(id, false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, id);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                if (pendingNavigationId == id) pendingNavigationId = 0;
                Complete(id, false, CoreWebView2WebErrorStatus.OperationCanceled);
                return;
            }
            // The old document goes away: pages that spoke to it are disconnected.
            documentLoaded = false;
            if (channel != null) channel.CloseBound();
            ui.Post(delegate { Serve(id, uri); }, null);
        }

        private void Serve(ulong id, string uri)
        {
            if (closed) return;
            if (pendingNavigationId != id) { Complete(id, false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
            pendingNavigationId = 0;
            Source = uri;
            var request = new CoreWebView2WebResourceRequest(uri);
            if (Filtered(uri))
            {
                var requested = new CoreWebView2WebResourceRequestedEventArgs(request, CoreWebView2WebResourceContext.Document);
                WebResourceRequested?.Invoke(this, requested);
                if (requested.Response != null)
                {
                    var answered = requested.Response.StatusCode;
                    Complete(id, answered >= 200 && answered < 300, CoreWebView2WebErrorStatus.Unknown);
                    return;
                }
            }
            string file;
            if (!MappedFile(new Uri(uri), out file)) { Complete(id, false, CoreWebView2WebErrorStatus.HostNameNotResolved); return; }
            var status = file != null && File.Exists(file) ? 200 : 404;
            WebResourceResponseReceived?.Invoke(this, new CoreWebView2WebResourceResponseReceivedEventArgs(request, new CoreWebView2WebResourceResponseView(status)));
            if (closed) return;
            Complete(id, status == 200, CoreWebView2WebErrorStatus.Unknown);
        }

        private void Complete(ulong id, bool success, CoreWebView2WebErrorStatus status)
        {
            if (closed) return;
            // Failed and cancelled navigations leave documentLoaded as Begin left it.
            if (success && pendingNavigationId == 0) documentLoaded = true;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(id, success, success ? CoreWebView2WebErrorStatus.Unknown : status));
            if (!documentLoaded || closed) return;
            var lines = held.ToArray();
            held.Clear();
            foreach (var line in lines) Deliver(line.Key, line.Value);
        }

        /// <summary>
        /// A line reaches the current document and binds its client to it; with no document loaded
        /// it waits for the next one.
        /// </summary>
        private void Deliver(LineChannel.Client client, string line)
        {
            if (closed || client.Closed || !Settings.IsWebMessageEnabled) return;
            if (!documentLoaded) { held.Add(new KeyValuePair<LineChannel.Client, string>(client, line)); return; }
            client.Bound = true;
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, line));
        }

        private bool Filtered(string uri)
        {
            foreach (var filter in filters)
                if ((filter.Value == CoreWebView2WebResourceContext.All || filter.Value == CoreWebView2WebResourceContext.Document)
                    && filter.Key.IsMatch(uri))
                    return true;
            return false;
        }

        private bool MappedFile(Uri uri, out string file)
        {
            file = null;
            string folder;
            if ((uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) || !folders.TryGetValue(uri.Host, out folder))
                return false;
            var relative = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            try
            {
                var full = Path.GetFullPath(Path.Combine(folder, relative));
                // A path that leaves the folder (or can't be a path) is served as missing.
                if (full.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    file = full;
            }
            catch (ArgumentException) { }
            catch (NotSupportedException) { }
            return true;
        }
    }
}
