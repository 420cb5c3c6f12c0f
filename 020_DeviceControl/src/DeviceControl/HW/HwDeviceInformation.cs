/*
 * Holds the information shared by every device: name, USB IDs, revision, serial, firmware version,
 * connection kind, battery level and peripheral type. Each constructor fills it from a different
 * source: defaults, bare IDs, a collected property record, a Pro series information record or a
 * Plus series information record. The Pro series record supplies its own connection method and
 * device type, which ProSeriesHwDefinitionConverter turns into ConnectType and PeripheralType. For
 * the Plus series, the caller supplies the connection kind and PeripheralType stays unknown.
 */
using DeviceControl.SW;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using DeviceControlPropertyCollector;
using ReferenceSource;
using static PlusSeriesHardwareService.NativeApiFunction;
using static StructDefinition;

namespace DeviceControl.HW
{
    /// <summary>
    /// All device have this information.
    /// </summary>
    public class HwDeviceInformation
    {
        public string Name;
        public ushort VendorId;
        public ushort ProductId;
        public ushort Revision;
        public byte[] SerialNumber;
        public Version FwVersion;
        public ConnectType ConnectType;
        public byte BatteryLevel;
        public PeripheralType PeripheralType;

        /// <summary>
        /// Leaves the IDs, revision and battery level at zero, the firmware at 0.0.0 and the
        /// connection at unknown.
        /// </summary>
        public HwDeviceInformation()
        {
            Name = string.Empty;
            SerialNumber = Array.Empty<byte>();
            FwVersion = new Version(0, 0, 0);
            ConnectType = ConnectType.unknown;
            PeripheralType = PeripheralType.unknown;
        }

        public HwDeviceInformation(ushort vendorId, ushort productId, ushort revision, ConnectType connectType)
        {
            Name = string.Empty;
            VendorId = vendorId;
            ProductId = productId;
            Revision = revision;
            // The serial is six random bytes, so two instances built from the same IDs still get
            // different serial numbers.
            SerialNumber = RandomNumberGenerator.GetBytes(6);
            FwVersion = new Version(0, 0, 0);
            ConnectType = connectType;
            BatteryLevel = 0;
            PeripheralType = PeripheralType.unknown;
        }

        public HwDeviceInformation(DeviceControlProperty deviceControlProperty, ConnectType connectType)
        {
            Name = string.Empty;
            VendorId = deviceControlProperty.VendorId;
            ProductId = deviceControlProperty.ProductId;
            Revision = deviceControlProperty.Revision;
            // Here too the serial is six freshly generated random bytes.
            SerialNumber = RandomNumberGenerator.GetBytes(6);
            FwVersion = new Version(0, 0, 0);
            ConnectType = connectType;
            BatteryLevel = 0;
            PeripheralType = PeripheralType.unknown;
        }

        public HwDeviceInformation(StructDefinition.SytemexDeviceInformation deviceInformation)
        {
            Name = deviceInformation.name;
            VendorId = deviceInformation.vendorId;
            ProductId = deviceInformation.productId;
            Revision = deviceInformation.revision;
            // The serial array is kept by reference, not copied.
            SerialNumber = deviceInformation.serialNumber;
            // The firmware's major, minor and patch numbers become the Version's major, minor and
            // build parts.
            FwVersion = new Version(deviceInformation.firmware.firmVersion.major, deviceInformation.firmware.firmVersion.minor, deviceInformation.firmware.firmVersion.patch);
            ConnectType = ProSeriesHwDefinitionConverter.ToConnectType(deviceInformation.connection.method);
            BatteryLevel = deviceInformation.powerState.batteryLevel;
            PeripheralType = ProSeriesHwDefinitionConverter.ToPeripheralType(deviceInformation.physicalDeviceType);
        }

        public HwDeviceInformation(PlusSeriesHardwareService.SytemexPlusDeviceInformation deviceInformation, ConnectType connectType)
        {
            // The name field is UTF-16 text in 30 bytes, padded with NULs: the text ends at the
            // first NUL, and a missing field gives an empty string.
            Name = System.Text.Encoding.Unicode.GetString(deviceInformation.name ?? Array.Empty<byte>()).Split('\0')[0];
            VendorId = deviceInformation.vendorId;
            ProductId = deviceInformation.productId;
            Revision = deviceInformation.revision;
            SerialNumber = deviceInformation.serialNumber;
            FwVersion = new Version(deviceInformation.firmware.major, deviceInformation.firmware.minor, deviceInformation.firmware.patch);
            ConnectType = connectType;
            BatteryLevel = deviceInformation.powerState.batteryLevel;
            // PeripheralType is not taken from the Plus series record, so it stays unknown.
            PeripheralType = PeripheralType.unknown;
        }
    }
}
