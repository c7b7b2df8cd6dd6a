// Stand-in for CefSharp (namespace CefSharp): the browser engine is not rebuilt here. Only the members
// that LWeb802 calls; it runs no Chromium, so no page is rendered and no script is run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace CefSharp
{
    public enum CefState
    {
        Default,
        Enabled,
        Disabled
    }

    public class BrowserSettings
    {
        public CefState ApplicationCache { get; set; }
        public string DefaultEncoding { get; set; }
        public CefState FileAccessFromFileUrls { get; set; }
        public CefState UniversalAccessFromFileUrls { get; set; }
        public CefState WebSecurity { get; set; }
    }

    public class CefCustomScheme
    {
        public string SchemeName { get; set; }
        public ISchemeHandlerFactory SchemeHandlerFactory { get; set; }
    }

    public class CefSettings
    {
        internal readonly List<CefCustomScheme> schemes = new List<CefCustomScheme>();

        public void RegisterScheme(CefCustomScheme scheme)
        {
            schemes.Add(scheme);
        }
    }

    public static class Cef
    {
        static CefSettings settings;

        // No Chromium runs in this stand-in.
        public static string ChromiumVersion
        {
            // CefSharp returns the bundled Chromium's version here; this stub always returns the
            // fixed text, which the About window then shows.
            get { return "none (CefSharp stand-in)"; }
        }

        public static bool IsInitialized
        {
            get { return settings != null; }
        }

        public static bool Initialize(CefSettings cefSettings)
        {
            // CefSharp starts the Chromium engine here; the stub only keeps the settings so
            // IsInitialized turns true, and the registered schemes are never used.
            settings = cefSettings;
            return true;
        }

        public static void Shutdown()
        {
            settings = null;
        }
    }

    public interface IBrowser { }

    public interface IFrame { }

    public interface IRequest
    {
        string Url { get; }
    }

    public interface IResponse
    {
        int StatusCode { get; set; }
        string StatusText { get; set; }
        string MimeType { get; set; }
    }

    public interface ICallback : IDisposable
    {
        void Continue();
    }

    public class Cookie { }

    public interface IResourceHandler
    {
        bool ProcessRequest(IRequest request, ICallback callback);
        void GetResponseHeaders(IResponse response, out long responseLength, out string redirectUrl);
        bool ReadResponse(Stream dataOut, out int bytesRead, ICallback callback);
        bool CanGetCookie(Cookie cookie);
        bool CanSetCookie(Cookie cookie);
        void Cancel();
    }

    public static class ResourceHandler
    {
        // extension such as ".html" to its MIME type
        public static string GetMimeType(string extension)
        {
            return System.Web.MimeMapping.GetMimeMapping("file" + extension);
        }
    }

    public interface ISchemeHandlerFactory
    {
        IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request);
    }

    public class DownloadItem
    {
        public string SuggestedFileName { get; set; }
    }

    public interface IBeforeDownloadCallback : IDisposable
    {
        bool IsDisposed { get; }
        void Continue(string downloadPath, bool showDialog);
    }

    public interface IDownloadItemCallback : IDisposable { }

    public interface IDownloadHandler
    {
        void OnBeforeDownload(IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback);
        void OnDownloadUpdated(IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback);
    }

    public class ConsoleMessageEventArgs : EventArgs
    {
        public string Message { get; set; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public bool IsLoading { get; set; }
    }

    public class LoadErrorEventArgs : EventArgs { }

    public interface IWebBrowser : IDisposable
    {
        event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;
        event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        event EventHandler<LoadErrorEventArgs> LoadError;

        void LoadHtml(string html, string url);
        void ExecuteScriptAsync(string script);
        Task<object> EvaluateScriptAsync(string script);
    }
}
