using System.Reflection;
using System.Windows;
using CefSharp;

namespace Evvebex.LWeb.LWeb802.Content
{
    /// <summary>
    /// Shows the program's name and version and the browser's version.
    /// </summary>
    public partial class AboutLWeb : Window
    {
        public AboutLWeb()
        {
            InitializeComponent();
            Title = appName.Text = LWebView.AppName;
            version.Text = "Version " + Assembly.GetEntryAssembly().GetName().Version;
            chromium.Text = "Chromium " + Cef.ChromiumVersion;
        }
    }
}
