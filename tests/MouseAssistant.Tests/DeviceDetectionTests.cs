/*
 * Device detection: the rules it applies to instance ids, HID attributes and property text. The
 * enumeration itself needs cfgmgr32/hid.dll, so only these run here.
 */
using System.Text;
using ConfigurationManager;
using DeviceDetection;

namespace MouseAssistant.Tests;

public class DeviceDetectionTests
{
    [Theory]
    [InlineData(@"HID\VID_046D&PID_C52B&MI_02&COL01\8&2A1B3C4D&0&0000", 2)]
    [InlineData(@"HID\VID_046D&PID_C077\7&1234ABCD&0&0000", 0)]
    public void MultiInterfaceNumberComesFromInstanceId(string instanceId, byte expected)
    {
        Assert.Equal(expected, DeviceEnumeration.GetMultiInterfaceNumber(instanceId));
    }

    [Fact]
    public void FilterDriverRetryOnlyForResolvedDeviceWithoutVidOrPid()
    {
        Assert.True(DeviceEnumeration.ShouldRetryHidWithFilterDriver(new HidElement { InstanceId = @"HID\X", VendorId = 0x046D }));
        Assert.False(DeviceEnumeration.ShouldRetryHidWithFilterDriver(new HidElement { InstanceId = "" }));
        Assert.False(DeviceEnumeration.ShouldRetryHidWithFilterDriver(new HidElement { InstanceId = @"HID\X", VendorId = 0x046D, ProductId = 0xC077 }));
    }

    [Fact]
    public void PropertyTextMatchesWhatDetectionComparesAndParses()
    {
        // DeviceEnumeration compares the class GUID text with == to tell a Bluetooth node.
        var bluetoothClass = new Guid("E0CBF06C-CD8B-4647-BB8A-263B43F0F974").ToByteArray();
        Assert.Equal(GuidTable.BluetoothClassGuid, CmWrapper.ToText(0x0D, bluetoothClass));

        // BluetoothLE parses the address text as hex, which the terminating null would break.
        var address = CmWrapper.ToText(0x12, Encoding.Unicode.GetBytes("001A7DDA7113\0"));
        Assert.Equal(0x001A7DDA7113UL, Convert.ToUInt64(address, 16));
    }
}
