using System.Collections;
using Evvebex.LWeb.LWeb802;
using Xunit;

namespace LWeb802.Tests
{
    public class SettingsTests : RegistryTest
    {
        [Fact]
        public void deviceCredentialsIgnoreDefaultPort()
        {
            LWebSettings.setDeviceSettings("http://dev.test:80", "op", "pw");
            Assert.EndsWith("\nusername=op\npassword=pw", LWebSettings.getDeviceSettings("dev.test"));
            Assert.Null(LWebSettings.getDeviceSettings("dev.test:8080"));

            LWebSettings.setDeviceSettings("dev.test", null, null);
            Assert.Null(LWebSettings.getDeviceSettings("http://dev.test:80"));
        }

        [Fact]
        public void manualUpdateModeGivesManualValueUpdates()
        {
            dropKey("shared");
            try
            {
                LWebSettings.setGlobalSettings(new Hashtable { { "update_mode", "manual" }, { "lang", "de" } });
                Assert.True(LWebSettings.ManualValueUpdates);
                Assert.Equal("update_mode=manual\nerror_tooltips=True\nlang=de", LWebSettings.getGlobalSettings());
            }
            finally
            {
                LWebSettings.setGlobalSettings(new Hashtable { { "update_mode", "project" }, { "lang", "" } });
            }
            Assert.False(LWebSettings.ManualValueUpdates);
        }
    }
}
