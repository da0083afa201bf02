/*
 * A device with number, name and IP address; only agent lookups fill IpAddress, list reads leave
 * it null.
 */
using System;

namespace Gallerel.Dex.DexAudit.ServiceLibrary
{
    public class CoreDevice
    {
        public Int32 DeviceNumber { get; set; }
        public String DeviceName { get; set; }
        public String IpAddress { get; set; }
    }
}
