/*
 * Defines an immutable cache entry that pairs a receiver's pairing record for a child device with
 * its connection flag and optional child device information, which is null when not given.
 */
using System.Collections.Concurrent;
using PlusSeriesHardwareService;
using static PlusSeriesHardwareService.NativeApiFunction;

namespace DeviceControl.HW.Plus.M_ER10;

/// <summary>
/// Represents an item in the cache that contains PairingInfo, connection status, and DeviceInfo.
/// </summary>
internal readonly struct PairedDeviceCacheItem
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PairedDeviceCacheItem"/> struct.
    /// </summary>
    /// <param name="pairedDeviceInfo">The paired device information.</param>
    /// <param name="isConnected">The connection status.</param>
    /// <param name="childDeviceInfo">The child device information.</param>
    public PairedDeviceCacheItem(
        TelinkPairedDeviceInfo pairedDeviceInfo,
        bool isConnected,
        SytemexPlusDeviceInformation? childDeviceInfo = null)
    {
        // All three values are fixed at construction, so a change in connection state needs a new
        // item.
        PairedDeviceInfo = pairedDeviceInfo;
        IsConnected = isConnected;
        ChildDeviceInfo = childDeviceInfo;
    }

    /// <summary>
    /// Gets the paired device information.
    /// </summary>
    public TelinkPairedDeviceInfo PairedDeviceInfo { get; }

    /// <summary>
    /// Gets a value indicating whether the device is connected.
    /// </summary>
    public bool IsConnected { get; }

    /// <summary>
    /// Gets the child device information.
    /// </summary>
    public SytemexPlusDeviceInformation? ChildDeviceInfo { get; }
}
