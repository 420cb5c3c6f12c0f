/*
 * Describes one device paired with a Plus series dongle: its MAC address as text, its USB IDs, its
 * name and whether it is connected.
 */
using System;
using static PlusSeriesHardwareService.NativeApiFunction;

namespace DeviceControl.HW
{
    public class ER10_PortConnectState
    {
        public string macAddress;
        public ushort vid;
        public ushort pid;
        public string name;
        public bool isConnected;

        public ER10_PortConnectState(TelinkPairedDeviceInfo pairedDeviceInfo, string deviceName, bool isConnected)
        {
            // BitConverter.ToString gives hyphen-separated hex pairs, so for example bytes 0x0A
            // and 0x1B become "0A-1B".
            macAddress = BitConverter.ToString(pairedDeviceInfo.mac_address);
            vid = pairedDeviceInfo.vid;
            pid = pairedDeviceInfo.pid;
            name = deviceName;
            this.isConnected = isConnected;
        }
    }
}
