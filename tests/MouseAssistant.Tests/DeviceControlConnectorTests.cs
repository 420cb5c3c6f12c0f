/*
 * The device-control connector as the program joins it: the real property collection, function-setting builder,
 * SW filter-installed device, ControlledDeviceOperation and MappDriver.FunctionInstaller, over the stand-ins of
 * stubs/ (SytemexAgentService for the filter driver, read back through its sent_data export; cfgmgr32 for the
 * filter-driver interface lookup, answered from the device table written here). A GATT double records which
 * Bluetooth address the battery read goes to.
 */
using System.Runtime.InteropServices;
using BluetoothLE;
using DeviceControl;
using DeviceControl.SW.FilterDriver;
using DeviceControlPropertyCollector;
using DeviceDetection;
using DeviceSettingReader;
using DongleSettingReader;
using Gesture;
using I18n;
using JsonIO;
using MappDriver;
using ReferenceSource;
using RegistryWatcher;
using ShortcutDefinitionReader;
using UiNotification;
using UserSettingReader;
using ConnectionType = DeviceDetection.ConnectionType;
using MappFunc = MappDriver.FullFunctionDefinition.MappFunc;
using MappOperation = MappDriver.FullFunctionDefinition.MappOperation;

namespace MouseAssistant.Tests;

/// <summary>
/// xUnit makes a new instance for each test and calls Dispose after it, so the files one test
/// writes are gone before the next test runs.
/// </summary>
public class DeviceControlConnectorTests : IDisposable
{
    static readonly string DeviceFile = TestFiles.ProgramFiles(@"\SYTEMEX\MouseAssistant\DeviceSetting\device_setting.json");
    /// <summary>
    /// The file name carries the mouse's vendor, product and revision in hexadecimal, while the
    /// user file gives them in decimal: 4660 is 0x1234 and 66 is 0x0042.
    /// </summary>
    static readonly string UserFile = TestFiles.LocalAppData(@"\Programs\SYTEMEX\MouseAssistant\vid1234_pid0042_rev0000.json");
    const string DeviceTable = "cfgmgr32_devices.txt";

    /// <summary>
    /// Fills data with what the connector last sent the driver for a path, function id and key;
    /// every call here asserts that the returned count equals the length it asked for.
    /// </summary>
    [DllImport("SytemexAgentService.dll", EntryPoint = "sent_data")]
    static extern int SentData([MarshalAs(UnmanagedType.LPWStr)] string path, uint id, uint key, byte[] data, int length);

    readonly Gatt gatt = new();
    /// <summary>
    /// Stays null in the test that never calls Arrive, which is why Dispose uses the
    /// null-conditional call.
    /// </summary>
    DeviceControlConnector? connector;

    public void Dispose()
    {
        connector?.Dispose();
        // File.Delete does not throw for a missing file, so files a test never wrote can be passed
        // too.
        foreach (var path in new[] { DeviceFile, UserFile, DeviceTable }) File.Delete(path);
    }

    /// <summary>
    /// Profile p1 is selected; its Button1 gets the given number and its TiltLeft gets 263. Profile
    /// p2 is assigned to C:\ed.exe and its Button1 is 259. The tests pass 257 and 258 and expect
    /// MOUSE_BUTTON1 and MOUSE_BUTTON2 in the driver.
    /// </summary>
    static void WriteUserFile(int selectedButton1)
    {
        // With three dollar signs, interpolation needs three braces, so the JSON's own single and
        // double braces stay literal.
        TestFiles.Write(UserFile, $$$"""
            {"mouse":{"ma_enable":true,"information":{"vid":4660,"pid":66,"rev":0}},
             "profile":{"select_id":"p1","item":[
               {"name":"Default","id":"p1","button":{"item":[{"name":"Button1","function":{"number":{{{selectedButton1}}}}},
                  {"name":"TiltLeft","function":{"number":263}}]}},
               {"name":"Editor","id":"p2","assign_app":true,"button":{"item":[{"name":"Button1","function":{"number":259}}]}}]},
             "application":[{"profile_id":"p2","name":"ed","path":"C:\\ed.exe"}]}
            """);
    }

    /// <summary>The connector as the program joins it, over the loaders of the setting files the test wrote.</summary>
    internal static DeviceControlConnector NewConnector(IGattAccessProvider gatt)
    {
        // The collection and its hardware-config creation share one JsonReader and one
        // DeviceSettingLoader; the builder and the infrastructure each get their own
        // SwapMouseButtonsWatcher.
        var log = TestFiles.Log;
        var reader = new JsonReader(log);
        var deviceLoader = new DeviceSettingLoader(reader, log);
        var collection = new DeviceControlPropertyCollection(new HardwareConfigCreation(new DongleSettingLoader(reader, log), deviceLoader), deviceLoader, log);
        var builder = new FunctionSettingBuilder(new UserSettingLoader(reader, log), new InputKeyLoader(reader, log), new SwapMouseButtonsWatcher(log));
        var infrastructure = new DeviceControlInfrastructure(new FunctionInstaller(log), new GestureEntryBase(), gatt, new SwapMouseButtonsWatcher(log));
        SynchronizationContext.SetSynchronizationContext(null); // Toast then queues but shows nothing (showing needs Windows)
        return new DeviceControlConnector(collection, builder, new Toast(new LanguageSelector(AppLanguage.en), log), infrastructure, log);
    }

    /// <summary>A plain mouse (SwControl) arrives; returns the filter-driver path its interface is found under.</summary>
    (DeviceInformation, string) Arrive(string name, ConnectionType connection = ConnectionType.USB, ulong address = 0)
    {
        // Both paths come from the name, so each test has its own device: for "connector1" the id
        // is HID\VID_1234&PID_0042\connector1 and the filter path is \\?\HID#connector1#{…}.
        string id = $@"HID\VID_1234&PID_0042\{name}", filter = $@"\\?\HID#{name}#{{d379b79f-4dd7-4c4a-b909-fc885d487438}}";
        // Two tab-separated rows: the mouse's instance id with three empty fields, then an id
        // ending in \F followed by the mouse id, the same GUID the filter path ends with, and the
        // filter path.
        TestFiles.Write(DeviceTable, $"{id}\t\t\t\n{id}\\F\t{id}\td379b79f-4dd7-4c4a-b909-fc885d487438\t{filter}\n");
        // A single entry for vid 0x1234, pid 0x0042 and revision 0, whose mouse report has its
        // buttons starting at bit 8 and taking 5 bits; with no hw_device part the device is
        // classed SwControl, as Arrive asserts.
        TestFiles.Write(DeviceFile, """[{"vid":4660,"pid":66,"rev":0,"name":"Plain","agent":{"device":{"mouse":[{"id":1,"button":[8,5]}]}}}]""");
        WriteUserFile(257);
        connector = NewConnector(gatt);

        var mouse = new DeviceInformation
        {
            InstanceId = id, InstancePath = $@"\\?\hid#{name}", VendorId = 0x1234, ProductId = 0x0042, Usage = 2, UsagePage = 1,
            ConnectionType = connection, BluetoothAddress = address,
        };
        // DeviceArrived returns whether the collection added the device and the property it
        // derived for it.
        var (added, property) = connector.DeviceArrived(mouse);
        Assert.True(added);
        Assert.Equal(DeviceClassType.SwControl, property.DeviceClassType);
        // The test gets the mouse back so it can remove it later, and the filter path so it can
        // read what the driver was sent.
        return (mouse, filter);
    }

    /// <summary>
    /// Reads the one-byte StartFilterFunction state for the filter path; only 1 counts as started.
    /// </summary>
    internal static bool Started(string filter)
    {
        var data = new byte[1];
        Assert.Equal(1, SentData(filter, (uint)MappDriver.NativeMethods.Function.StartFilterFunction, 0, data, 1));
        return data[0] == 1;
    }

    /// <summary>The function and operation of one MAPP_CONFIG slot (CbSize, then 31-byte slots) the driver was given.</summary>
    static (MappFunc, byte) Slot(string filter, int slot)
    {
        // The first 4 bytes come before slot 0, so slot n has its function as the ushort at 4 +
        // 31n and its operation at 6 + 31n. Slot 0 uses bytes 4–5 and 6; slot 2 uses bytes 66–67
        // and 68.
        var config = new byte[384];
        Assert.Equal(384, SentData(filter, (uint)MappDriver.NativeMethods.Function.SetFilterFunction, 0, config, 384));
        return ((MappFunc)BitConverter.ToUInt16(config, 4 + slot * 31), config[6 + slot * 31]);
    }

    /// <summary>
    /// Button1 is slot 0.
    /// </summary>
    static MappFunc Button1(string filter) => Slot(filter, 0).Item1;

    [Fact]
    public void ArrivingMouseIsFilteredWithItsProfileAndLeavingStopsIt()
    {
        var (mouse, filter) = Arrive("connector1");
        Assert.True(Started(filter));
        // Profile p1's Button1 number 257 reaches the driver as MOUSE_BUTTON1.
        Assert.Equal(MappFunc.MOUSE_BUTTON1, Button1(filter));
        var hardware = new byte[33]; // the mouse hardware config (usage 2): size, vendor id, product id, ...
        // Read with key 2; the product id is the ushort at byte 6, so 0x0042 must come back there.
        Assert.Equal(33, SentData(filter, (uint)MappDriver.NativeMethods.Function.SetFilterHardwareConfig, 2, hardware, 33));
        Assert.Equal(0x0042, BitConverter.ToUInt16(hardware, 6));
        // One registered device matches vid 0x1234, pid 0x0042, revision 0 and type Mouse; after
        // DeviceRemoved the count is 0 and the filter reads as stopped.
        Assert.Equal(1, connector!.GetSameModelCount(0x1234, 0x0042, 0, DeviceType.Mouse));

        connector.DeviceRemoved(mouse);
        Assert.False(Started(filter));
        Assert.Equal(0, connector.GetSameModelCount(0x1234, 0x0042, 0, DeviceType.Mouse));
    }

    [Fact]
    public void TiltLeftSettingReachesItsFixedSlot()
    {
        var (_, filter) = Arrive("connector5");
        // Profile p1's TiltLeft number 263 lands in the fixed tilt-left slot as function
        // MOUSE_TILT with operation MOUSE_TILT_LEFT.
        Assert.Equal((MappFunc.MOUSE_TILT, (byte)MappOperation.MOUSE_TILT_LEFT), Slot(filter, MappDriver.NativeMethods.MAPP_CONFIG_BUTTON_TILT_LEFT));
    }

    [Fact]
    public void ReloadAndForegroundAppReapplyTheProfile()
    {
        var (_, filter) = Arrive("connector2");
        WriteUserFile(258);
        // ReloadUserSetting for this vid, pid and revision re-reads the rewritten file and sends
        // the new config, so number 258 makes Button1 MOUSE_BUTTON2.
        connector!.ReloadUserSetting(0x1234, 0x0042, 0);
        Assert.Equal(MappFunc.MOUSE_BUTTON2, Button1(filter));

        // C:\ed.exe is the application assigned to p2, so p2's Button1 number 259 is sent as
        // MOUSE_AUTOSCROLL. A path with no assigned profile goes back to the selected p1 and its
        // reloaded 258.
        connector.ForegroundWindowUpdated(@"C:\ed.exe");
        Assert.Equal(MappFunc.MOUSE_AUTOSCROLL, Button1(filter));
        connector.ForegroundWindowUpdated(@"C:\other.exe");
        Assert.Equal(MappFunc.MOUSE_BUTTON2, Button1(filter));
    }

    [Fact]
    public void PauseAndResumeStopAndRestartTheFilter()
    {
        var (_, filter) = Arrive("connector3");
        connector!.PauseAllDevices();
        Assert.False(Started(filter));
        var macro = new byte[31]; // the stop first resets the macro keys held
        // The macro channel is read with an empty path; its first ushort is the function of the
        // macro sent, which must be KEY_RESET_ALL.
        Assert.Equal(31, SentData("", (uint)MappDriver.NativeMethods.Function.SendMacro, 0, macro, 31));
        Assert.Equal((ushort)MappFunc.KEY_RESET_ALL, BitConverter.ToUInt16(macro));
        // Resuming starts the same filter again, so Started reads 1.
        connector.ResumeAllDevices();
        Assert.True(Started(filter));
    }

    [Fact]
    public void BatteryIsAskedOfBluetoothLeMiceOverGattAtTheirAddress()
    {
        // Arrives as a Bluetooth LE mouse with address 0xA1B2C3D4E5F6, the address the battery
        // read must use.
        Arrive("connector4", ConnectionType.BluetoothLE, 0xA1B2C3D4E5F6);
        // The double reports the device out of reach: after a connect the read names WinRT's battery-service UUID,
        // which is absent here (touching it even brings the test host down), so no level comes back.
        Assert.Empty(connector!.GetBatteryStatusAll());
        // Exactly one connect attempt is recorded, at the address given in DeviceInformation.
        Assert.Equal([0xA1B2C3D4E5F6UL], gatt.Connected);
    }

    [Fact]
    public void ProMaModeSwitchStartsAndStopsTheFilterDevicesOnItsInterface()
    {
        var devices = new ControlledDeviceOperation(TestFiles.Log);
        // control and filter share the composite path usb1, and elsewhere is on usb2; each Peer
        // broadcasts with its first constructor argument as its path.
        Peer control = new("feature", "usb1"), filter = new("mouse", "usb1"), elsewhere = new("other", "usb2");
        // Each peer is added under the same path it reports as DeviceInstancePath; && makes the
        // assert need all three additions to succeed.
        Assert.True(devices.Add("feature", control) && devices.Add("mouse", filter) && devices.Add("other", elsewhere));

        // The start and stop broadcasts from the usb1 device must reach the other usb1 device as
        // Control calls in that order, and nothing must reach the usb2 device.
        control.Raise(ControlProperty.StartFilterDriver);
        control.Raise(ControlProperty.StopFilterDriver);

        Assert.Equal([ControlProperty.StartFilterDriver, ControlProperty.StopFilterDriver], filter.Controls);
        Assert.Empty(elsewhere.Controls);
    }

    /// <summary>A registered device that records the controls it gets and raises broadcasts.</summary>
    sealed class Peer(string path, string composite) : IReadOnlyControlledDevice
    {
        /// <summary>
        /// Records each Control call in order; Control always answers true.
        /// </summary>
        public readonly List<ControlProperty> Controls = [];
        /// <summary>
        /// Sends the constructor's path with the broadcast, so the operation can tell which
        /// registered device raised it.
        /// </summary>
        public void Raise(ControlProperty property) => DeviceStateUpdate?.Invoke(this, new DeviceStateBroadcastEventArgs(property, path));
        public ushort VendorId => 0x1234;
        public ushort ProductId => 0x0042;
        public ushort Revision => 0;
        public ushort RevisionUi => 0;
        public string UsbCompositeOrBtHidInstancePath => composite;
        public string DeviceInstancePath => path;
        public DeviceType DeviceType => DeviceType.Mouse;
        public event EventHandler? DeviceStateUpdate;
        public State CurrentState => State.Initialized;
        public bool Initialize() => true;
        public bool Destroy() => true;
        public object? Read(ReadProperty property, object? value = null) => null;
        public bool Write(WriteProperty property, object? value = null) => false;
        public bool Control(ControlProperty property, object? value = null) { Controls.Add(property); return true; }
    }

    /// <summary>Records the addresses a battery read tries to connect to; no device is in reach.</summary>
    sealed class Gatt : IGattAccessProvider, IGattAccess
    {
        public readonly List<ulong> Connected = [];
        /// <summary>
        /// Every IGattAccess the connector creates is this same object, so Connected collects the
        /// attempts from all of them.
        /// </summary>
        public IGattAccess CreateInstance() => this;
        /// <summary>
        /// Records the address and answers false, so no device is ever reported as connected.
        /// </summary>
        public Task<bool> Connect(ulong bluetoothAddress, int timeoutMs = 5000) { Connected.Add(bluetoothAddress); return Task.FromResult(false); }
        public Task<IReadOnlyList<GattServiceSnapshot>> GetGattServicesAsync(ulong bluetoothAddress, int timeoutMs = 5000) => Task.FromResult<IReadOnlyList<GattServiceSnapshot>>([]);
        public Task<bool> ScanService(Guid serviceUuid, int timeoutMs = 5000) => Task.FromResult(false);
        public Task<bool> SelectService(Guid serviceUuid) => Task.FromResult(false);
        public Task<byte[]> Read() => Task.FromResult(Array.Empty<byte>());
        public bool Disconnect() => true;
        public void Dispose() { }
    }
}
