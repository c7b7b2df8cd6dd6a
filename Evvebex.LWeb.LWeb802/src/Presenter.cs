/*
 * Starts the embedded browser engine once per process with the lwebapp scheme, gives the program's
 * folder paths, and forwards a browser's events to its view. The constructor binds three of the
 * view's methods as delegates and subscribes to the console, loading-state and load-error events;
 * every handler hands its call to the invoke action passed in, so the view is never called
 * directly from the browser's threads. Dispose only unsubscribes those handlers and leaves the
 * browser to its owner. The application data helpers create their folders as they go.
 */
using System;
using System.IO;
using System.Reflection;
using CefSharp;
using CefSharp.Wpf;
using Evvebex.LWeb.LWeb802;

namespace Evvebex.LWeb.Shared.Appl
{
    // Hands the browser's events to the view. It keeps no field of a WPF type, so its static folder
    // helpers also load where WPF does not.
    public class Presenter : IDisposable
    {
        private readonly IWebBrowser browser;
        /// <summary>
        /// Runs a callback where the view expects it, for example on its dispatcher; the handlers
        /// below always go through it.
        /// </summary>
        private readonly Action<Action> invoke;
        private readonly Action<string> displayOutput;
        private readonly Action<bool> setIsLoading;
        private readonly Action showError;

        // once per process: start CEF with the lwebapp:// scheme
        public static void Init()
        {
            // A second call returns early, so every window may call Init.
            if (Cef.IsInitialized)
                return;
            var settings = new CefSettings();
            // Custom schemes must be in the settings passed to Initialize, since the engine reads
            // them only when it starts.
            settings.RegisterScheme(new CefCustomScheme
            {
                SchemeName = CefSharpSchemeHandlerFactory.SchemeName,
                SchemeHandlerFactory = new CefSharpSchemeHandlerFactory()
            });
            Cef.Initialize(settings);
        }

        public static string getExeFile()
        {
            // GetEntryAssembly is null when the process was not started from a managed executable;
            // getLibDir does not rely on it.
            return Assembly.GetEntryAssembly().Location;
        }

        public static string getExeDir()
        {
            return Path.GetDirectoryName(getExeFile());
        }

        public static string getLibDir()
        {
            return Path.GetDirectoryName(typeof(Presenter).Assembly.Location);
        }

        // the user's application data folder \EVVEBEX\<AppName>, created if missing
        public static string getAppDataDir()
        {
            // For AppName "X" this is the roaming application data folder followed by EVVEBEX\X;
            // CreateDirectory makes missing parents and does nothing when the folder exists.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EVVEBEX", LWebView.AppName);
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string getPrjCacheDir()
        {
            // Both levels are created, the parent through getAppDataDir.
            string dir = Path.Combine(getAppDataDir(), "ProjectCache");
            Directory.CreateDirectory(dir);
            return dir;
        }

        public Presenter(ChromiumWebBrowser browser, LWebView view, Action<Action> invoke)
        {
            this.browser = browser;
            this.invoke = invoke;
            // Bound now to this view, so events always reach the view that made the presenter.
            displayOutput = view.DisplayOutput;
            setIsLoading = view.SetIsLoading;
            showError = view.showError;
            browser.ConsoleMessage += onConsoleMessage;
            browser.LoadingStateChanged += onLoadingStateChanged;
            browser.LoadError += onLoadError;
        }

        private void onConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            // The lambda captures e, so the message is read when invoke runs it.
            invoke(() => displayOutput(e.Message));
        }

        private void onLoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            invoke(() => setIsLoading(e.IsLoading));
        }

        private void onLoadError(object sender, LoadErrorEventArgs e)
        {
            // The view is told only that loading failed; nothing from e is passed on.
            invoke(showError);
        }

        public void Dispose()
        {
            // Removing the same method groups undoes the subscriptions from the constructor, so no
            // handler runs after Dispose.
            browser.ConsoleMessage -= onConsoleMessage;
            browser.LoadingStateChanged -= onLoadingStateChanged;
            browser.LoadError -= onLoadError;
        }
    }
}
