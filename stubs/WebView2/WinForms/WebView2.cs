/*
 * Stand-in for the WebView2 SDK (Microsoft.Web.WebView2.WinForms): the WebView2 control with only
 * the members the host calls. There is no browser engine: the control paints its default
 * background colour, and its CoreWebView2 serves navigations from the virtual-host folder mapping
 * and plays the page over a loopback line channel (see Core/CoreWebView2.cs).
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private CoreWebView2 core;
        private Color defaultBackgroundColor = Color.White;

        public WebView2()
        {
            BackColor = defaultBackgroundColor;
        }

        /// <summary>Null until EnsureCoreWebView2Async has completed.</summary>
        public CoreWebView2 CoreWebView2 { get { return core; } }

        public Color DefaultBackgroundColor
        {
            get { return defaultBackgroundColor; }
            set
            {
                defaultBackgroundColor = value;
                if (value.A == 255) BackColor = value;
            }
        }

        public double ZoomFactor { get; set; } = 1.0;

        /// <summary>
        /// Creates the CoreWebView2 (in a new default environment when none is given); its events
        /// are raised on the thread that calls this, which must run the message loop.
        /// </summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (core != null) return;
            var ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            if (environment == null) environment = await CoreWebView2Environment.CreateAsync();
            if (core == null) core = new CoreWebView2(environment, this, ui);
        }

        /// <summary>There is no script engine to run the script in.</summary>
        public Task<string> ExecuteScriptAsync(string script)
        {
            var result = new TaskCompletionSource<string>();
            result.SetException(new NotSupportedException("The WebView2 stand-in has no script engine."));
            return result.Task;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && core != null) core.Close();
            base.Dispose(disposing);
        }
    }
}
