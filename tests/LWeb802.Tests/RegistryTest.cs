using System;
using System.Collections.Generic;
using Evvebex.LWeb.LWeb802;
using Microsoft.Win32;
using Xunit;

// the tests share one registry and the settings' static state
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LWeb802.Tests
{
    // Without LWebSettings.Init() (it needs WPF) the settings live in volatile keys right under
    // HKEY_CURRENT_USER; each test deletes the keys it made.
    public abstract class RegistryTest : IDisposable
    {
        private readonly List<string> keys = new List<string>();

        protected LWebProjectSettings track(LWebProjectSettings ps)
        {
            keys.Add(ps.ProjectID);
            return ps;
        }

        protected LWebProjectSettings saved(string project)
        {
            var ps = new LWebProjectSettings(project, "plc.test:8080");
            ps.save();
            return track(ps);
        }

        protected void dropKey(string name)
        {
            keys.Add(name);
        }

        public void Dispose()
        {
            LWebProjectSettings.cmdRunFile = null;
            foreach (string k in keys)
                if (k != null)
                    Registry.CurrentUser.DeleteSubKeyTree(k, false);
        }
    }
}
