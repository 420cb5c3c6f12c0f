/*
 * Carries what one device function call needs, and trims it to the selected function at
 * construction. Gesture data is kept only for Gesture, macro keys only for DpiMacro or
 * ButtonMacro, a launch path only for LauncherFunction, and hardware CPI data only for
 * HwMaModeSniper. Every other case gets an empty list, empty array, empty string or a newly
 * constructed HwDeviceCpiTemp. All properties are get-only, so an instance is fixed once built;
 * MouseAssistantFeature reads it to choose the action and builds new instances when a gesture
 * resolves to another function.
 */
using System.Collections.Generic;
using System.Linq;
using DeviceControlPropertyCollector;
using Gesture;
using MappDriver;
using ReferenceSource;
using UserSettingReader;

namespace DeviceControl.FunctionExecute;

/// <summary>
/// デバイス機能呼出に必要なデータを保持する
/// </summary>
public class FunctionRunOption
{
    /// <summary>
    /// This form never sets IsApplyHwCpiTemp or HwHwDeviceCpiTemp, so both keep their type's
    /// default value; callers that need hardware CPI data must use the twelve-argument overload.
    /// </summary>
    public FunctionRunOption(
        FullFunctionDefinition.MappFunc buttonState,
        SettingFunctionNumber setting,
        ButtonType buttonType,
        GestureItem[] gestureArray,
        bool gestureShowStroke,
        string deviceInstancePath,
        string[] macroInputKey,
        string foregroundAppName,
        ISoftwareDriverSendMacro macroSender,
        DeviceStateUpdate updateFunction)
    {
        AppButtonState = buttonState;
        PressedFunction = setting;
        TriggeredPosition = buttonType;
        MacroSender = macroSender;
        FeatureUpdate = updateFunction;

        // gestureArray must be non-null when setting is Gesture, since Select throws on null.
        // GestureEntries keeps only direction and explanation for starting a gesture, while
        // GestureItems keeps the full items that are matched when it ends.
        if (setting == SettingFunctionNumber.Gesture)
        {
            GestureEntries = gestureArray
                .Select(i => new RegistrationGesture(i.Direction, i.Explain))
                .ToList();
            GestureShowStroke = gestureShowStroke;
            GestureItems = gestureArray;
        }
        else
        {
            GestureEntries = new List<RegistrationGesture>();
            GestureShowStroke = false;
            GestureItems = [];
        }

        DeviceInstancePath = deviceInstancePath;
        // Example: setting ButtonMacro keeps macroInputKey as given, while setting
        // LauncherFunction drops it and sets the launch path to control.exe.
        MacroOperationArray =
            setting is SettingFunctionNumber.DpiMacro or SettingFunctionNumber.ButtonMacro
                ? macroInputKey
                : [];
        // プログラム起動の呼出
        ApplicationLaunchPath = setting == SettingFunctionNumber.LauncherFunction ? "control.exe" : "";
        ForegroundAppName = foregroundAppName;
    }
    public FunctionRunOption(
        FullFunctionDefinition.MappFunc buttonState,
        SettingFunctionNumber setting,
        ButtonType buttonType,
        GestureItem[] gestureArray,
        bool gestureShowStroke,
        string deviceInstancePath,
        string[] macroInputKey,
        string foregroundAppName,
        ISoftwareDriverSendMacro macroSender,
        DeviceStateUpdate updateFunction,
        bool isApplyHwCpiTemp,
        HwDeviceCpiTemp hwHwDeviceCpiTemp)
        : this(
            buttonState,
            setting,
            buttonType,
            gestureArray,
            gestureShowStroke,
            deviceInstancePath,
            macroInputKey,
            foregroundAppName,
            macroSender,
            updateFunction)
    {
        IsApplyHwCpiTemp = isApplyHwCpiTemp;
        // Runs after the ten-argument constructor, so the setting has already filtered the other
        // fields; the hardware CPI data is kept only for HwMaModeSniper.
        HwHwDeviceCpiTemp = setting == SettingFunctionNumber.HwMaModeSniper
            ? hwHwDeviceCpiTemp
            : new HwDeviceCpiTemp();
    }
    // クラス生成中にの書き換えが不要な値はプロパティに直接代入している
    public FullFunctionDefinition.MappFunc AppButtonState { get; }
    public SettingFunctionNumber PressedFunction { get; }
    public ButtonType TriggeredPosition { get; }
    public ISoftwareDriverSendMacro MacroSender { get; }
    public DeviceStateUpdate FeatureUpdate { get; }

    public IReadOnlyList<RegistrationGesture> GestureEntries { get; }
    public bool GestureShowStroke { get; }
    public GestureItem[] GestureItems { get; }

    public string DeviceInstancePath { get; }
    public string[] MacroOperationArray { get; }
    public string ApplicationLaunchPath { get; }
    public string ForegroundAppName { get; }
    public bool IsApplyHwCpiTemp { get; }
    public HwDeviceCpiTemp HwHwDeviceCpiTemp { get; }
}
