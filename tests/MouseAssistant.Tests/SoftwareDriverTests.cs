/*
 * Software-controlled device jobs through MappDriver.FunctionInstaller, called in the order the SW filter device
 * uses it (handle, hardware config, StartFilterFunction; pause/SaveState = StopFilterFunction, resume/RestoreState =
 * StartFilterFunction again), against the SytemexAgentService stand-in (stubs/); its sent_data export reads back
 * what the driver was given.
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
    [DllImport("SytemexAgentService.dll", EntryPoint = "sent_data")]
    private static extern int SentData([MarshalAs(UnmanagedType.LPWStr)] string path, uint id, uint key, byte[] data, int length);

    private static byte[] Sent(string path, Function id, uint key = 0, int length = 1)
    {
        var data = new byte[length];
        Assert.Equal(length, SentData(path, (uint)id, key, data, length));
        return data;
    }

    private static string FilterPath(string device) => $@"\\?\HID#{device}#{{d379b79f-4dd7-4c4a-b909-fc885d487438}}";

    private static MAPP_FUNCTION_CONFIG Entry(MappFunc func, MappOperation operation)
    {
        var config = new MAPP_FUNCTION_CONFIG();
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

    private static string BindAndStart(FunctionInstaller driver, string device)
    {
        var path = FilterPath(device);
        var hardware = new MAPP_MOUSE_HARDWARE_CONFIG();
        hardware.Init();
        (hardware.VendorId, hardware.ProductId, hardware.Report[0].ButtonSizeInBit) = (0x1234, 0x0042, 8);
        Assert.True(driver.UpdateFilterHandle(path));
        Assert.True(driver.UpdateHardwareConfig(path, hardware));
        Assert.True(driver.StartFilterFunction(path, Config(MappFunc.KEY_C)));
        return path;
    }

    [Fact]
    public void MouseFilterIsBoundConfiguredAndStarted()
    {
        using var driver = new FunctionInstaller(ErrorLogger.Instance);
        var path = BindAndStart(driver, "mouse1");

        Assert.Equal(1, Sent(path, Function.StartFilterFunction)[0]);
        Assert.Equal(0x0042, BitConverter.ToUInt16(Sent(path, Function.SetFilterHardwareConfig, 2, 33), 6));
        var config = Sent(path, Function.SetFilterFunction, length: 384);
        Assert.Equal((ushort)MappFunc.KEY_C, BitConverter.ToUInt16(config, 4 + MAPP_CONFIG_BUTTON_4 * 31));
        Assert.Equal(3, BitConverter.ToUInt16(config, 4 + MAPP_CONFIG_BUTTON_MAX * 31));
        Assert.Equal((ushort)0x1234, driver.GetFilterDeviceInfo(path).VendorId);
    }

    [Fact]
    public void StopPauseAndResumeReachTheDriver()
    {
        using var driver = new FunctionInstaller(ErrorLogger.Instance);
        var path = BindAndStart(driver, "mouse2");

        Assert.True(driver.StopFilterFunction(path));
        Assert.Equal(0, Sent(path, Function.StartFilterFunction)[0]);
        Assert.Equal((ushort)MappFunc.KEY_RESET_ALL, BitConverter.ToUInt16(Sent("", Function.SendMacro, length: 31)));
        // stopped already: the driver answers "not started" and no stop is sent
        Assert.True(driver.StopFilterFunction(path));
        Assert.Equal((int)ElApiErrorCode.InvalidStatus, driver.LastOperateResultCode);

        Assert.True(driver.StartFilterFunction(path, Config(MappFunc.KEY_A)));
        Assert.Equal(1, Sent(path, Function.StartFilterFunction)[0]);
        Assert.Equal((ushort)MappFunc.KEY_A, BitConverter.ToUInt16(Sent(path, Function.SetFilterFunction, length: 384), 4 + MAPP_CONFIG_BUTTON_4 * 31));
    }

    [Fact]
    public void MacroKeyFramesAndResetReachTheDriver()
    {
        using var driver = new FunctionInstaller(ErrorLogger.Instance);

        Assert.True(driver.SendMacro(new[] { Entry(MappFunc.KEY_LCONTROL, MappOperation.BUTTON_DOWN), Entry(MappFunc.KEY_C, MappOperation.BUTTON_DOWN) }));
        Assert.True(driver.SendMacroReset());

        var sent = Sent("", Function.SendMacro, length: 3 * 31);
        Assert.Equal(new[] { (ushort)MappFunc.KEY_LCONTROL, (ushort)MappFunc.KEY_C, (ushort)MappFunc.KEY_RESET_ALL },
            new[] { 0, 31, 62 }.Select(offset => BitConverter.ToUInt16(sent, offset)));
        Assert.Equal((byte)MappOperation.BUTTON_DOWN, sent[31 + 2]);
    }

    [Fact]
    public void DynamicEnumerationSettingReachesTheDriver()
    {
        using var driver = new FunctionInstaller(ErrorLogger.Instance);

        Assert.True(driver.SetDynamicEnumerationEnabled(true));
        Assert.Equal(1, Sent("", Function.SetDynamicEnumeration)[0]);
        Assert.True(driver.SetDynamicEnumerationEnabled(false));
        Assert.Equal(0, Sent("", Function.SetDynamicEnumeration)[0]);
    }

    [Fact]
    public void StartBeforeTheHandleIsSetIsRefused()
    {
        using var driver = new FunctionInstaller(ErrorLogger.Instance);
        var path = FilterPath("unbound");

        Assert.False(driver.StartFilterFunction(path, Config(MappFunc.KEY_C)));
        Assert.Equal((int)ElApiErrorCode.InvalidStatus, driver.LastOperateResultCode);
        Assert.Equal(-1, SentData(path, (uint)Function.SetFilterFunction, 0, new byte[384], 384));
    }
}
