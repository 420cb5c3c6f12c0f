/*
 * Macro input (010 MacroInputProcess): the key lines of a macro sent as held-key sets to the filter driver's macro
 * channel, the multi-input key data packed for the driver config, and a finished gesture's browser function sent there.
 */
using DeviceControl.SW.FunctionExecute;
using DeviceControlPropertyCollector;
using Gesture;
using MacroInputProcess;
using MappDriver;
using ReferenceSource;
using static MappDriver.FullFunctionDefinition;

namespace MouseAssistant.Tests;

public class MacroTests
{
    // Operation 2 is BUTTON_DOWN. Stands in for the filter driver's macro channel (FunctionInstaller implements the same interface).
    class RecordingDriver : ISoftwareDriverSendMacro
    {
        public readonly List<string> Sent = [];
        public bool SendMacro(MappDriver.NativeMethods.MAPP_FUNCTION_CONFIG[] macro)
        {
            Sent.Add(string.Join(",", macro.Select(m => $"{(MappFunc)m.No}:{m.Operation}")));
            return true;
        }
        public bool SendMacro(MappDriver.NativeMethods.MAPP_FUNCTION_CONFIG macro) => SendMacro([macro]);
        public bool SendMacroReset()
        {
            Sent.Add("reset");
            return true;
        }
    }

    [Fact]
    public void KeyLinesSendTheHeldKeySetThenReset()
    {
        var driver = new RecordingDriver();
        Assert.True(MacroExecutor.Execute(["Down KB_LCtrl", "Down KB_C", "Wait 1", "Up KB_C", "Up KB_LCtrl"], driver, null!));
        Assert.Equal(["KEY_LCONTROL:2", "KEY_LCONTROL:2,KEY_C:2", "KEY_LCONTROL:2", "reset"], driver.Sent);
    }

    /// <summary>Every gesture ends as the stroke "left" (following the cursor needs Windows).</summary>
    class LeftStroke : IGestureEntry
    {
        public bool StartGesture(IReadOnlyList<RegistrationGesture> entries, bool showStroke, string deviceKey) => true;
        public IReadOnlyList<string> EndGesture(string deviceKey) => ["left"];
    }

    [Theory]
    [InlineData(SettingFunctionNumber.BrowserForward, "SW_BS:4")]
    [InlineData(SettingFunctionNumber.BrowserBack, "SW_BS:3")]
    public void GestureSendsItsBrowserDirection(SettingFunctionNumber function, string sent)
    {
        var driver = new RecordingDriver();
        GestureItem[] gestures = [new() { Direction = ["left"], Function = new(function, ButtonType.None) }];
        var option = new FunctionRunOption(MappFunc.SETUP, SettingFunctionNumber.Gesture, ButtonType.Button4, gestures, false, "dev", [], "", driver, null!);
        Assert.True(new MouseAssistantFeature().Execute(option, new LeftStroke(), null!, null!));
        Assert.Equal([sent], driver.Sent);
    }

    [Fact]
    public void MultiInputPacksModifiersFirst()
    {
        var data = MultiInputConverter.ToMappFunctionConfigData(["Down KB_A", "Down KB_LShift", "Up KB_A", "Down KB_LGUI", "Down KP_Enter", "Down KB_Foo"]);
        Assert.Equal(new ushort[] { 0x20A0, 0x205B, 0, 0, 0, 0, 0, 0, 0x2041, 0x206C, 0, 0, 0, 0 }, data);
    }
}
