/*
 * Gathers the software driver, gesture entry, GATT access provider and swap-buttons watcher into
 * one object so they can be passed around together. Each is set once in the constructor and
 * exposed only through a getter.
 */
using UserSettingReader;

namespace DeviceControl.SW.FilterDriver
{
	/// <summary>
	/// メーカー定義データを管理するクラス
	/// </summary>
	public sealed class DeviceControlInfrastructure
	{
		/// <summary>
		/// ソフト側でのマッピングに使用するドライバ
		/// </summary>
		public MappDriver.FunctionInstaller SoftwareDriver { get; }

		/// <summary>
		/// ジェスチャー情報登録用エントリ
		/// </summary>
		public Gesture.IGestureEntry GestureEntry { get; }

		/// <summary>
		/// HIDバックドア用のプロバイダ
		/// </summary>
		public BluetoothLE.IGattAccessProvider GattAccessProvider { get; }

		/// <summary>
		/// 左右ボタンの反転の設定状態をチェックするクラス
		/// </summary>
		public RegistryWatcher.ISwapMouseButtonsWatcher SwapMouseButtonsWatcher { get; }

		public DeviceControlInfrastructure
			(MappDriver.FunctionInstaller softwareDriver,
			 Gesture.IGestureEntry gestureEntry,
			 BluetoothLE.IGattAccessProvider gattAccessProvider,
			 RegistryWatcher.ISwapMouseButtonsWatcher swapMouseButtonsWatcher)
		{
			// The arguments are stored exactly as given, with no null checks, so a null dependency
			// shows up only when a caller uses it.
			SoftwareDriver = softwareDriver;
			GestureEntry = gestureEntry;
			GattAccessProvider = gattAccessProvider;
			SwapMouseButtonsWatcher = swapMouseButtonsWatcher;
		}
	}
}
