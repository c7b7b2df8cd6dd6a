/*
 * Starts the program and chooses, from the command-line arguments, between a one-off action and
 * opening a project window. The constructor registers a window message, sets view options,
 * rewrites a cmd launcher file and initializes settings. It then moves the current directory to
 * the user profile before handling arguments. A single switch argument runs its action, and the
 * app shuts down without a window. Otherwise an optional leading log-file pair is removed, and the
 * rest is parsed into project settings for a new window. Stored projects are relaunched as
 * separate processes of the same executable.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using System.Windows;
using Evvebex.LWeb.LWeb802;
using Evvebex.LWeb.LWeb802.Content;
using Evvebex.LWeb.Shared.Appl;

namespace Evvebex.LWeb.LWeb803
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set only by processArgs when arguments are present. With no arguments it stays null and
        /// is passed to LWebWindow as null.
        /// </summary>
        private LWebProjectSettings projectSettings;

        private App()
        {
            LWebWindow.WM_LWEB803 = Win32API.RegisterWindowMessage("LWEB803");
            LWebWindow.wmRequestUpdateRunning();

            LWebView.AppName = "LWEB-803";
            LWebView.SaveToRegistry = true;
            
            // forceCreate is true, so the cmd file is rewritten on every start to point at the
            // current executable path.
            LWebProjectSettings.cmdRunFile = ensureLWebCmdFile(true);
            LWebSettings.Init();

            LWebSettings.setLocale(null);
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Relative paths used after this point resolve against the user profile rather than
            // the launch directory.
            Directory.SetCurrentDirectory(profile);
            // False means a switch action already ran, so Shutdown(0) ends the app without showing
            // a window.
            if (processArgs())
            {
                LWebWindow window = new LWebWindow(projectSettings, null);
                window.Show();
            }
            else
                Shutdown(0);
        }

        private bool processArgs()
        {
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1)
            {
                // Skip(1) drops the executable path that GetCommandLineArgs returns first.
                string[] argsloc = args.Skip(1).ToArray();
                if (argsloc.Length == 1)
                {
                    // Only an exact single argument matches a switch. Any other single argument
                    // falls through to project parsing.
                    switch (argsloc[0])
                    {
                        case "-s":
                            LWebWindow.wmSuspend();
                            return false;
                        case "-r":
                            runSuspendedProjects();
                            return false;
                        case "-a":
                            autostartProjects();
                            return false;
                        case "-v":
                            AboutLWeb ab = new AboutLWeb();
                            ab.ShowDialog();
                            return false;
                    }
                }
                // extract LWeb log file parameter, always in the form -l x
                if (argsloc.Length > 1 && argsloc[0].StartsWith("-l", StringComparison.InvariantCultureIgnoreCase))
                {
                    LWebWindow.logFile = argsloc[1];
                    argsloc = argsloc.Skip(2).ToArray();
                }

                projectSettings = LWebProjectSettings.parse(argsloc);
                
                // there is nothing more to do in project mode
                return true;
            }
            // Reached with no arguments: projectSettings stays null, yet the window still opens.
            return true;
        }


        internal int autostartProjects()
        {
            string[] slist = LWebProjectSettings.getAutostartProjects();
            execProjects(slist);
            return slist.Length;
        }

        internal int runSuspendedProjects()
        {
            string[] slist = LWebProjectSettings.getSuspendedProjects();
            execProjects(slist);
            return slist.Length;
        }

        /// <summary>
        /// Each entry is the full argument string for a new process of this executable, with a
        /// pause between launches. Three entries at the default 500 ms give two pauses, about one
        /// second in total. A failed start is written to the console, and the loop continues.
        /// </summary>
        private static void execProjects(string[] slist, int delay=500)
        {
            string file = Presenter.getExeFile();

            for (int i = 0; i < slist.Length; i++)
            {
                if (i > 0)
                    System.Threading.Thread.Sleep(delay);

                try
                {
                    Process.Start(file, slist[i]);
                }
                catch (Exception xcp)
                {
                    Console.WriteLine(xcp.Message);
                }
            }

        }

        internal static string ensureLWebCmdFile(bool forceCreate=false)
        {
            string appdir = Presenter.getAppDataDir();
            string filename = Path.Combine(appdir, "lweb803.cmd");

            if (!File.Exists(filename) || forceCreate)
            {
                string file = Presenter.getExeFile();

                // %* forwards every argument of the cmd file to the executable. IF EXIST makes the
                // script do nothing if the executable is gone.
                string cmdFile = string.Format(
                    "IF EXIST \"{0}\" START \"\" \"{0}\" %*\n", file);
                Mutex mutex = null;
                bool owned = false;
                try
                {
                    mutex = new Mutex(false, "lweb803cmdFile");
                    // Waits up to 100 ms. If another holder keeps the mutex, the file is not
                    // written this time, but its path is still returned.
                    owned = mutex.WaitOne(100);
                    if (owned)
                        File.WriteAllText(filename, cmdFile);
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Releases only when acquired, since ReleaseMutex throws for a thread that
                    // does not own the mutex.
                    if (mutex != null && owned)
                        mutex.ReleaseMutex();
                }
            }
            return filename;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            LWebView.shutdown();
            base.OnExit(e);
        }

        /// <summary>
        /// Kills the process without calling the base handler, so OnExit and LWebView.shutdown do
        /// not run at session end.
        /// </summary>
        protected override void OnSessionEnding(
            SessionEndingCancelEventArgs e)
        {
            // kill the current process
            Process.GetCurrentProcess().Kill();
        }
    }
}
