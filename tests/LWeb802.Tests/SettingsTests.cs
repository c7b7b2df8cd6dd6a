using System;
using System.Collections;
using System.Linq;
using System.Text;
using Evvebex.LWeb.LWeb802;
using Microsoft.Win32;
using Xunit;

namespace LWeb802.Tests
{
    public class SettingsTests : RegistryTest
    {
        [Fact]
        public void deviceCredentialsIgnoreDefaultPort()
        {
            LWebSettings.setDeviceSettings("http://dev.test:80", "op", "pw");
            // Only the end of the text is checked: the user name and password lines.
            Assert.EndsWith("\nusername=op\npassword=pw", LWebSettings.getDeviceSettings("dev.test"));
            Assert.Null(LWebSettings.getDeviceSettings("dev.test:8080"));

            LWebSettings.setDeviceSettings("dev.test", null, null);
            Assert.Null(LWebSettings.getDeviceSettings("http://dev.test:80"));
        }

        [Fact]
        public void storedDeviceCredentialsAreEncrypted()
        {
            // Writing with savePerm set creates the devices key, so it is queued for deletion.
            dropKey("devices");
            LWebSettings.savePerm = true;
            try
            {
                Assert.Null(LWebSettings.getDeviceSettings("other.test"));
                LWebSettings.setDeviceSettings("dev.test", "op", "pw");
                using (var k = Registry.CurrentUser.OpenSubKey("devices"))
                    Assert.DoesNotContain("\top\tpw", Encoding.UTF8.GetString(Convert.FromBase64String((string)k.GetValue(k.GetValueNames().Single()))));
            }
            finally
            {
                LWebSettings.savePerm = false;
            }
        }

        [Fact]
        public void manualUpdateModeGivesManualValueUpdates()
        {
            dropKey("shared");
            try
            {
                LWebSettings.setGlobalSettings(new Hashtable { { "update_mode", "manual" }, { "lang", "de" } });
                Assert.True(LWebSettings.ManualValueUpdates);
                // Keys come back in a fixed order, and error_tooltips appears as True though it
                // was not passed.
                Assert.Equal("update_mode=manual\nerror_tooltips=True\nlang=de", LWebSettings.getGlobalSettings());
            }
            finally
            {
                // The settings are static, so the defaults are restored for the tests that follow.
                LWebSettings.setGlobalSettings(new Hashtable { { "update_mode", "project" }, { "lang", "" } });
            }
            Assert.False(LWebSettings.ManualValueUpdates);
        }
    }
}
