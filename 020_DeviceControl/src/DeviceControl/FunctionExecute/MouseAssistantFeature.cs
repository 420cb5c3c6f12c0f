/*
 * Turns a FunctionRunOption into one device action and reports success as a bool. Execute branches
 * on the button state: gesture start, launcher, macro input, hardware sniper mode, app-specific,
 * or gesture end. When a Gesture setting ends, the finished stroke is matched against the option's
 * gesture items, and the matching item's function goes to GestureExecute. GestureExecute sends
 * simple actions straight through the macro sender. For macro, launcher and sniper functions it
 * builds a new option and calls Execute again, so control passes back through the button-state
 * switch.
 */
using System;
using System.Linq;
using Gesture;
using Launcher;
using LogProvider;
using MappDriver;
using MacroInputProcess;
using ReferenceSource;
using DeviceControl.FilterDriver;
using System.Collections.Frozen;
using DeviceControl.SpecificAppExtension;
using DeviceControlPropertyCollector;
using UserSettingReader;

namespace DeviceControl.FunctionExecute;

/// <summary>
/// ソフトウェアアシストキーを実行する
/// </summary>
public class MouseAssistantFeature
{
    /// <summary>
    /// ジェスチャー確定時の機能呼出
    /// </summary>
    private bool GestureExecute(
        SettingFunctionNumber setting,
        FunctionRunOption option,
        IGestureEntry gesture,
        ICrossLauncher launcher,
        string[] inputKey)
    {
        // An app-specific handler for the foreground application goes first; only when it returns
        // false does the setting fall through to the generic mapping below.
        if (FunctionsHandler.Execute(setting, option.ForegroundAppName))
        {
            return true;
        }
        // Clicks, scrolls and media keys send one driver function with a repeat count (DoubleClick
        // is LeftClick with count 2). DPI and horizontal scroll send a single-entry config of
        // trigger plus operation. CenterClick, Gesture, LinkMacroStart and None return true with
        // no call, and unlisted settings return false. DpiMacro, ButtonMacro and LauncherFunction
        // re-enter Execute with a button state looked up in MappConverterMap and the matched
        // item's input keys. MaModeSniper re-enters with GestureEndPress so Execute reaches its
        // FeatureUpdate branch. Rebuilt options use the ten-argument constructor, so they carry no
        // hardware CPI data.
        return setting switch
        {
            SettingFunctionNumber.LeftClick =>
                MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.LeftClick, 1),
            SettingFunctionNumber.RightClick =>
                MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.RightClick, 1),
            SettingFunctionNumber.CenterClick =>
                true,
            SettingFunctionNumber.DoubleClick =>
                MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.LeftClick, 2),
            SettingFunctionNumber.UpScroll =>
                MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.UpScroll, 1),
            SettingFunctionNumber.DownScroll =>
                MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.DownScroll, 1),
            SettingFunctionNumber.DpiDecrease =>
                option.MacroSender.SendMacro(
                    MacroExecutor.CreateSingleConfig(
                        FullFunctionDefinition.MappFunc.SequenceTriggerPress,
                        FullFunctionDefinition.MappOperation.DecreaseDpi)),
            SettingFunctionNumber.DpiIncrease =>
                option.MacroSender.SendMacro(
                    MacroExecutor.CreateSingleConfig(
                        FullFunctionDefinition.MappFunc.SequenceTriggerPress,
                        FullFunctionDefinition.MappOperation.IncreaseDpi)),
            SettingFunctionNumber.FowardHorizontalScroll =>
                option.MacroSender.SendMacro(
                    MacroExecutor.CreateSingleConfig(
                        FullFunctionDefinition.MappFunc.SequenceTriggerPosition,
                        FullFunctionDefinition.MappOperation.IncreaseSpeed)),
            SettingFunctionNumber.BackHorizontalScroll =>
                option.MacroSender.SendMacro(
                    MacroExecutor.CreateSingleConfig(
                        FullFunctionDefinition.MappFunc.SequenceTriggerPosition,
                        FullFunctionDefinition.MappOperation.DecreaseSpeed)),
            SettingFunctionNumber.DpiMacro or SettingFunctionNumber.ButtonMacro or SettingFunctionNumber.LauncherFunction =>
                Execute(
                    new FunctionRunOption(
                        (FullFunctionDefinition.MappFunc)MappConverterMap.ConvertToDriverFunction[setting].No,
                        setting,
                        option.TriggeredPosition,
                        option.GestureItems,
                        option.GestureShowStroke,
                        option.DeviceInstancePath,
                        inputKey,
                        option.ForegroundAppName,
                        option.MacroSender,
                        option.FeatureUpdate),
                    gesture,
                    launcher),
            SettingFunctionNumber.MaModeSniper =>
                Execute(
                    new FunctionRunOption(
                        FullFunctionDefinition.MappFunc.GestureEndPress,
                        setting,
                        option.TriggeredPosition,
                        option.GestureItems,
                        option.GestureShowStroke,
                        option.DeviceInstancePath,
                        inputKey,
                        option.ForegroundAppName,
                        option.MacroSender,
                        option.FeatureUpdate),
                    gesture,
                    launcher),
            SettingFunctionNumber.Gesture =>
                true,
            SettingFunctionNumber.MacroInputKey =>
                MacroExecutor.Execute(inputKey, option.MacroSender, launcher),
            SettingFunctionNumber.LinkMacroStart =>
                true,
            SettingFunctionNumber.WindowsControlPlayMusic =>
                MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.PlayAndPauseMusic, 1),
            SettingFunctionNumber.WindowsControlSkipFilter =>
                MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.NextMusic, 1),
            SettingFunctionNumber.WindowsControlBackFilter =>
                MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.PreviousMusic, 1),
            SettingFunctionNumber.WindowsControlMuteVol =>
                MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.MuteVol, 1),
            SettingFunctionNumber.WindowsControlDownVol =>
                MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.DownVol, 1),
            SettingFunctionNumber.WindowsControlUpVol =>
                MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.UpVol, 1),
            SettingFunctionNumber.None =>
                true,
            _ =>
                false
        };
    }

    /// <summary>
    /// 呼出機能に応じた実行処理
    /// </summary>
    /// <param name="option">ボタン状態と実行機能を含むオブジェクト</param>
    /// <param name="gesture">ジェスチャー処理オブジェクト</param>
    /// <param name="crossLauncher">ランチャー処理オブジェクト</param>
    /// <param name="executeEventInvoke">デバイス制御更新処理</param>
    public bool Execute(
        FunctionRunOption option,
        IGestureEntry gesture,
        ICrossLauncher crossLauncher,
        FuncExecuteEventState? executeEventInvoke = null)
    {
        switch (option.AppButtonState)
        {
            // GestureEntries is empty unless the option was built with the Gesture setting, so any
            // other setting passes an empty list here.
            case FullFunctionDefinition.MappFunc.GestureStartPress:
                return gesture.StartGesture(option.GestureEntries, option.GestureShowStroke, option.DeviceInstancePath);
            // ApplicationLaunchPath is control.exe only when PressedFunction is LauncherFunction;
            // otherwise the launcher receives an empty string.
            case FullFunctionDefinition.MappFunc.LauncherFunctionPress:
                return crossLauncher.Launch(option.ApplicationLaunchPath);
            case FullFunctionDefinition.MappFunc.MacroInputPress:
                // DoubleClick sends LeftClick twice instead of the key array, which the
                // constructor leaves empty for any setting other than DpiMacro and ButtonMacro.
                if (option.PressedFunction == SettingFunctionNumber.DoubleClick)
                {
                    return MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.LeftClick, 2);
                }
                return MacroExecutor.Execute(option.MacroOperationArray, option.MacroSender, crossLauncher);
            case FullFunctionDefinition.MappFunc.HwMaModeSniperPress:
                // Needs both a callback and a type string that parses as OperationType, and this
                // Enum.TryParse overload is case-sensitive; otherwise nothing is sent and false is
                // returned.
                if (executeEventInvoke is not null &&
                    Enum.TryParse<OperationType>(option.HwHwDeviceCpiTemp.type, out var ty))
                {
                    // Example: type toggle with IsApplyHwCpiTemp true sends 0; toggle with it
                    // false, or type on, sends the stored val.
                    executeEventInvoke(
                        ControlProperty.Hw_SetMaModeCpiTempVal,
                        ty == OperationType.toggle && option.IsApplyHwCpiTemp
                            ? (ushort)0
                            : option.HwHwDeviceCpiTemp.val);
                    return true;
                }
                return false;
            // Runs only the foreground app's handler, without the generic fallback that
            // GestureExecute adds.
            case FullFunctionDefinition.MappFunc.SpecificAppPress:
                return FunctionsHandler.Execute(option.PressedFunction, option.ForegroundAppName);
            case FullFunctionDefinition.MappFunc.GestureEndPress:
                switch (option.PressedFunction)
                {
                    case SettingFunctionNumber.Gesture:
                        // The finished stroke is compared element by element with each item's
                        // Direction. The first item in array order that matches decides the
                        // function, and that item's own InputKey replaces the option's macro keys.
                        var gestureResult = gesture.EndGesture(option.DeviceInstancePath);
                        foreach (var gestureItem in option.GestureItems)
                        {
                            if (!gestureItem.Direction.SequenceEqual(gestureResult))
                                continue;
                            var newSetting = gestureItem.Function.Number;
                            return GestureExecute(
                                newSetting,
                                option,
                                gesture,
                                crossLauncher,
                                gestureItem.Function.InputKey);
                        }
                        // No item matched the stroke, so the method ends at the final false.
                        break;
                    // Releasing ButtonMacro resets the macro sender through MacroExecutor.
                    case SettingFunctionNumber.ButtonMacro:
                        return MacroExecutor.MacroReset(option.MacroSender);
                    // Also reached from GestureExecute, which rebuilds the option with
                    // GestureEndPress for MaModeSniper; the update callback receives the
                    // triggering button position.
                    case SettingFunctionNumber.MaModeSniper:
                        return option.FeatureUpdate.Invoke(
                            SettingFunctionNumber.MaModeSniper,
                            option.TriggeredPosition);
                    // Sends 0 to Hw_SetMaModeCpiTempVal only when the stored type parses as on.
                    // Toggle and unparsable types send nothing, and this release returns true in
                    // every case, including a null callback.
                    case SettingFunctionNumber.HwMaModeSniper:
                        if (executeEventInvoke is not null
                            && Enum.TryParse<OperationType>(option.HwHwDeviceCpiTemp.type, out var type)
                            && type == OperationType.on)
                        {
                            executeEventInvoke(
                                ControlProperty.Hw_SetMaModeCpiTempVal,
                                (ushort)0);
                        }
                        return true;
                }
                break;
        }

        // Reached by unlisted button states, unmatched gestures, and pressed functions that have
        // no release action.
        return false;
    }
}
