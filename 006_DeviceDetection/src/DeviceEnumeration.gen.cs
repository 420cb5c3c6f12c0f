/*
 * Builds and keeps the list of attached HID devices, filling it once in the constructor from every
 * HID interface path. For each path, several results are merged into one DeviceInformation: a HID
 * read, an optional retry through the filter driver, a walk up the device tree for the connection
 * type, a Bluetooth LE lookup and a root-node lookup. AddDevice and RemoveDevice change the list
 * under a write lock, while readers get copied snapshots under a read lock, so callbacks and
 * lookups never hold the lock. Device-tree failures are logged and leave empty or zero fields
 * instead of throwing.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.CompilerServices;
using static ConfigurationManager.NativeMethods;
using System.Numerics;
using System.Collections.ObjectModel;
using System.Runtime;
using Sytemex.ErrorCollector;
using CmWrapper = ConfigurationManager.CmWrapper;
using GuidTable = ConfigurationManager.GuidTable;
namespace DeviceDetection
{
    public partial class DeviceEnumeration
    {
        // [args0] DeviceTable.ReadOnlyCollection_Action result
        public delegate void CurrentDeviceListAction(ReadOnlyCollection<DeviceInformation> propertyCollection);
        // [args0] DeviceTable.ReadOnlyCollection_Action result
        // [ret] T
        public delegate T CurrentDeviceListAction<out T>(ReadOnlyCollection<DeviceInformation> propertyCollection);

        /// <summary>
        /// Guards CurrentDeviceList. Under the default no-recursion policy, a thread that already
        /// holds the lock gets LockRecursionException, which the enter calls below catch.
        /// </summary>
        private readonly ReaderWriterLockSlim _currentDeviceListLock = new ReaderWriterLockSlim();
        private readonly List<DeviceInformation> CurrentDeviceList;
        private readonly IErrorLogger log;

        public DeviceEnumeration(IErrorLogger logger)
        {
            // The logger is set before Initialize because building each entry may log warnings.
            log = logger;
            CurrentDeviceList = Initialize();
        }
        
        private List<DeviceInformation> Initialize()
        {
            var devices = new List<DeviceInformation>();

            var hidGuid = Guid.Empty;
            // HidD_GetHidGuid fills in the HID device interface class GUID, which selects the
            // interface paths listed next.
            HidD_GetHidGuid(ref hidGuid);

            var result = CmWrapper.GetDeviceInterfaceList(hidGuid, "");
            // Every returned path becomes an entry without a duplicate check, even when its
            // lookups fail.
            foreach (var instancePath in result)
            {
                devices.Add(GetDeviceInformation(instancePath));
            }

            return devices;
        }
        private DeviceInformation GetDeviceInformation(string instancePath)
        {
            var hid = Hid.GetHidElement(instancePath);
            // A zero VID or PID means the HID read gave nothing usable. When a filter-driver path
            // is found, the HID data is read from that path, while the stored InstancePath stays instancePath.
            if (ShouldRetryHidWithFilterDriver(hid))
            {
                hid = GetHidElementViaFilterDriver(hid);
            }

            // Devices that are not LE keep this empty element, so their Bluetooth address is zero
            // and their AepId null.
            var ble = new BluetoothElement();

            // Connection type, Bluetooth data and root path are all looked up from the instance
            // id, not from the interface path.
            var connection_type = GetDeviceConnectionType(hid.InstanceId);
            if (connection_type == ConnectionType.BluetoothLE)
            {
                ble = BluetoothLE.GetBluetoothLEDevice(hid.InstanceId);
            }

            var result = new DeviceInformation()
            {
                InstanceId = hid.InstanceId,
                InstancePath = instancePath,
                VendorId = hid.VendorId,
                ProductId = hid.ProductId,
                Revision = hid.Revision,
                Usage = hid.Usage,
                UsagePage = hid.UsagePage,
                ConnectionType = connection_type,
                BluetoothAddress = ble.Address,
                BluetoothAepId = ble.AepId,
                UsbCompositeOrBtHidInstancePath = GetUsbOrBtRootPath(hid.InstanceId, connection_type),

                MultiInterfaceNumber = GetMultiInterfaceNumber(hid.InstanceId)
            };

            // An all-default entry is only logged; it is still returned and added to the list.
            if (IsDefaultDeviceInformation(result))
            {
                log.LogWarning("[GetDeviceInformation] Failed to retrieve device information. InstancePath: " + instancePath, nameof(GetDeviceInformation));
            }

            return result;
        }

        private static bool IsDefaultDeviceInformation(DeviceInformation device)
        {
            // 全フィールドが初期値であるかを検証する
            return device.InstanceId == string.Empty
                && device.InstancePath == string.Empty
                && device.VendorId == 0
                && device.ProductId == 0
                && device.Revision == 0
                && device.Usage == 0
                && device.UsagePage == 0
                && device.ConnectionType == ConnectionType.Invalid
                && device.BluetoothAddress == 0
                && string.IsNullOrEmpty(device.BluetoothAepId)
                && string.IsNullOrEmpty(device.UsbCompositeOrBtHidInstancePath)
                && device.MultiInterfaceNumber == 0;
        }

        internal static HidElement GetHidElementViaFilterDriver(HidElement hid)
        {
            var mapp_instance_path = FilterDriver.GetFilterDriverInstancePath(hid.InstanceId);
            // An empty result means no filter-driver interface was found, so the original reading
            // is kept.
            if (mapp_instance_path == string.Empty)
            {
                return hid;
            }

            return Hid.GetHidElement(mapp_instance_path);
        }

        internal static bool ShouldRetryHidWithFilterDriver(HidElement hid)
        {
            // Without an instance id there is no device node to look under, so no retry is
            // attempted.
            if (hid.InstanceId == string.Empty)
            {
                return false;
            }

            // no hid information
            return hid.VendorId == 0 || hid.ProductId == 0;
        }

        private static bool IsBluetoothClass(uint devInst)
        {
            // Compares the node's class GUID property text with GuidTable.BluetoothClassGuid by
            // exact equality.
            return CmWrapper.GetDevNodeProperty(devInst, GuidTable.DEVPKEY_Device_ClassGuid)
                == GuidTable.BluetoothClassGuid;
        }

        /// <summary>
        /// Classifies a device by its HID node's grandparent: a grandparent not of Bluetooth class
        /// gives USB, and a Bluetooth-class one gives LE when it carries a device address and
        /// classic Bluetooth otherwise. Each failed step of the walk logs and returns Invalid.
        /// </summary>
        private ConnectionType GetDeviceConnectionType(string instanceId)
        {
            // start child
            var (success, key_dev) = CmWrapper.LocateDevNode(instanceId);
            if (!success)
            {
                log.LogWarning("[GetDeviceConnectionType] Invalid: LocateDevNode failed. InstanceId=" + instanceId, nameof(GetDeviceConnectionType));
                return ConnectionType.Invalid;
            }

            // parent
            (success, var parent_dev) = CmWrapper.GetParentDevNode(key_dev);
            if (!success)
            {
                log.LogWarning($"[GetDeviceConnectionType] Invalid: Parent failed. InstanceId={instanceId}, DevInst={key_dev}", nameof(GetDeviceConnectionType));
                return ConnectionType.Invalid;
            }

            // grandparent
            (success, var grandparent_dev) = CmWrapper.GetParentDevNode(parent_dev);
            if (!success)
            {
                log.LogWarning($"[GetDeviceConnectionType] Invalid: Grand failed. InstanceId={instanceId}, Parent={parent_dev}", nameof(GetDeviceConnectionType));
                return ConnectionType.Invalid;
            }

            // Any grandparent that is not of Bluetooth class counts as USB, with no further check.
            if (!IsBluetoothClass(grandparent_dev))
            {
                return ConnectionType.USB; // USB
            }

            // grandparent is bluetooth class

            // if DeviceInterface_Bluetooth_DeviceAddress is exist, then it's BLE. otherwise, it's Bluetooth.
            var addr = CmWrapper.GetDevNodeProperty(grandparent_dev, GuidTable.PKEY_DeviceInterface_Bluetooth_DeviceAddress);
            return (addr.Length > 0) ?
                ConnectionType.BluetoothLE :
                ConnectionType.Bluetooth;
        }

        /// <summary>
        /// Copies the list under the read lock and wraps the copy. Callers can enumerate it without
        /// the lock, and later adds or removes do not change it, though the entries themselves are
        /// the same objects as in the live list. If the lock cannot be entered, it logs and returns
        /// an empty collection.
        /// </summary>
        private ReadOnlyCollection<DeviceInformation> GetDeviceInformation()
        {
            var result = new List<DeviceInformation>();

            try
            {
                _currentDeviceListLock.EnterReadLock();
            }
            catch (Exception ex) when (ex is LockRecursionException || ex is ObjectDisposedException)
            {
                log.LogError($"[GetDeviceInformation] {ex}", nameof(GetDeviceInformation));
                return result.AsReadOnly();
            }
            try
            {
                result = new List<DeviceInformation>(CurrentDeviceList);
            }
            finally
            {
                // 例外が発生した場合でも確実にロックを解放するためにif文でチェックを行う
                if (_currentDeviceListLock.IsReadLockHeld)
                {
                    _currentDeviceListLock.ExitReadLock();
                }
            }

            return result.AsReadOnly();
        }

        public void Action(CurrentDeviceListAction action)
        {
            // The snapshot is taken and the lock released before the callback runs, so the
            // callback may call AddDevice or RemoveDevice without a recursion error.
            action(GetDeviceInformation());
        }

        /// <summary>
        /// Returns the existing entry when instancePath is already listed. Otherwise it queries the
        /// device without holding any lock, so slow driver calls do not block readers, then appends
        /// the entry under the write lock. If the write lock cannot be taken, it returns a blank
        /// DeviceInformation and adds nothing.
        /// </summary>
        public DeviceInformation AddDevice(string instancePath)
        {
            foreach (var device in GetDeviceInformation())
            {
                // Matching uses exact, case-sensitive text against the original interface path.
                if (device.InstancePath == instancePath)
                {
                    log.LogWarning("[DeviceEnumeration] This Id has already added.", nameof(AddDevice));
                    return device;
                }
            }

            var result = GetDeviceInformation(instancePath);

            try
            {
                _currentDeviceListLock.EnterWriteLock();
            }
            catch (Exception ex) when (ex is LockRecursionException || ex is ObjectDisposedException)
            {
                log.LogError($"[AddDevice] {ex}", nameof(AddDevice));
                return new DeviceInformation();
            }
            try
            {
                foreach (var existing in CurrentDeviceList)
                {
                    if (existing.InstancePath == instancePath)
                    {
                        log.LogWarning("[DeviceEnumeration] This Id has already added.", nameof(AddDevice));
                        return existing;
                    }
                }

                CurrentDeviceList.Add(result);
            }
            finally
            {
                // 例外が発生した場合でも確実にロックを解放するためにif文でチェックを行う
                if (_currentDeviceListLock.IsWriteLockHeld)
                {
                    _currentDeviceListLock.ExitWriteLock();
                }
            }

            return result;
        }

        /// <summary>
        /// Finds the first snapshot entry whose InstancePath equals instancePath and removes that
        /// same object from the live list under the write lock. With no match it returns a blank
        /// DeviceInformation.
        /// </summary>
        public DeviceInformation RemoveDevice(string instancePath)
        {
            DeviceInformation return_device = new DeviceInformation();

            foreach (var device in GetDeviceInformation())
            {
                if (device.InstancePath == instancePath)
                {
                    // The matched entry is returned even when the write lock cannot be taken and
                    // the loop moves on to later matches.
                    return_device = device;

                    try
                    {
                        _currentDeviceListLock.EnterWriteLock();
                    }
                    catch (Exception ex) when (ex is LockRecursionException || ex is ObjectDisposedException)
                    {
                        log.LogError($"[RemoveDevice] {ex}", nameof(RemoveDevice));
                        continue; // process next device
                    }
                    try
                    {
                        // List.Remove matches by reference here, and the snapshot holds the same
                        // objects as the live list. A false result means another call removed the
                        // entry after the snapshot was taken.
                        if (CurrentDeviceList.Remove(device) == false)
                        {
                            log.LogError("[RemoveDevice]: Failed to remove device.", nameof(RemoveDevice));
                        }

                        break; // finish loop
                    }
                    finally
                    {
                        // 例外が発生した場合でも確実にロックを解放するためにif文でチェックを行う
                        if (_currentDeviceListLock.IsWriteLockHeld)
                        {
                            _currentDeviceListLock.ExitWriteLock();
                        }
                    }
                }
            }

            return return_device;
        }

        /// <summary>
        /// USBデバイスの複合デバイスルート、もしくはBluetoothデバイスのHIDルートインスタンスパスを取得する
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="connectionType"></param>
        /// <returns>成功時：デバイスの複合デバイスルートもしくはHIDルートInstanceId 失敗時：空文字</returns>
        private string GetUsbOrBtRootPath(string instanceId, ConnectionType connectionType)
        {
            // Invalid means the tree walk already failed during classification, so no lookup is
            // tried.
            if (connectionType == ConnectionType.Invalid)
            {
                log.LogWarning($"[GetUsbOrBtRootPath] Invalid: ConnectionType is Invalid. InstanceId={instanceId}", nameof(GetUsbOrBtRootPath));
                return string.Empty;
            }

            var (locateSuccess, startDev) = CmWrapper.LocateDevNode(instanceId);
            if (!locateSuccess)
            {
                log.LogWarning($"[GetUsbOrBtRootPath] Invalid: LocateDevNode failed. InstanceId={instanceId}, ConnectionType={connectionType}", nameof(GetUsbOrBtRootPath));
                return string.Empty;
            }

            // 親デバイスへ
            var (parentSuccess, parentDev) = CmWrapper.GetParentDevNode(startDev);
            if (!parentSuccess)
            {
                log.LogWarning($"[GetUsbOrBtRootPath] Invalid: GetParentDevNode failed. InstanceId={instanceId}, DevInst={startDev}, ConnectionType={connectionType}", nameof(GetUsbOrBtRootPath));
                return string.Empty;
            }

            if (connectionType == ConnectionType.Bluetooth 
                || connectionType == ConnectionType.BluetoothLE)
            {
                // Bluetooth BR/EDR / BLE: 1階層の親まで
                return CmWrapper.GetDevNodeProperty(parentDev, GuidTable.DEVPKEY_Device_InstanceId);
            }

            // USB: 2階層の親まで
            var (grandparentSuccess, grandparentDev) = CmWrapper.GetParentDevNode(parentDev);
            if (!grandparentSuccess)
            {
                log.LogWarning($"[GetUsbOrBtRootPath] Invalid: GetParentDevNode(grand) failed. InstanceId={instanceId}, Parent={parentDev}, ConnectionType={connectionType}", nameof(GetUsbOrBtRootPath));
                return string.Empty;
            }

            return CmWrapper.GetDevNodeProperty(grandparentDev, GuidTable.DEVPKEY_Device_InstanceId);
        }

        /// <summary>
        /// Reads the number after the first MI_ in the instance id, so "...&amp;MI_02\..." gives 2.
        /// An id without MI_, or with lowercase mi_, gives 0, the same as MI_00.
        /// </summary>
        internal static byte GetMultiInterfaceNumber(string instanceId)
        {
            var match = MultiInterface().Match(instanceId);
            if (!match.Success)
            {
                return 0;
            }

            // The digits are parsed as a byte, so a value such as MI_300 would throw
            // OverflowException.
            return byte.Parse(match.Groups[1].Value);
        }

        /// <summary>
        /// The pattern captures the decimal digits after MI_ as group 1.
        /// </summary>
        [GeneratedRegex(@"MI_(\d+)")]
        private static partial Regex MultiInterface();
    }
}
