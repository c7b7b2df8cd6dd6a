/*
 * A WPF user control that hosts a CefSharp Chromium browser showing a local or configured web app,
 * and passes commands to that page as window.postMessage strings. The constructor builds the
 * browser; once the browser reports it is initialized, load() navigates to a URL that getAppUrl()
 * builds from the static app URL or web folder, the project settings, the pending page and the
 * client flavour. Commands from the host go through execLWebCmd, trendCtrlExec, showLVisPage and
 * setScale, which all end in postMsgJS. Bindable properties raise PropertyChanged, and OPC device
 * reports are gathered into a status text.
 */
using CefSharp;
using CefSharp.Wpf;
using Evvebex.LWeb.LWeb802.Properties;
using Evvebex.LWeb.Shared.Appl;
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using Microsoft.Win32;


namespace Evvebex.LWeb.LWeb802
{
    /// <summary>
    /// Interaction logic for LWebView.xaml
    /// </summary>
    public partial class LWebView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// These statics are shared by every instance and are read each time getAppUrl() or
        /// getTitle() runs, so set them before the browser loads.
        /// </summary>
        public static String AppName = "LWeb802View";
        public static String LWeb802AppUrl = "";
        
        public static bool SaveToRegistry = false;

        /// <summary>
        /// When true, the URL carries dist=lweb900 instead of dist=lweb803, and the constructor
        /// gives the control a 500x500 default size.
        /// </summary>
        public static bool LWeb900Client = false;

        /// <summary>
        /// Host command ids for execLWebCmd; 1 to 9 are view commands and 20 to 22 are OPC
        /// commands, each mapped there to a message string.
        /// </summary>
        public const int CMD_LWeb_Reload        = 1;
        public const int CMD_LWeb_Default       = 2;
        public const int CMD_LWeb_Settings_Project   = 3;
        public const int CMD_LWeb_Settings_Global = 4;
        public const int CMD_LWeb_Connections  = 5;
        public const int CMD_LWeb_Show_Log      = 6;
        public const int CMD_LWeb_About         = 7;
        public const int CMD_LWeb_Refresh_Values= 8;
        public const int CMD_LWeb_EditConnection = 9;
        public const int CMD_LWeb_OpcStop = 20;
        public const int CMD_LWeb_OpcSubscribe = 21;
        public const int CMD_LWeb_OpcUnsubscribe = 22;

        private Presenter pres;

        /// <summary>
        /// Mirrors the browser's own initialized flag; load, showError, showLVisPage and
        /// showLVisPageWithDP do nothing or defer while it is false.
        /// </summary>
        private bool IsBrowserInitialized = false;
        private ChromiumWebBrowser webView = null;
        /// <summary>
        /// Incremented by each error page so that every error page gets its own base URL.
        /// </summary>
        private int errNum = 0;

        public LWebView (LWebProjectSettings s = null, String appPage = null)
        {
            // Settings and page must be stored before addBrowserControl, because that call builds
            // the first address from them through getAppUrl().
            Presenter.Init();
            InitializeComponent();

            projectSettings = s;
            lwebPage = appPage;
            this.DataContext = new LWebViewModel(this);
            addBrowserControl();

            if (LWeb900Client)
            {
                // A size is kept only if both Width and Height are already set; if either is NaN,
                // both are replaced by 500.
                if (!double.IsNaN(this.Width) && ! double.IsNaN(this.Height))
                {
                    return;
                }
                this.Width = 500;
                this.Height = 500;
            }

        }

        public LWebView(LWebProjectSettings s = null) : this (s, null)
        {
        }
      
        private void addBrowserControl ()
        {
            // The first address is given here, but the page is loaded again through load() once
            // the initialized event fires.
            webView = new ChromiumWebBrowser
            {
                Address = getAppUrl(),
                BrowserSettings = getBrowserSettings()
            };

            grid.Children.Add(webView);

            // ## create Presenter object which implements CEF events
            pres = new Presenter(webView, this, 
                invoke =>
                {
                    // Presenter callbacks are queued onto the WPF dispatcher without waiting, so
                    // CEF events can touch UI objects from the UI thread.
                    this.Dispatcher.BeginInvoke(invoke);
                });

            // ## two-way binding to our main JS object, implementation is in cefJS.cs
            webView.RegisterJsObject("cef", new cefJS(this));

            // ## download handler implementation
            webView.DownloadHandler = new DownloadHandler();

            // The initialized handler triggers load(), and the title handler feeds Title, so both
            // subscriptions must be in place for each new browser.
            webView.IsBrowserInitializedChanged += webView_IsBrowserInitializedChanged;
            webView.TitleChanged += webView_TitleChanged;
        }

        internal void redoBrowserControl() // called from main project window after login dialog
        {
            // The old browser is removed, and its presenter and browser disposed, before a fresh
            // pair is built with the current settings.
            grid.Children.Remove(webView);
            pres.Dispose();
            if (!webView.IsDisposed) { webView.Dispose(); }
            // the new browser reports again when it is initialized
            IsBrowserInitialized = false;
            addBrowserControl();
        }

        private static BrowserSettings getBrowserSettings()
        {
            return new BrowserSettings()
            {
                ApplicationCache = CefState.Enabled,
                DefaultEncoding = "UTF-8",
                FileAccessFromFileUrls = CefState.Enabled,
                UniversalAccessFromFileUrls = CefState.Enabled,
                WebSecurity = CefState.Enabled,
            };
        }

        public static void shutdown()
        {
            Cef.Shutdown();
        }

        private void webView_IsBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs for both directions of the change; load() returns early when the new value is
            // false.
            IsBrowserInitialized = webView.IsBrowserInitialized;
            load();
        }

        private void webView_TitleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // This goes through the Title setter, which stores the page title in the title field;
            // the getter then builds the shown title.
            Title = webView.Title;
        }

        public void Dispose()
        {
            // Posts opcStop, then blocks the calling thread for 200 ms before the presenter and
            // browser are torn down, because ExecuteScriptAsync does not wait for the script to
            // run. Exceptions from disposing the browser are swallowed.
            execLWebCmd(CMD_LWeb_OpcStop);
            System.Threading.Thread.Sleep(200);
            pres.Dispose();
            try
            {
                webView.WebBrowser.Dispose();
            }
            catch (Exception)
            {
            }
        }

        public void load()
        {
            // Before initialization this is a no-op; the IsBrowserInitializedChanged handler calls
            // load() again once the browser is ready.
            if (!IsBrowserInitialized) { return; }

            String url = getAppUrl();

            try
            {
                // Load failures are swallowed, so a bad URL leaves the current page in place
                // without any report.
                webView.Load(url);
            }
            catch (Exception) { }
        }

        internal void showError()
        {
            if (IsBrowserInitialized)
            {
                webView.WebBrowser.LoadHtml("<html><head></head><body><h1>Error - wait for Reload</h1></body></html>", 
                    "http://localhost/" + errNum++);
            }
        }

        /* Implement INotifyPropertyChanged interface */

        public event PropertyChangedEventHandler PropertyChanged;
       
        public string Title
        {
            // The getter composes the text each time, so the stored page title and the shown title
            // differ.
            get { return getTitle(); }
            set
            {
                PropertyChanged.ChangeAndNotify(ref title, value, () => Title);
            }
        }

        private String getTitle()
        {
            // Example: with no loaded project and a page title of "Evvebex LWeb", the result is
            // just "LWeb802View"; with a page title of "Trends" it is "LWeb802View: Trends". A
            // loaded project's title takes precedence over the page title.
            String title = AppName;
            if (projectSettings != null && projectLoaded)
            {
                title += ": " + projectSettings.Title;
            } else if (!String.IsNullOrEmpty(this.title) && !this.title.StartsWith("Evvebex")) {
                title += ": " + this.title;
            }
            return title;
        }
        internal String title;

        private static string appWebDir = null;
        static public String AppWebDir     { 
            get {
                // A stored folder wins; otherwise the www folder next to the executable is used.
                if (!String.IsNullOrEmpty(appWebDir)) { 
                    return appWebDir;
                }
                String dir = Presenter.getExeDir();
                return Path.Combine(dir, "www");
            }
            set {
                // Only an existing folder is kept; null, empty or missing paths reset to the
                // exe-relative default rather than throwing.
                if (String.IsNullOrEmpty(value) || !Directory.Exists(value))
                {
                    appWebDir = null;
                }
                else
                {
                    appWebDir = value; 
                }
            }
        }
        internal String getAppUrl()
        {
            string url = LWeb802AppUrl;
            if (String.IsNullOrEmpty(url))
            {
                string p = Path.Combine(AppWebDir, "index.html");
                Uri uri = new Uri(p);
                url = uri.AbsoluteUri;
            }
            if (projectSettings != null)
            {
                url += "?" + projectSettings.toQueryArg();
                // The page number is only carried when project settings exist and the value is
                // non-zero, which is the state showLVisPage leaves when the browser is not ready
                // yet.
                if (LVisPage > 0) { url += "&page=" + LVisPage; }
            }
            url += projectSettings != null ? "&" : "?";
            url += "dist=" + (LWeb900Client ? "lweb900" : "lweb803");

            // "lwebIntro" is never added as a fragment, so it behaves like having no page.
            if (!String.IsNullOrEmpty(LWebPage) && LWebPage != "lwebIntro") { url += "#" + LWebPage;  }
            return url;
        }

        private Size pageSize;
        public Size PageSize
        {
            get { return pageSize; }
            set
            {
                PropertyChanged.ChangeAndNotify(ref pageSize, value, () => PageSize);
            }
        }


        private LWebProjectSettings projectSettings;
        public LWebProjectSettings ProjectSettings
        {
            get { return projectSettings; }
            set
            {
                updateProjectSettings(value);
            }
        }
        internal void updateProjectSettings(LWebProjectSettings value, bool noLoad = false)
        {
            
            // diff is true when the new value is a different reference that is null or not Equals
            // the old one. Example: a new but equal settings object gives false and no reload, and
            // a non-null value replaced by null gives true.
            var diff = (value != projectSettings && (value == null || !value.Equals(projectSettings)));
            PropertyChanged.ChangeAndNotify(ref projectSettings, value, () => ProjectSettings);
            if (diff) { 
                // noLoad lets a caller change settings without navigating, for example when the
                // page itself reported them.
                if (!noLoad) { 
                    load();
                }
            }
        }

        private String chosenLanguage;
        public String ChosenLanguage
        {
            get { return chosenLanguage; }
            set
            {
                PropertyChanged.ChangeAndNotify(ref chosenLanguage, value, () => ChosenLanguage);

            }
        }

        private String lwebPage;
        public String LWebPage
        {
            get { return lwebPage; }
            set
            {
                PropertyChanged.ChangeAndNotify(ref lwebPage, value, () => LWebPage);
            }
        }

        private UInt32 lvisPage;
        public UInt32 LVisPage
        {
            get { return lvisPage; }
            set
            {
                PropertyChanged.ChangeAndNotify(ref lvisPage, value, () => LVisPage);
            }
        }
        /// <summary>
        /// Once ready this posts goto:&lt;uid&gt; to the page; before that the id is kept so that
        /// the first URL carries &amp;page=&lt;uid&gt;.
        /// </summary>
        public void showLVisPage(UInt32 pageUID = 0)
        {
            if (IsBrowserInitialized)
            {
                postMsgJS("goto", "" + pageUID);
            }
            else
            {
                LVisPage = pageUID;
            }
        }
        public void showLVisPageWithDP(UInt32 dpId)
        {
            if (IsBrowserInitialized)
            {
                // Posts showDP:<id>; when the browser is not ready the request is dropped, not
                // deferred.
                postMsgJS("showDP", "" + dpId);
            }
        }
        public void showLVisPageWithDP(string opcPath, string hostUrl)
        {
            if (IsBrowserInitialized)
            {
                // Path and host are joined by a tab in one argument, giving showDP:<path>\t<host>;
                // postMsgJS does not escape the tab.
                postMsgJS("showDP", opcPath  + "\t" + hostUrl);
            }
        }


        private String lwebHtmlDlg;
        public String LWebHtmlDlg
        {
            get { return lwebHtmlDlg; }
            set
            {
                PropertyChanged.ChangeAndNotify(ref lwebHtmlDlg, value, () => LWebHtmlDlg);
            }
        }
        private Uri extPageURL;
        public Uri ExtPageURL
        {
            get { return extPageURL; }
            set
            {
                PropertyChanged.ChangeAndNotify(ref extPageURL, value, () => ExtPageURL);
            }
        }

        internal static String projectArgsFromUrl(string url)
        {
            int i = url.IndexOf('?');
            if (i > 1)
            {
                url = url.Substring(i + 1);
                i = url.IndexOf('#');
                // Without a '#', the whole rest of the URL after '?' is returned.
                if (i > 0)
                {
                    url = url.Substring(0, i);
                }
            }
            else { url = null; }
            return url;
        }

        private String lwebCmd;
        public String LWebCmd
        {
            get { return lwebCmd; }
            set
            {
                PropertyChanged.ChangeAndNotify(ref lwebCmd, value, () => LWebCmd);
            }
        }

        private UInt32 infoDpId;
        public UInt32 InfoDpId
        {
            get { return infoDpId; }
            set
            {
                PropertyChanged.ChangeAndNotify(ref infoDpId, value, () => InfoDpId);
            }
        }
        private String infoDpOpc;
        public String InfoDpOpc
        {
            get { return infoDpOpc; }
            set
            {
                PropertyChanged.ChangeAndNotify(ref infoDpOpc, value, () => InfoDpOpc);
            }
        }

        private Boolean trendFirstPage;
        public Boolean TrendFirstPage
        {
            get { return trendFirstPage; }
            set
            {
                PropertyChanged.ChangeAndNotify(ref trendFirstPage, value, () => TrendFirstPage);
            }
        }
        private Boolean trendLastPage;
        public Boolean TrendLastPage
        {
            get { return trendLastPage; }
            set
            {
                PropertyChanged.ChangeAndNotify(ref trendLastPage, value, () => TrendLastPage);
            }
        }

        private Boolean manualValueUpdates;
        public Boolean ManualValueUpdates
        {
            get { return manualValueUpdates; }
            set
            {
                PropertyChanged.ChangeAndNotify(ref manualValueUpdates, value, () => ManualValueUpdates);
            }
        }

        public Window lwebWin;
        public Boolean projectLoaded = false;
        internal int _triggerMove = 0;
        public int triggerMove
        {
            get { return _triggerMove; }
            set {
                PropertyChanged.ChangeAndNotify(ref _triggerMove, value, () => triggerMove);
            }
        }

        public void SetIsLoading(bool is_loading)
         {
        }


        internal void ExecuteScript(string script)
        {
            // Fire-and-forget: the script is queued and this returns before it runs.
            webView.WebBrowser.ExecuteScriptAsync(script);
        }
        internal object EvaluateScript(string script)
        {
            // Returns the task from EvaluateScriptAsync unawaited and typed as object, so the
            // caller must cast and wait for it to get the value.
            return webView.WebBrowser.EvaluateScriptAsync(script);
        }
        internal void DisplayOutput(string output)
        {
        }

        private int numDevs = 0;
        /// <summary>
        /// Devices keyed by URL; numDevs counts distinct keys, and numOK is recounted from these
        /// entries.
        /// </summary>
        private System.Collections.Hashtable prjDevices = new System.Collections.Hashtable();
        private String devicesStatus;
        private int numOK = 0;

        internal void setDeviceStatus(String name, String url, String type, int status)
        {
            // The Hashtable indexer yields null for an unknown key, which is the sign of a new
            // device.
            var dev = (LWebOpcDevice) prjDevices[url];
            if (dev == null)
            {
                dev = new LWebOpcDevice(name, url, type, status);
                prjDevices[url] = dev;
                numDevs++;
            }
            else
            {
                // A repeated URL updates status and type only, keeping the name from the first
                // report.
                dev.status = status;
                dev.type = type;
            }

            // With exactly one device its own status text is shown; from two devices on, a
            // running/total summary is used.
            if (numDevs == 1)
            {
                numOK = (dev.status == LWebOpcDevice.OPC_STATUS_RUNNING ? 1 : 0);
                DevicesStatus = dev.txtStatus();
            }
            else
            {
                setDevicesStatus();
            }
        }
        public int NumDevs { 
            get { return numDevs; } 
        }
        public String DevicesStatus {
            get { return devicesStatus; }
            set
            {
                PropertyChanged.ChangeAndNotify(ref devicesStatus, value, () => DevicesStatus);
            }
        }
        public int NumOK
        {
            get { return numOK; }
        }
        public void setDevicesStatus()
        { 
            numOK = 0;
            // Example: three devices with two in OPC_STATUS_RUNNING gives numOK 2, formatted with
            // _01DevicesRunning as {0}=2 and {1}=3; none running uses _0DevicesNotRunning with the
            // total.
            foreach (DictionaryEntry d in prjDevices)
            {
                var dev = (LWebOpcDevice)d.Value;
                if (dev.status == LWebOpcDevice.OPC_STATUS_RUNNING)
                {
                    numOK++;
                }                
            }
            if (numOK == 0)
            {
                DevicesStatus = String.Format(Properties.Resources._0DevicesNotRunning, numDevs);
            }
            else
            {
                DevicesStatus = String.Format(Properties.Resources._01DevicesRunning, numOK, numDevs);
            }

        }

        public event EventHandler<LogMsgEventArgs> LogMsgEvent;
        public void addLogMsg(String msg, String srcID, String level)
        {
            var ev = new LogMsgEventArgs(msg, srcID, level);
            OnLogMsgEvent(ev);
        }
        protected virtual void OnLogMsgEvent (LogMsgEventArgs e)
        {
            // The delegate is copied to a local first, so a handler removed on another thread
            // between the check and the call does not cause a null call.
            EventHandler<LogMsgEventArgs> handler = LogMsgEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public void execLWebCmd(int cmd)
        {
            // Ids without a case, such as CMD_LWeb_About, leave pMsg null, so postMsgJS returns
            // and nothing is sent.
            String pMsg = null;
            switch (cmd)
            {
                case CMD_LWeb_Reload:
                    pMsg = "reload";
                    break;
                case CMD_LWeb_Default:
                    // Goes to page 0 in the same cmd:arg form that showLVisPage produces.
                    pMsg = "goto:0";
                    break;
                case CMD_LWeb_Settings_Project :
                    pMsg = "prjcfg";
                    break;
                case CMD_LWeb_Settings_Global :
                    pMsg = "settings";
                    break;
                case CMD_LWeb_Connections :
                    pMsg = "prjdevs";
                    break;
                case CMD_LWeb_Show_Log :
                    pMsg = "showlog";
                    break;
                case CMD_LWeb_Refresh_Values :
                    pMsg = "update";
                    break;
                case CMD_LWeb_EditConnection :
                    pMsg = "editcon";
                    break;
                case CMD_LWeb_OpcStop:
                    pMsg = "opcStop";
                    break;
                case CMD_LWeb_OpcSubscribe:
                    pMsg = "subscribe";
                    break;
                case CMD_LWeb_OpcUnsubscribe:
                    pMsg = "unsubscribe";
                    break;
                default:
                    break;
            }
            postMsgJS(pMsg);
        }

        public enum TrendCtrlCmd
        {
            /// <summary>
            /// Values run from 1 for AutoUpdate up to 20 for AutoScaleY in declaration order.
            /// </summary>
            AutoUpdate = 1,
            ShowGrid,
            ShowButtons,
            ShowButtonsX,
            ShowButtonsY,
            ShowDP,
            GoPageFirst,
            GoPageLast,
            GoPageNext,
            GoPagePrev,
            GoDate,
            ZoomIn,
            ZoomOut,
            SetView,
            LastHour,
            LastDay,
            LastWeek,
            LastMonth,
            LastYear,
            AutoScaleY
        }

        /// <summary>
        /// Every message is sent as "trend:&lt;pMsg&gt;". param and a2 are unboxed to the type each
        /// case expects, so a wrong type throws InvalidCastException, and a null where a bool, int,
        /// DateTime or UInt32 is required throws as well.
        /// </summary>
        public void trendCtrlExec(TrendCtrlCmd cmd, Object param = null, Object a2 = null)
        {
            var id = "trend";
            String pMsg = null;
            switch (cmd)
            {
                case TrendCtrlCmd.AutoUpdate:
                    bool enable = (bool) param;
                    pMsg = "autoupdate." + (enable ? "on" : "off");
                    break;

                case TrendCtrlCmd.ShowGrid:
                    bool show = (bool)param;
                    pMsg = "grid." + (show ? "show" : "hide");
                    break;

                case TrendCtrlCmd.ShowButtons:
                    // Here param is the axis name and a2 the show flag, the order that the
                    // ShowButtonsX and ShowButtonsY cases pass them in.
                    bool show2 = (bool)a2;
                    pMsg = String.Format("buttons.{0}.{1}", (String) param, (show2 ? "show" : "hide"));
                    break;

                case TrendCtrlCmd.ShowButtonsX:
                    // Re-enters with "X" as param and the original bool moved to a2, and returns
                    // so that no second message is posted.
                    trendCtrlExec(TrendCtrlCmd.ShowButtons, "X", param);
                    return;

                case TrendCtrlCmd.ShowButtonsY:
                    trendCtrlExec(TrendCtrlCmd.ShowButtons, "Y", param);
                    return;

                case TrendCtrlCmd.AutoScaleY:
                    // Example: axis "y" with both limits automatic gives autoscale.y.3, because
                    // trendAutoScaleY builds the mode as 1 for the minimum plus 2 for the maximum.
                    pMsg = String.Format("autoscale.{0}.{1}", (String) param, (int) a2);
                    break;

                case TrendCtrlCmd.ShowDP:
                    // A missing show flag means show, so dp.show.42 is sent for id 42 when a2 is
                    // null.
                    pMsg = String.Format("dp.{0}.{1}", (a2==null || (bool)a2) ? "show" : "hide", (UInt32) param);
                    break;

                case TrendCtrlCmd.GoPageFirst:
                    pMsg = "page.first";
                    break;

                case TrendCtrlCmd.GoPageLast:
                    pMsg = "page.last";
                    break;

                case TrendCtrlCmd.GoPageNext:
                    pMsg = "page.forward";
                    break;

                case TrendCtrlCmd.GoPagePrev:
                    pMsg = "page.backward";
                    break;

                case TrendCtrlCmd.GoDate:
                    DateTime dt = (DateTime)param;
                    // Local times are moved to UTC first; Unspecified times are treated as already
                    // UTC. Example: 1970-01-01 00:00:01 UTC gives godate.1000.
                    if (dt.Kind == DateTimeKind.Local) { dt = dt.ToUniversalTime(); }
                    pMsg = "godate." + dt.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                    break;

                case TrendCtrlCmd.ZoomIn:
                    pMsg = "zoom.in";
                    break;

                case TrendCtrlCmd.ZoomOut:
                    pMsg = "zoom.out";
                    break;

                case TrendCtrlCmd.SetView:
                    // Duration is in seconds, and a null param or a2 falls back to 600 and 0,
                    // giving view.600.0.
                    pMsg = String.Format("view.{0}.{1}", ((param==null) ? 600 : (int)param), ((a2 == null) ? 0 : (int)a2));
                    break;

                case TrendCtrlCmd.LastHour:
                    trendCtrlExec(TrendCtrlCmd.SetView, 3600, null);
                    return;

                case TrendCtrlCmd.LastDay:
                    trendCtrlExec(TrendCtrlCmd.SetView, 3600*24, null);
                    return;

                case TrendCtrlCmd.LastWeek:
                    trendCtrlExec(TrendCtrlCmd.SetView, 3600*24*7, null);
                    return;

                case TrendCtrlCmd.LastMonth:
                    // A month is fixed at 30 days (2592000 seconds) and a year at 365 days
                    // (31536000), and both fit in an int.
                    trendCtrlExec(TrendCtrlCmd.SetView, 3600*24*30, null);
                    return;

                case TrendCtrlCmd.LastYear:
                    trendCtrlExec(TrendCtrlCmd.SetView, 3600 * 24 * 365, null);
                    return;

            default:
                // Unknown values are logged at "warn" with source "view" and no message is posted.
                addLogMsg("invalid trend command " + cmd, "view", "warn");
                    return;
            }

            postMsgJS(id, pMsg);
        }

        public void trendCtrlGoDate(DateTime dt)
        {
            trendCtrlExec(TrendCtrlCmd.GoDate, dt);
        }

        public void trendCtrlAutoUpdate(bool enable)
        {
            trendCtrlExec(TrendCtrlCmd.AutoUpdate, enable);
        }

        public void trendCtrlShowGrid(bool show)
        {
            trendCtrlExec(TrendCtrlCmd.ShowGrid, show);
        }

        public void trendCtrlShowButtonsX(bool show)
        {
            trendCtrlExec(TrendCtrlCmd.ShowButtonsX, show);
        }

        public void trendCtrlShowButtonsY(bool show)
        {
            trendCtrlExec(TrendCtrlCmd.ShowButtonsY, show);
        }

        public void trendAutoScaleY(string axis = "y", bool minAuto = false, bool maxAuto = false)
        {
            // Example: minAuto false and maxAuto true gives mode 2.
            int autoMode = minAuto ? 1 : 0;
            if (maxAuto) { autoMode += 2; }
            trendCtrlExec(TrendCtrlCmd.AutoScaleY, string.IsNullOrEmpty(axis) ? "y" : axis, autoMode);
        }
        public void trendCtrlShowDP(uint dpId, bool show)
        {
            trendCtrlExec(TrendCtrlCmd.ShowDP, dpId, show);
        }
        public void trendCtrlSetView(int duration = 600, int offset = 0)
        {
            trendCtrlExec(TrendCtrlCmd.SetView, duration, offset);
        }

        public void postMsgJS(String cmd, String arg = null)
        {
            // A null or empty command sends nothing, which is how unmapped ids in execLWebCmd are
            // dropped.
            if (String.IsNullOrEmpty(cmd))
            {
                return;
            }
            if (!String.IsNullOrEmpty(arg))
            {
                cmd = cmd + ":" + arg;
            }
            // Backslashes are doubled before quotes and line breaks are escaped, so the
            // backslashes added next are not doubled again. The result must stay valid inside the
            // single-quoted JavaScript literal. Example: cmd "a'b" becomes
            // window.postMessage('a\'b', '*').
            cmd = cmd.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
            ExecuteScript("window.postMessage('" + cmd + "', '*')");
        }

        public void setScale()
        {
            if (ProjectSettings != null)
            {
                // Sends scale:fit unless kiosk mode is on without fit-to-screen. In that case the
                // factor is formatted with the invariant culture, so 1.25 is sent as "1.25" rather
                // than "1,25" on a German system.
                String scale = "fit";
                if (ProjectSettings.KioskMode && !ProjectSettings.FitScreen)
                {
                    scale = ProjectSettings.getScaleFactor().ToString(CultureInfo.InvariantCulture.NumberFormat);
                }

                postMsgJS("scale", scale);
            }
        }

        public void setViewMode()
        {
            if (ProjectSettings != null)
            {
                // Sends view:<mode> using the mode string taken from the current settings; with no
                // settings nothing is sent.
                postMsgJS("view", ProjectSettings.getViewMode());
            }

        }
    }
}
