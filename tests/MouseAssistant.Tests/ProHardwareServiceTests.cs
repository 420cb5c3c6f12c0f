/*
 * Pro series jobs through the program's DeviceControl.HardwareService over a test double of HardwareService.dll:
 * the writable ApiFunction fields (which BaseDll fills from the DLL) are pointed at lambdas over one in-memory
 * device, and put back afterwards. Buffers are written in the layouts HardwareService's parsers read.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using DeviceControl;
using DeviceControl.G1000;
using DeviceControl.HW;
using DeviceControl.HW.Pro.ISTProSeries;
using DeviceControl.ISTPro;
using ReferenceSource;
using ValreDex;
using static StructDefinition;

namespace MouseAssistant.Tests;

public class ProHardwareServiceTests : IDisposable
{
    const string Path = @"\\?\HID#VID_0A1B&PID_0C2D#1";
    const ulong Id = 7;

    static readonly FieldInfo[] Fields = typeof(ApiFunction).GetFields(BindingFlags.Static | BindingFlags.NonPublic);
    readonly object?[] saved = Fields.Select(f => f.GetValue(null)).ToArray();

    public void Dispose()
    {
        for (int i = 0; i < Fields.Length; i++) Fields[i].SetValue(null, saved[i]);
    }

    static HardwareService Service() => new(new ReaderWriterLockSlim(), TestFiles.Log);

    [Fact]
    public void WithoutTheVendorDllEveryCallAnswersFalse()
    {
        var service = Service();
        Assert.False(service.Initialize(Path, 1, (byte)LinkNo.OnBoardMouse, out var id));
        Assert.Equal(0ul, id);
        Assert.False(service.GetCpi(Id, 1, out _));
    }

    [Fact]
    public void ISTProReadsDeviceInformationAndCpiListThenEditsACpiValue()
    {
        ushort[] cpi = [800, 1600, 3200];
        ApiFunction.g_initialize_link = (path, reportId, linkNo) => new BindInformation { transmissionId = Id };
        ApiFunction.get_device_information = (string path, byte reportId, byte linkNo, out SytemexDeviceInformation info) =>
        {
            info = new SytemexDeviceInformation { name = "M-PRO", vendorId = 0x0A1B, productId = 0x0C2D, serialNumber = new byte[6] };
            info.firmware.firmVersion.major = 2;
            return path == Path && linkNo == (byte)LinkNo.OnBoardMouse;
        };
        byte[] CpiBuffer()
        {
            var name = new byte[128];
            Encoding.Unicode.GetBytes("Cpi").CopyTo(name, 0);
            return [.. BitConverter.GetBytes((ushort)(132 + cpi.Length * 2)), .. name, .. BitConverter.GetBytes((ushort)cpi.Length),
                .. cpi.SelectMany(BitConverter.GetBytes)];
        }
        ApiFunction.db_get_cpi_profile_size = (id, profileId) => id == Id && profileId == 1 ? CpiBuffer().Length : -1;
        ApiFunction.db_get_cpi_profile = (id, profileId, buffer, size) => { CpiBuffer().CopyTo(buffer, 0); return true; };
        ApiFunction.db_edit_cpi_value_list = (path, id, profileId, values, length) => { cpi = values[..(length / 2)]; return true; };

        IISTProHardwareService service = Service();
        Assert.True(service.Initialize(Path, 1, (byte)LinkNo.OnBoardMouse, out var transmissionId));
        Assert.Equal(Id, transmissionId);
        Assert.True(service.GetDeviceInformation(Path, 1, (byte)LinkNo.OnBoardMouse, out var info));
        Assert.Equal(("M-PRO", (ushort)0x0C2D, (byte)2), (info.name, info.productId, info.firmware.firmVersion.major));

        Assert.True(service.GetCpi(transmissionId, 1, out var read));
        Assert.Equal("Cpi", read.name);
        Assert.Equal(new ushort[] { 800, 1600, 3200 }, read.values.Select(v => v.value));

        Assert.True(service.EditCpi(Path, transmissionId, 1, [800, 2400, 3200]));
        Assert.True(service.GetCpi(transmissionId, 1, out read));
        Assert.Equal(new ushort[] { 800, 2400, 3200 }, read.values.Take(read.valueCount).Select(v => v.value));
    }

    [Fact]
    public void G1000ListsPairedPortsAsPortStates()
    {
        BridgeMasterPairingInformation[] ports =
        [
            new() { type = PairingDeviceType.SINGLE_24GHZTC, address = 0x11223344 },
            new() { type = PairingDeviceType.NONE },
            new() { type = (PairingDeviceType)0x7F, address = 5 },
        ];
        ApiFunction.get_wireless_usb_paired_device_state = (path, id, buffer, size) =>
        {
            var one = Marshal.SizeOf<BridgeMasterPairingInformation>();
            if (size != ports.Length * one) return -1;
            var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            for (int i = 0; i < ports.Length; i++) Marshal.StructureToPtr(ports[i], handle.AddrOfPinnedObject() + i * one, false);
            handle.Free();
            return 0;
        };

        IG1000HardwareService service = Service();
        Assert.True(service.GetDonglePairedState(Path, Id, out var paired, ports.Length));
        var states = ProSeriesHwDefinitionConverter.ToPortConnectStateArray(paired);
        Assert.Equal([DonglePortStateType.paired, DonglePortStateType.free, DonglePortStateType.unknown], states.Select(s => s.type));
        Assert.Equal(0x11223344u, states[0].address);

        Assert.False(service.GetDonglePairedState(Path, Id, out paired, 2));
        Assert.Empty(paired);
    }

    [Fact]
    public void ISTProControlReadsConnectorSlotsAndRewritesOnlyTheChangedOnes()
    {
        byte[] serial = [1, 2, 3, 4, 5, 6];
        byte[] slots = [(byte)HardwareConnectorNameAlias.Usb, (byte)HardwareConnectorNameAlias.WirelessDongle2, (byte)HardwareConnectorNameAlias.Bluetooth1];
        var written = new List<(byte, HardwareConnectorNameAlias)>();
        ApiFunction.g_initialize_link = (path, reportId, linkNo) => new BindInformation { transmissionId = Id };
        ApiFunction.get_device_information = (string path, byte reportId, byte linkNo, out SytemexDeviceInformation info) =>
        {
            info = new SytemexDeviceInformation { name = "M-PRO", vendorId = 0x0A1B, productId = 0x0C2D, serialNumber = serial,
                physicalDeviceType = PhysicalDeviceType.TrackBallMouse };
            info.firmware.firmVersion.major = 2;
            info.connection.method = StructDefinition.ConnectionType.DongleRf;
            return true;
        };
        ApiFunction.db_initialize = (path, id) => id == Id;
        ApiFunction.db_get_hw_connector_rotary_size = id => slots.Length;
        ApiFunction.db_get_hw_connector_rotary = (id, buffer, size) => { slots.CopyTo(buffer, 0); return true; };
        ApiFunction.db_edit_hw_connector_rotary = (path, id, pos, alias) => { written.Add((pos, alias)); return true; };

        var control = new ISTProDeviceControl(Path, LinkNo.OnBoardMouse, 1, "2.0", Service(), "", TestFiles.Log);
        Assert.True(control.Initialize());
        var info = (HwDeviceInformation)control.Read(ReadProperty.Hw_Information);
        Assert.Equal(("M-PRO", ConnectType.wireless, PeripheralType.trackball), (info.Name, info.ConnectType, info.PeripheralType));

        Assert.Equal([HwConnectionType.wired, HwConnectionType.wireless, HwConnectionType.bluetooth],
            (HwConnectionType[])control.Read(ReadProperty.Hw_Connection, (serial, new object())));
        var edit = new HwSetting("", "", new[] { HwConnectionType.wired, HwConnectionType.bluetooth, HwConnectionType.wireless });
        Assert.True(control.Write(WriteProperty.Hw_EditConnection, (serial, edit)));
        Assert.Equal([((byte)2, HardwareConnectorNameAlias.Bluetooth1), ((byte)3, HardwareConnectorNameAlias.WirelessDongle5)], written);
    }
}
