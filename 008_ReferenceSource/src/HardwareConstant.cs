/*
 * Bluetooth service and characteristic GUIDs; write, read and notify share one characteristic
 * GUID.
 */
namespace ReferenceSource;

public class HardwareConstant
{
    public static readonly Guid TelinkSppServiceUuid = new("00010203-0405-0607-0809-0a0b0c0d1912");
    public static readonly Guid TelinkSppWriteCharacteristicUuid = new("00010203-0405-0607-0809-0a0b0c0d2b12");
    public static readonly Guid TelinkSppReadCharacteristicUuid = new("00010203-0405-0607-0809-0a0b0c0d2b12");
    public static readonly Guid TelinkSppNotifyCharacteristicUuid = new("00010203-0405-0607-0809-0a0b0c0d2b12");
}
