/*
 * MappDriver.FunctionInstaller against the SytemexAgentService stand-in (stubs/), whose sent_data export reads back
 * what the driver was given: macro frames and their reset, the dynamic-enumeration setting, and filter commands out
 * of turn. A filter started, stopped and restarted with a device is in DeviceControlConnectorTests.
 */
using System.Runtime.InteropServices;
using MappDriver;
using Sytemex.ErrorCollector;
using static MappDriver.NativeMethods;
using MappFunc = MappDriver.FullFunctionDefinition.MappFunc;
using MappOperation = MappDriver.FullFunctionDefinition.MappOperation;

namespace MouseAssistant.Tests;

public class SoftwareDriverTests
{
    /// <summary>
    /// Reads back the bytes last sent for a device path, function id and key. It returns the count
    /// copied, or -1 when nothing was sent for that path and function.
    /// </summary>
    [DllImport("SytemexAgentService.dll", EntryPoint = "sent_data")]
    private static extern int SentData([MarshalAs(UnmanagedType.LPWStr)] string path, uint id, uint key, byte[] data, int length);

    /// <summary>
    /// Fails the test unless the whole requested length came back.
    /// </summary>
    private static byte[] Sent(string path, Function id, uint key = 0, int length = 1)
    {
        var data = new byte[length];
        Assert.Equal(length, SentData(path, (uint)id, key, data, length));
        return data;
    }

    /// <summary>
    /// Builds a HID device-interface path around the given device name, the form the filter calls
    /// take as their path.
    /// </summary>
    private static string FilterPath(string device) => $@"\\?\HID#{device}#{{d379b79f-4dd7-4c4a-b909-fc885d487438}}";

    private static MAPP_FUNCTION_CONFIG Entry(MappFunc func, MappOperation operation)
    {
        var config = new MAPP_FUNCTION_CONFIG();
        // Init comes before the field assignments so that the fields not set here hold the
        // structure's initialized values.
        config.Init();
        config.No = (ushort)func;
        config.Operation = (byte)operation;
        return config;
    }

    private static MAPP_CONFIG Config(MappFunc button4)
    {
        var config = new MAPP_CONFIG();
        config.Init();
        config.Button[MAPP_CONFIG_BUTTON_4] = Entry(button4, MappOperation.NONE);
        config.WheelSpeed = 3;
        return config;
    }

    [Fact]
    public void MacroKeyFramesAndResetReachTheDriver()
    {
        using var driver = new FunctionInstaller(ErrorLogger.Instance);

        Assert.True(driver.SendMacro(new[] { Entry(MappFunc.KEY_LCONTROL, MappOperation.BUTTON_DOWN), Entry(MappFunc.KEY_C, MappOperation.BUTTON_DOWN) }));
        Assert.True(driver.SendMacroReset());

        // Three frames of 31 bytes each come back: the two macro entries, then the reset frame
        // that SendMacroReset appends.
        var sent = Sent("", Function.SendMacro, length: 3 * 31);
        Assert.Equal(new[] { (ushort)MappFunc.KEY_LCONTROL, (ushort)MappFunc.KEY_C, (ushort)MappFunc.KEY_RESET_ALL },
            new[] { 0, 31, 62 }.Select(offset => BitConverter.ToUInt16(sent, offset)));
        // Each frame holds the function number as a little-endian ushort at offset 0 and the
        // operation byte at offset 2.
        Assert.Equal((byte)MappOperation.BUTTON_DOWN, sent[31 + 2]);
    }

    [Fact]
    public void DynamicEnumerationSettingReachesTheDriver()
    {
        using var driver = new FunctionInstaller(ErrorLogger.Instance);

        Assert.True(driver.SetDynamicEnumerationEnabled(true));
        // The setting reaches the driver as a single byte, 1 for enabled and 0 for disabled.
        Assert.Equal(1, Sent("", Function.SetDynamicEnumeration)[0]);
        Assert.True(driver.SetDynamicEnumerationEnabled(false));
        Assert.Equal(0, Sent("", Function.SetDynamicEnumeration)[0]);
    }

    [Fact]
    public void StartBeforeTheHandleIsSetIsRefusedAndStopOfAStoppedFilterIsSkipped()
    {
        using var driver = new FunctionInstaller(ErrorLogger.Instance);
        var path = FilterPath("unbound");

        // No handle has been set for this path yet, so the start is refused.
        Assert.False(driver.StartFilterFunction(path, Config(MappFunc.KEY_C)));
        Assert.Equal((int)ElApiErrorCode.InvalidStatus, driver.LastOperateResultCode);
        // The -1 shows that the refused start sent no filter configuration.
        Assert.Equal(-1, SentData(path, (uint)Function.SetFilterFunction, 0, new byte[384], 384));

        // stopped already: the driver answers "not started" and no stop is sent
        Assert.True(driver.UpdateFilterHandle(path));
        // Stop still reports success, while LastOperateResultCode keeps the driver's InvalidStatus
        // answer.
        Assert.True(driver.StopFilterFunction(path));
        Assert.Equal((int)ElApiErrorCode.InvalidStatus, driver.LastOperateResultCode);
    }
}
