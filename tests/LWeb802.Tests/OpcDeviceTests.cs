/*
 * Checks that LWebOpcDevice.txtStatus turns the status passed to the constructor into its resource
 * text, and that a device built without a status gives the undefined text.
 */
using Evvebex.LWeb.LWeb802;
using Xunit;

namespace LWeb802.Tests
{
    public class OpcDeviceTests
    {
        [Fact]
        public void statusTextsComeFromResources()
        {
            Assert.Equal("Running", new LWebOpcDevice("plc", "dev.test", null, LWebOpcDevice.OPC_STATUS_RUNNING).txtStatus());
            Assert.Equal("Terminate", new LWebOpcDevice("plc", "dev.test", null, 5).txtStatus());
            Assert.Equal("Undefined", new LWebOpcDevice("plc", "dev.test").txtStatus());
        }
    }
}
