/*
 * Stand-in for the WebView2 SDK (Microsoft.Web.WebView2.Core): the environment, its options and the
 * settings object, with only the members the host calls. There is no browser engine and no loader
 * DLL: the environment only keeps its user-data folder and makes resource responses, and the
 * browser version it reports is "stand-in". Pages are played over a loopback line channel (see
 * CoreWebView2.cs).
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private const string StandInVersion = "stand-in";

        private CoreWebView2Environment(string userDataFolder)
        {
            UserDataFolder = userDataFolder;
        }

        public string BrowserVersionString { get { return StandInVersion; } }

        public string UserDataFolder { get; }

        /// <summary>Where a browser would keep crash reports; nothing is written there.</summary>
        public string FailureReportFolderPath { get { return Path.Combine(UserDataFolder, "EBWebView", "Crashpad", "reports"); } }

        // There is no browser process, so this is never raised.
        public event EventHandler<CoreWebView2BrowserProcessExitedEventArgs> BrowserProcessExited;

        /// <summary>Nothing is loaded from the folder: the stand-in has no loader DLL.</summary>
        public static void SetLoaderDllFolderPath(string folderPath)
        {
            if (folderPath == null) throw new ArgumentNullException("folderPath");
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null, CoreWebView2EnvironmentOptions environmentOptions = null)
        {
            return StandInVersion;
        }

        /// <summary>
        /// Creates the user-data folder (by default "&lt;entry assembly&gt;.WebView2" beside the
        /// program, as the SDK does) and completes at once.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder == null)
            {
                var entry = Assembly.GetEntryAssembly();
                userDataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    (entry == null ? "WebView2" : entry.GetName().Name) + ".WebView2");
            }
            userDataFolder = Path.GetFullPath(userDataFolder);
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }

        /// <summary>Only the status code is kept: it decides whether a navigation succeeds.</summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse(StatusCode);
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions() { }

        // Kept for diagnostics only; there is no browser to pass them to.
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Settings
    {
        internal CoreWebView2Settings() { }

        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }
}
