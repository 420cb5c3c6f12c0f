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
        SwControl,
        ER10Feature,
        ER10Attached,
        IstPlusFeature,
        IstPlusAttached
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
        /// Builds the identifier of a device known only by its numbers and type; nothing is stored.
        /// </summary>
        /// <param name="vid">ベンダID</param>
        /// <param name="pid">プロダクトID</param>
        /// <param name="rev">リビジョン</param>
        /// <param name="deviceType">デバイスの種別</param>
        /// <returns>whether a hardware config was found, and the identifier</returns>
        (bool, IDeviceIdentifier) CreateDeviceIdentifier(ushort vid, ushort pid, ushort rev, DeviceType deviceType);
    }
}
