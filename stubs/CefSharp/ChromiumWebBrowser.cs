// Stand-in for CefSharp.Wpf's ChromiumWebBrowser: it renders no web content. It shows the address it
// was told to load, or the HTML given to LoadHtml, as text, and reports itself initialized once it is
// loaded into a window. Scripts are not run.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : ContentControl, IWebBrowser
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title", typeof(string), typeof(ChromiumWebBrowser),
            new PropertyMetadata(null, (d, e) => ((ChromiumWebBrowser)d).TitleChanged?.Invoke(d, e)));

        public static readonly DependencyProperty IsBrowserInitializedProperty = DependencyProperty.Register(
            "IsBrowserInitialized", typeof(bool), typeof(ChromiumWebBrowser),
            new PropertyMetadata(false, (d, e) => ((ChromiumWebBrowser)d).IsBrowserInitializedChanged?.Invoke(d, e)));

        readonly Dictionary<string, object> jsObjects = new Dictionary<string, object>();
        string address;

        public ChromiumWebBrowser()
        {
            // Initialized as soon as the control is loaded; in CefSharp this follows creation of
            // the underlying browser.
            Loaded += (s, e) => IsBrowserInitialized = true;
        }

        public event DependencyPropertyChangedEventHandler TitleChanged;
        public event DependencyPropertyChangedEventHandler IsBrowserInitializedChanged;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
#pragma warning disable 67 // no page runs, so there are no console messages or load errors
        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;
        public event EventHandler<LoadErrorEventArgs> LoadError;
#pragma warning restore 67

        public string Address
        {
            get { return address; }
            set { Load(value); }
        }

        public BrowserSettings BrowserSettings { get; set; }

        public IDownloadHandler DownloadHandler { get; set; }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public bool IsBrowserInitialized
        {
            get { return (bool)GetValue(IsBrowserInitializedProperty); }
            private set { SetValue(IsBrowserInitializedProperty, value); }
        }

        public bool IsDisposed { get; private set; }

        public IWebBrowser WebBrowser
        {
            get { return this; }
        }

        // the object stays bound to the page under this name
        public void RegisterJsObject(string name, object objectToBind)
        {
            jsObjects[name] = objectToBind;
        }

        public void Load(string url)
        {
            address = url;
            show(url);
        }

        public void LoadHtml(string html, string url)
        {
            address = url;
            show(html);
        }

        void show(string text)
        {
            Dispatcher.Invoke(() =>
            {
                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs { IsLoading = true });
                Content = text;
                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs { IsLoading = false });
            });
        }

        /// <summary>
        /// Empty here; CefSharp runs the script in the page's main frame.
        /// </summary>
        public void ExecuteScriptAsync(string script)
        {
        }

        public Task<object> EvaluateScriptAsync(string script)
        {
            // Always completes with null, whereas CefSharp's EvaluateScriptAsync yields a response
            // carrying the script's result.
            return Task.FromResult<object>(null);
        }

        public void Dispose()
        {
            jsObjects.Clear();
            IsDisposed = true;
        }
    }
}
