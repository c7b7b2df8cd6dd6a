/*
 * Exercises LWebProjectSettings against the real registry through RegistryTest. The tests save
 * projects from command-line arguments and load them back by ProjectID, parse local file arguments
 * and lwebs URLs, and cover autostart, suspended listing, deletion, scale factor and window
 * position. ProjectID serves as the subkey path under HKEY_CURRENT_USER, so tests also write
 * values there directly to simulate older or aged data. Every saved entry is tracked so the base
 * class deletes its key afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Evvebex.LWeb.LWeb802;
using Microsoft.Win32;
using Xunit;

namespace LWeb802.Tests
{
    public class ProjectSettingsTests : RegistryTest
    {
        /// <summary>
        /// The same array is parsed twice, showing that parsing finds the stored entry again rather
        /// than creating a new one.
        /// </summary>
        static readonly string[] args = {
            "project=Plant", "address=plc.test", "port=8080", "https=1",
            "username=op", "password=secret", "savePwd=1", "connection=Boiler room", "lockPos=1", "dpContextMenu=true" };

        [Fact]
        public void commandLineProjectIsSavedAndLoadedBack()
        {
            var ps = LWebProjectSettings.parse(args);
            // track registers the key so Dispose deletes it even when an assertion below fails.
            ps.save();
            track(ps);

            // A single argument equal to a ProjectID loads that stored entry.
            var loaded = LWebProjectSettings.parse(new[] { ps.ProjectID });
            Assert.Equal(ps.SettingsIdx, loaded.SettingsIdx);
            // Address and port are joined into location, giving "plc.test:8080".
            Assert.Equal("plc.test:8080", loaded.location);
            Assert.True(loaded.https);
            Assert.Equal("Plant", loaded.project);
            Assert.Equal("Boiler room", loaded.Title);
            // getAuth gives three strings: user name, password and a flag as text.
            Assert.Equal(new[] { "op", "secret", "True" }, loaded.getAuth());
            Assert.True(loaded.LockPosition);
            Assert.True(loaded.DpContextMenu);

            // the password is stored encrypted; one stored base64-encoded only still loads
            using (var k = Registry.CurrentUser.OpenSubKey(ps.ProjectID, true))
            {
                // Decoding the stored value as base64 and UTF-8 must not reveal the password.
                Assert.DoesNotContain("secret", Encoding.UTF8.GetString(Convert.FromBase64String((string)k.GetValue("auth"))));
                // Writes the old form, user and password joined by a colon and only
                // base64-encoded, to check it still loads.
                k.SetValue("auth", Convert.ToBase64String(Encoding.UTF8.GetBytes("op:old")));
            }
            Assert.Equal(new[] { "op", "old", "True" }, new LWebProjectSettings(ps.SettingsIdx).getAuth());

            // the same arguments find the stored entry again
            Assert.Equal(ps.SettingsIdx, LWebProjectSettings.parse(args).SettingsIdx);
        }

        [Fact]
        public void fileArgumentGivesLocalProjectAndNoProjectGivesNull()
        {
            string file = Path.GetTempFileName();
            try
            {
                var ps = LWebProjectSettings.parse(new[] { file });
                // A file path gives a local project whose project is the full path, with no
                // location and no credentials.
                Assert.True(ps.isLocalFile());
                Assert.Equal(Path.GetFullPath(file), ps.project);
                Assert.Null(ps.location);
                Assert.Null(ps.getAuth());
            }
            finally
            {
                File.Delete(file);
            }
            // Address and port without a project give null.
            Assert.Null(LWebProjectSettings.parse(new[] { "address=plc.test", "port=80" }));
        }

        [Fact]
        public void lwebUrlGivesLWeb900Project()
        {
            // lwebs gives https, the host is lowercased, and the title is the location, " - " and
            // the path after its first two segments.
            var ps = new LWebProjectSettings(new Uri("lwebs://user:pw@Host:8443/PRJ/MF/a/GraphicalView/3"));
            Assert.True(ps.https);
            Assert.Equal(8443, ps.port);
            Assert.Equal("host:8443", ps.location);
            Assert.Null(ps.project);
            Assert.Equal("host:8443 - a/GraphicalView/3", ps.Title);
            Assert.Equal(new[] { "user", "pw", "True" }, ps.getAuth());

            // no port: the https default; a user name alone
            ps = new LWebProjectSettings(new Uri("lwebs://op@host/PRJ/MF/a/RAWID/1"));
            // Without a port, lwebs gives 443, and a missing password becomes an empty string.
            Assert.Equal(443, ps.port);
            Assert.Equal(new[] { "op", "", "True" }, ps.getAuth());
        }

        [Fact]
        public void autostartNeedsRunFileAndSkipsRunningProjects()
        {
            var ps = saved("auto");
            ps.AutoStart = true;
            // Without cmdRunFile the flag cannot be turned on.
            Assert.False(ps.AutoStart);

            // Once a run file name is set the flag sticks; RegistryTest.Dispose resets cmdRunFile
            // to null.
            LWebProjectSettings.cmdRunFile = "lweb803.cmd";
            ps.AutoStart = true;
            // App starts each entry as the new process's argument
            string entry = LWebProjectSettings.getAutostartProjects().Single(p => p.Equals(ps.ProjectID, StringComparison.OrdinalIgnoreCase));
            Assert.Equal(ps.SettingsIdx, LWebProjectSettings.parse(new[] { entry }).SettingsIdx);

            ps.Running = true;
            // A project marked Running is left out of the autostart list.
            Assert.DoesNotContain(ps.ProjectID, LWebProjectSettings.getAutostartProjects(), StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public void suspendedProjectsAreListedUntilTheyRunAgain()
        {
            var susp = saved("suspended");
            // A saved project that never ran and was never marked is not suspended.
            Assert.DoesNotContain(susp.ProjectID, LWebProjectSettings.getSuspendedProjects(), StringComparer.OrdinalIgnoreCase);
            susp.markSuspended();
            Assert.Contains(susp.ProjectID, LWebProjectSettings.getSuspendedProjects(), StringComparer.OrdinalIgnoreCase);
            susp.Running = true;
            Assert.DoesNotContain(susp.ProjectID, LWebProjectSettings.getSuspendedProjects(), StringComparer.OrdinalIgnoreCase);

            // without the mark: one that stopped a minute ago, not one that stopped long ago
            var recent = saved("recent");
            // One that stopped 60 seconds ago is listed, one that stopped 3600 seconds ago is not;
            // the exact cutoff lies between and is not tested.
            setRunTS(recent, 60);
            Assert.Contains(recent.ProjectID, LWebProjectSettings.getSuspendedProjects(), StringComparer.OrdinalIgnoreCase);
            setRunTS(recent, 3600);
            Assert.DoesNotContain(recent.ProjectID, LWebProjectSettings.getSuspendedProjects(), StringComparer.OrdinalIgnoreCase);
        }

        static void setRunTS(LWebProjectSettings ps, long secondsAgo)
        {
            // tsRunning holds Unix seconds as text; with now at 1000000 and 60 seconds ago it
            // becomes "999940".
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            using (var k = Registry.CurrentUser.OpenSubKey(ps.ProjectID, true))
                k.SetValue("tsRunning", (now - secondsAgo).ToString());
        }

        [Fact]
        public void delRemovesProjectFromList()
        {
            var ps = saved("gone");
            string idx = ps.SettingsIdx.ToString();
            // getSettingsIdxList returns the saved indices separated by commas.
            Assert.Contains(idx, LWebProjectSettings.getSettingsIdxList().Split(','));
            ps.del();
            // The list can be null once no entry is left, hence the empty fallback.
            Assert.DoesNotContain(idx, (LWebProjectSettings.getSettingsIdxList() ?? "").Split(','));
        }

        [Fact]
        public void scaleFactorAndWindowPosRoundTrip()
        {
            var ps = saved("scaled");
            // Values never set give 1.0 and null.
            Assert.Equal(1.0, ps.getScaleFactor());
            Assert.Null(ps.getWindowPos());

            ps.setScaleFactor(1.5);
            // Fractional and negative coordinates survive the round trip.
            ps.setWindowPos(10.5, -20);
            var loaded = new LWebProjectSettings(ps.SettingsIdx);
            Assert.Equal(1.5, loaded.getScaleFactor());
            Assert.Equal(new[] { 10.5, -20.0 }, loaded.getWindowPos());
        }
    }
}
