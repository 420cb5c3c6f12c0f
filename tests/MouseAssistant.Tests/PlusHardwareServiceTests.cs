/*
 * Plus series service layer: EahpApi's commands framed by EahpCommandExecutor and answered by a device
 * double behind INativeApi (the project's own INativeApi is the SytemexAgentService.dll binding), the
 * Bridge-E pairing flow from scan to PIN to paired on the dongle's protocol events, and a link that the
 * driver (the stubs/ stand-in) does not serve. Plus device control: a user setting from the settings app
 * through ISTPlusDeviceControl and EahpCommandHandler to the device and back, and the receiver's cache of
 * paired children.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using PlusSeriesHardwareService;
using PlusSeriesHardwareService.Eahp.v1;
using PlusSeriesHardwareService.Models.Generic;
using PlusSeriesHardwareService.Models.M_ER10;
using static PlusSeriesHardwareService.NativeApiFunction;
using DeviceControl.HW.Plus;
using DeviceControl.HW.Plus.M_ER10;

namespace MouseAssistant.Tests;

public class PlusHardwareServiceTests
{
    private const string DevicePath = @"\\?\HID#VID_1234&PID_2001#plus";

    /// <summary>
    /// An EAHP device: keeps the session it was given, answers a read with the value last written
    /// (or preset) for that command, and refuses a write made under another session.
    /// </summary>
    private sealed class EahpDevice : INativeApi
    {
        public readonly Dictionary<EahpCommand, byte[]> Values = new();
        public uint Session;
        public byte ProfilePosition;
        public int Frames;
        public (string? Path, uint TransmissionId) Link;

        public ShortBindInformation InitializeLink(IntPtr device, byte reportId, ushort productCode) => default;

        public bool DestroyLink(uint transmissionId) => true;

        public ElApiErrorCode OperateCmd(IntPtr device, uint transmissionId, ushort function, IntPtr data, uint length)
        {
            Assert.Equal((ushort)Function.Eahp, function);
            Frames++;
            Link = (Marshal.PtrToStringUni(device), transmissionId);
            var frame = new byte[length];
            Marshal.Copy(data, frame, 0, (int)length);
            var command = (EahpCommand)BinaryPrimitives.ReadUInt16LittleEndian(frame);
            uint session = BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(4));
            ProfilePosition = frame[10];
            byte[] input = frame.AsSpan(33, BinaryPrimitives.ReadUInt16LittleEndian(frame.AsSpan(31))).ToArray();
            int status = 0;
            byte[] reply = [];
            if (frame[2] == (byte)EahpAccessMode.Write && command == EahpCommand.AcquireOrSetSession) Session = session;
            else if (frame[2] == (byte)EahpAccessMode.Write && session == Session) Values[command] = input;
            else if (frame[2] == (byte)EahpAccessMode.Write) status = 0x21;
            else if (!Values.TryGetValue(command, out reply!)) (status, reply) = (0x11, []);
            Array.Clear(frame);
            BinaryPrimitives.WriteInt32LittleEndian(frame, status);
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(4), (ushort)reply.Length);
            reply.CopyTo(frame, 6);
            Marshal.Copy(frame, 0, data, (int)length);
            return ElApiErrorCode.Success;
        }
    }

    private static EahpApi Api(EahpDevice device) =>
        new(DevicePath, 9, new ReaderWriterLockSlim(), TestFiles.Log, EahpConnectionMode.HidOrHogp) { NativeApi = device };

    [Fact]
    public void EahpApi_ReadsIdentifierAndDpiList_AndWritesDpiUnderItsSession()
    {
        var device = new EahpDevice();
        device.Values[EahpCommand.GetDeviceIdentifier] = [0x34, 0x12, 0x78, 0x56, 0x02, 0x00, 1, 4, 7, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0xA6, 3];
        device.Values[EahpCommand.CmDpiList] = [2, 0x20, 0x03, 0x40, 0x06];
        using var api = Api(device);

        Assert.True(api.SetSession(0x12345678).IsSuccess);
        var (idResult, id) = api.GetDeviceIdentifier();
        Assert.True(idResult.IsSuccess);
        Assert.Equal((0x1234, 0x5678, 2, 1, 4, 7, 3), (id!.Value.VendorId, id.Value.ProductId, id.Value.Revision,
            id.Value.FwVersionMajor, id.Value.FwVersionMinor, id.Value.FwVersionPatch, id.Value.ConnectionNo));
        Assert.Equal(new byte[] { 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0xA6 }, id.Value.MacAddress);
        Assert.Equal(new ushort[] { 800, 1600 }, api.GetDpiList().DpiList);

        Assert.True(api.SetDpiDram(0, 1200).IsSuccess);
        Assert.Equal((ushort)1200, api.GetDpiDram(0).Dpi);
        Assert.Equal((DevicePath, 9u), device.Link);
    }

    [Fact]
    public void EahpApi_FilteredCommandIsNotSent_AndDeviceRefusalsComeBackAsErrors()
    {
        var device = new EahpDevice { Session = 7 };
        using var api = Api(device);
        api.SetFilter([(ushort)EahpCommand.GetDeviceIdentifier, (ushort)EahpCommand.CmDpiDram]);

        var (listResult, list) = api.GetDpiList();
        Assert.Equal(((int)ElApiErrorCode.InvalidId, 0, 0), (listResult.ErrorCode, list.Length, device.Frames));

        var (idResult, id) = api.GetDeviceIdentifier();
        Assert.Equal((false, 0x11), (idResult.IsSuccess, idResult.ErrorCode));
        Assert.Null(id);

        // No session was set on this EahpApi, so the device refuses the write.
        Assert.Equal(0x21, api.SetDpiDram(0, 1200).ErrorCode);
        Assert.False(device.Values.ContainsKey(EahpCommand.CmDpiDram));
    }

    [Fact]
    public void HardwareService_DeviceTheDriverDoesNotServe_OpensNoLink()
    {
        var service = new HardwareService(new ReaderWriterLockSlim(), TestFiles.Log);

        Assert.False(service.Initialize(DevicePath, 6, ProductCode.Bridge_E_Dongle, out var bind));
        Assert.False(service.TryGetPlusFunctionService<IDriverApi>(bind.transmissionId, out _));
    }

    /// <summary>
    /// A Bridge-E dongle: calls the protocol-event callback BridgeEDriver registers (0x3006), reports
    /// one advertiser when scanning starts, the SMP pairing begin when pairing starts, and writes its PIN
    /// into the PIN request.
    /// </summary>
    private sealed class Dongle : INativeApi
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ProtocolEvent(byte opcode, byte dataLength, byte cmd, IntPtr data);

        private System.Delegate? callback;
        public static readonly byte[] Mac = [1, 2, 3, 4, 5, 6];
        public byte[]? PairedMac;

        public ShortBindInformation InitializeLink(IntPtr device, byte reportId, ushort productCode) => default;

        public bool DestroyLink(uint transmissionId) => true;

        public ElApiErrorCode OperateCmd(IntPtr device, uint transmissionId, ushort function, IntPtr data, uint length)
        {
            switch (function)
            {
                case 0x3006:
                    callback = Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(data), typeof(ProtocolEvent));
                    break;
                case (ushort)Function.DongleStartScan:
                    Fire(BleToHostReportKind.AdvertiseReport, [.. Mac, 3, 0x09, (byte)'M', (byte)'1']);
                    break;
                case (ushort)Function.DonglePair:
                    PairedMac = new byte[length];
                    Marshal.Copy(data, PairedMac, 0, (int)length);
                    Fire(BleToHostReportKind.SMPPairingBegin, 0);
                    break;
                case (ushort)Function.DongleGetPinCode:
                    Marshal.WriteInt32(data, 7, 0x1ABC);
                    break;
            }
            return ElApiErrorCode.Success;
        }

        public void Fire(BleToHostReportKind kind, params byte[] payload)
        {
            IntPtr data = Marshal.AllocHGlobal(payload.Length);
            Marshal.Copy(payload, 0, data, payload.Length);
            callback!.DynamicInvoke((byte)0, (byte)payload.Length, (byte)kind, data);
            Marshal.FreeHGlobal(data);
        }
    }

    [Fact]
    public async Task BridgeEDriver_PairsAMouse_FromScanToPinToPaired_OnTheDongleEvents()
    {
        var dongle = new Dongle();
        var context = new PlusDeviceContext(new IoLock(new ReaderWriterLockSlim())) { HidDeviceInstancePath = DevicePath, TransmissionId = 5 };
        using var driver = new BridgeEDriver(TestFiles.Log, new BridgeEBaseHardwareServiceAdapter(new HardwareService(new(), TestFiles.Log)), context, dongle);
        var events = new List<PairingEventType>();
        object? pin = null;
        byte[]? connected = null;
        driver.DeviceConnected += mac => connected = mac;
        driver.PairingUpdate += (kind, data) =>
        {
            events.Add(kind);
            if (kind != PairingEventType.PinCodeReceived) return;
            pin = data;
            // The user enters the twelve presses the PIN asks for.
            for (int i = 0; i < 12; i++) dongle.Fire(BleToHostReportKind.SMPKeypressEntered, 0);
        };
        driver.StatusChanged += status =>
        {
            if (!status.StartsWith("Waiting for confirmation")) return;
            Task.Run(async () =>
            {
                await Task.Delay(100);
                dongle.Fire(BleToHostReportKind.SMPKeypressCompleted, 0);
                dongle.Fire(BleToHostReportKind.SMPPairingSuccess, 0);
                dongle.Fire(BleToHostReportKind.SMPSecurityRequestProcessDone, [0, .. Dongle.Mac, 0]);
            });
        };

        Assert.True(await driver.StartPairingAsync(DevicePath, ProductCode.Telink_M_ER_10));
        Assert.Equal("M1", Assert.Single(driver.DetectedDevices).LocalName);
        Assert.True(await driver.PairWithDeviceAsync("01:02:03:04:05:06", ProductCode.Telink_M_ER_10, PairingDeviceType.Mouse));

        Assert.Equal(Dongle.Mac, dongle.PairedMac);
        Assert.Equal((ushort)0xABC, Assert.IsType<PlusSeriesHardwareService.Models.M_ER10.Pairing.PinCodeEventData>(pin).PinCode);
        Assert.Equal(12, events.Count(e => e == PairingEventType.KeypressProgress));
        Assert.Equal(PairingEventType.Completed, events[^1]);
        Assert.Equal(Dongle.Mac, connected);
    }

    /// <summary>
    /// The per-link service HardwareService hands a Plus device control: here only its EahpApi is used.
    /// </summary>
    private sealed class Driver(EahpApi api) : IDriverApi
    {
        public EahpApi GetEahpApi() => api;
        public bool Initialize(string deviceInstancePath, byte reportId, ProductCode productCode, out ShortBindInformation bindInfo) => throw new NotSupportedException();
        public bool GetDeviceInformation(string deviceInstancePath, byte reportId, ProductCode productCode, out SytemexPlusDeviceInformation result) => throw new NotSupportedException();
        public bool Destroy(uint transmissionId) => true;
    }

    [Fact]
    public void ISTPlusDeviceControl_UserSettingFromTheSettingsApp_GoesToTheDeviceAndComesBack()
    {
        var device = new EahpDevice();
        byte[] serial = [1, 2, 3, 4, 5, 6];
        var info = new SytemexPlusDeviceInformation { name = [.. System.Text.Encoding.Unicode.GetBytes("M-ER10"), 0, 0], vendorId = 0x1234, productId = 0x2001, serialNumber = serial, firmware = new SemanticVersion { major = 1, minor = 2 } };
        var control = new ISTPlusDeviceControl(DevicePath, new Driver(Api(device)), new Version(1, 0), "", ProductCode.Telink_M_ER_10, default, TestFiles.Log, info);
        Assert.True(control.Initialize());
        Assert.Equal("M-ER10", ((DeviceControl.HW.HwDeviceInformation)control.Read(DeviceControl.ReadProperty.Hw_Information)).Name);

        // Profile 2 of the settings app is the device's profile 1; act is the command id in hex.
        var write = JsonIO.JsonParse.DeserializeJson<ReferenceSource.HwSetting>("{\"tgt\":[\"2\"],\"act\":\"2A04\",\"val\":{\"payload\":[800,1600]}}");
        Assert.True(control.Write(DeviceControl.WriteProperty.PlusSeries_UserSetting, (serial, write)));
        Assert.Equal(1, device.ProfilePosition);
        Assert.Equal(new byte[] { 2, 0x20, 0x03, 0x40, 0x06 }, device.Values[EahpCommand.CmDoDpiList][..5]);

        var read = control.Read(DeviceControl.ReadProperty.PlusSeries_UserSetting, (serial, new ReferenceSource.HwSetting { tgt = ["2"], act = "2A04" }));
        Assert.Equal("{\"payload\":{\"index\":1,\"list\":[800,1600]}}",
            Newtonsoft.Json.JsonConvert.SerializeObject(Assert.Single(Assert.IsType<ReferenceSource.HwSetting[]>(read)).val));

        // Another device's serial, or an act that names no EAHP command, reaches no device.
        int frames = device.Frames;
        Assert.False(control.Write(DeviceControl.WriteProperty.PlusSeries_UserSetting, ((byte[])[9], write)));
        write.act = "FFFF";
        Assert.False(control.Write(DeviceControl.WriteProperty.PlusSeries_UserSetting, (serial, write)));
        Assert.Equal(frames, device.Frames);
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
