/*
 * Walks from a HID interface's device node up two levels in the device tree. It reads the
 * grandparent's friendly name, Bluetooth address and AEP ID into a BluetoothElement, and a failed
 * lookup at any level returns the element with its defaults.
 */
using ConfigurationManager;
namespace DeviceDetection
{
    internal class BluetoothElement
    {
        public string Name { get; internal set; } = "";
        public ulong Address { get; internal set; }
        public string? AepId { get; internal set; }
    }

    internal static class BluetoothLE
    {
        public static BluetoothElement GetBluetoothLEDevice(string instancePath)
        {
            // Returned as-is on any failed lookup, leaving Name empty, Address zero and AepId
            // null.
            var rv = new BluetoothElement();
            // --> HidDevice
            (var hidResult, var hidDevInst) = CmWrapper.LocateDevNode(instancePath);
            if (!hidResult)
            {
                return rv;
            }

            (var parentResult, var parentInst) = CmWrapper.GetParentDevNode(hidDevInst);
            if (!parentResult)
            {
                return rv;
            }

            (var grandResult, var grandInst) = CmWrapper.GetParentDevNode(parentInst);
            if (!grandResult)
            {
                return rv;
            }

            rv.Name = CmWrapper.GetDevNodeProperty(grandInst, GuidTable.DEVPKEY_Device_FriendlyName);

            var strAddress = CmWrapper.GetDevNodeProperty(grandInst, GuidTable.PKEY_DeviceInterface_Bluetooth_DeviceAddress);
            // The address text is parsed as hexadecimal, so "0A1B" gives 2587; non-hex text makes
            // Convert throw.
            rv.Address = Convert.ToUInt64(strAddress, 16);

            rv.AepId = CmWrapper.GetDevNodeProperty(grandInst, GuidTable.PKEY_Devices_Aep_AepId);

            return rv;
        }
    }
}
