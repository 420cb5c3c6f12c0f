/*
 * Holds the software driver, gesture entry and GATT access provider given at construction, and
 * exposes each one unchanged through a get-only property.
 */
using BluetoothLE;
using Gesture;
using MappDriver;

namespace DeviceControl.FilterDriver;

/// <summary>
/// デバイス制御機能が外部と通信するためのオブジェクト
/// </summary>
public sealed class DeviceControlInfrastructure(
    ISoftwareDriver softwareDriver,
    IGestureEntry gestureEntry,
    IGattAccessProvider gattAccessProvider)
{
    public ISoftwareDriver SoftwareDriver { get; } = softwareDriver;
    public IGestureEntry GestureEntry { get; } = gestureEntry;
    public IGattAccessProvider GattAccessProvider { get; } = gattAccessProvider;
}
