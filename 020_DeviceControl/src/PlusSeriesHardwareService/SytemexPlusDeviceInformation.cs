/*
 * What a device information query of a Plus series device returns: name, USB ids, firmware version,
 * serial (MAC), the EAHP commands it offers, its power state, its connection slots and the
 * connection it is on, and its physical inputs. HardwareService, DriverApi and BridgeEDriver fill
 * it from EAHP replies; PowerStateHelper unpacks the 16-bit power word into PowerState, whose
 * 2-bit and 3-bit fields are cast to the enums below.
 */
using PlusSeriesHardwareService.Eahp.v1;

namespace PlusSeriesHardwareService;

public struct SytemexPlusDeviceInformation
{
    /// <summary>UTF-16 device name, 30 bytes.</summary>
    public byte[] name;
    public ushort vendorId;
    public ushort productId;
    public ushort revision;
    public SemanticVersion firmware;
    /// <summary>The 6-byte MAC address.</summary>
    public byte[] serialNumber;
    public ushort[] availableCommands;
    public PowerState powerState;
    public ConnectionSlots connection;
    public EahpConnectionType currentConnectionNo;
    public List<EahpDataParsers.PhysicalInputDefinition> parsedInfo;

    /// <summary>
    /// Slot counts and paired bit masks per connection kind, and the record target list.
    /// </summary>
    public struct ConnectionSlots
    {
        public byte WiredMax;
        public byte WirelessMax;
        public byte BluetoothMax;
        public byte WiredBitMask;
        public byte WirelessBitMask;
        public byte BluetoothBitMask;
        public byte Size;
        public byte Index;
        public byte[] List;
    }
}

public struct SemanticVersion
{
    public ushort major;
    public ushort minor;
    public ushort patch;
}

public struct PowerState
{
    public byte batteryLevel;
    /// <summary>1 when a battery is present, else 0.</summary>
    public byte batteryPresent;
    public PowerSourceConnectionState wired;
    public PowerSourceConnectionState wireless;
    public ChargeState batteryChargeState;
    public ChargeLevel batteryChargeLevel;
    public ChargingMethod chargingMethod;
    public ChargingFaultReason chargingFaultReason;
}

public enum PowerSourceConnectionState : byte
{
    Unknown = 0,
    Connected = 1,
}

public enum ChargeState : byte
{
    Unknown = 0,
}

public enum ChargeLevel : byte
{
    Unknown = 0,
}

public enum ChargingMethod : byte
{
    Unknown = 0,
}

[Flags]
public enum ChargingFaultReason : byte
{
    None = 0,
    Battery = 0x01,
    ExternalPowerSource = 0x02,
    Other = 0x04,
}

/// <summary>
/// The connection a device reports itself on (the connection number of its identifier).
/// </summary>
public enum EahpConnectionType : byte
{
    Unspecified = 0,
}
