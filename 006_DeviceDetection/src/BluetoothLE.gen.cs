/*
 * Reads Bluetooth LE details for a HID device by finding its device node from the instance id and
 * climbing two parents. Any failed step returns the partly filled element at once. Callers then
 * get a zero address and a null AepId rather than an error.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Win32.SafeHandles;
using static ConfigurationManager.NativeMethods;
using System.Numerics;
using System.Security.Cryptography;
using CmWrapper = ConfigurationManager.CmWrapper;
using GuidTable = ConfigurationManager.GuidTable;
namespace DeviceDetection
{
    internal static class BluetoothLE
    {
        public static BluetoothElement GetBluetoothLEDevice(string instancePath)
        {
            BluetoothElement result = new BluetoothElement();

            var (isSuccess, key_dev) = CmWrapper.LocateDevNode(instancePath);
            if (!isSuccess)
            {
                return result;
            }

            (isSuccess, var parent_dev) = CmWrapper.GetParentDevNode(key_dev);
            if (!isSuccess)
            {
                return result;
            }

            (isSuccess, var same_dev) = CmWrapper.GetParentDevNode(parent_dev);
            if (!isSuccess)
            {
                return result;
            }

            // properties of same_dev
            result.Name = CmWrapper.GetDevNodeProperty(same_dev, GuidTable.DEVPKEY_Device_FriendlyName);

            var addr = CmWrapper.GetDevNodeProperty(same_dev, GuidTable.PKEY_DeviceInterface_Bluetooth_DeviceAddress);
            // The address property is hexadecimal text, so "A1B2" becomes 41394. This grandparent
            // is the same node whose non-empty address made GetDeviceConnectionType choose
            // BluetoothLE.
            result.Address = Convert.ToUInt64(addr, 16);

            result.AepId = CmWrapper.GetDevNodeProperty(same_dev, GuidTable.PKEY_Devices_Aep_AepId);

            return result;
        }
    }
}
