/*
 * Bundles everything one button function needs at run time and passes it to
 * MouseAssistantFeature.Execute, with every property fixed at construction. The constructor keeps
 * only the data that the chosen function uses and fills the rest with empty values. This lets
 * executors read the gesture lists, macro keys or launch path without null checks. The second
 * constructor adds the temporary CPI information used by the HwDeviceCpiTemp and
 * APP_CURSOR_SPEED_SELECT paths.
 */
using Gesture;
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceControlPropertyCollector;
using MappDriver;
using ReferenceSource;
using UserSettingReader;
using GestureItem = DeviceControlPropertyCollector.GestureItem;

namespace DeviceControl.SW.FunctionExecute
{
	/// <summary>
	/// 機能実行時に使用するパラメータ
	/// </summary>
	public class FunctionRunOption
	{
		/// <summary>
		/// ファンクション実行時に必要な情報をコンストラクタで受け取る
		/// </summary>
		/// <param name="buttonState">ボタンの状態</param>
		/// <param name="setting">実行機能の設定情報</param>
		/// <param name="buttonType">ボタン位置</param>
		/// <param name="gestureArray">ボタンに設定されているジェスチャー情報</param>
		/// <param name="gestureShowStroke">ファンクションがジェスチャーアプリを起動する場合のストローク表示</param>
		/// <param name="deviceKey">実行に使用するデバイスキー</param>
		/// <param name="macroInputKey">マクロで使用するキー</param>
		/// <param name="foregroundAppName">フォアグラウンドアプリ名</param>
		/// <param name="macroSender">マクロ送信オブジェクト</param>
		/// <param name="updateFunction">マウスステータスの更新デリゲート</param>
		public FunctionRunOption(
			FullFunctionDefinition.MappFunc buttonState,
			SettingFunctionNumber setting,
			ButtonType buttonType,
			GestureItem[] gestureArray,
			bool gestureShowStroke,
			string deviceKey,
			string[] macroInputKey,
			string foregroundAppName,
			ISoftwareDriverSendMacro macroSender,
			DeviceStateUpdate updateFunction)
		{
			// AppButtonState selects the branch in MouseAssistantFeature.Execute, and
			// PressedFunction is the setting that branch then examines.
			AppButtonState = buttonState;
			PressedFunction = setting;
			TriggeredPosition = buttonType;
			MacroSender = macroSender;
			FeatureUpdate = updateFunction;

			// Gesture data is kept only for Gesture, and here gestureArray must not be
			// null, because Select throws on null. Every other setting gets an empty list, stroke
			// display off and an empty array, whatever was passed in.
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
				GestureItems = Array.Empty<GestureItem>();
			}

			DeviceKey = deviceKey;
			// Macro keys are kept only for Macro and MacroReFunction. Any other setting
			// gets an empty array, so an APP_MACRO press for another function sends an empty macro.
			MacroOperationArray = setting is SettingFunctionNumber.Macro or SettingFunctionNumber.MacroReFunction
				? macroInputKey
				: Array.Empty<string>();
			// Only ControlPanelOpen gets a launch path, the Windows Control Panel launcher. Every other
			// setting gets an empty string, which the APP_LAUNCHER branch passes to the launcher
			// unchanged.
			ApplicationLaunchPath = setting == SettingFunctionNumber.ControlPanelOpen ? "control.exe" : "";

			// FunctionsHandler uses this name to decide whether an app-specific extension handles
			// the press.
			ForegroundAppName = foregroundAppName;
		}

		/// <summary>
		/// ファンクション実行時に必要な情報をコンストラクタで受け取る
		/// ファンクションがControlProperty.Hw_SetMaModeCpiTempVal設定の場合はコンストラクタを使用する
		/// </summary>
		/// <param name="buttonState">ボタンの状態</param>
		/// <param name="setting">実行機能の設定情報</param>
		/// <param name="buttonType">ボタン位置</param>
		/// <param name="gestureArray">ボタンに設定されているジェスチャー情報</param>
		/// <param name="gestureShowStroke">ファンクションがジェスチャーアプリを起動する場合のストローク表示</param>
		/// <param name="deviceKey">実行に使用するデバイスキー</param>
		/// <param name="macroInputKey">マクロで使用するキー</param>
		/// <param name="foregroundAppName">フォアグラウンドアプリ名</param>
		/// <param name="macroSender">マクロ送信オブジェクト</param>
		/// <param name="updateFunction">マウスステータスの更新デリゲート</param>
		/// <param name="isApplyHwCpiTemp">アプリ等でCPIテンポラリの変更を適用済みかどうか</param>
		/// <param name="hwHwDeviceCpiTemp">ハードウェアの設定情報</param>
		public FunctionRunOption(
			FullFunctionDefinition.MappFunc buttonState,
			SettingFunctionNumber setting,
			ButtonType buttonType,
			GestureItem[] gestureArray,
			bool gestureShowStroke,
			string deviceKey,
			string[] macroInputKey,
			string foregroundAppName,
			ISoftwareDriverSendMacro macroSender,
			DeviceStateUpdate updateFunction,
			bool isApplyHwCpiTemp,
			HwDeviceCpiTemp hwHwDeviceCpiTemp
		) : this(buttonState, setting, buttonType, gestureArray, gestureShowStroke, deviceKey, macroInputKey, foregroundAppName, macroSender, updateFunction)
		{
			// The chained constructor runs first, so these two assignments come after every other
			// property is set. An instance built with the first constructor keeps IsApplyHwCpiTemp
			// false.
			IsApplyHwCpiTemp = isApplyHwCpiTemp;
			// The supplied CPI data is kept only for HwDeviceCpiTemp. Every other setting gets a
			// default-constructed HwDeviceCpiTemp instead.
			HwHwDeviceCpiTemp = setting == SettingFunctionNumber.HwDeviceCpiTemp ? hwHwDeviceCpiTemp : new HwDeviceCpiTemp(); // 不要なメモリを確保しない
		}

		/// <summary>
		/// ボタンの状態
		/// </summary>
		public FullFunctionDefinition.MappFunc AppButtonState { get; }

		/// <summary>
		/// 実行する機能
		/// </summary>
		public SettingFunctionNumber PressedFunction { get; }

		/// <summary>
		/// 実行する位置
		/// </summary>
		public ButtonType TriggeredPosition { get; }

		/// <summary>
		/// マクロ送信オブジェクト
		/// </summary>
		public ISoftwareDriverSendMacro MacroSender { get; }

		/// <summary>
		/// ファンクション実行時にマウスステータスを更新するデリゲート
		/// </summary>
		public DeviceStateUpdate FeatureUpdate { get; }

		/// <summary>
		/// ジェスチャー情報エントリー
		/// </summary>
		public IReadOnlyList<RegistrationGesture> GestureEntries { get; }

		/// <summary>
		/// アプリジェスチャーのストローク表示
		/// </summary>
		public bool GestureShowStroke { get; }

		/// <summary>
		/// ジェスチャー情報
		/// </summary>
		public GestureItem[] GestureItems { get; }

		/// <summary>
		/// デバイスクラス
		/// </summary>
		public string DeviceKey { get; }

		/// <summary>
		/// マクロで使用する操作順序
		/// </summary>
		public string[] MacroOperationArray { get; }

		/// <summary>
		/// アプリを起動するパス
		/// </summary>
		public string ApplicationLaunchPath { get; }

		/// <summary>
		/// フォアグラウンドアプリ名
		/// </summary>
		public string ForegroundAppName { get; }

		/// <summary>
		/// アプリ等でCPIテンポラリの変更を適用済みかどうか
		/// </summary>
		public bool IsApplyHwCpiTemp { get; } = false;

		/// <summary>
		/// ハードウェアの設定情報
		/// </summary>
		public HwDeviceCpiTemp HwHwDeviceCpiTemp { get; }
	}
}
