using DeviceDetection;
using ReferenceSource;

namespace DeviceControlPropertyCollector
{
    /// <summary>
    /// デバイス情報
    /// </summary>
    public enum DeviceClassType
    {
        /// <summary>
        /// None is the first member, so it is the default value of the enum.
        /// </summary>
        None,
        G1000Feature,
        G1000DongleAttached,
        IstProFeature,
        IstProAttached,
        SwControl
    }

    /// <summary>
    /// 対象デバイスのコントロールに対してのアクションを行うためのインターフェース
    /// </summary>
    public interface IDeviceControlPropertyCollection
    {
        /// <summary>
        /// 複数の新規デバイスをコレクションに追加する
        /// </summary>
        /// <param name="devices">追加するデバイスのリスト</param>
        void AddDevices(IReadOnlyCollection<DeviceInformation> devices);

        /// <summary>
        /// MultiDevicePropertyCollectionでプロパティに対して何かしらの処理を行う
        /// </summary>
        /// <param name="action">プロパティに対してを行う処理</param>
        void Action(DeviceControlPropertyCollection.PropertyCollectionAction action);

        /// <summary>
        /// プロパティに対して何かしようとするアクションをインスタンスに伝達する
        /// </summary>
        /// <typeparam name="T">プロパティ上の任意のオブジェクト</typeparam>
        /// <param name="action">プロパティに対して行う処理</param>
        /// <returns>プロパティにアクションした結果</returns>
        T Action<T>(DeviceControlPropertyCollection.PropertyCollectionAction<T> action);

        /// <summary>
        /// MultiDevicePropertyCollectionにデバイスを追加する
        /// </summary>
        /// <param name="deviceInformation">追加するデバイス情報</param>
        /// <returns>DeviceControlProperty追加成否</returns>
        (bool, DeviceControlProperty) Add(DeviceInformation deviceInformation);

        /// <summary>
        /// MultiDevicePropertyCollectionからデバイスを削除する
        /// </summary>
        /// <param name="deviceInstancePath">デバイスインスタンスパス</param>
        /// <returns>DeviceControlProperty削除結果</returns>
        bool Remove(string deviceInstancePath);

        /// <summary>
        /// MultiDevicePropertyCollectionからデバイスを削除する
        /// </summary>
        /// <param name="deviceInformation">削除したいデバイス情報</param>
        /// <returns>DeviceControlProperty削除結果</returns>
        bool Remove(DeviceInformation deviceInformation);

        /// <summary>
        /// USB-HubPort-usb composite or Bluetooth-GATT or Bluetooth-HIDの情報を元に、ボタン割り当て情報を更新します。
        /// </summary>
        /// <param name="usbCompositeOrBtHidInstancePath">USB Composite or Bluetooth-HIDのInstancePath</param>
        /// <param name="multiInterfaceNumber">複合デバイス種別</param>
        /// <param name="vid">サポートされているベンダーID</param>
        /// <param name="pid">サポートされているプロダクトID</param>
        /// <param name="rev">サポートされているリビジョン番号</param>
        /// <param name="onUpdated">更新後のイベント</param>
        void UpdateForPortDevice(
            string usbCompositeOrBtHidInstancePath,
            byte multiInterfaceNumber,
            ushort vid,
            ushort pid,
            ushort rev,
            DeviceControlPropertyCollection.FunctionSettingUpdate? onUpdated    = default);

        /// <summary>
        /// 各プロパティの機能設定を更新する
        /// </summary>
        /// <param name="onUpdated">更新後のイベント</param>
        void UpdateFunctionSetting(int vid, int pid, int rev, DeviceControlPropertyCollection.FunctionSettingUpdate? onUpdated = default);


        /// <summary>
        /// 各プロパティの機能設定を更新する
        /// </summary>
        /// <param name="onUpdated">更新後のイベント</param>
        void UpdateFunctionSetting(DeviceControlPropertyCollection.FunctionSettingUpdate? onUpdated = default);

        /// <summary>
        /// 各プロパティのハードウェア設定を取得する
        /// </summary>
        /// <param name="vid">ベンダID</param>
        /// <param name="pid">プロダクトID</param>
        /// <param name="rev">リビジョン</param>
        /// <param name="deviceType">選択デバイスタイプ</param>
        /// <returns>ハードウェア設定</returns>
        HardwareConfig GetHardwareConfig(int vid, int pid, int rev, DeviceType deviceType);

        /// <summary>
        /// デバイス情報を取得します。
        /// </summary>
        /// <param name="deviceType">デバイスの種別</param>
        /// <param name="hwConfig">ハードウェア設定</param>
        /// <returns>デバイス情報</returns>
        DeviceClassType GetDeviceControlType(DeviceType deviceType, HardwareConfig hwConfig);
    }
}
