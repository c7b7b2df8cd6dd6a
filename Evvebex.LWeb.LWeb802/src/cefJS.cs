/*
 * Holds the methods that the page in the embedded browser calls to drive the LWebView it was
 * constructed with. It loads, saves and deletes project settings, caches and unpacks project
 * files, and passes navigation, dialog, log, device and trend information on to the view. Project
 * XML is unpacked into the project cache directory. Above 50,000,000 bytes it is split into a
 * project.xml plus one file per large section, so the parts can be loaded separately. Settings
 * come either from the view's current ProjectSettings or from new settings built for an index.
 * Once a project reports itself loaded, a timer marks it running every three seconds until the
 * view has no project.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Policy;
using System.Text.RegularExpressions;
using System.Timers;
using Evvebex.LWeb.Shared.Appl;

namespace Evvebex.LWeb.LWeb802
{
    class cefJS
    {
        LWebView lwebView;
        System.Timers.Timer keepRunning;

        /// <summary>
        /// With maxHours 1 and tmpFiles set, only .tmp files, and cache folders not named Settings
        /// plus digits, last accessed over an hour ago are removed.
        /// </summary>
        internal cefJS(LWebView v)
        {
            lwebView = v;
            // clean-up temp files left over (not deleted correctly in previous session)
            delOldFiles(1, Presenter.getPrjCacheDir(),true);
        }

        // adjust size of CEF-page for each tab 
        public void setPageSize(Int32 w, Int32 h)
        {
            lwebView.PageSize = new System.Windows.Size(w,h);
        }

        // switch to the project settings with the given ID
        public bool loadProject(string id)
        {
            LWebProjectSettings ps = getPrjCfg(id);
            // A restart happens only when settings were found and differ from the view's by
            // Equals; an empty ID gives null and so no restart.
            bool restart = (ps != null && !ps.Equals(lwebView.ProjectSettings));
            if (restart)
            {
                lwebView.ProjectSettings = null;
                lwebView.ProjectSettings = ps;
            }
            return restart;
        }

        public string projectLoaded(Dictionary<string, object> o)
        {
            Hashtable h = new Hashtable(o);
            LWebProjectSettings ps = lwebView.ProjectSettings;
            // When the view has no settings, or its settings carry a different ID than the page's
            // pId entry, new settings are built from the page data; otherwise the current object
            // is updated in place.
            if (ps == null || ps.ProjectID != (string)h["pId"])
            {
                ps = new LWebProjectSettings(h);
                // do update on file only
                lwebView.updateProjectSettings(ps, true);
            }
            else
            {
                ps.setFromHash(h);
            }
            ps.clearSuspended();
            lwebView.projectLoaded = true;
            ps.Running = true;
            // The timer is created once per instance and reused; later calls only re-enable it.
            if (keepRunning == null)
            {
                keepRunning = new System.Timers.Timer(3000);
                keepRunning.Elapsed += OnKeepRunning;
            }
            // again after it stopped itself while no project was set
            keepRunning.Enabled = true;
            return ps.ProjectID;
        }

        // indicate that project is running since we got some information from the project
        private void OnKeepRunning(Object source, ElapsedEventArgs e)
        {
            // Elapsed fires every 3000 ms on a pool thread; with no settings on the view the timer
            // disables itself, and it stays off until projectLoaded runs again.
            if (lwebView.ProjectSettings != null)
                lwebView.ProjectSettings.Running = true;
            else
                keepRunning.Enabled = false;
        }

        // delete a project settings file by index
        public string delProjectSettings(int projectIdx)
        {
            // Returns null on success or when no settings exist; a running project is refused with
            // a message and nothing is deleted.
            string emsg = null;
            LWebProjectSettings ps = getPrjCfg(projectIdx);
            if (ps != null)
            {
                if (ps.Running)
                    emsg = "Project currently running.";
                else
                {
                    // Detaching from the view first keeps the view from holding the settings
                    // object being deleted.
                    if (ps == lwebView.ProjectSettings)
                        lwebView.ProjectSettings = null;
                    ps.del();
                }
            }
            return emsg;
        }

        // retrieve a single project configuration by its index (-1 = current)
        public string getProjectSettings(Int32 idx = -1, bool incExtendedData = false)
        {
            LWebProjectSettings ps;
            try
            {
                // Any exception while loading is logged as a warning, and the page gets null
                // instead of a settings string.
                ps = getPrjCfg(idx);
            }
            catch (Exception)
            {
                ps = null;
                lwebView.addLogMsg("corrupt project settings Settings" + idx, "cefJS", "warn");
            }
            return ps == null ? null : ps.getSettings(incExtendedData);
        }
        
        // called from browser to retrieve prj ID
        public string getProjectID(Dictionary<string, object> o)
        {
            Hashtable h = new Hashtable(o);
            // Builds throwaway settings from the page data only to read the ID they compute.
            LWebProjectSettings pcfg = new LWebProjectSettings(h);
            return pcfg.ProjectID;
        }

        public string[] getProjectAuth(Int32 idx = -1)
        {
            LWebProjectSettings ps = getPrjCfg(idx);
            return ps == null ? null : ps.getAuth();
        }
        /// <summary>
        /// A negative index returns the view's current settings, which may be null; a non-negative
        /// index reuses them when SettingsIdx matches and otherwise builds settings for that index.
        /// </summary>
        private LWebProjectSettings getPrjCfg(Int32 idx)
        {
            LWebProjectSettings ps = lwebView.ProjectSettings;
            if (idx >= 0)
            {
                if (ps == null || ps.SettingsIdx != idx)
                    ps = new LWebProjectSettings(idx);
            }
            return ps;
        }
        
        private LWebProjectSettings getPrjCfg(string prjID)
        {
            LWebProjectSettings ps = null;
            if (!string.IsNullOrEmpty(prjID))
            {
                ps = lwebView.ProjectSettings;
                if (ps == null || ps.ProjectID != prjID)
                {
                    // Everything after the first eight characters is parsed as the settings index;
                    // a shorter ID or a non-numeric remainder throws.
                    int idx = int.Parse(prjID.Substring(8));
                    ps = new LWebProjectSettings(idx);
                }
            }
            return ps;
        }
        // get list of all indices for settings files (white space separated)
        public string getProjectList()
        {
            return LWebProjectSettings.getSettingsIdxList();
        }

        // save project configuration JSON
        public string setProjectSettings(Dictionary<string, object> o, Int32 idx = -1)
        {
            Hashtable h = new Hashtable(o);
            LWebProjectSettings ps = getPrjCfg(idx);
            // getPrjCfg gives null only for a negative idx with no current project, so new
            // settings are then created under that idx.
            if (ps != null)
            {
                ps.setFromHash(h);
            }
            else
            {
                ps = new LWebProjectSettings(idx, h);
            }
            ps.save();
            return ps.ProjectID;
        }

        // cache project XML
        public bool tryCacheProject(String pId, String lastMod, String data, bool append = false)
        {
            String cfPath = cacheFileName(pId);
            // With append false the cache file is overwritten; with true the data is added, so a
            // project can arrive over several calls.
            StreamWriter fStream = new StreamWriter(cfPath, append);
            fStream.Write(data);
            fStream.Close();
            if (!string.IsNullOrEmpty(lastMod))
            {
                // DateTime.Parse uses the current culture and throws on text it cannot read; both
                // timestamps take lastMod instead of the time of writing.
                DateTime fdt = DateTime.Parse(lastMod);
                File.SetCreationTime(cfPath, fdt);
                File.SetLastWriteTime(cfPath, fdt);
            }
            return true;
        }

        public string getCachedProject(String pId, string part=null)
        {
            String cfPath = cacheFileName(pId, part);
            if (!string.IsNullOrEmpty(cfPath))
            {
                if (File.Exists(cfPath))
                {
                    FileInfo fi = new FileInfo(cfPath);
                    // A whole-project file over 50,000,000 bytes is split, and the path of the
                    // split project.xml is returned instead.
                    if (fi.Length > 50000000 && string.IsNullOrEmpty(part))
                        cfPath = trySplitProjectXml(cfPath);
                }
                else if (string.IsNullOrEmpty(part))
                {
                    // With no single file, it falls back to project.xml in a folder named after
                    // pId, as left by an earlier split, and returns null if that is missing too.
                    cfPath = cacheFileName(pId, "project");
                    if (!File.Exists(cfPath))
                        cfPath = null;
                }
                // Refreshing the last access time keeps delOldFiles from treating a project in use
                // as old.
                if (!string.IsNullOrEmpty(cfPath) && File.Exists(cfPath))
                    File.SetLastAccessTimeUtc(cfPath, DateTime.UtcNow);
            }

            return cfPath;
        }

        // split huge project.xml files
        private string trySplitProjectXml(string fname, string toDir = null)
        {
            // The default target is the file's path without extension, e.g. P1.xml in the cache
            // splits into the folder P1 beside it.
            if (string.IsNullOrEmpty(toDir))
                toDir = Path.ChangeExtension(fname, null);
            if (!Directory.Exists(toDir))
                Directory.CreateDirectory(toDir);
            var dataIn = File.OpenText(fname);
            var dt = File.GetCreationTime(fname);
            string line;
            string prjXmlName = Path.Combine(toDir, "project.xml");
            var prjXml = new StreamWriter(prjXmlName);
            // Only the first of these section tags in a line starts a split.
            var secStart = new Regex(@"<(Sources|Images|Sounds|FontSet|DataPoints)[^>]*>");
            while ((line = dataIn.ReadLine()) != null)
            {
                var sm = secStart.Match(line);
                if (sm != null && sm.Success)
                {
                    // Text before the tag stays in project.xml.
                    if (sm.Index > 0)
                        prjXml.WriteLine(line.Substring(0, sm.Index));
                    string section = sm.Groups[1].ToString();
                    string start = sm.Groups[0].ToString();
                    // A self-closing tag, whose second-to-last character is '/', leaves the line
                    // as it is; otherwise the section goes to its own file, and line becomes a
                    // stub plus whatever followed the end tag.
                    if (start[start.Length - 2] != '/')
                    {
                        line = writeSectionFile(dataIn, toDir, dt, section, line.Substring(sm.Index));
                    }
                }
                prjXml.WriteLine(line);
            }
            dataIn.Close();
            prjXml.Close();
            // Both timestamps take the source's creation time, which readProjectXML and
            // tryCacheProject set to the project's modification time.
            File.SetCreationTime(prjXmlName, dt);
            File.SetLastWriteTime(prjXmlName, dt);
            // only a cached copy goes, never the user's own project file
            if (Path.GetFullPath(fname).StartsWith(Presenter.getPrjCacheDir(), StringComparison.OrdinalIgnoreCase))
                File.Delete(fname);
            return prjXmlName;
        }

        // copy section of XML from one file to another
        private string writeSectionFile(StreamReader dataIn, string toDir, DateTime dt, string section, string s0)
        {
            // Copies lines, starting with s0, into <section>.xml up to the line holding the
            // closing tag, which is cut right after that tag.
            string fname = Path.Combine(toDir, section + ".xml");
            var dataOut = new StreamWriter(fname);
            string sEnd = "</" + section + ">";
            // the first line may hold the end tag too, e.g. an empty section
            bool first = true;
            while (first || (s0 = dataIn.ReadLine()) != null)
            {
                first = false;
                int pos = s0.IndexOf(sEnd);
                if (pos >= 0)
                {
                    pos += sEnd.Length;
                    dataOut.WriteLine(s0.Substring(0, pos));
                    dataOut.Close();
                    s0 = s0.Substring(pos);
                    break;
                }
                else
                    dataOut.WriteLine(s0);
            }
            dataOut.Close();
            File.SetCreationTime(fname, dt);
            File.SetLastWriteTime(fname, dt);
            // The stub keeps the section's place in project.xml, e.g.
            // "<Images>..</Images><Sounds/>" comes back as "<Images extern="1"/><Sounds/>"; if the
            // input ends first, s0 is null and only the stub is returned.
            return "<" + section + " extern=\"1\"/>" + s0;
        }

        // delete cahced project
        public bool delCachedProject(String pId)
        {
            // Removes either the single cached file or, when only a split folder of the same name
            // exists, that folder and everything in it; returns whether either was found.
            String f = cacheFileName(pId);
            bool rv = File.Exists(f);
            if (rv)
                File.Delete(f);
            else
            {
                // e.g. TIXML2
                f = Path.ChangeExtension(f, null);
                rv = Directory.Exists(f);
                if (rv)
                    Directory.Delete(f, true);
            }

            return rv;
        }

        // delete older projects
        public void delOldCachedProjects(double maxHours = 0)
        {
            // With maxHours 0, the default, every entry in the cache directory is a candidate for
            // deletion, Settings folders included.
            delOldFiles(maxHours, Presenter.getPrjCacheDir());
        }

        // delete file / directory if older than maxHrs
        private void delOldFiles(double maxHours, string dir, bool tmpFiles=false)
        {
            // Listing all entries up front means deletions do not run during the directory
            // enumeration.
            var lf = Directory.EnumerateFileSystemEntries(dir).ToList();
            DateTime tsNow = DateTime.UtcNow;
            lf.ForEach(delegate(String fname)
            {
                try
                {
                    bool isDir = Directory.Exists(fname);
                    // Folders count as removable unless named Settings followed by digits, and
                    // files only when they end in .tmp; this filter applies only when tmpFiles is
                    // set.
                    bool isOld = isDir ? !Regex.IsMatch(Path.GetFileName(fname), @"^Settings\d+$") :
                        fname.EndsWith(".tmp", StringComparison.InvariantCultureIgnoreCase);
                    if (tmpFiles && !isOld)
                        return;

                    bool isMatch = maxHours <= 0;
                    if (!isMatch)
                    {
                        // A folder's age is read from its project.xml, e.g. maxHours 1 with a last
                        // access 90 minutes ago gives 1.5 > 1 and the entry is deleted; a missing
                        // project.xml reads as year 1601, so it counts as old.
                        string fQry = isDir ? Path.Combine(fname, "project.xml") : fname;
                        DateTime fTS = File.GetLastAccessTimeUtc(fQry);
                        isMatch = tsNow.Subtract(fTS).TotalHours > maxHours;
                    }
                    if (isMatch)
                    {
                        if (isDir)
                            Directory.Delete(fname, true);
                        else
                            File.Delete(fname);
                    }
                }
                catch (Exception) // eg remote desktop shared
                { 
                    return;
                }

            });
        }

        // helper method to get project cache dir and path
        private String cacheFileName(String pId, string part = null)
        {
            // Whole projects map to <cache>/<pId>.xml and parts to <cache>/<pId>/<part>.xml, e.g.
            // pId P1 with part Images gives <cache>/P1/Images.xml.
            String cPath = Presenter.getPrjCacheDir();
            String rv = null;
            if (string.IsNullOrEmpty(part))
                rv = Path.Combine(cPath, pId + ".xml");
            else
                rv = Path.Combine(cPath, pId, part + ".xml");
            return rv;
        }

        // return last write time (UTC) of the given file as string - null if file doesn't exist
        public string getFileDT(string fname)
        {
            string rv=null;
            if (File.Exists(fname))
                rv = File.GetLastWriteTimeUtc(fname).ToString("yyyy-MM-dd H:mm:ss K");
            return rv;
        }

        public void showLWebPage(string page, string title=null)
        {
            lwebView.LWebPage = page;
            if (!string.IsNullOrEmpty(title))
                lwebView.Title = title;
        }

        public void onShowLVisPage(string page)
        {
            // The first character is skipped and the rest is read as hexadecimal, e.g. "x1A" gives
            // page 26; non-hex text throws.
            lwebView.LVisPage = Convert.ToUInt32(page.Substring(1), 16);
        }

        public void showPageExt(string url)
        {
            Uri uri = new Uri(url);
            LWebProjectSettings ps = lwebView.ProjectSettings;
            // Only local-host URLs are rewritten, and only while a project is set; host and port
            // then come from the project's address, and credentials are added when the project has
            // them.
            if (ps != null && checkLocalHost(uri.Host))
            {
                // check LWeb auth
                UriBuilder uriBldr = new UriBuilder(uri);
                uriBldr.Host = checkLocalHost(ps.address) ? "localhost" : ps.address;
                uriBldr.Port = ps.port;
                // Projects with https switch the URL to the lwebs scheme.
                if (ps.https)
                    uriBldr.Scheme = "lwebs";
                var auth = ps.getAuth();
                if (auth != null)
                {
                    uriBldr.UserName = auth[0];
                    uriBldr.Password = auth[1];
                }
                uri = uriBldr.Uri;
            }
            lwebView.ExtPageURL = uri;
        }
        private static bool checkLocalHost(string host)
        {
            return host.Equals("localhost", StringComparison.InvariantCultureIgnoreCase) || host.Equals("127.0.0.1");
        }

        public void showDlg(string dlgPage, Int32 w = 0, Int32 h = 0)
        {
            lwebView.LWebHtmlDlg = dlgPage;
        }

        public void closeDlg()
        {
            // The window belongs to the UI thread, so it is closed through its Dispatcher, and
            // Invoke waits until the close has run.
            lwebView.lwebWin.Dispatcher.Invoke(new Action(() =>
            {
                lwebView.lwebWin.Close();
            }));
        }

        // Global settings
        public string getGlobalSettings()
        {
            return LWebSettings.getGlobalSettings();
        }

        // Global settings
        public void setGlobalSettings(Dictionary<string, object> o)
        {
            Hashtable h = new Hashtable(o);
            LWebSettings.setGlobalSettings(h);
            // ManualValueUpdates might have changed
            lwebView.ManualValueUpdates = LWebSettings.ManualValueUpdates;
            lwebView.ChosenLanguage = LWebSettings.getLang();
        }

        // Device settings
        public string getDeviceSettings(string urlStr)
        {
            return LWebSettings.getDeviceSettings(urlStr);
        }

        // Device settings
        public void setDeviceSettings(string urlStr, string user, string pass)
        {
            LWebSettings.setDeviceSettings(urlStr, user, pass);
        }

        public void setDeviceStatus(string name, string urlStr, string type = null, int status = -1)
        {
            lwebView.setDeviceStatus(name, urlStr, type, status);
        }

        public void addLogMsg(string msg, string srcID="lweb802", string level="info")
        {
            lwebView.addLogMsg(msg, srcID, level);
        }

        public void triggerCmd(string cmd)
        {
            lwebView.LWebCmd = cmd;
        }

        public void showDPinfo(int dpId, string opcPath, string devUrl)
        {
            lwebView.InfoDpId = (uint)dpId;
            // The OPC path and the device URL travel as one tab-separated string.
            lwebView.InfoDpOpc = opcPath + "\t" + devUrl;
        }

        public void trendInfo(bool onFirstPage, bool onLastPage)
        {
            lwebView.TrendFirstPage = onFirstPage;
            lwebView.TrendLastPage = onLastPage;
        }

        public void mayMoveWindow(bool enable)
        {
            // Each enabling call increments the counter; disabling resets it to zero.
            if (enable)
                ++lwebView.triggerMove;
            else
                lwebView.triggerMove = 0;

        }

        public Int64 getIdleTimeMS()
        {
            Win32API.LASTINPUTINFO LastInput = new Win32API.LASTINPUTINFO();
            // GetLastInputInfo needs cbSize set to the structure's size before the call.
            LastInput.cbSize = (UInt32)System.Runtime.InteropServices.Marshal.SizeOf(LastInput);
            Win32API.GetLastInputInfo(ref LastInput);
            // unsigned, as dwTime: both wrap after 49.7 days
            UInt32 ticks = (UInt32)Environment.TickCount;
            // The unsigned subtraction stays correct across a wrap, e.g. ticks 5 and dwTime
            // 4294967290 give 11.
            return ticks - LastInput.dwTime;
        }

        public string getBrowserVersion()
        {
            return CefSharp.Cef.ChromiumVersion;
        }

        public string browseForProject()
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = ".lweb2";
            dlg.Filter = Evvebex.LWeb.LWeb802.Properties.Resources.LWebProjects+"|*.lweb2;*.lweb;*.xml";
            bool? result = dlg.ShowDialog();
            // Get the selected file name
            string fileName = null;
            // A cancelled dialog gives false, so null is returned.
            if (result == true)
            {
                fileName = dlg.FileName;
            }
            
            return fileName;
        }

        // get URL for a cached project for given cacheKey
        public string getCachedPrjUrl(string cacheKey, string part=null)
        {
            // Returns an empty string rather than null when nothing is cached; otherwise a file
            // URI.
            string fPath = cachedProjectPath(cacheKey, part);
            string rv = "";
            if (!String.IsNullOrEmpty(fPath))
            {
                if (string.IsNullOrEmpty(part))
                {
                    FileInfo fi = new FileInfo(fPath);
                    // A large whole file is split into a folder named after cacheKey in the cache
                    // directory.
                    if (fi.Length > 50000000)
                    {
                        fPath = trySplitProjectXml(fPath, Path.Combine(Presenter.getPrjCacheDir(), cacheKey));
                    }
                }
                Uri uri = new Uri(fPath);
                rv = uri.AbsoluteUri;
            }
            return rv;
        }

        // get path to a cached project file for cacheKey
        // returns null if no project is found for cacheKey
        private string cachedProjectPath(string cacheKey, string part=null)
        {
            String fPath = cacheFileName(cacheKey, part);
            // Recurses once with part "project" to find a split project.xml; a named part has no
            // fallback and gives null.
            if (!File.Exists(fPath))
                fPath = string.IsNullOrEmpty(part) ? cachedProjectPath(cacheKey, "project") : null;
            return fPath;
        }

        // get path to a project file in LWeb (will unzip .lweb files)
        public string readProjectXML(String fName)
        {
            if (!File.Exists(fName))
                throw new FileNotFoundException("Project file not found.", fName);
            
            var ext=Path.GetExtension(fName).ToLowerInvariant();
            var ps = getPrjCfg(-1);
            // Projects with a settings index cache under their ProjectID; other files get a key
            // built from their path.
            var ckey = ps!=null && ps.SettingsIdx>=0 ?  ps.ProjectID : anonCacheKey(fName);
            var tsFile = File.GetLastWriteTime(fName);
            var tf = fName;
            var tDir = Path.Combine(Presenter.getPrjCacheDir(), ckey);
            // An existing split folder for the key wins. If its project.xml is older than the
            // source, the folder is deleted and the method starts over, which then unpacks the
            // source afresh.
            if (Directory.Exists(tDir))
            {
                // directory exists
                tf = Path.Combine(tDir, "project.xml");
                if (File.GetLastWriteTime(tf) < tsFile)
                {
                    delCachedProject(ckey);
                    return readProjectXML(fName);
                }
                fName = tf;
            }
            else
            {
                // A non-XML source is unpacked into the cache: the current project's own file as
                // <ProjectID>.xml, and any other file as a .tmp named from its path, which the
                // constructor's clean-up can remove.
                if (ext != ".xml")
                {
                    if (ps!=null && ps.project==fName)
                        tf = ps.ProjectID + ".xml";
                    else
                    {
                        ps = null;
                        tf = Path.ChangeExtension(anonCacheKey(fName), ".tmp");
                    }

                    tf = Path.Combine(Presenter.getPrjCacheDir(), tf);
                    bool cached = File.Exists(tf);
                    // A cached copy at least as new as the source is reused; an older one is
                    // deleted and rebuilt.
                    if (cached && File.GetLastWriteTime(tf) >= tsFile)
                        fName = tf;
                    else
                    {
                        if (cached)
                            File.Delete(tf);
                        // Only .lweb is read as a zip archive; every other non-XML extension is
                        // read as gzip.
                        if (ext == ".lweb")
                            fName = unzipFile(fName, tf);
                        else
                            fName = gunzipFile(fName, tf);
                        // set creation time to xml time (not zip file time)
                        File.SetCreationTime(fName, tsFile);
                        File.SetLastWriteTime(fName, tsFile);
                    }
                }
                var fi = new FileInfo(fName);
                // Both a plain .xml source and freshly unpacked XML over 50,000,000 bytes are
                // split into the key's folder.
                if (fi.Length > 50000000)
                    fName = trySplitProjectXml(fName, tDir);
            }

            Uri uri = new Uri(fName);
            return uri.AbsoluteUri;
        }

        // make a cacheKey out of file with all none-word chars replaced with '_' 
        private static string anonCacheKey(string fName)
        {
            // Each run of non-word characters becomes one underscore, e.g. C:\p\a.lweb becomes
            // C_p_a_lweb.
            return Regex.Replace(fName, @"\W+", "_");
        }

        // unzip project.xml only
        private static string unzipFile(string fName, string toFile=null)
        {
            int idx = 0;
            using (ZipArchive za = ZipFile.OpenRead(fName))
            {
                // v2 already uses consistent file name
                foreach (ZipArchiveEntry zae in za.Entries)
                {
                    // The first entry is always extracted, and any entry named project.xml in any
                    // case overwrites the same target, so the last such entry wins.
                    if (idx++ == 0 || zae.Name.Equals("project.xml", StringComparison.OrdinalIgnoreCase))
                        zae.ExtractToFile(toFile, true);
                }
            }
            return toFile;
        }

        // unzip project gzipped by iGateway
        private static string gunzipFile(string fName, string toFile=null)
        {
            FileStream inFile = File.OpenRead(fName);
            using (FileStream outFile = File.OpenWrite(toFile))
            using (GZipStream compressionStream = new GZipStream(inFile, CompressionMode.Decompress))
            {
                byte[] buffer = new byte[4096];
                int count = 0;
                // Copies the data in 4096-byte chunks until the decompressor returns a count of
                // zero at the end of the data.
                do
                {
                    count = compressionStream.Read(buffer, 0, buffer.Length);
                    if (count > 0)
                        outFile.Write(buffer, 0, count);
                } while (count > 0);
            }
            inFile.Close();
            return toFile;
        }


    }
}
