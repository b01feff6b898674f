/*
 * Stand-in for the WebView2 SDK (Microsoft.Web.WebView2.Core): the enumerations the host names,
 * with only the values it or the stand-in uses (numbered as in the SDK). There is no browser
 * engine here; pages are played over a loopback line channel (see CoreWebView2.cs).
 */
namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0,
        HostNameNotResolved = 13,
        OperationCanceled = 14
    }

    public enum CoreWebView2WebResourceContext
    {
        All = 0,
        Document = 1
    }

    public enum CoreWebView2HostResourceAccessKind
    {
        Deny = 0
    }

    public enum CoreWebView2CapturePreviewImageFormat
    {
        Png = 0
    }

    public enum CoreWebView2PermissionState
    {
        Deny = 2
    }

    // Only printed by the host; these events are never raised by the stand-in.
    public enum CoreWebView2PermissionKind
    {
    }

    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited = 0,
        RenderProcessExited = 1,
        RenderProcessUnresponsive = 2
    }

    public enum CoreWebView2ProcessFailedReason
    {
    }

    public enum CoreWebView2BrowserProcessExitKind
    {
    }
}
