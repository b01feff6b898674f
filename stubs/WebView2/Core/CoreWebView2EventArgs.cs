/*
 * Stand-in for the WebView2 SDK (Microsoft.Web.WebView2.Core): the event arguments, the resource
 * request and the responses the host reads, with only the members it calls. There is no browser
 * engine: navigation and resource arguments come from the folder mapping, message arguments from
 * the loopback line channel, and the process, window, download and permission events are never
 * raised.
 */
using System;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId)
        {
            Uri = uri;
            NavigationId = navigationId;
        }

        public string Uri { get; }
        public bool Cancel { get; set; }
        public ulong NavigationId { get; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(ulong navigationId, bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            NavigationId = navigationId;
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
        public ulong NavigationId { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson)
        {
            Source = source;
            WebMessageAsJson = webMessageAsJson;
        }

        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) { Uri = uri; }

        public string Uri { get; set; }
    }

    /// <summary>A response the host supplies from WebResourceRequested; only its status is used.</summary>
    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(int statusCode) { StatusCode = statusCode; }

        public int StatusCode { get; set; }
    }

    public class CoreWebView2WebResourceResponseView
    {
        internal CoreWebView2WebResourceResponseView(int statusCode) { StatusCode = statusCode; }

        public int StatusCode { get; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceContext resourceContext)
        {
            Request = request;
            ResourceContext = resourceContext;
        }

        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }
        public CoreWebView2WebResourceContext ResourceContext { get; }
    }

    public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceResponseReceivedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceResponseView response)
        {
            Request = request;
            Response = response;
        }

        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponseView Response { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs() { }

        /// <summary>
        /// Uri is never assigned, so it is always null here, whereas the SDK gives the URI the new
        /// window was requested for.
        /// </summary>
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs() { }

        public bool Cancel { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs() { }

        public CoreWebView2PermissionKind PermissionKind { get; }
        public CoreWebView2PermissionState State { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs() { }

        /// <summary>
        /// Nothing sets these properties, so each keeps its type's default value (0 or null),
        /// unlike the SDK, which fills them from the failed process.
        /// </summary>
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
        public CoreWebView2ProcessFailedReason Reason { get; }
        public int ExitCode { get; }
        public string ProcessDescription { get; }
        public string FailureSourceModulePath { get; }
    }

    public class CoreWebView2BrowserProcessExitedEventArgs : EventArgs
    {
        internal CoreWebView2BrowserProcessExitedEventArgs() { }

        public CoreWebView2BrowserProcessExitKind BrowserProcessExitKind { get; }
        public uint BrowserProcessId { get; }
    }
}
