/*
 * Pro series jobs through DeviceControlConnector, called as 007 IpcConnector calls it, with the program's own
 * ValreDex binding over the stand-ins of stubs/: HardwareService (the vendor DLL, playing the devices of the table
 * written here) loaded through kernel32's LoadLibrary; SytemexAgentService and cfgmgr32 for the mouse interface's
 * filter driver. A USB Pro mouse: arrival with its hardware read, edits read back, reset, FW update, MA-mode
 * switch; a G1000 receiver with a Pro mouse on port 1: status, pairing, port removal.
 */
using BluetoothLE;
using DeviceControl;
using DeviceControl.HW;
using DeviceControlPropertyCollector;
using DeviceDetection;
using ReferenceSource;
using MacroFunction = DeviceControl.V1.MacroFunction;

namespace MouseAssistant.Tests;

public class ProHardwareServiceTests : IDisposable
{
    /// <summary>
    /// Both tables are relative file names written in the working directory and deleted in Dispose;
    /// ArriveMouse and ArriveReceiver rewrite Table before each arrival so its rows carry the
    /// arriving interface's path, while FilterTable is written only by the MA-mode test.
    /// </summary>
    const string Table = "hardwareservice_devices.txt", FilterTable = "cfgmgr32_devices.txt";
    static readonly string DeviceFile = TestFiles.ProgramFiles(@"\SYTEMEX\MouseAssistant\DeviceSetting\device_setting.json");
    static readonly string DongleFile = TestFiles.ProgramFiles(@"\SYTEMEX\MouseAssistant\DongleSetting\dongle_setting.json");
    /// <summary>
    /// The user file name is the hex form of the ids used elsewhere: vid 0a1b and pid 0c2d are the
    /// 2587 and 3117 of the device setting, and the rev is 0000.
    /// </summary>
    static readonly string UserFile = TestFiles.LocalAppData(@"\Programs\SYTEMEX\MouseAssistant\vid0a1b_pid0c2d_rev0000.json");
    /// <summary>
    /// Each array is the byte form of a hex serial written into the table: Mouse is "010203040506",
    /// Receiver is "0A0B0C0D0E0F" and OnPort is "060504030201". The connector is addressed by these
    /// bytes.
    /// </summary>
    static readonly byte[] Mouse = [1, 2, 3, 4, 5, 6], Receiver = [0xA, 0xB, 0xC, 0xD, 0xE, 0xF], OnPort = [6, 5, 4, 3, 2, 1];
    /// <summary>
    /// {0} takes the serial in hex. 2.1.0, M-PRO, the CPI steps 800,1600,3200 and 400 are read back
    /// as firmware version, name, s_p_cpi and s_p_cpi_temp_val in ArrivingMouseIsReadFromTheDevice.
    /// </summary>
    const string MouseRow = "0A1B\t0C2D\t0000\t{0}\t2.1.0\tM-PRO\t800,1600,3200\t400\t4\t1,2,7";

    readonly DeviceControlConnector connector;
    /// <summary>
    /// The handler and Changed both lock the list because tests poll it with TestFiles.Until while
    /// events are still being added.
    /// </summary>
    readonly List<DeviceStateChangedEventArgs> changes = [];
    /// <summary>
    /// Only the firmware test sets this, so it stays null elsewhere and Dispose skips it.
    /// </summary>
    string? fwFile;

    public ProHardwareServiceTests()
    {
        // vid 2587 and pid 3117 are 0x0A1B and 0x0C2D. The minimum firmware 2.0.0 lies below the
        // row's 2.1.0. Feature usage_page 65280 is the 0xFF00 that ArriveMouse gives its
        // interface.
        TestFiles.Write(DeviceFile, """
            [{"vid":2587,"pid":3117,"rev":0,"name":"M-PRO",
              "hw_device":{"control_type":"ist_pro","min_supported_fw_ver":"2.0.0","option_func":["report_rate","connection_type","cpi","cpi_temp"]},
              "agent":{"device":{"mouse":[{"id":1,"button":[8,5]}],"feature":[{"id":6,"usage_page":65280,"usage":2}]}}}]
            """);
        // pid 3329 is 0x0D01, the receiver's pid in ArriveReceiver. port_num 3 gives the three
        // port entries that GetDongleStatus reports.
        TestFiles.Write(DongleFile, """
            [{"vid":2587,"pid":3329,"rev":0,"name":"G1000","min_supported_fw_ver":"1.0.0","port_num":3,"control_type":"g1000",
              "agent":{"device":{"feature":[{"id":7,"usage_page":65280,"usage":2}]}}}]
            """);
        connector = DeviceControlConnectorTests.NewConnector(new GattAccessProvider());
        connector.DeviceStateChanged += (_, e) => { lock (changes) changes.Add(e); };
    }

    public void Dispose()
    {
        connector.Dispose();
        // Files that were never written are deleted too; the null fwFile is skipped.
        foreach (var path in new[] { DeviceFile, DongleFile, UserFile, Table, FilterTable, fwFile }) if (path != null) File.Delete(path);
    }

    /// <summary>
    /// Each test passes its own name, so the interfaces differ. For example, ("pro1", 2, 0x0C2D,
    /// 0xFF00) gives InstancePath \\?\hid#vid_0a1b&amp;pid_0c2d&amp;mi_02#pro1, with the pid
    /// lower-cased by the x4 format.
    /// </summary>
    static DeviceInformation Interface(string name, int mi, ushort pid, ushort usagePage) => new()
    {
        InstanceId = $@"HID\VID_0A1B&PID_{pid:X4}&MI_0{mi}\{name}", InstancePath = $@"\\?\hid#vid_0a1b&pid_{pid:x4}&mi_0{mi}#{name}",
        VendorId = 0x0A1B, ProductId = pid, Usage = 2, UsagePage = usagePage, ConnectionType = ConnectionType.USB,
        UsbCompositeOrBtHidInstancePath = $@"USB\VID_0A1B&PID_{pid:X4}\{name}",
    };

    /// <summary>The USB Pro mouse's vendor (feature) interface arrives.</summary>
    DeviceInformation ArriveMouse(string name)
    {
        var feature = Interface(name, 2, 0x0C2D, 0xFF00);
        TestFiles.Write(Table, $"mouse\t{feature.InstancePath}\t0\t{string.Format(MouseRow, "010203040506")}\n");
        var (added, property) = connector.DeviceArrived(feature);
        Assert.True(added);
        Assert.Equal(DeviceClassType.IstProFeature, property.DeviceClassType);
        return feature;
    }

    /// <summary>The G1000 receiver arrives, with the Pro mouse on its port 1; waits until that mouse is set up there.</summary>
    string ArriveReceiver(string name)
    {
        var feature = Interface(name, 2, 0x0D01, 0xFF00);
        // Both rows name the receiver's interface path: the receiver row holds its serial, and the
        // mouse row holds the OnPort serial.
        TestFiles.Write(Table, $"receiver\t{feature.InstancePath}\t3\t0A1B\t0D01\t0000\t0A0B0C0D0E0F\t1.2.0\tG1000\n" +
                               $"mouse\t{feature.InstancePath}\t1\t{string.Format(MouseRow, "060504030201")}\n");
        var (added, property) = connector.DeviceArrived(feature);
        Assert.Equal((true, DeviceClassType.G1000Feature), (added, property.DeviceClassType));
        // DeviceArrived returns before the port's mouse is set up, so the helper waits for the
        // OnInitDonglePortDevice notification.
        TestFiles.Until(() => Changed(DeviceStateNotificationType.OnInitDonglePortDevice));
        return feature.InstancePath;
    }

    bool Changed(DeviceStateNotificationType type)
    {
        lock (changes) return changes.Any(e => e.NotificationType == type);
    }

    IReadOnlyList<HwSetting> Read() => connector.GetHwUserSetting(Mouse);

    /// <summary>
    /// Single throws unless exactly one setting matches. The target is compared element by element,
    /// so a call without target strings matches only settings whose tgt is empty.
    /// </summary>
    static object Value(IReadOnlyList<HwSetting> settings, HwDeviceAction act, params string[] target) =>
        settings.Single(s => s.act == act.ToString() && s.tgt.SequenceEqual(target)).val;

    /// <summary>
    /// Values go in as strings, such as "[400,800]" for a CPI list.
    /// </summary>
    static HwSetting Edit(HwDeviceAction act, object val, params string[] target) => new(target, "", act.ToString(), val);

    [Fact]
    public void ArrivingMouseIsReadFromTheDevice()
    {
        var feature = ArriveMouse("pro1");

        var info = connector.GetHwDeviceInfo(feature.InstancePath);
        Assert.Equal(("M-PRO", ConnectType.wired, new Version(2, 1, 0)), (info.Name, info.ConnectType, info.FwVersion));
        Assert.Equal(Mouse, info.SerialNumber);
        Assert.Equal(1, connector.GetSelectionConnectId(Mouse));
        var read = Read();
        // 250 is the wired report rate before any edit. The reset test expects this value back
        // after a factory reset.
        Assert.Equal((ushort)250, Value(read, HwDeviceAction.e_h_reptrate_wired));
        Assert.Equal(["wired", "wireless", "bluetooth"], (string[])Value(read, HwDeviceAction.s_h_connection));
        Assert.Equal("Profile 1", Value(read, HwDeviceAction.e_p_name, "1"));
        Assert.Equal(new ushort[] { 800, 1600, 3200 }, Value(read, HwDeviceAction.s_p_cpi, "1"));
        Assert.Equal(("hold", (ushort)400), (Value(read, HwDeviceAction.s_p_cpi_temp_type, "1"), Value(read, HwDeviceAction.s_p_cpi_temp_val, "1")));
        Assert.Equal(MacroFunction.PresetBack, Value(read, HwDeviceAction.e_func_num, "1", "Button4"));
        Assert.Contains(MacroFunction.PresetCopyWin, (MacroFunction[])read.Single(s => s.type == "set_function").val);
    }

    [Fact]
    public void EditsAreReadBackAndResetRestoresTheDevicesValues()
    {
        ArriveMouse("pro2");

        // All four edits go in one call. Three of them target profile "2", which ArriveMouse's
        // read shows no settings for.
        Assert.True(connector.EditHwUserSetting(Mouse, [
            Edit(HwDeviceAction.s_p_cpi, "[400,800]", "2"), Edit(HwDeviceAction.e_h_reptrate_wired, "500"),
            Edit(HwDeviceAction.e_func_num, "PresetCopyWin", "2", "Button4"), Edit(HwDeviceAction.e_p_name, "Games", "2")]));
        var read = Read();
        Assert.Equal((ushort)500, Value(read, HwDeviceAction.e_h_reptrate_wired));
        // the edited profile became active beside profile 1
        Assert.Equal("Games", Value(read, HwDeviceAction.e_p_name, "2"));
        Assert.Equal(new ushort[] { 400, 800 }, Value(read, HwDeviceAction.s_p_cpi, "2"));
        Assert.Equal(MacroFunction.PresetCopyWin, Value(read, HwDeviceAction.e_func_num, "2", "Button4"));

        Assert.True(connector.RunFactoryReset(Mouse, [FactoryResetCategory.setting]));
        read = Read();
        Assert.Equal((ushort)250, Value(read, HwDeviceAction.e_h_reptrate_wired));
        // After the setting reset, no setting targets profile 2 any more.
        Assert.DoesNotContain(read, s => s.tgt.FirstOrDefault() == "2");
        // A serial that no device has is refused.
        Assert.False(connector.RunFactoryReset([9, 9, 9, 9, 9, 9], [FactoryResetCategory.setting]));
    }

    [Fact]
    public void FwUpdateReportsProgressAndTheSameFileAgainIsRefused()
    {
        ArriveMouse("pro3");
        fwFile = Path.GetFullPath("pro_fw.bin");
        // The cast wraps each index to a byte, so the 400 bytes run 0–255 and then 0–143.
        File.WriteAllBytes(fwFile, [.. Enumerable.Range(0, 400).Select(i => (byte)i)]);
        var update = new DeviceUpdateInfo { path = fwFile };

        Assert.True(connector.UpdateFirmware(Mouse, update));
        Assert.True(connector.RebootDevice(Mouse));
        // Each FwUpdateState event carries a (HwDeviceInformation, byte) tuple, and its byte rises
        // in four steps to 100.
        Assert.Equal<byte>([25, 50, 75, 100], changes.Where(e => e.NotificationType == DeviceStateNotificationType.FwUpdateState)
            .Select(e => (((HwDeviceInformation, byte))e.Data!).Item2));
        // the device reports the version asked for with an unchanged checksum: the code takes it as a failed update
        Assert.False(connector.UpdateFirmware(Mouse, update));
    }

    [Fact]
    public void MaModeSwitchStartsAndStopsTheFilterOnTheMouseInterface()
    {
        // This is interface 0 with usage page 1, the mouse interface itself rather than the 0xFF00
        // feature interface.
        var mouse = Interface("pro4", 0, 0x0C2D, 1);
        string filter = @"\\?\HID#pro4#{d379b79f-4dd7-4c4a-b909-fc885d487438}";
        // The user file already enables MA mode, yet the filter stays stopped after both
        // interfaces arrive. Only the edit starts it.
        TestFiles.Write(UserFile, """
            {"mouse":{"ma_enable":true,"information":{"vid":2587,"pid":3117,"rev":0}},"profile":{"select_id":"p1","item":[{"name":"Default","id":"p1"}]}}
            """);
        // The first row is the interface's own id with empty fields. The second row is a child at
        // InstanceId\F whose parent is that interface, carrying the class and the path that
        // Started checks.
        TestFiles.Write(FilterTable, $"{mouse.InstanceId}\t\t\t\n{mouse.InstanceId}\\F\t{mouse.InstanceId}\td379b79f-4dd7-4c4a-b909-fc885d487438\t{filter}\n");
        var (attached, property) = connector.DeviceArrived(mouse);
        Assert.Equal((true, DeviceClassType.IstProAttached), (attached, property.DeviceClassType));
        // The feature interface arrives second, and the settings are then edited through it by
        // serial.
        ArriveMouse("pro4");
        Assert.False(DeviceControlConnectorTests.Started(filter));

        Assert.True(connector.EditHwUserSetting(Mouse, [Edit(HwDeviceAction.e_m_ma_enable, "true")]));
        Assert.True(DeviceControlConnectorTests.Started(filter));
        Assert.True(connector.EditHwUserSetting(Mouse, [Edit(HwDeviceAction.e_m_ma_enable, "false")]));
        Assert.False(DeviceControlConnectorTests.Started(filter));
    }

    [Fact]
    public void ReceiverReportsItsPortsWithTheMouseOnPortOne()
    {
        var receiver = ArriveReceiver("rx1");

        // BitConverter.ToString joins the bytes with hyphens, so the serial reads
        // "0A-0B-0C-0D-0E-0F".
        var (type, status) = connector.GetDongleStatus(Receiver);
        Assert.Equal(DeviceClassType.G1000Feature, type);
        Assert.Equal(BitConverter.ToString(Receiver), status.device.serial);
        // port_num 3 yields three entries. The mouse appears on port[0], the header's port 1, and
        // the other two are free.
        Assert.Equal([("M-PRO", "paired", "mouse", BitConverter.ToString(OnPort)), ("", "free", "unknown", ""), ("", "free", "unknown", "")],
            status.port.Cast<DonglePortState>().Select(p => (p.name, p.state, p.type, p.serial)));
        Assert.Equal(OnPort, connector.GetPortDeviceInfoMap(receiver)[0].SerialNumber);
    }

    [Fact]
    public void PairingStartsAndStops()
    {
        ArriveReceiver("rx2");

        // The pairing port index is 1 here, and pairing on index 0 brings the mouse back in the
        // removal test.
        Assert.True(connector.StartPairing(Receiver, 1));
        // While pairing runs, a second start is refused, and after a stop a second stop is
        // refused.
        Assert.False(connector.StartPairing(Receiver, 2)); // already pairing
        Assert.True(connector.StopPairing(Receiver));
        Assert.False(connector.StopPairing(Receiver));
    }

    [Fact]
    public void RemovedPortIsFreedAndTheMousePairsAgainOnTheNextPairing()
    {
        var receiver = ArriveReceiver("rx3");

        // The port shows free as soon as the call returns, but the port device map empties later,
        // so the test polls for it.
        Assert.True(connector.RemovePortSetting(Receiver, 0));
        Assert.Equal("free", ((DonglePortState)connector.GetDongleStatus(Receiver).Item2.port[0]).state);
        TestFiles.Until(() => connector.GetPortDeviceInfoMap(receiver).Count == 0);
        Assert.True(Changed(DeviceStateNotificationType.OnRemovalDonglePortDevice));

        // Pairing on port index 0 brings the same mouse back, and the map again holds one device.
        Assert.True(connector.StartPairing(Receiver, 0));
        TestFiles.Until(() => connector.GetPortDeviceInfoMap(receiver).Count == 1);
        Assert.Equal("paired", ((DonglePortState)connector.GetDongleStatus(Receiver).Item2.port[0]).state);
    }
}
