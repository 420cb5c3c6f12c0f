/*
 * Keeps a cache of the devices paired to a receiver, keyed by a MAC string, where each entry holds
 * pairing info, a connection flag and optional child device info. Every public member takes the
 * same lock. Each change (Save, ReplaceAll, Remove, UpdateConnectionState, UpdateChildDeviceInfo)
 * rebuilds the per-port state array inside that lock, so the array never disagrees with the
 * dictionary. Updates build a new item and replace the old one rather than changing it. Readers
 * get arrays that were built under the lock, so they can enumerate them after the lock is
 * released.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using PlusSeriesHardwareService;
using static PlusSeriesHardwareService.NativeApiFunction;

namespace DeviceControl.HW.Plus.M_ER10;

/// <summary>
/// Managing paired device cache
/// </summary>
/// <remarks>
/// Ensures thread-safety through exclusive lock management for all read/write operations
/// </remarks>
internal sealed class PairedDeviceCacheStore
{
    // Lock object to guarantee exclusive control
    private readonly object _lock = new();

    // PairedDeviceCacheItem dictionary keyed by MAC address
    private readonly ConcurrentDictionary<string, PairedDeviceCacheItem> _pairedDeviceCacheByMac = new();

    /// <summary>
    /// Derived from the dictionary after every change; GetPortPairedStateList hands out this same
    /// instance, and a rebuild assigns a new array instead of altering the one already returned.
    /// </summary>
    private ER10_PortConnectState[] _portPairedStateCache = Array.Empty<ER10_PortConnectState>();

    // PairedDeviceCacheItem List
    public IEnumerable<KeyValuePair<string, PairedDeviceCacheItem>> GetEntries()
    {
        lock (_lock)
        {
            // ToArray takes a snapshot, so later changes never show up in a result the caller is
            // still enumerating.
            return _pairedDeviceCacheByMac.ToArray();
        }
    }

    // Getter for connected device information within PairedDeviceCacheItem
    public IEnumerable<PairedDeviceCacheItem> GetConnectedItems()
    {
        lock (_lock)
        {
            return _pairedDeviceCacheByMac.Values.Where(v => v.IsConnected).ToArray();
        }
    }

    // Getter for PairedDeviceCacheItem that have details of connected devices in ATT
    public IEnumerable<PairedDeviceCacheItem> GetConnectedItemsWithChildDeviceInfo()
    {
        lock (_lock)
        {
            // Both conditions must hold: a disconnected entry that still carries child info is
            // left out.
            return _pairedDeviceCacheByMac.Values
                .Where(v => v.IsConnected && v.ChildDeviceInfo.HasValue)
                .ToArray();
        }
    }

    // Write or update TelinkPairedDeviceInfo
    public void Save(TelinkPairedDeviceInfo pairedDeviceInfo, bool isConnected, SytemexPlusDeviceInformation? childDeviceInfo = null)
    {
        lock (_lock)
        {
            // A Save for a MAC that is already cached replaces the whole entry, so calling without
            // childDeviceInfo drops any child info stored earlier.
            var cacheItem = new PairedDeviceCacheItem(pairedDeviceInfo, isConnected, childDeviceInfo);
            _pairedDeviceCacheByMac.AddOrUpdate(
                GetMacAddress(pairedDeviceInfo.mac_address),
                _ => cacheItem,
                (_, _) => cacheItem);
            RebuildPortPairedStateCache();
        }
    }

    /// <summary>
    /// Clears the dictionary and then inserts the new items; if the input has two items with the
    /// same MAC, the later one wins, and empty input leaves both the dictionary and the port array
    /// empty.
    /// </summary>
    public void ReplaceAll(IEnumerable<PairedDeviceCacheItem> cacheItems)
    {
        lock (_lock)
        {
            _pairedDeviceCacheByMac.Clear();
            foreach (var cacheItem in cacheItems)
            {
                _pairedDeviceCacheByMac[GetMacAddress(cacheItem.PairedDeviceInfo.mac_address)] = cacheItem;
            }
            RebuildPortPairedStateCache();
        }
    }

    // Remove PairedDeviceCacheItem
    public bool Remove(string macAddress)
    {
        lock (_lock)
        {
            // The key is used as given, with no conversion, so callers must pass the hyphenated
            // form that GetMacAddress produces or the lookup misses.
            var removed = _pairedDeviceCacheByMac.TryRemove(macAddress, out _);
            if (removed)
            {
                // The port array is rebuilt only when an entry was actually removed.
                RebuildPortPairedStateCache();
            }
            return removed;
        }
    }

    // Getter for PairedDeviceCacheItem
    public bool TryGet(string macAddress, out PairedDeviceCacheItem cacheItem)
    {
        lock (_lock)
        {
            return _pairedDeviceCacheByMac.TryGetValue(macAddress, out cacheItem!);
        }
    }

    // Update dev connection info
    public bool UpdateConnectionState(string macAddress, bool isConnected)
    {
        lock (_lock)
        {
            // An unknown MAC returns false and creates no entry.
            if (!_pairedDeviceCacheByMac.TryGetValue(macAddress, out var cacheItem))
            {
                return false;
            }

            // Keeps the pairing and child info and changes only the connection flag.
            var updated = new PairedDeviceCacheItem(cacheItem.PairedDeviceInfo, isConnected, cacheItem.ChildDeviceInfo);
            _pairedDeviceCacheByMac[macAddress] = updated;
            RebuildPortPairedStateCache();
            return true;
        }
    }

    // DeviceInfo cache update
    public bool UpdateChildDeviceInfo(string macAddress, SytemexPlusDeviceInformation? childDeviceInfo)
    {
        lock (_lock)
        {
            if (!_pairedDeviceCacheByMac.TryGetValue(macAddress, out var cacheItem))
            {
                return false;
            }

            // Passing null clears the stored child info while keeping the connection flag.
            var updated = new PairedDeviceCacheItem(cacheItem.PairedDeviceInfo, cacheItem.IsConnected, childDeviceInfo);
            _pairedDeviceCacheByMac[macAddress] = updated;
            RebuildPortPairedStateCache();
            return true;
        }
    }

    // Return all paired device information
    public TelinkPairedDeviceInfo[] GetPairedDevices()
    {
        lock (_lock)
        {
            return _pairedDeviceCacheByMac.Values.Select(v => v.PairedDeviceInfo).ToArray();
        }
    }

    // Return paired and connected device information
    public TelinkPairedDeviceInfo[] GetConnectedPairedDevices()
    {
        lock (_lock)
        {
            return _pairedDeviceCacheByMac.Values
                .Where(v => v.IsConnected)
                .Select(v => v.PairedDeviceInfo)
                .ToArray();
        }
    }

    // Return paired device information list
    public ER10_PortConnectState[] GetPortPairedStateList()
    {
        lock (_lock)
        {
            return _portPairedStateCache;
        }
    }

    /// <summary>
    /// Must run with _lock held; every caller is already inside it. The array follows the
    /// dictionary's enumeration order and is not sorted by port.
    /// </summary>
    private void RebuildPortPairedStateCache()
    {
        _portPairedStateCache = _pairedDeviceCacheByMac.Values
            .Select(cacheItem => new ER10_PortConnectState(
                cacheItem.PairedDeviceInfo,
                GetDeviceName(cacheItem),
                cacheItem.IsConnected))
            .ToArray();
    }

    private static string GetDeviceName(PairedDeviceCacheItem cacheItem)
    {
        var name = cacheItem.ChildDeviceInfo?.name;
        // The name is UTF-16, as BridgeEDriver stores it: trailing NULs are trimmed after decoding,
        // so bytes 'A',0,'B',0,0,0 give "AB"; a null or zero-length name gives an empty string.
        return name is { Length: > 0 } ? Encoding.Unicode.GetString(name).TrimEnd('\0') : string.Empty;
    }

    private static string GetMacAddress(byte[] macAddress)
    {
        // Produces uppercase hex pairs joined by hyphens, e.g. bytes 0x0A,0x1B,0x2C give
        // "0A-1B-2C".
        return BitConverter.ToString(macAddress);
    }
}
