/*
 * The device-control property collection and the function-setting builder (005) over the setting readers, with
 * the setting files written by the tests under exactly the names the loaders build.
 */
using DeviceControlPropertyCollector;
using DeviceDetection;
using DeviceSettingReader;
using DongleSettingReader;
using JsonIO;
using ReferenceSource;
using RegistryWatcher;
using ShortcutDefinitionReader;
using Sytemex.ErrorCollector;
using UserSettingReader;

namespace MouseAssistant.Tests;

/// <summary>
/// Each test writes its own setting files and Dispose deletes all four afterwards, so no file from
/// one test can change another's result.
/// </summary>
public class DeviceControlPropertyCollectorTests : IDisposable
{
    static readonly string DeviceFile = TestFiles.ProgramFiles(@"\SYTEMEX\MouseAssistant\DeviceSetting\device_setting.json");
    static readonly string DongleFile = TestFiles.ProgramFiles(@"\SYTEMEX\MouseAssistant\DongleSetting\dongle_setting.json");
    static readonly string ShortcutFile = TestFiles.ProgramFiles(@"\SYTEMEX\MouseAssistant\Shortcut\shortcut.json");
    /// <summary>
    /// Named for the 0x1234/0x5678 revision 0 device the builder test creates.
    /// </summary>
    static readonly string UserFile = TestFiles.LocalAppData(@"\Programs\SYTEMEX\MouseAssistant\vid1234_pid5678_rev0000.json");
    readonly IErrorLogger log = TestFiles.Log;

    public void Dispose()
    {
        foreach (var path in new[] { DeviceFile, DongleFile, ShortcutFile, UserFile }) File.Delete(path);
    }

    /// <summary>
    /// The instance path is built from pid, usage and usage page, so each interface added gets its
    /// own path, written in decimal: pid 1, usage 2, page 0xFF00 gives hid#1&amp;2&amp;65280. The
    /// vendor is always 0x1234.
    /// </summary>
    static DeviceInformation Device(ushort pid, ushort rev, ushort usage, ushort usagePage) => new()
    {
        InstancePath = $"hid#{pid}&{usage}&{usagePage}", VendorId = 0x1234, ProductId = pid, Revision = rev, Usage = usage, UsagePage = usagePage,
    };

    [Fact]
    public void CollectionDerivesClassAndReportLayoutFromSettings()
    {
        // Two device entries: 4660/22136 (0x1234/0x5678) with no hw_device part, and 4660/1
        // revision 2 of control type ist_pro, whose feature report 6 is on usage page 65280
        // (0xFF00), usage 2. Each [a,b] pair is a start bit and a bit count.
        TestFiles.Write(DeviceFile, """
            [{"vid":4660,"pid":22136,"rev":0,"agent":{"device":{"mouse":[{"id":1,"button":[8,5],"identifier":[48,4],"childButton":[52,4]}]}}},
             {"vid":4660,"pid":1,"rev":2,"hw_device":{"control_type":"ist_pro"},
              "agent":{"device":{"mouse":[{"id":1,"button":[8,5]}],"feature":[{"id":6,"usage_page":65280,"usage":2}]}}}]
            """);
        // The dongle entry is pid 39612 (0x9ABC) of control type g1000, with feature report 16 on
        // usage page 65312 (0xFF20), usage 1.
        TestFiles.Write(DongleFile, """
            [{"vid":4660,"pid":39612,"rev":0,"control_type":"g1000",
              "agent":{"device":{"mouse":[{"id":2,"button":[8,5]}],"feature":[{"id":16,"usage_page":65312,"usage":1}]}}}]
            """);
        // One DeviceSettingLoader serves both the hardware-config creation and the collection.
        var deviceLoader = new DeviceSettingLoader(new JsonReader(log), log);
        IDeviceControlPropertyCollection collection = new DeviceControlPropertyCollection(
            new HardwareConfigCreation(new DongleSettingLoader(new JsonReader(log), log), deviceLoader), deviceLoader, log);

        // The device is revision 3 and the entry revision 0, yet it is added as SwControl with the
        // entry's mouse report layout.
        var (ok, mouse) = collection.Add(Device(0x5678, 3, 2, 0x01));
        Assert.True(ok);
        Assert.Equal(DeviceClassType.SwControl, mouse.DeviceClassType);
        var report = mouse.HardwareConfig.Mouse.Single();
        // button [8,5] becomes start bit 8 and a size of 5; identifier and childButton start at
        // bits 48 and 52.
        Assert.Equal((8, 5, 48, 52), (report.Button.StartBitPosition, report.Button.RequiredBitSize,
            report.Identifier.StartBitPosition, report.ChildButton.StartBitPosition));

        // On the vendor page 0xFF00 with usage 2, the ist_pro product matches its feature entry:
        // class IstProFeature, report id 6, RevisionUi 2.
        var (_, proVendor) = collection.Add(Device(0x0001, 2, 2, 0xFF00));
        Assert.Equal((DeviceClassType.IstProFeature, 6, (ushort)2),
            (proVendor.DeviceClassType, (int)proVendor.HardwareConfig.Feature.ReportID, proVendor.RevisionUi));
        // The same product on the generic page 0x01 is classed IstProAttached.
        Assert.Equal(DeviceClassType.IstProAttached, collection.Add(Device(0x0001, 2, 2, 0x01)).Item2.DeviceClassType);

        // The receiver matches the dongle settings at revision 1 and gets G1000Feature, hardware
        // type Dongle and report id 16.
        var (_, receiver) = collection.Add(Device(0x9ABC, 1, 1, 0xFF20));
        Assert.Equal((DeviceClassType.G1000Feature, HardwareType.Dongle, 16),
            (receiver.DeviceClassType, receiver.HardwareConfig.HardwareType, (int)receiver.HardwareConfig.Feature.ReportID));

        var (found, identifier) = collection.CreateDeviceIdentifier(0x1234, 0x0001, 2, DeviceType.HardwareFeature);
        Assert.True(found);
        Assert.Equal((DeviceClassType.IstProFeature, (ushort)2), (identifier.DeviceClassType, identifier.RevisionUi));
        // There were four Add calls, so the list holds 4; CreateDeviceIdentifier added no entry.
        Assert.Equal(4, collection.Action(list => list.Count));
    }

    [Fact]
    public void BuilderSelectsProfileByAppWithButtonsAndMacroKeys()
    {
        // Shortcut group high_order 14 with item low_order 1, whose input keys press and release
        // left GUI.
        TestFiles.Write(ShortcutFile, """
            [{"high_order":14,"lower_item":[{"low_order":1,"os_version_range":[{"min":"null","index":0}],"input_key":[["Down KB_LGUI","Up KB_LGUI"]]}]}]
            """);
        // p1 is selected and p2 is assigned to C:\ed.exe. Button3's 3585 is 0x0E01, the high_order
        // 14 and low_order 1 above; Button4's macro_key_id names macro m1.
        TestFiles.Write(UserFile, """
            {"mouse":{"ma_enable":true,"information":{"vid":4660,"pid":22136,"rev":0}},
             "profile":{"select_id":"p1","item":[
               {"name":"Default","id":"p1","button":{"item":[{"name":"Button1","function":{"number":257}},
                  {"name":"Button3","function":{"number":3585}},{"name":"Button4","function":{"number":515,"macro_key_id":"m1"}},
                  {"name":"Button5","function":{"number":520,"pointer":{"switch":3}}}]},
                "macro":{"item":[{"type":"macro","id":"m1","key":["Down KB_LCtrl","Down KB_C","Up KB_C","Up KB_LCtrl"]}]}},
               {"name":"Editor","id":"p2","assign_app":true,"button":{"item":[{"name":"Button1","function":{"number":258}}]}}]},
             "application":[{"profile_id":"p2","name":"ed","path":"C:\\ed.exe"}]}
            """);
        var reader = new JsonReader(log);
        var selector = new FunctionSettingBuilder(new UserSettingLoader(reader, log), new InputKeyLoader(reader, log),
            new SwapMouseButtonsWatcher(log)).Create(0x1234, 0x5678, 0);
        Assert.True(selector.IsSettingEnable);

        // The assigned application selects Editor, whose Button1 number 258 reads as RightClick.
        var (appId, app) = selector.GetForegroundAppFunctionSetting(@"C:\ed.exe");
        Assert.Equal("Editor", app.ProfileName);
        Assert.Equal(SettingFunctionNumber.RightClick, app.MainMode[ButtonType.Button1].Number);
        // Any other path falls back to the selected Default profile, and the two returned profile
        // ids differ.
        var (otherId, other) = selector.GetForegroundAppFunctionSetting(@"C:\other.exe");
        Assert.Equal("Default", other.ProfileName);
        Assert.NotEqual(appId, otherId);

        var main = other.GetButtonSetting(FunctionSettingMode.Main);
        Assert.Equal(SettingFunctionNumber.LeftClick, main[ButtonType.Button1].Number);
        // The shortcut number 3585 and the macro number 515 both become Macro; they differ only in
        // the key lines they carry.
        Assert.Equal((SettingFunctionNumber.Macro, SettingFunctionNumber.Macro), (main[ButtonType.Button3].Number, main[ButtonType.Button4].Number));
        Assert.Equal(["Down KB_LGUI", "Up KB_LGUI"], main[ButtonType.Button3].InputKey);
        Assert.Equal(["Down KB_LCtrl", "Down KB_C", "Up KB_C", "Up KB_LCtrl"], main[ButtonType.Button4].InputKey);
        // Number 520 with pointer switch 3 becomes CursorSwitch and keeps 3 as PointerSwitch.
        Assert.Equal((SettingFunctionNumber.CursorSwitch, 3), (main[ButtonType.Button5].Number, main[ButtonType.Button5].PointerSwitch));
    }
}
