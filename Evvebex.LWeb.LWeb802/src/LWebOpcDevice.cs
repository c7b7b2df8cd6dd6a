/*
 * Holds one device's name, URL, type and numeric status, and turns the status into a text from the
 * project resources. Status 0 reads as running, and 1 to 5 map to error, offline, locked, unknown
 * and terminate in that order. Any other value, including the constructor's default of -1, gives
 * the undefined text.
 */
using System;
using System.Linq;

namespace Evvebex.LWeb.LWeb802
{
    class LWebOpcDevice
    {
        // from iGateway OPCD
        public const int OPC_STATUS_RUNNING = 0;

        public String name;
        public String url;
        public String type;
        public int status;

        internal LWebOpcDevice(String name, String url, String type=null, int status=-1)
        {
            this.name = name;
            this.url = url;
            this.type = type;
            this.status = status;
        }

        public string txtStatus()
        {
            string rv;
            switch (status)
            {
                case OPC_STATUS_RUNNING: rv = Evvebex.LWeb.LWeb802.Properties.Resources.Running; break;
                case 1: rv = Evvebex.LWeb.LWeb802.Properties.Resources.Error; break;
                case 2: rv = Evvebex.LWeb.LWeb802.Properties.Resources.Offline; break;
                case 3: rv = Evvebex.LWeb.LWeb802.Properties.Resources.Locked; break;
                case 4: rv = Evvebex.LWeb.LWeb802.Properties.Resources.Unknown; break;
                case 5: rv = Evvebex.LWeb.LWeb802.Properties.Resources.Terminate; break;
                default: rv = Evvebex.LWeb.LWeb802.Properties.Resources.Undefined; break;
            }
            return rv;
        }
    }
}
