/*
 * Plus series through the program's own classes over the SytemexAgentService stand-in (stubs/), which plays the devices
 * listed in SytemexAgentService_devices.txt. Devices arrive at DeviceControlConnector as
 * ModuleRegister.RegisterArrivedDevice passes them, the connector built as DiContainerFactory builds it, and each job
 * runs as IpcConnector calls the connector. A Plus mouse: arrival with device information and available commands, HW
 * settings read and edited, the function-id list naming the macros it creates, the MA-mode switch reaching the mouse's
 * filter device, factory reset, FW update with progress, and a write under a session another program took. An ER10
 * receiver: arrival with its paired mouse, dongle status, a pairing from scan to the paired mouse, a keyboard digit
 * pressed before its wait, connecting a MAC the scan did not find, removing the paired mouse, the paired mouse's
 * setting read over the receiver. Also: a link the stand-in does not serve, and the receiver's cache of paired children.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using DeviceDetection;
using Microsoft.Extensions.DependencyInjection;
using PlusSeriesHardwareService;
using PlusSeriesHardwareService.Models.Generic;
using PlusSeriesHardwareService.Models.M_ER10.Pairing;
using ReferenceSource;
using static PlusSeriesHardwareService.NativeApiFunction;
using DeviceControl.HW;
using DeviceControl.HW.Plus.M_ER10;
using Newtonsoft.Json;
using DeviceClassType = DeviceControlPropertyCollector.DeviceClassType;
using DeviceControlConnector = DeviceControl.DeviceControlConnector;
using DeviceStateChangedEventArgs = DeviceControl.DeviceStateChangedEventArgs;
using DeviceStateNotificationType = DeviceControl.DeviceStateNotificationType;

namespace MouseAssistant.Tests;

public class PlusHardwareServiceTests : IDisposable
{
    private const string DevicePath = @"\\?\HID#VID_1234&PID_2001#plus";
    private const string Table = "SytemexAgentService_devices.txt", FilterTable = "cfgmgr32_devices.txt", Firmware = "plus_fw.bin";
    private const string Feature = @"\\?\HID#VID_1234&PID_2001&MI_01#7&plus#{4d1e55b2-f16f-11cf-88cb-001111000030}";
    private const string Dongle = @"\\?\HID#VID_1234&PID_3001&MI_02#7&er10#{4d1e55b2-f16f-11cf-88cb-001111000030}";
    private const string Mouse = @"\\?\HID#VID_1234&PID_2001&MI_00#7&plus#{4d1e55b2-f16f-11cf-88cb-001111000030}";
    private static readonly string DeviceFile = TestFiles.ProgramFiles(@"\SYTEMEX\MouseAssistant\DeviceSetting\device_setting.json");
    private static readonly string DongleFile = TestFiles.ProgramFiles(@"\SYTEMEX\MouseAssistant\DongleSetting\dongle_setting.json");
    private static readonly string UserFile = TestFiles.LocalAppData(@"\Programs\SYTEMEX\MouseAssistant\vid1234_pid2001_rev0000.json");
    private static readonly byte[] Serial = [0xA1, 0xB2, 0xC3, 0xD4, 0xE5, 0xF6];

    [DllImport("SytemexAgentService.dll", EntryPoint = "sent_data")]
    private static extern int SentData([MarshalAs(UnmanagedType.LPWStr)] string path, uint id, uint key, byte[] data, int length);

    private readonly List<ServiceProvider> programs = [];
    private readonly ConcurrentQueue<DeviceStateChangedEventArgs> events = new();

    /// <summary>
    /// The Plus mouse (control type bridgeE_device, product code 2) in the device settings, and in the stand-in's table
    /// with its settings: power (battery 80 %), record ids and the report rates of the wired one, two profiles with
    /// their names and DPI lists, the selected profile, the MA mode on, the DPI held in DRAM.
    /// </summary>
    public PlusHardwareServiceTests()
    {
        TestFiles.Write(DeviceFile, """
            [{"vid":4660,"pid":8193,"rev":0,"name":"Plus","hw_device":{"control_type":"bridgeE_device","min_supported_fw_ver":"1.0.0",
              "product_code":{"hid":2,"bridgeE_update":2}},"agent":{"device":{"mouse":[{"id":1,"button":[8,5]}],"feature":[{"id":6}]}}}]
            """);
        TestFiles.Write(Table, string.Join("\t", "mouse", Feature, "2", "1234", "2001", "0", "1.1.0", "A1B2C3D4E5F6", "Plus M1",
            "0105=010050", "0108=01", "2101.1=E803F401", "1102=02", "1105.0=500031000000", "1105.1=500032000000",
            "2A04.0=0220034006", "2A04.1=01E803", "2903=00", "2001=01", "2104=2003") + "\n");
    }

    public void Dispose()
    {
        foreach (var program in programs) program.Dispose();
        foreach (var path in new[] { DeviceFile, DongleFile, UserFile, Table, FilterTable, Firmware }) File.Delete(path);
    }

    /// <summary>The device control of one running program, as DiContainerFactory builds it.</summary>
    private DeviceControlConnector Program()
    {
        SynchronizationContext.SetSynchronizationContext(null); // Toast then queues but shows nothing (showing needs Windows)
        programs.Add(AppFixture.Program().BuildServiceProvider());
        var connector = programs[^1].GetRequiredService<DeviceControlConnector>();
        connector.DeviceStateChanged += (_, e) => events.Enqueue(e);
        return connector;
    }

    /// <summary>One interface of the Plus mouse arrives as ModuleRegister.RegisterArrivedDevice passes it.</summary>
    private static DeviceClassType Arrive(DeviceControlConnector connector, string path = Feature, ushort usage = 1, ushort page = 0xFF20)
    {
        var (added, property) = connector.DeviceArrived(new DeviceInformation
        {
            InstanceId = path, InstancePath = path, VendorId = 0x1234, ProductId = 0x2001, Usage = usage, UsagePage = page,
            ConnectionType = ConnectionType.USB, UsbCompositeOrBtHidInstancePath = @"USB\VID_1234&PID_2001\plus",
        });
        Assert.True(added);
        return property.DeviceClassType;
    }

    private static HwSetting Setting(string act, string tgt = "", string val = "null") =>
        JsonIO.JsonParse.DeserializeJson<HwSetting>($$"""{"tgt":[{{(tgt == "" ? "" : $"\"{tgt}\"")}}],"act":"{{act}}","val":{{val}}}""")!;

    /// <summary>The values read back for these settings, as the settings app receives them.</summary>
    private static string Read(DeviceControlConnector connector, params HwSetting[] settings) =>
        JsonConvert.SerializeObject(connector.GetHwUserSetting(Serial, settings).Select(s => s.val));

    [Fact]
    public void PlusMouseArrives_WithItsDeviceInformationAndCommands()
    {
        var connector = Program();
        Assert.Equal(DeviceClassType.IstPlusFeature, Arrive(connector));

        // What ModuleRegister then hands IpcConnector.SendDeviceArrived, which asks for the command list.
        var info = connector.GetHwDeviceInfo(Feature);
        Assert.Equal(("Plus M1", 0x1234, 0x2001, new Version(1, 1, 0), 80, ConnectType.wired),
            (info.Name, info.VendorId, info.ProductId, info.FwVersion, info.BatteryLevel, info.ConnectType));
        Assert.Equal(Serial, info.SerialNumber);
        var (type, commands) = connector.GetAvailableCommands(Serial);
        Assert.Equal(DeviceClassType.IstPlusFeature, type);
        Assert.Contains((ushort)0x2A04, commands);
        Assert.DoesNotContain((ushort)0x2103, commands); // this mouse lists no selectable DPI ranges
    }

    [Fact]
    public void RequestHwSetting_ReadsEachSettingFromTheMouse()
    {
        var connector = Program();
        Arrive(connector);

        Assert.Equal("""[{"payload":{"wired":[1000,500],"wireless":[],"bluetooth":[],"dedicated_dongle":[]}},{"payload":{"index":1,"list":[1000]}}]""",
            Read(connector, Setting("2101"), Setting("2A04", "2")));
    }

    [Fact]
    public void FunctionIdList_NamesTheMacrosItCreates_AndFindsThemOnTheNextRead()
    {
        // one physical input and no custom function yet: each profile needs its "-z" macro
        File.WriteAllText(Table, File.ReadAllText(Table).TrimEnd('\n') + "\t0202=010001000000\t1001=\n");
        var connector = Program();
        Arrive(connector);

        const string macros = """[{"funcId":32769,"name":"0-z","data":[121,244,1,0]},{"funcId":32770,"name":"1-z","data":[121,244,1,0]}]""";
        Assert.Equal($$$"""[{"payload":{"funcList":[],"macroData":{{{macros}}}}}]""", Read(connector, Setting("1001")));
        Assert.Equal($$$"""[{"payload":{"funcList":[32769,32770],"macroData":{{{macros}}}}}]""", Read(connector, Setting("1001")));
    }

    [Fact]
    public void EditHwSetting_IsWhatTheMouseThenAnswers()
    {
        var connector = Program();
        Arrive(connector);

        Assert.True(connector.EditHwUserSetting(Serial, [Setting("2A04", "1", """{"payload":[400,800,1200]}"""), Setting("1105", "2", """{"payload":"Office"}""")]));
        Assert.Equal("""[{"payload":{"index":0,"list":[400,800,1200]}},{"payload":"P1"},{"payload":"Office"}]""",
            Read(connector, Setting("2A04", "1"), Setting("1105")));
    }

    [Fact]
    public void MaModeSwitch_StartsAndStopsTheFilterOfTheMouseInterface()
    {
        string filter = @"\\?\HID#plus-filter#{d379b79f-4dd7-4c4a-b909-fc885d487438}";
        TestFiles.Write(UserFile, """
            {"mouse":{"ma_enable":true,"information":{"vid":4660,"pid":8193,"rev":0}},
             "profile":{"select_id":"p1","item":[{"name":"Default","id":"p1","button":{"item":[]},"mode":{"hw_device":{"cpi":[1200]}}}]}}
            """);
        TestFiles.Write(FilterTable, $"{Mouse}\t\t\t\n{Mouse}\\F\t{Mouse}\td379b79f-4dd7-4c4a-b909-fc885d487438\t{filter}\n");
        var connector = Program();
        Arrive(connector);
        Assert.Equal(DeviceClassType.IstPlusAttached, Arrive(connector, Mouse, 2, 1));
        var started = new byte[1];

        // On: the filter starts and sets the mouse's DRAM DPI to the profile's first CPI.
        Assert.True(connector.EditHwUserSetting(Serial, [Setting("2001", val: "true")]));
        Assert.Equal(1, SentData(filter, (uint)MappDriver.NativeMethods.Function.StartFilterFunction, 0, started, 1));
        Assert.Equal(1, started[0]);
        Assert.Equal("""[{"payload":true},{"payload":1200}]""", Read(connector, Setting("2001"), Setting("2104")));

        Assert.True(connector.EditHwUserSetting(Serial, [Setting("2001", val: "false")]));
        Assert.Equal(1, SentData(filter, (uint)MappDriver.NativeMethods.Function.StartFilterFunction, 0, started, 1));
        Assert.Equal(0, started[0]);
        Assert.Equal("""[{"payload":false}]""", Read(connector, Setting("2001")));
    }

    [Fact]
    public void ResetHwSetting_RestoresTheMouseSettings()
    {
        var connector = Program();
        Arrive(connector);
        Assert.True(connector.EditHwUserSetting(Serial, [Setting("2A04", "1", """{"payload":[400]}"""), Setting("2903", val: """{"payload":2}""")]));

        Assert.True(connector.RunFactoryReset(Serial, [FactoryResetCategory.setting]));
        Assert.Equal("""[{"payload":{"index":0,"list":[800,1600]}},{"payload":1}]""", Read(connector, Setting("2A04", "1"), Setting("2903")));
    }

    [Fact]
    public void UpdateDeviceFw_ReportsProgress_AndTheMouseThenRunsTheFileVersion()
    {
        File.WriteAllText(Firmware, "1.2.0\n" + new string('x', 250));
        var connector = Program();
        Arrive(connector);

        Assert.True(connector.UpdateFirmware(Serial, new FwUpdateInfo { path = Path.GetFullPath(Firmware) }));
        var progress = events.Where(e => e.NotificationType == DeviceStateNotificationType.FwUpdateState)
            .Select(e => (byte)((System.Runtime.CompilerServices.ITuple)e.Data!)[1]!).ToArray();
        Assert.True(progress.Length > 2);
        Assert.Equal(progress.Order(), progress);
        Assert.Equal((byte)100, progress[^1]);

        // The next start of the program finds the mouse running the file's version.
        programs[0].Dispose();
        var restarted = Program();
        Arrive(restarted);
        Assert.Equal(new Version(1, 2, 0), restarted.GetHwDeviceInfo(Feature).FwVersion);
    }

    [Fact]
    public void WriteUnderASessionAnotherProgramTook_IsRefused()
    {
        // Two programs reach the mouse (as two signed-in users' copies would); the later write takes the session.
        DeviceControlConnector first = Program(), second = Program();
        Arrive(first);
        Arrive(second);
        Assert.True(first.EditHwUserSetting(Serial, [Setting("2A04", "1", """{"payload":[500]}""")]));
        Assert.True(second.EditHwUserSetting(Serial, [Setting("2A04", "1", """{"payload":[600]}""")]));

        Assert.False(first.EditHwUserSetting(Serial, [Setting("2A04", "1", """{"payload":[700]}""")]));
        Assert.Equal("""[{"payload":{"index":0,"list":[600]}}]""", Read(first, Setting("2A04", "1")));
    }

    /// <summary>
    /// An ER10 receiver (control type bridgeE, product code 1) in the dongle settings, and in the table with the Plus
    /// mouse paired to it and another one advertising nearby; the receiver arrives at a program. Gives its serial.
    /// </summary>
    private (DeviceControlConnector, byte[]) Receiver()
    {
        TestFiles.Write(DongleFile, """
            [{"vid":4660,"pid":12289,"rev":0,"name":"ER10","min_supported_fw_ver":"1.0.0","port_num":2,"control_type":"bridgeE",
              "product_code":{"hid":1},"agent":{"device":{"feature":[{"id":6,"usage_page":65280,"usage":1}]}}}]
            """);
        string mouse = "2A04.0=0220034006\t2A04.1=01E803\t1102=02";
        TestFiles.Write(Table, $"receiver\t{Dongle}\t1\t1234\t3001\t0\t1.0.2\t112233445566\tER10\n" +
            $"paired\t\t\t1234\t2001\t0\t1.1.0\tA1B2C3D4E5F6\tPlus M1\t{mouse}\n" +
            $"nearby\t\t\t1234\t2001\t0\t1.1.0\t0A1B2C3D4E5F\tPlus M2\t{mouse}\n");
        var connector = Program();
        var (added, property) = connector.DeviceArrived(new DeviceInformation
        {
            InstanceId = Dongle, InstancePath = Dongle, VendorId = 0x1234, ProductId = 0x3001, Usage = 1, UsagePage = 0xFF20,
            ConnectionType = ConnectionType.USB, UsbCompositeOrBtHidInstancePath = @"USB\VID_1234&PID_3001\er10",
        });
        Assert.True(added);
        Assert.Equal(DeviceClassType.ER10Feature, property.DeviceClassType);
        return (connector, connector.GetHwDeviceInfo(Dongle).SerialNumber);
    }

    /// <summary>Waits for a notification the connector raises to the settings app.</summary>
    private DeviceStateChangedEventArgs Next(DeviceStateNotificationType type)
    {
        DeviceStateChangedEventArgs? found = null;
        TestFiles.Until(() => (found = events.FirstOrDefault(e => e.NotificationType == type)) != null);
        return found!;
    }

    [Fact]
    public void ReceiverArrives_WithItsPairedMouse()
    {
        var (connector, _) = Receiver();

        Assert.Equal(new Version(1, 0, 2), connector.GetHwDeviceInfo(Dongle).FwVersion);
        var child = Assert.IsType<HwDeviceInformation>(Next(DeviceStateNotificationType.OnInitDonglePortDevice).Data);
        Assert.Equal(("Plus M1", new Version(1, 1, 0)), (child.Name, child.FwVersion));
        Assert.Equal(Serial, Assert.Single(connector.GetPortDeviceInfoMap(Dongle).Values).SerialNumber);
    }

    [Fact]
    public void DongleStatus_ListsThePairedMouse()
    {
        var (connector, receiver) = Receiver();
        var (type, status) = connector.GetDongleStatus(receiver);

        Assert.Equal(DeviceClassType.ER10Feature, type);
        var port = Assert.IsType<ER10_PortConnectState>(Assert.Single(status.port));
        Assert.Equal(("A1-B2-C3-D4-E5-F6", "Plus M1", true), (port.macAddress, port.name, port.isConnected));
    }

    [Fact]
    public void Pairing_FromScanToThePairedMouse()
    {
        var (connector, receiver) = Receiver();
        Next(DeviceStateNotificationType.OnInitDonglePortDevice);
        events.Clear();

        Assert.True(connector.StartPairing(receiver));
        var scanned = Assert.Single((ScanDeviceInfo[])Next(DeviceStateNotificationType.ScanDevicesDetected).Data!);
        Assert.Equal(("0A-1B-2C-3D-4E-5F", "Plus M2", "mouse"), (scanned.macAddress, scanned.name, scanned.type));
        Assert.True(connector.ConnectScannedDevice(receiver, scanned.macAddress, scanned.type));

        Assert.NotEqual("00000000", ((PairingStartResult)Next(DeviceStateNotificationType.PinCodeReceived).Data!).pinCode);
        Assert.Equal((true, (PairingFailureReason?)null), Next(DeviceStateNotificationType.PairingCompleted).Data);
        var paired = Assert.IsType<HwDeviceInformation>(Next(DeviceStateNotificationType.OnInitDonglePortDevice).Data);
        Assert.Equal("Plus M2", paired.Name);
        Assert.Equal(12, events.Count(e => e.NotificationType == DeviceStateNotificationType.PinPressProgress));
        Assert.Single(events, e => e.NotificationType == DeviceStateNotificationType.PairingCompleted);
        Assert.Equal(2, connector.GetPortDeviceInfoMap(Dongle).Count);
    }

    [Fact]
    public async Task KeyboardPairing_ADigitPressedBeforeItsWaitBegan_Counts()
    {
        var pairing = new BridgeEPairingState(TestFiles.Log, null!);
        pairing.HandleProtocolEvent(0, 1, (byte)BleToHostReportKind.SMPKeypressEntered, [0]);
        Assert.True(await pairing.WaitForKeyboardDigitAsync(0, 1));
    }

    [Fact]
    public void ConnectingAMacTheScanDidNotFind_FailsThePairing()
    {
        var (connector, receiver) = Receiver();
        Assert.True(connector.StartPairing(receiver));
        Next(DeviceStateNotificationType.ScanDevicesDetected);

        Assert.True(connector.ConnectScannedDevice(receiver, "01-02-03-04-05-06", "mouse"));
        Assert.Equal((false, (PairingFailureReason?)PairingFailureReason.pin_generate), Next(DeviceStateNotificationType.PairingCompleted).Data);
    }

    [Fact]
    public void RemovePairing_ForgetsThePairedMouse()
    {
        var (connector, receiver) = Receiver();
        Next(DeviceStateNotificationType.OnInitDonglePortDevice);

        Assert.True(connector.RemovePortSetting(receiver, "A1-B2-C3-D4-E5-F6"));
        Assert.Equal(Serial, Assert.IsType<HwDeviceInformation>(Next(DeviceStateNotificationType.OnRemovalDonglePortDevice).Data).SerialNumber);
        Assert.Empty(connector.GetPortDeviceInfoMap(Dongle));
        Assert.Empty(connector.GetDongleStatus(receiver).Item2.port);
    }

    [Fact]
    public void PairedMouseSetting_IsReadOverTheReceiver()
    {
        var (connector, _) = Receiver();
        Next(DeviceStateNotificationType.OnInitDonglePortDevice);

        Assert.Equal("""[{"payload":{"index":1,"list":[1000]}}]""", Read(connector, Setting("2A04", "2")));
    }

    [Fact]
    public void HardwareService_DeviceTheDriverDoesNotServe_OpensNoLink()
    {
        var service = new HardwareService(new ReaderWriterLockSlim(), TestFiles.Log);

        Assert.False(service.Initialize(DevicePath, 6, ProductCode.Bridge_E_Dongle, out var bind));
        Assert.False(service.TryGetPlusFunctionService<IDriverApi>(bind.transmissionId, out _));
    }

    [Fact]
    public void PairedDeviceCacheStore_KeepsChildrenUntilDisconnectedOrRemoved()
    {
        var store = new PairedDeviceCacheStore();
        var mouse = new TelinkPairedDeviceInfo { vid = 0x1234, pid = 0x2001, mac_address = [0x0A, 0x1B, 0x2C, 0x3D, 0x4E, 0x5F] };
        var keyboard = new TelinkPairedDeviceInfo { vid = 0x1234, pid = 0x2002, mac_address = [1, 2, 3, 4, 5, 6] };
        store.Save(mouse, true, new SytemexPlusDeviceInformation { name = [(byte)'M', 0, (byte)'1', 0, 0, 0] });
        store.Save(keyboard, false);

        Assert.Equal(mouse.mac_address, Assert.Single(store.GetConnectedItemsWithChildDeviceInfo()).PairedDeviceInfo.mac_address);
        var mouseState = store.GetPortPairedStateList().Single(s => s.isConnected);
        Assert.Equal(("0A-1B-2C-3D-4E-5F", "M1"), (mouseState.macAddress, mouseState.name));

        // Disconnecting keeps the child's information for the next connect; a later Save without it drops it.
        Assert.True(store.UpdateConnectionState("0A-1B-2C-3D-4E-5F", false));
        Assert.Empty(store.GetConnectedItems());
        Assert.True(store.TryGet("0A-1B-2C-3D-4E-5F", out var kept) && kept.ChildDeviceInfo.HasValue);
        store.Save(mouse, true);
        Assert.Empty(store.GetConnectedItemsWithChildDeviceInfo());

        Assert.False(store.UpdateConnectionState("0a-1b-2c-3d-4e-5f", false));
        Assert.True(store.Remove("0A-1B-2C-3D-4E-5F"));
        Assert.Equal(keyboard.pid, Assert.Single(store.GetPortPairedStateList()).pid);
        store.ReplaceAll([]);
        Assert.Empty(store.GetPairedDevices());
    }
}
