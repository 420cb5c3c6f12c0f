/*
 * Device categories returned by DeviceUsage.GetType from HID usage pairs.
 */
namespace ReferenceSource;

/// <summary>
/// 接続機器デバイスタイプ
/// </summary>
public enum DeviceType
{
    Mouse,
    Keyboard,
    Consumer,
    HardwareFeature,
    Other,
    Soft,
    Hid,
    HapticRazer,
}
