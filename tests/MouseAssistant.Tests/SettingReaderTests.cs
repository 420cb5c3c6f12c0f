/*
 * The setting readers on files written under the names they build: device and dongle settings by id, revision
 * and kind, user settings with their fallbacks, the app setting's defaults, and shortcut keys by function and OS.
 */
using AppSettingReader;
using DeviceSettingReader;
using DongleSettingReader;
using JsonIO;
using ReferenceSource;
using ShortcutDefinitionReader;
using UserSettingReader;

namespace MouseAssistant.Tests;

public class SettingReaderTests
{
    private static readonly JsonReader Json = new(TestFiles.Log);

    /// <summary>
    /// This mouse device list is reused for every entry that declares a mouse.
    /// </summary>
    private const string Mouse = """{"id":1,"button":[0,1,2]}""";

    /// <summary>
    /// vid 4660 and pid 4097 are 0x1234 and 0x1001. The doubled braces emit literal JSON braces,
    /// and the empty defaults leave the arrays empty.
    /// </summary>
    private static string Entry(int rev, string name, string mouse = "", string feature = "", string invalidOs = "") =>
        $"{{\"vid\":4660,\"pid\":4097,\"rev\":{rev},\"name\":\"{name}\",\"invalid_os\":\"{invalidOs}\",\"agent\":{{\"device\":{{\"mouse\":[{mouse}],\"feature\":[{feature}]}}}}}}";

    [Fact]
    public void DeviceSettingIsFoundByRevisionThenRevisionZeroAndByKind()
    {
        // There are two rev 0 entries, "base" first. rev 2 is a mouse entry, rev 3 has only a
        // feature device, and rev 4 has invalid_os set to Windows.
        TestFiles.Write(TestFiles.ProgramFiles(@"\SYTEMEX\MouseAssistant\DeviceSetting\device_setting.json"),
            $"[{Entry(0, "base", Mouse)},{Entry(0, "second", Mouse)},{Entry(2, "rev2", Mouse)},{Entry(3, "feature", feature: """{"id":6}""")},{Entry(4, "mac", Mouse, invalidOs: "Windows")}]");
        var loader = new DeviceSettingLoader(Json, TestFiles.Log);

        Assert.Equal("rev2", loader.GetSelectedDeviceSetting(4660, 4097, 2, DeviceType.Mouse).deviceSetting.name);
        // No entry has rev 9, so the rev 0 fallback applies, and "base" wins over "second", the
        // later rev 0 entry.
        Assert.Equal("base", loader.GetSelectedDeviceSetting(4660, 4097, 9, DeviceType.Mouse).deviceSetting.name);
        // The program asks for Hid (any listed device) and for feature devices.
        Assert.Equal("rev2", loader.GetSelectedDeviceSetting(4660, 4097, 2, DeviceType.Hid).deviceSetting.name);
        Assert.True(loader.GetSelectedDeviceSetting(4660, 4097, 3, DeviceType.Hid).isLoadSucceed);
        Assert.True(loader.GetSelectedDeviceSetting(4660, 4097, 3, DeviceType.HardwareFeature).isLoadSucceed);
        // The rev 2 entry lists no feature device. The keyboard kind and the default kind also
        // find nothing.
        Assert.False(loader.GetSelectedDeviceSetting(4660, 4097, 2, DeviceType.HardwareFeature).isLoadSucceed);
        Assert.False(loader.GetSelectedDeviceSetting(4660, 4097, 2, DeviceType.Keyboard).isLoadSucceed);
        Assert.False(loader.GetSelectedDeviceSetting(4660, 4097, 2).isLoadSucceed);
        // An exact revision that is invalid on this OS ends the search without the rev 0 fallback.
        Assert.False(loader.GetSelectedDeviceSetting(4660, 4097, 4, DeviceType.Mouse).isLoadSucceed);
        // pid 1 has no entry at all.
        Assert.False(loader.GetSelectedDeviceSetting(4660, 1, 0, DeviceType.Hid).isLoadSucceed);
    }

    [Fact]
    public void DongleSettingIsFoundByIdAndKind()
    {
        TestFiles.Write(TestFiles.ProgramFiles(@"\SYTEMEX\MouseAssistant\DongleSetting\dongle_setting.json"),
            """[{"vid":4660,"pid":8193,"rev":0,"name":"receiver","port_num":2,"control_type":"g1000","agent":{"device":{"feature":[{"id":6}]}}}]""");
        var loader = new DongleSettingLoader(Json, TestFiles.Log);

        // The lookup finds the rev 0 entry for rev 5. The Mouse kind fails because only a feature
        // device is listed.
        var (found, setting) = loader.GetSelectedDongleSetting(4660, 8193, 5, DeviceType.HardwareFeature);
        Assert.True(found);
        Assert.Equal(2, setting.port_num);
        Assert.False(loader.GetSelectedDongleSetting(4660, 8193, 0, DeviceType.Mouse).Item1);
    }

    [Fact]
    public void UserSettingFallsBackToRevisionZeroThenToEmpty()
    {
        // The file names are the hex form of vid 4660 and pid 4097 with a four-digit revision.
        TestFiles.Write(TestFiles.LocalAppData(@"\Programs\SYTEMEX\MouseAssistant\vid1234_pid1001_rev0000.json"),
            """{"profile":{"item":[{"name":"base"}]}}""");
        TestFiles.Write(TestFiles.LocalAppData(@"\Programs\SYTEMEX\MouseAssistant\vid1234_pid1001_rev0002.json"),
            """{"profile":{"item":[{"name":"rev2"}]}}""");
        var loader = new UserSettingLoader(Json, TestFiles.Log);

        Assert.Equal("rev2", loader.GetSelectedUserSetting(0x1234, 0x1001, 2)!.profile.item[0].name);
        Assert.Equal("base", loader.GetSelectedUserSetting(0x1234, 0x1001, 7)!.profile.item[0].name);
        // An unknown device gets a non-null setting with an empty profile list rather than null.
        Assert.Empty(loader.GetSelectedUserSetting(0x1234, 0x9999, 0)!.profile.item);
    }

    [Fact]
    public void AppSettingUsesDefaultsWhenFileIsMissingOrBad()
    {
        string path = TestFiles.LocalAppData(@"\Programs\SYTEMEX\MouseAssistant\ma_setting.json");
        var loader = new AppSettingLoader(Json, TestFiles.Log);

        // With the file missing, the language is the default; with broken JSON, the theme is the
        // default.
        File.Delete(path);
        Assert.Equal(AppLanguage.en, loader.GetAppSetting().Language);
        TestFiles.Write(path, "{ not json");
        Assert.Equal(AppTheme.system, loader.GetAppSetting().Theme);
    }

    [Fact]
    public void ShortcutKeysAreFoundByFunctionNumberAndOsVersion()
    {
        // The function number is high_order in the high byte and low_order in the low byte: 5 and
        // 1 give 0x0501. The expected result shows that the range starting at 1.0 applies here,
        // selecting input_key[1].
        TestFiles.Write(TestFiles.ProgramFiles(@"\SYTEMEX\MouseAssistant\Shortcut\shortcut.json"),
            """[{"high_order":5,"lower_item":[{"low_order":1,"os_version_range":[{"min":"null","index":0},{"min":"1.0","index":1},{"min":"999.0","index":0}],"input_key":[["KB_A"],["KB_LCtrl","KB_C"]]}]}]""");
        var loader = new InputKeyLoader(Json, TestFiles.Log);

        Assert.Equal(["KB_LCtrl", "KB_C"], loader.SearchFunctionInputKey(0x0501));
        // 0x0502 has no low_order 2, 0x0601 has no high_order 6, and 0x10000 does not fit in two
        // bytes. Each returns an empty list.
        Assert.Empty(loader.SearchFunctionInputKey(0x0502));
        Assert.Empty(loader.SearchFunctionInputKey(0x0601));
        Assert.Empty(loader.SearchFunctionInputKey(0x10000));
    }
}
