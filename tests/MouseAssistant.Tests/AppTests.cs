/*
 * The program's start (007) as DiContainerFactory joins it, the test being the settings app on the UI pipe: each
 * request type IpcConnector handles, the `started` replay, the internal pipe's commands and the virtual-bus
 * readiness. Wired as ModuleRegister.Start wires them (ModuleRegister itself needs the tray icon, hid.dll and
 * message windows). Device control is a double of IDeviceControlConnector, answering each request for a Pro mouse
 * and receiver at once (the connector's own jobs over the stand-ins are in DeviceControlConnectorTests and
 * ProHardwareServiceTests). Gestures are a double of IGestureEntryBase (the cursor and the stroke overlay need user32
 * and WPF).
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO.Pipes;
using System.Text;
using DeviceControl;
using DeviceControl.HW;
using DeviceControl.SW.FilterDriver;
using DeviceControlPropertyCollector;
using DeviceDetection;
using Gesture;
using HidInput;
using I18n;
using Microsoft.Extensions.DependencyInjection;
using ReferenceSource;
using UICommunication;
using UserSettingReader;
using MappFunc = MappDriver.FullFunctionDefinition.MappFunc;

namespace MouseAssistant.Tests;

/// <summary>
/// One instance is shared by every AppTests test through IClassFixture, so the pipe server, the
/// client connection and the provider are built once. Fields such as Devices, Device.Answer and
/// Device.DongleClass keep their values from one test to the next, which is why tests that change
/// them set them back.
/// </summary>
public sealed class AppFixture : IDisposable
{
    /// <summary>
    /// Both setting files are written in the constructor before the provider is built, so the
    /// setting load services find the Pro model and the receiver. Dispose deletes them again.
    /// </summary>
    static readonly string DeviceFile = TestFiles.ProgramFiles(@"\SYTEMEX\MouseAssistant\DeviceSetting\device_setting.json");
    static readonly string DongleFile = TestFiles.ProgramFiles(@"\SYTEMEX\MouseAssistant\DongleSetting\dongle_setting.json");
    internal static readonly string AppFile = TestFiles.LocalAppData(@"\Programs\SYTEMEX\MouseAssistant\ma_setting.json");
    internal static readonly string InstallerFile = TestFiles.LocalAppData(@"\Programs\SYTEMEX\MouseAssistant\installer_setting.json");

    /// <summary>
    /// These two doubles are registered after Program() in the constructor. A single-service
    /// resolve in Microsoft.Extensions.DependencyInjection returns the last registration, so these
    /// instances answer for the interfaces.
    /// </summary>
    public readonly Connector Device = new();
    public readonly Gestures Gesture = new();
    public readonly ServiceProvider Provider;
    internal readonly IpcConnector Ipc;
    /// <summary>
    /// The UiStarted handler reads this each time a "started" message arrives, so a test sets it
    /// before sending one.
    /// </summary>
    internal IReadOnlyList<DeviceInformation> Devices = [];
    readonly NodePipeServer server;
    readonly NamedPipeClientStream client;
    /// <summary>
    /// frames gets one string per '\f'-terminated frame from the reader thread. handled gets one
    /// bool per handler result, and Send waits on it.
    /// </summary>
    readonly BlockingCollection<string> frames = [];
    readonly BlockingCollection<bool> handled = [];

    /// <summary>The registrations DiContainerFactory.Create makes, in its order.</summary>
    internal static ServiceCollection Program()
    {
        // A new collection is built on every call, so the registration test can build its own
        // provider without the fixture's doubles.
        var services = new ServiceCollection();
        services.AddSingleton(TestFiles.Log);
        services.AddDeviceCoreServices();
        services.AddIpcCoreServices();
        services.AddNotifyIconServices();
        services.AddRegistryWatcherServices();
        services.AddWindowsEventServices();
        services.AddSettingLoadServices();
        services.AddConfigurationServices();
        services.AddDeviceControlServices();
        services.AddIpcServices();
        return services;
    }

    public AppFixture()
    {
        // The vid, pid and rev here match the values the Connector double reports. That lets the
        // "mouse" device in the started test find the model named "Pro".
        TestFiles.Write(DeviceFile, """[{"vid":4660,"pid":66,"rev":0,"name":"Pro","agent":{"device":{"mouse":[{"id":1}]}}}]""");
        TestFiles.Write(DongleFile, """[{"vid":4660,"pid":8193,"rev":0,"name":"Receiver","agent":{"device":{"feature":[{"id":6}]}}}]""");
        // Without this file the app setting starts from defaults. The reload test writes its own
        // copy later.
        File.Delete(AppFile);
        SynchronizationContext.SetSynchronizationContext(null); // LanguageSelector raises at once, Toast shows nothing
        var services = Program();
        // These are added after Program() so that they, and not Program's registrations, are
        // resolved for both interfaces.
        services.AddSingleton<IDeviceControlConnector>(Device);
        services.AddSingleton<IGestureEntryBase>(Gesture);
        Provider = services.BuildServiceProvider();
        server = Provider.GetRequiredService<NodePipeServer>();
        Ipc = Provider.GetRequiredService<IpcConnector>();
        // As ModuleRegister.Start subscribes them (OnUiRequestReceived, OnUiStarted).
        server.PipeContent.RequestReceived += r => handled.Add(Ipc.UiRequestReceived(r));
        // Each started message adds exactly one result to handled, just as each request does in
        // the line above. This keeps Send's single TryTake in step with the messages.
        server.PipeContent.UiStarted += (_, _) => handled.Add(Ipc.RespondUiStarted(Devices));
        // The server listens before the client connects. Connect gives up after 5000 ms if no pipe
        // is found.
        server.EnableIPC();
        client = new NamedPipeClientStream(".", "tmp-Sytemex.MouseAssistant6", PipeDirection.InOut);
        client.Connect(5000);
        // A background thread does not keep the test host alive. It reads one byte at a time
        // because frames have no length prefix and end at a form feed.
        new Thread(() =>
        {
            var frame = new List<byte>();
            try
            {
                // ReadByte returns -1 at end of stream, which ends the loop. A pipe closed under
                // it throws instead, and the catch below handles that.
                for (int b; (b = client.ReadByte()) != -1;)
                {
                    // Bytes are collected and decoded only when the frame ends, so a multi-byte
                    // UTF-8 character split across reads still decodes whole. For example, the
                    // bytes of {} followed by '\f' give the string "{}".
                    if (b != '\f') { frame.Add((byte)b); continue; }
                    frames.Add(Encoding.UTF8.GetString([.. frame]));
                    frame.Clear();
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
                // The pipe closes when the fixture ends.
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>Sends one message as the settings app; gives the handler's result and the frames sent back, one a line.</summary>
    public (bool accepted, string frames) Send(string message)
    {
        // Calls are cleared here, so a test's assertions see only what this one message caused.
        Device.Calls.Clear();
        // The form feed ends the message, the same delimiter the reader thread splits on.
        client.Write(Encoding.UTF8.GetBytes(message + "\f"));
        client.Flush();
        // The test fails if no handler result arrives within five seconds, for example when the
        // message raises neither RequestReceived nor UiStarted.
        Assert.True(handled.TryTake(out var accepted, 5000));
        return (accepted, Frames());
    }

    /// <summary>
    /// The data argument is raw JSON inserted as it stands, "null" by default. With $$$, single
    /// braces stay literal and triple braces interpolate. For example, Ask("StopPairing",
    /// """{"serial":"01-02"}""") sends
    /// {"type":"request","data":{"type":"StopPairing","data":{"serial":"01-02"},"response":false}}.
    /// </summary>
    public (bool accepted, string frames) Ask(string type, string data = "null", bool response = false) =>
        Send($$$"""{"type":"request","data":{"type":"{{{type}}}","data":{{{data}}},"response":{{{(response ? "true" : "false")}}}}}""");

    /// <summary>The next frame, for what the server sends from another thread.</summary>
    public string NextFrame() => frames.TryTake(out var frame, 5000) ? frame : "";

    /// <summary>The frames sent so far: the server writes in order, so a marker sent now comes after all of them.</summary>
    public string Frames()
    {
        // This is the exact frame that UpdateStatus(none, "marker") produces. Collection stops
        // when it appears and does not include it.
        const string marker = """{"type":"none","data":"marker"}""";
        Assert.True(server.UpdateStatus(SendMessageType.none, "marker"));
        var list = new List<string>();
        while (frames.TryTake(out var frame, 5000) && frame != marker) list.Add(frame);
        // The result is "" when the marker is the only frame. If the marker never arrives, the
        // last TryTake times out and the frames read so far are returned.
        return string.Join("\n", list);
    }

    public void Dispose()
    {
        // Disposing the client after the server stops ends the reader thread, either through end
        // of stream or through the exceptions it catches.
        server.DisableIPC();
        client.Dispose();
        Provider.Dispose();
        // InstallerFile is listed too, because tests write it and only a successful started run
        // deletes it.
        foreach (var path in new[] { DeviceFile, DongleFile, AppFile, InstallerFile }) File.Delete(path);
    }

    /// <summary>Device control that records what reaches it; Pro device 0A-FF on USB, receiver 01-02 with one wireless mouse.</summary>
    public sealed class Connector : IDeviceControlConnector
    {
        /// <summary>
        /// Each recorded call is text such as "StopPairing 01-02". Serials are printed by Hex.
        /// </summary>
        public readonly List<string> Calls = [];
        /// <summary>
        /// Every recorded call returns this value. Tests set it to false to make a call fail and
        /// set it back to true right after.
        /// </summary>
        public bool Answer = true;
        /// <summary>
        /// This is the class reported for the path "receiver" and by GetDongleStatus. It decides
        /// which dongle message type goes out.
        /// </summary>
        public DeviceClassType DongleClass = DeviceClassType.G1000Feature;
        /// <summary>
        /// The started frames show this serial 0A-FF, the wired connection and firmware 1.2.3.
        /// Paired is the wireless device on the receiver's port 1.
        /// </summary>
        static readonly HwDeviceInformation Pro = new() { VendorId = 4660, ProductId = 66, SerialNumber = [0x0A, 0xFF], ConnectType = ConnectType.wired, FwVersion = new(1, 2, 3) };
        static readonly HwDeviceInformation Paired = new() { VendorId = 4660, ProductId = 66, SerialNumber = [0x0B], ConnectType = ConnectType.wireless };
        static readonly HwDeviceInformation Receiver = new() { VendorId = 4660, ProductId = 8193, SerialNumber = [0x01, 0x02] };

        /// <summary>
        /// Recording and answering happen in one step, so a call counts even when Answer is false.
        /// </summary>
        bool Call(string call) { Calls.Add(call); return Answer; }
        /// <summary>
        /// BitConverter.ToString turns {0x0A, 0xFF} into "0A-FF", the same form the requests use
        /// for serials. A call line therefore shows the request's serial unchanged only if it was
        /// parsed to those bytes.
        /// </summary>
        static string Hex(byte[] serial) => BitConverter.ToString(serial);

        public event DeviceStateChangeEventHandler? DeviceStateChanged;
        /// <summary>
        /// The second Battery has default information, which the battery test expects as vid, pid
        /// and rev 0.
        /// </summary>
        public IReadOnlyList<Battery> GetBatteryStatusAll() =>
            [new() { value = 80, information = new() { vid = 1, pid = 2, rev = 3 } }, new() { value = 5 }];
        public void ReloadUserSetting(int vid, int pid, int rev) => Call($"ReloadUserSetting {vid} {pid} {rev}");
        /// <summary>
        /// "pro" gets IstProFeature and "receiver" gets DongleClass. Any other path, such as
        /// "mouse", gets SwControl.
        /// </summary>
        public DeviceControlProperty GetSelectDeviceProperty(string path) => new()
        {
            DeviceInstancePath = path,
            DeviceClassType = path switch { "pro" => DeviceClassType.IstProFeature, "receiver" => DongleClass, _ => DeviceClassType.SwControl },
        };
        /// <summary>
        /// Every path except "receiver" gets the Pro information, including serial 0A-FF.
        /// </summary>
        public HwDeviceInformation GetHwDeviceInfo(string path) => path == "receiver" ? Receiver : Pro;
        /// <summary>
        /// The 2 here shows up as connecter_id in the started HwRead frame.
        /// </summary>
        public byte GetSelectionConnectId(byte[] serial) => 2;
        /// <summary>
        /// This overload is not recorded. It supplies the dpi 800 setting in the started HwRead
        /// frame.
        /// </summary>
        public IReadOnlyList<HwSetting> GetHwUserSetting(byte[] serial) => [new(["dpi"], "t", "read", 800)];
        public IReadOnlyList<HwSetting> GetHwUserSetting(byte[] serial, HwSetting[] settings)
        {
            // Only the first setting's first target goes into the record, which is enough for the
            // single-setting requests. Each returned setting keeps tgt, type and act, with val set
            // to 800.
            Call($"GetHwUserSetting {Hex(serial)} {settings[0].tgt[0]}");
            return settings.Select(s => new HwSetting(s.tgt, s.type, s.act, 800)).ToList();
        }
        /// <summary>
        /// Only the first setting is recorded, as target=value. For example, dpi at 1600 gives
        /// "EditHwUserSetting 0A-FF dpi=1600".
        /// </summary>
        public bool EditHwUserSetting(byte[] serial, HwSetting[] setting) => Call($"EditHwUserSetting {Hex(serial)} {setting[0].tgt[0]}={setting[0].val}");
        /// <summary>
        /// The device in the status is built from the serial passed in, so the reply echoes the
        /// request's serial along with the receiver's vid and pid.
        /// </summary>
        public (DeviceClassType, DongleStatus) GetDongleStatus(byte[] serial) =>
            (DongleClass, new DongleStatus(new HwDevice(Hex(serial), 4660, 8193, 0), ["paired"]));
        /// <summary>
        /// Port 1 holds Paired, which produces the second HwDeviceArrived in the started test.
        /// </summary>
        public ReadOnlyDictionary<byte, HwDeviceInformation> GetPortDeviceInfoMap(string path) => new(new Dictionary<byte, HwDeviceInformation> { [1] = Paired });
        public (DeviceClassType, ushort[]) GetAvailableCommands(byte[] serial) => (DeviceClassType.IstProFeature, []);
        public bool RunFactoryReset(byte[] serial, FactoryResetCategory[] categories) => Call($"RunFactoryReset {Hex(serial)} {string.Join(",", categories)}");
        public bool StartPairing(byte[] serial, byte portNum) => Call($"StartPairing {Hex(serial)} {portNum}");
        /// <summary>
        /// The overload without a port is the one RestartScanMode reaches, as the test data shows.
        /// </summary>
        public bool StartPairing(byte[] serial) => Call($"StartPairing {Hex(serial)}");
        public bool StopPairing(byte[] serial) => Call($"StopPairing {Hex(serial)}");
        public bool RemovePortSetting(byte[] serial, byte portNum) => Call($"RemovePortSetting {Hex(serial)} {portNum}");
        /// <summary>
        /// The MAC-address overload is the one RemovePairing reaches.
        /// </summary>
        public bool RemovePortSetting(byte[] serial, string macAddress) => Call($"RemovePortSetting {Hex(serial)} {macAddress}");
        public bool UpdateFirmware(byte[] serial, FwUpdateInfo info) => Call($"UpdateFirmware {Hex(serial)} {info.path}");
        public bool RebootDevice(byte[] serial) => Call($"RebootDevice {Hex(serial)}");
        public bool ConnectScannedDevice(byte[] serial, string mac, string type) => Call($"ConnectScannedDevice {Hex(serial)} {mac} {type}");
        public void Dispose() { }
    }

    /// <summary>A gesture entry whose strokes all go up.</summary>
    public sealed class Gestures : IGestureEntryBase
    {
        /// <summary>
        /// This records the device key of each gesture start, so a test can check that exactly one
        /// start happened.
        /// </summary>
        public readonly List<string> Started = [];
        public AppTheme CurrentTheme { get; set; }
        public bool StartGesture(string deviceKey) { Started.Add(deviceKey); return true; }
        /// <summary>
        /// The entries and the stroke flag are ignored, so both overloads record the key the same
        /// way.
        /// </summary>
        public bool StartGesture(IReadOnlyList<RegistrationGesture> entries, bool showStroke, string deviceKey) => StartGesture(deviceKey);
        public IReadOnlyList<string> EndGesture(string deviceKey) => ["up"];
    }
}

public class AppTests(AppFixture fx) : IClassFixture<AppFixture>
{
    [Fact]
    public void EveryRegistrationHasARealClassAndTheConnectorResolvesHere()
    {
        // This provider has no doubles. ValidateOnBuild makes BuildServiceProvider throw if any
        // registration cannot be constructed.
        using var provider = AppFixture.Program().BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
        Assert.IsType<DeviceControlConnector>(provider.GetRequiredService<IDeviceControlConnector>());
        // Getting the same object for both interfaces shows that one instance stands behind both
        // registrations.
        Assert.Same(provider.GetRequiredService<IGestureEntryBase>(), provider.GetRequiredService<IGestureEntry>());
    }

    [Fact]
    public void StartedGetsInstallerLanguageAndVersionThenEveryDeviceByClass()
    {
        // The language comes from this file. After the started message the file is gone, as the
        // last assertion checks.
        TestFiles.Write(AppFixture.InstallerFile, """{"Language":"ko"}""");
        // The frames for these devices come in the order the devices are listed. "pro" gives
        // HwDeviceArrived and HwRead. "receiver" gives DonglePairing, then HwDeviceArrived for
        // Paired on port 1. "mouse" gives DeviceArrived, named from device_setting.json.
        fx.Devices = [new() { InstancePath = "pro" }, new() { InstancePath = "receiver" },
            new() { InstancePath = "mouse", VendorId = 4660, ProductId = 66, Usage = 2, UsagePage = 1 }];

        // This message has no request envelope. It raises UiStarted, and the result comes from
        // RespondUiStarted.
        var (accepted, sent) = fx.Send("""{"type":"started","data":null}""");
        var frames = sent.Split('\n');

        Assert.True(accepted);
        Assert.Equal(["LanguageLaunchedUp", "UiLaunchedUp", "HwDeviceArrived", "HwRead", "DonglePairing", "HwDeviceArrived", "DeviceArrived"],
            frames.Select(f => (string)Newtonsoft.Json.Linq.JObject.Parse(f)["type"]!));
        Assert.StartsWith("""{"type":"LanguageLaunchedUp","data":"ko"}""", frames[0]);
        // Only the start of the frame is checked, so values after "ma" do not matter.
        Assert.StartsWith("""{"type":"UiLaunchedUp","data":{"ma":"6.0.0",""", frames[1]);
        Assert.Contains("""0A-FF","vid":4660,"pid":66,"rev":0},"battery_value":0,"connect":"wired","fw_version":"1.2.3",""", frames[2]);
        // connecter_id is 2 here because of GetSelectionConnectId. The RequestHwSetting reply
        // below has 0.
        Assert.Contains("""connecter_id":2,"setting":[{"tgt":["dpi"],"type":"t","act":"read","val":800}]""", frames[3]);
        Assert.Contains("""connect":"wireless",""", frames[5]);
        Assert.Contains("""name":"Pro",""", frames[6]);
        Assert.False(File.Exists(AppFixture.InstallerFile));
    }

    [Theory]
    [InlineData("LoadUserSetting", """{"vid":4660,"pid":66,"rev":1}""", "ReloadUserSetting 4660 66 1")]
    [InlineData("EditHwSetting", """{"device":{"serial":"0A-FF"},"setting":[{"tgt":["dpi"],"val":1600}]}""", "EditHwUserSetting 0A-FF dpi=1600")]
    [InlineData("ResetHwSetting", """{"serial":"0A-FF","categories":["setting","pairing"]}""", "RunFactoryReset 0A-FF setting,pairing")]
    [InlineData("StartPairing", """{"serial":"01-02","port":1}""", "StartPairing 01-02 1")]
    [InlineData("StopPairing", """{"serial":"01-02"}""", "StopPairing 01-02")]
    [InlineData("RemovePortSetting", """{"serial":"01-02","port":2}""", "RemovePortSetting 01-02 2")]
    [InlineData("RestartScanMode", """{"serial":"01-02"}""", "StartPairing 01-02")]
    [InlineData("ConnectScannedDevice", """{"serial":"01-02","macAddress":"AA:BB","deviceType":"mouse"}""", "ConnectScannedDevice 01-02 AA:BB mouse")]
    [InlineData("RemovePairing", """{"serial":"01-02","macAddress":"AA:BB"}""", "RemovePortSetting 01-02 AA:BB")]
    public void RequestReachesDeviceControlWithTheSerialAsBytes(string type, string data, string call)
    {
        // Each request is accepted, sends nothing back and makes exactly one connector call.
        Assert.Equal((true, ""), fx.Ask(type, data));
        Assert.Equal([call], fx.Device.Calls);
    }

    [Fact]
    public void UnknownTypeAndMissingPayloadAreRejected()
    {
        // A type that matches no handled name returns false. So does a known type whose data is
        // null. Neither reaches device control.
        Assert.Equal((false, ""), fx.Ask("reload_user_setting", """{"vid":4660,"pid":66,"rev":1}"""));
        Assert.Equal((false, ""), fx.Ask("EditHwSetting"));
        Assert.Empty(fx.Device.Calls);
    }

    [Fact]
    public void HwSettingIsReadBackForTheListedSettings()
    {
        // The request carries val 0, and the reply carries the 800 that the connector reads back.
        var (accepted, frames) = fx.Ask("RequestHwSetting", """{"device":{"serial":"0A-FF","vid":4660,"pid":66,"rev":0},"setting":[{"tgt":["dpi"],"type":"t","act":"read","val":0}]}""");
        Assert.True(accepted);
        Assert.Equal(["GetHwUserSetting 0A-FF dpi"], fx.Device.Calls);
        Assert.Equal("""{"type":"HwRead","data":{"device":{"serial":"0A-FF","vid":4660,"pid":66,"rev":0},"connecter_id":0,"setting":[{"tgt":["dpi"],"type":"t","act":"read","val":800}]}}""", frames);
    }

    [Theory]
    [InlineData(true, "success", "RebootDevice 0A-FF")]
    [InlineData(false, "failure", null)]
    public void FirmwareUpdateEndsAt100PercentAndRebootsOnlyOnSuccess(bool updated, string status, string? reboot)
    {
        // Answer decides what UpdateFirmware returns. It is set back before the assertions run, so
        // a failing assertion cannot leave false behind for later tests.
        fx.Device.Answer = updated;
        var (accepted, frames) = fx.Ask("UpdateDeviceFw", """{"device":{"serial":"0A-FF"},"path":"fw.bin","version":"1.3"}""");
        fx.Device.Answer = true;
        Assert.Equal(updated, accepted);
        // One FwUpdateStatus frame at 100 percent is sent both on success and on failure. Only
        // status differs.
        Assert.Equal($$$"""{"type":"FwUpdateStatus","data":{"serial":"0A-FF","percent":100,"status":"{{{status}}}"}}""", frames);
        // OfType<string> drops the null reboot entry, so the failure case expects only the
        // UpdateFirmware call.
        Assert.Equal(new[] { "UpdateFirmware 0A-FF fw.bin", reboot }.OfType<string>(), fx.Device.Calls);
    }

    [Theory]
    [InlineData("RequestDongleStatus", DeviceClassType.G1000Feature, "DongleStatus")]
    [InlineData("RequestScanResult", DeviceClassType.ER10Feature, "PlusDongleStatus")]
    public void DongleStatusGoesOutUnderTheReceiversSeries(string request, DeviceClassType series, string message)
    {
        // With G1000Feature the reply type is DongleStatus, and with ER10Feature it is
        // PlusDongleStatus, as the test data pairs them. The class is set back before the
        // assertions.
        fx.Device.DongleClass = series;
        var (accepted, frames) = fx.Ask(request, """{"serial":"01-02"}""");
        fx.Device.DongleClass = DeviceClassType.G1000Feature;
        Assert.True(accepted);
        Assert.Equal($$$"""{"type":"{{{message}}}","data":{"device":{"serial":"01-02","vid":4660,"pid":8193,"rev":0},"port":["paired"]}}""", frames);
    }

    [Fact]
    public void BatteryLevelIsOneMessagePerDevice()
    {
        // Each Battery from GetBatteryStatusAll becomes its own frame, in list order.
        Assert.Equal((true, """
            {"type":"BatteryStatus","data":{"value":80,"information":{"vid":1,"pid":2,"rev":3}}}
            {"type":"BatteryStatus","data":{"value":5,"information":{"vid":0,"pid":0,"rev":0}}}
            """), fx.Ask("RequestBatteryLevel"));
    }

    [Fact]
    public void DeviceSettingsAreSentForTheKnownModels()
    {
        // Of the two models asked for, only the one listed in device_setting.json comes back.
        var (accepted, frames) = fx.Ask("RequestCurose", """[{"vid":4660,"pid":66,"rev":0},{"vid":1,"pid":1,"rev":0}]""");
        Assert.True(accepted);
        Assert.Equal(["Pro"], Newtonsoft.Json.Linq.JObject.Parse(frames)["data"]!.Select(s => (string)s["name"]!));
    }

    [Fact]
    public void AppListsComeFromAppSearch()
    {
        // The path does not exist, so GetName falls back to the file name "ed" and GetIcon returns
        // "".
        Assert.Equal((true, """{"type":"AppIconCreated","data":[{"name":"ed","path":"/opt/ed.exe","icon":""}]}"""), fx.Ask("UiCreated", """["/opt/ed.exe"]"""));
        // No Start menu here: the list is empty.
        Assert.Equal((true, """{"type":"AppListCreated","data":[]}"""), fx.Ask("RequestAppList"));
    }

    [Fact]
    public void ForegroundAppIsReportedOnceWhenWatched()
    {
        // Before watching is enabled, the report returns false and sends nothing.
        Assert.False(fx.Ipc.RespondForegroundApp("/opt/ed.exe"));
        Assert.Equal((true, ""), fx.Ask("SetFgWindowWatchinStatus", response: true));
        // The first report after enabling returns true. A repeat of the same report returns false,
        // so only one ForegroundAppCreated frame goes out.
        Assert.True(fx.Ipc.RespondForegroundApp("/opt/ed.exe"));
        Assert.False(fx.Ipc.RespondForegroundApp("/opt/ed.exe"));
        Assert.Equal("""{"type":"ForegroundAppCreated","data":[{"name":"ed","path":"/opt/ed.exe","icon":""}]}""", fx.Frames());
    }

    [Fact]
    public void ForwardedGestureStartsAndItsResultGoesOutOnce()
    {
        // The two encoded ids differ only in Function. Only input carrying the first one starts a
        // gesture.
        var gesture = MappConfigDataAdapter.EncodeAppFunctionId(new() { Function = 0x0201 });
        var other = MappConfigDataAdapter.EncodeAppFunctionId(new() { Function = 0x0202 });
        VendorInputEventArgs Input(MappFunc state, ushort[] id) => new("dev", (ushort)state, id);

        // Nothing starts until forwarding is enabled.
        Assert.False(fx.Ipc.RespondGestureResult(Input(MappFunc.APP_GESTURE, gesture)));
        Assert.Equal((true, ""), fx.Ask("SetGestureInputForwarding", response: true));
        Assert.False(fx.Ipc.RespondGestureResult(Input(MappFunc.APP_GESTURE, other)));
        Assert.True(fx.Ipc.RespondGestureResult(Input(MappFunc.APP_GESTURE, gesture)));
        // SETUP after a started gesture ends it and sends the EndGesture result. A second SETUP
        // finds no gesture running and returns false.
        Assert.True(fx.Ipc.RespondGestureResult(Input(MappFunc.SETUP, gesture)));
        Assert.False(fx.Ipc.RespondGestureResult(Input(MappFunc.SETUP, gesture)));
        Assert.Equal(["dev"], fx.Gesture.Started);
        Assert.Equal("""{"type":"GestureResult","data":["up"]}""", fx.Frames());
    }

    [Fact]
    public void ReloadedAppSettingReachesLanguageAndGestureTheme()
    {
        var language = fx.Provider.GetRequiredService<LanguageSelector>();
        int updates = 0;
        // The handler counts LocaleUpdated events. The expected count of 1 shows the reload raised
        // it exactly once.
        language.LocaleUpdated += () => updates++;
        TestFiles.Write(AppFixture.AppFile, """{"Theme":"dark","Language":"ja","Notification":{}}""");

        Assert.Equal((true, ""), fx.Ask("ReloadMappSetting"));
        // One reload sets the language, passes the theme on to the gesture entry and raises
        // LocaleUpdated once.
        Assert.Equal((AppLanguage.ja, AppTheme.dark, 1), (language.CurrentLanguage, fx.Gesture.CurrentTheme, updates));
    }

    [Fact]
    public void InternalPipeCommandsShowOrCloseTheSettingsApp()
    {
        // As ModuleRegister builds it; App sends these commands on a second launch and on /uninstall.
        var internalPipe = new InternalPipeServer(() => fx.Ipc.SendShowSettingApp(), () => fx.Ipc.SendCloseSettingApp());
        internalPipe.EnableIPC();
        try
        {
            // The command reaches the show callback, whose frame is written from the server's
            // thread. NextFrame waits for it.
            Assert.True(NamedPipeClient.Send(InternalPipeHelper.INTERNAL_PIPE_NAME, InternalPipeHelper.LAUNCH_SETTING_APP));
            Assert.Equal("""{"type":"request","data":{"type":"ShowSettingApp","data":{},"response":false}}""", fx.NextFrame());
        }
        finally
        {
            // The pipe is disabled in finally, so a failed assertion does not leave it listening.
            internalPipe.DisableIPC();
        }
        // Uninstall closes the settings app, then shuts WPF down, which the test host lacks.
        Assert.Throws<FileNotFoundException>(() => internalPipe.processMessage(InternalPipeHelper.UNINSTALL));
        // The CloseSettingApp frame went out before the exception, so Frames still finds it.
        Assert.Equal("""{"type":"request","data":{"type":"CloseSettingApp","data":{},"response":false}}""", fx.Frames());
        // A message that matches neither command returns false.
        Assert.False(internalPipe.processMessage("{00000000-0000-0000-0000-000000000000}"));
    }

    [Fact]
    public void VirtualBusesAreReadyOnTheFourthDistinctArrivalWhileEnabled()
    {
        var tracker = new VirtualHidReadinessTracker();
        string[] buses = [.. Enumerable.Range(0, 4).Select(i => $@"ROOT\ElcVirtualBus\{i}")];
        // While disabled, arrivals never report ready, and pending retries are not kept.
        Assert.False(tracker.NotifyArrival(buses[0]));
        tracker.MarkPendingRetry("dev");
        Assert.Empty(tracker.TakePendingSnapshot());

        tracker.SetEnabled(true);
        // Only the fourth distinct bus path reports ready.
        Assert.Equal([false, false, false, true], buses.Select(tracker.NotifyArrival).ToArray());
        // After readiness, a repeat arrival of a bus path, even in another case, and an arrival of
        // a non-bus path both return false.
        Assert.False(tracker.NotifyArrival(buses[3].ToUpperInvariant()));
        Assert.False(tracker.NotifyArrival(@"HID\VID_1234&PID_0042\1"));
        tracker.MarkPendingRetry("a");
        tracker.MarkPendingRetry("b");
        tracker.Complete("a");
        // Complete drops "a", so the snapshot holds only "b".
        Assert.Equal(["b"], tracker.TakePendingSnapshot());

        tracker.NotifyRemoval(buses[1]);
        tracker.NotifyRemoval("b");
        // Removing a bus clears the pending retries. That bus's next arrival reaches four again
        // and reports ready.
        Assert.Empty(tracker.TakePendingSnapshot());
        Assert.True(tracker.NotifyArrival(buses[1]));
        tracker.SetEnabled(false);
        tracker.SetEnabled(true);
        // Disabling and enabling again starts the count over, so bus 0 alone does not report
        // ready.
        Assert.False(tracker.NotifyArrival(buses[0]));
    }
}
