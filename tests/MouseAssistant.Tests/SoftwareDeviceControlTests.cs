/*
 * Software device control: the registry of controlled devices (ControlledDeviceOperation) with devices that record
 * what they are asked (one that fails to initialize, some that take input; the real filter-installed device is
 * in DeviceControlConnectorTests); the SW MappConverter turning a profile read from a real user-setting file
 * through FunctionSettingBuilder into the MAPP_CONFIG the filter driver gets; MappConfigDataAdapter decoding the
 * app-function id the driver sends back.
 */
using DeviceControl;
using DeviceControl.SW.FilterDriver;
using DeviceControlPropertyCollector;
using JsonIO;
using ShortcutDefinitionReader;
using ReferenceSource;
using RegistryWatcher;
using UserSettingReader;
using MappFunc = MappDriver.FullFunctionDefinition.MappFunc;
using MappOperation = MappDriver.FullFunctionDefinition.MappOperation;

namespace MouseAssistant.Tests;

public class SoftwareDeviceControlTests : IDisposable
{
    /// <summary>
    /// The file name carries vendor 1234, product 0777 and revision 0000 in hex, the same ids that
    /// Selector passes to Create. The JSON below stores them in decimal (4660 = 0x1234, 1911 =
    /// 0x0777), so the loader finds this file for the device.
    /// </summary>
    static readonly string UserFile = TestFiles.LocalAppData(@"\Programs\SYTEMEX\MouseAssistant\vid1234_pid0777_rev0000.json");

    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so every test starts
    /// without a leftover user file.
    /// </summary>
    public void Dispose() => File.Delete(UserFile);

    static FunctionSettingSelector Selector()
    {
        // Profile p1 is selected and holds the button, macro and speed values that the converter
        // test checks. Profile p2 ("Editor") is assigned to C:\ed.exe, so arguments naming that
        // path pick Editor instead of Default.
        TestFiles.Write(UserFile, """
            {"mouse":{"ma_enable":true,"information":{"vid":4660,"pid":1911,"rev":0}},
             "profile":{"select_id":"p1","item":[
               {"name":"Default","id":"p1","pointer_speed":4,"scroll":{"horizontal":7,"vertical":3},"button":{"item":[
                  {"name":"Button1","function":{"number":257}},{"name":"Button3","function":{"number":514,"multi_key_id":"k1"}},
                  {"name":"Button4","function":{"number":515,"macro_key_id":"m1"}},
                  {"name":"WheelUp","function":{"number":265}},{"name":"TiltLeft","function":{"number":263}}]},
                "macro":{"item":[{"type":"macro","id":"k1","key":["Down KB_LCtrl","Down KB_C","Up KB_C","Up KB_LCtrl"]},
                                 {"type":"macro","id":"m1","key":["Down KB_A","Up KB_A"]}]}},
               {"name":"Editor","id":"p2","assign_app":true,"button":{"item":[{"name":"Button1","function":{"number":258}}]}}]},
             "application":[{"profile_id":"p2","name":"ed","path":"C:\\ed.exe"}]}
            """);
        var reader = new JsonReader(TestFiles.Log);
        // The file must be written before Create runs, because the builder reads it through the
        // loaders at that point.
        return new FunctionSettingBuilder(new UserSettingLoader(reader, TestFiles.Log), new InputKeyLoader(reader, TestFiles.Log),
            new SwapMouseButtonsWatcher(TestFiles.Log)).Create(0x1234, 0x0777, 0);
    }

    /// <summary>A controlled device that records each call; `takes` is its answer to an input update.</summary>
    sealed class Device(string path, bool takes, ControlledDeviceArgs args) : IReadOnlyControlledDevice, ISwControlledDevice
    {
        public readonly List<string> Calls = [];
        public ushort VendorId => 0x1234;
        public ushort ProductId => 0x0777;
        public ushort Revision => 0;
        public ushort RevisionUi => 0;
        public string UsbCompositeOrBtHidInstancePath => "usb";
        public string DeviceInstancePath => path;
        public DeviceType DeviceType => DeviceType.Mouse;
        public event EventHandler? DeviceStateUpdate;
        public State CurrentState => State.Initialized;
        public ControlledDeviceArgs CurrentControlDevice => args;
        /// <summary>
        /// Only a device with the path "broken" fails to initialize, which is how the test makes
        /// Add refuse a device.
        /// </summary>
        public bool Initialize() => path != "broken";
        public bool Destroy() => true;
        public bool Start(ControlledDeviceArgs a) { Calls.Add("Start " + a.FunctionSetting.ProfileName); return true; }
        public bool Update(ControlledDeviceArgs a) { Calls.Add("Update " + a.FunctionSetting.ProfileName); return true; }
        public bool Stop() { Calls.Add("Stop"); return true; }
        public object? Read(ReadProperty property, object? value = null) => null;
        public bool Write(WriteProperty property, object? value = null) => false;
        /// <summary>
        /// Every control request is recorded by name, but only an UpdateInput sent to a device
        /// built with takes = true is claimed.
        /// </summary>
        public bool Control(ControlProperty property, object? value = null) { Calls.Add(property.ToString()); return takes && property == ControlProperty.UpdateInput; }
    }

    [Fact]
    public void RegistryAddsReplacesPausesResumesAndHandsInputToTheFirstTaker()
    {
        var selector = Selector();
        var args = new ControlledDeviceArgs(selector);
        var devices = new ControlledDeviceOperation(TestFiles.Log);
        Device a = new("a", false, args), b = new("b", true, args), c = new("c", true, args);
        // Each successful Add starts the device with the selected profile, which is why every call
        // list begins with "Start Default".
        Assert.True(devices.Add("a", a) && devices.Add("b", b) && devices.Add("c", c));
        // Initialize fails here, so the registry rejects the device and it never appears in any
        // broadcast.
        Assert.False(devices.Add("broken", new Device("broken", true, args)));

        // Replacing with the Editor application's path makes the device's settings resolve to
        // profile p2, so a records "Update Editor" rather than a restart.
        Assert.True(devices.Replace("a", new ControlledDeviceArgs(selector, @"C:\ed.exe")));
        Assert.False(devices.Replace("gone", args));
        devices.SaveAll();
        devices.RestoreAll();
        // The input carries the macro function from button position 3 and a six-byte random id,
        // the same shape the driver reports back.
        var input = new ControlInputUpdateArgs((ushort)MappFunc.APP_MACRO, (ushort)SettingFunctionNumber.Macro, 3, new byte[6]);
        // Devices are asked in the order they were added. a declines, b claims the input, and c is
        // not asked, so c's list holds only one UpdateInput.
        Assert.True(devices.BroadcastInputUpdate(input));
        Assert.True(devices.Remove("b"));
        // After b is removed and stopped, a declines again and c takes the input.
        Assert.True(devices.BroadcastInputUpdate(input));

        Assert.Equal(["Start Default", "Update Editor", "SaveState", "RestoreState", "UpdateInput", "UpdateInput"], a.Calls);
        Assert.Equal(["Start Default", "SaveState", "RestoreState", "UpdateInput", "Stop"], b.Calls);
        Assert.Equal(["Start Default", "SaveState", "RestoreState", "UpdateInput"], c.Calls);
    }

    [Fact]
    public void ProfileBecomesTheDriverConfigWithSlotsSpeedsKeysAndAppFunctionId()
    {
        var args = new ControlledDeviceArgs(Selector());
        ButtonType[] buttons = [ButtonType.Button1, ButtonType.Button2, ButtonType.Button3, ButtonType.Button4, ButtonType.WheelUp, ButtonType.TiltLeft];

        // The array order does not set the slot order. WheelUp and TiltLeft, fifth and sixth in
        // the array, land at slots 8 and 10, so the config positions are fixed per button.
        var config = MappConverter.ToConfig(args, buttons, FunctionSettingMode.Main, 4);

        Assert.Equal((334, 3000, 800), (config.WheelSpeed, config.TiltSpeed, config.PointerSpeedX));
        Assert.Equal((ushort)MappFunc.MOUSE_BUTTON1, config.Button[0].No);
        Assert.Equal((ushort)MappFunc.KEY_MULTIINPUT, config.Button[2].No);
        // The multi-key combination from macro k1 places its keys at Data offsets 0 and 8, first
        // left Control, then C.
        Assert.Equal(((ushort)MappFunc.KEY_LCONTROL, (ushort)MappFunc.KEY_C), (config.Button[2].Data[0], config.Button[2].Data[8]));
        Assert.Equal(((ushort)MappFunc.MOUSE_WHEEL, (byte)MappOperation.MOUSE_WHEEL_UP), (config.Button[8].No, config.Button[8].Operation));
        Assert.Equal(((ushort)MappFunc.MOUSE_TILT, (byte)MappOperation.MOUSE_TILT_LEFT), (config.Button[10].No, config.Button[10].Operation));
        Assert.Equal(255, config.Button[4].Data[0]);

        // The Button4 macro's Guid is what the driver config must carry as the random part of the
        // app-function id.
        var macro = args.FunctionSetting.MainMode[ButtonType.Button4];
        Assert.Equal((ushort)MappFunc.APP_MACRO, config.Button[3].No);
        var id = MappConfigDataAdapter.DecodeAppFunctionId(config.Button[3].Data);
        Assert.Equal(((ushort)SettingFunctionNumber.Macro, (byte)ButtonType.Button4), (id.Function, id.ButtonPos));
        Assert.True(MappConfigDataAdapter.IsMatchAppFunctionId(id.RandomID, macro.Guid));
        // Passing 8 instead of 4 as the last argument doubles PointerSpeedX from 800 to 1600.
        Assert.Equal(800 * 2, MappConverter.ToConfig(args, buttons, FunctionSettingMode.Main, 8).PointerSpeedX);
    }

    [Fact]
    public void AppFunctionIdIsDecodedFromTheDriversWords()
    {
        // button 3, function 0x0201 (gesture), random id 11..66: nine packed bytes in five little-endian words
        var id = MappConfigDataAdapter.DecodeAppFunctionId([0x0103, 0x1102, 0x3322, 0x5544, 0x0066]);
        // The decoded function and position feed straight into input-update arguments, as when the
        // driver reports a press.
        var update = new ControlInputUpdateArgs((ushort)MappFunc.APP_GESTURE, id.Function, id.ButtonPos, id.RandomID);

        // Position 3 maps to ButtonType.Button4, matching the byte cast used in the converter
        // test.
        Assert.Equal((SettingFunctionNumber.Gesture, ButtonType.Button4), (update.PressedFunction, update.ButtonPos));
        Assert.Equal([0x11, 0x22, 0x33, 0x44, 0x55, 0x66], id.RandomID);
        // Encoding is the exact inverse. The nine bytes pack back into five words, and the unused
        // high byte of the last word is 0.
        Assert.Equal([0x0103, 0x1102, 0x3322, 0x5544, 0x0066], MappConfigDataAdapter.EncodeAppFunctionId(id));
    }
}
