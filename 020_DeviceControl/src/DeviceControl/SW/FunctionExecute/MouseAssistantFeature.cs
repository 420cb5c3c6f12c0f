/*
 * Runs the function assigned to a button according to the button state held in FunctionRunOption.
 * Execute branches on AppButtonState: an APP_GESTURE press starts capturing a gesture, and the SETUP
 * state ends it and matches its directions. GestureExecute then runs the matched function. For
 * macros, the control panel and the mode switch it builds a new option and calls back into Execute.
 * App-specific extensions get the first chance in GestureExecute and own the
 * APP_SPECIFIC_FOREGROUND_APP_OPERATION state. StartGesture and EndGesture are both given the
 * option's DeviceKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceControl.SW.SpecificAppExtension;
using DeviceControlPropertyCollector;
using Gesture;
using MacroInputProcess;
using MappDriver;
using ReferenceSource;

namespace DeviceControl.SW.FunctionExecute
{
	public	 class MouseAssistantFeature
	{
		/// <summary>
		/// ジェスチャーのファンクション実行処理
		/// </summary>
		/// <param name="settingFunction">実行ファンクション</param>
		/// <param name="option">ファンクション実行パラメータ</param>
		/// <param name="gesture">アプリジェスチャー情報</param>
		/// <param name="launcher">クロスランチャー</param>
		/// <param name="inputKey">マクロキー情報</param>
		/// <param name="swapMouseButtonsWatcher">左右ボタン反転の状態を取得する</param>
		/// <returns>true 成功した場合</returns>
		private bool GestureExecute(
			SettingFunctionNumber settingFunction,
			FunctionRunOption option,
			IGestureEntry gesture,
			Launcher.ICrossLauncher launcher,
			string[] inputKey,
			RegistryWatcher.ISwapMouseButtonsWatcher swapMouseButtonsWatcher)
		{
			// Extensions are asked first. For example, horizontal scrolling in the spreadsheet is
			// posted as scroll-bar messages and returns here, so the driver's MOUSE_TILT below is
			// skipped.
			if (SpecificAppExtension.FunctionsHandler.Execute(settingFunction, option.ForegroundAppName))
			{
				return true;
			}

			bool ret;
			switch (settingFunction)
			{
				case SettingFunctionNumber.LeftClick:
					ret = MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.MOUSE_BUTTON1, 1);
					break;
				case SettingFunctionNumber.RightClick:
					ret = MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.MOUSE_BUTTON2, 1);
					break;
				case SettingFunctionNumber.Off:
					ret = true;
					break;
				case SettingFunctionNumber.ClickOneTimeFunction:
					// ターボ機能（マクロ1回）
					if (swapMouseButtonsWatcher != null && swapMouseButtonsWatcher.IsPrimaryClickRight)
					{
						ret = MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.MOUSE_BUTTON2, 2);
					}
					else
					{
						ret = MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.MOUSE_BUTTON1, 2);
					}
					break;
				case SettingFunctionNumber.MiddleClick:
					// 中ボタンクリック1回
					ret = MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.MOUSE_BUTTON3, 1);
					break;
				case SettingFunctionNumber.DoubleClick:
					// ダブルクリック1回
					ret = MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.SW_LL_UP, 1);
					break;
				case SettingFunctionNumber.LeftScroll:
					// 横スクロール左方向
					ret = option.MacroSender.SendMacro(MacroExecutor.CreateSingleConfig(FullFunctionDefinition.MappFunc.MOUSE_TILT, FullFunctionDefinition.MappOperation.MOUSE_TILT_LEFT));
					break;
				case SettingFunctionNumber.RightScroll:
					// 横スクロール右方向
					ret = option.MacroSender.SendMacro(MacroExecutor.CreateSingleConfig(FullFunctionDefinition.MappFunc.MOUSE_TILT, FullFunctionDefinition.MappOperation.MOUSE_TILT_RIGHT));
					break;
				case SettingFunctionNumber.BrowserForward:
					// ブラウザ進む
					ret = option.MacroSender.SendMacro(MacroExecutor.CreateSingleConfig(FullFunctionDefinition.MappFunc.SW_BS, FullFunctionDefinition.MappOperation.FOR));
					break;
				case SettingFunctionNumber.BrowserBack:
					// ブラウザ戻る
					ret = option.MacroSender.SendMacro(MacroExecutor.CreateSingleConfig(FullFunctionDefinition.MappFunc.SW_BS, FullFunctionDefinition.MappOperation.BACK));
					break;
				case SettingFunctionNumber.Macro:
				case SettingFunctionNumber.MacroReFunction:
				case SettingFunctionNumber.ControlPanelOpen:
					// A new option is built whose button state comes from the
					// ConvertToDriverFunction entry for this setting. The indexer throws
					// KeyNotFoundException if the setting has no entry. The gesture's InputKey is
					// passed as macro keys, but the constructor keeps them only for the macro
					// functions.
					ret = Execute(new FunctionRunOption(
						(FullFunctionDefinition.MappFunc)FilterDriver.MappConverterMap.ConvertToDriverFunction[settingFunction].No,
						settingFunction,
						option.TriggeredPosition,
						option.GestureItems,
						option.GestureShowStroke,
						option.DeviceKey,
						inputKey,
						option.ForegroundAppName,
						option.MacroSender,
						option.FeatureUpdate)
						, gesture, launcher, swapMouseButtonsWatcher);
					break;
				case SettingFunctionNumber.Mode:
					// The state is forced to SETUP so that Execute reaches the FeatureUpdate
					// branch for Mode.
					ret = Execute(new FunctionRunOption(
						FullFunctionDefinition.MappFunc.SETUP,
						settingFunction,
						option.TriggeredPosition,
						option.GestureItems,
						option.GestureShowStroke,
						option.DeviceKey,
						inputKey,
						option.ForegroundAppName,
						option.MacroSender,
						option.FeatureUpdate)
						, gesture, launcher, swapMouseButtonsWatcher);
					break;
				// Gesture, Launch, None and Off count as success without doing
				// anything. Settings not listed return false.
				case SettingFunctionNumber.Gesture:
					ret = true;
					break;
				case SettingFunctionNumber.Multi:
					ret = MacroExecutor.Execute(inputKey, option.MacroSender, launcher);
					break;
				case SettingFunctionNumber.Launch:
					ret = true;
					break;
				case SettingFunctionNumber.ShortcutAlphRightShift:
					ret = MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.KEY_RSHIFT, 1);
					break;
				case SettingFunctionNumber.Shift_Pressed:
					ret = MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.KEY_LSHIFT, 1);
					break;
				case SettingFunctionNumber.Ctrl_Pressed:
					ret = MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.KEY_LCONTROL, 1);
					break;
				case SettingFunctionNumber.ShortcutAlphEnter:
					ret = MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.KEY_RETURN, 1);
					break;
				case SettingFunctionNumber.ShortcutAlphEsc:
					ret = MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.KEY_ESCAPE, 1);
					break;
				case SettingFunctionNumber.ShortcutAlphDelete:
					ret = MacroExecutor.Execute(option.MacroSender, FullFunctionDefinition.MappFunc.KEY_DELETE, 1);
					break;
				case SettingFunctionNumber.None:
					ret = true;
					break;
				default:
					ret = false;
					break;
			}

			return ret;
		}

		/// <summary>
		/// 各ボタンに対応するファンクションを実行する
		/// </summary>
		/// <param name="option">ファンクション実行時に必要な情報</param>
		/// <param name="gesture">ジェスチャー登録エントリ</param>
		/// <param name="crossLauncher">アプリ起動オブジェクト</param>
		/// <param name="swapMouseButtonsWatcher">左右ボタン反転の状態を取得する</param>
		/// <param name="executeEventInvoke">処理実行指示</param>
		/// <returns>ファンクション実行結果</returns>
		public bool Execute(FunctionRunOption option, IGestureEntry gesture, Launcher.ICrossLauncher crossLauncher, RegistryWatcher.ISwapMouseButtonsWatcher swapMouseButtonsWatcher, FuncExecuteEventState executeEventInvoke = null)
		{
			switch (option.AppButtonState)
			{
				case FullFunctionDefinition.MappFunc.APP_GESTURE:  // ファンクションボタンが押された時
					// A press of the function button starts capturing a gesture with the
					// registered entries.
					return gesture.StartGesture(
									option.GestureEntries,
									option.GestureShowStroke,
									option.DeviceKey);
				case FullFunctionDefinition.MappFunc.APP_LAUNCHER:
					// The path is "control.exe" only for ControlPanelOpen, and an empty string for
					// everything else.
					return crossLauncher.Launch(option.ApplicationLaunchPath, false);
				case FullFunctionDefinition.MappFunc.APP_MACRO:
					// The APP_MACRO state sends a double click of the primary button for
					// ClickOneTimeFunction, and otherwise replays the macro array.
					if (option.PressedFunction == SettingFunctionNumber.ClickOneTimeFunction)
					{
						// ターボ機能（マクロ1回）
						FullFunctionDefinition.MappFunc macroFunc = FullFunctionDefinition.MappFunc.MOUSE_BUTTON1;
						if (swapMouseButtonsWatcher != null && swapMouseButtonsWatcher.IsPrimaryClickRight)
						{
							macroFunc = FullFunctionDefinition.MappFunc.MOUSE_BUTTON2;
						}
						return MacroExecutor.Execute(option.MacroSender, macroFunc, 2);
					}
					return MacroExecutor.Execute(option.MacroOperationArray, option.MacroSender, crossLauncher);
				case FullFunctionDefinition.MappFunc.APP_CURSOR_SPEED_SELECT:
					// This needs both a callback and a type that parses to OperationType.
					// Enum.TryParse is case-sensitive here. Example: for a toggle that is already
					// applied, 0 is sent to clear the temporary value; otherwise val is sent.
					if (executeEventInvoke != null && Enum.TryParse<OperationType>(option.HwHwDeviceCpiTemp.type, out var OperationTypes))
					{
						executeEventInvoke(ControlProperty.Hw_SetMaModeCpiTempVal,
							OperationTypes == OperationType.toggle && option.IsApplyHwCpiTemp ?
							(ushort)0 : option.HwHwDeviceCpiTemp.val);
						return true;
					}
					return false;
				case FullFunctionDefinition.MappFunc.APP_SPECIFIC_FOREGROUND_APP_OPERATION:
					return SpecificAppExtension.FunctionsHandler.Execute(option.PressedFunction, option.ForegroundAppName);
				case FullFunctionDefinition.MappFunc.SETUP:
					switch (option.PressedFunction)
					{
						case SettingFunctionNumber.Gesture:
							{
								// EndGesture returns the captured directions. The first
								// GestureItem whose Direction matches them element by element, in
								// order, is run. With no match, the break leads to a false result.
								IReadOnlyList<string> execGestureSet = gesture.EndGesture(option.DeviceKey);

								// 登録したジェスチャー情報と実行対象のジェスチャーを比較する
								foreach (GestureItem compareGestureInfo in option.GestureItems)
								{
									if (Enumerable.SequenceEqual(compareGestureInfo.Direction, execGestureSet))
									{
										// 一致した場合、対象のキーに対応したメソッドを実行する
										SettingFunctionNumber num = compareGestureInfo.Function.Number;
										return GestureExecute(num, option, gesture, crossLauncher, compareGestureInfo.Function.InputKey, swapMouseButtonsWatcher);
									}
								}
							}
							break;
						case SettingFunctionNumber.MacroReFunction:
							return MacroExecutor.MacroReset(option.MacroSender);
						case SettingFunctionNumber.Mode:
							return option.FeatureUpdate(SettingFunctionNumber.Mode, option.TriggeredPosition);
						// The value is reset to 0 only for the Hold type. The branch returns true
						// even when nothing was sent.
						case SettingFunctionNumber.HwDeviceCpiTemp: // ドライバのCPIテンポラリ値を初期値に戻す
							{
								if (executeEventInvoke != null && Enum.TryParse<OperationType>(option.HwHwDeviceCpiTemp.type, out var resetOperationType))
								{
									if (resetOperationType == OperationType.hold) // ボタン押下時のみ実行OK
									{
										executeEventInvoke(ControlProperty.Hw_SetMaModeCpiTempVal, (ushort)0);
									}
								}
							}
							return true;
					}
					break;
				default:
					break;
			}

			// States that are not handled, and SETUP functions that are not handled, end here as
			// false.
			return false;
		}
	}
}
