/*
 * Keeps a list of DeviceInformation for each HID interface found at construction, and lets callers
 * add, remove and inspect entries. Each entry comes from querying the HID interface, then walking
 * up the device tree to get the connection type, the Bluetooth data and the parent instance ID.
 * The list is shared state guarded by a reader-writer lock. Readers get a copied read-only
 * snapshot, so callbacks passed to Action run outside the lock and do not see later changes.
 */
using Sytemex.ErrorCollector;
using ConfigurationManager;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace DeviceDetection
{
    public class DeviceEnumeration
    {
        /// <summary>
        /// Changed only while holding the write lock and read under the read lock, except while the
        /// constructor first builds it.
        /// </summary>
        private readonly List<DeviceInformation> CurrentDeviceList;
        private readonly IErrorLogger log;

        /// <summary>
        /// Gets the HID class GUID and builds one entry per interface returned for it, in the order
        /// they are returned.
        /// </summary>
        private static List<DeviceInformation> Initialize()
        {
            var rv = new List<DeviceInformation>();

            NativeMethods.HidD_GetHidGuid(out var classGuid);
            foreach (var interface_ in CmWrapper.GetDeviceInterfaceList(classGuid, ""))
            {
                rv.Add(GetDeviceInformation(interface_));
            }
            return rv;
        }

        private static DeviceInformation GetDeviceInformation(string instancePath)
        {
            var hidInfo = Hid.GetHidElement(instancePath);
            var bluetoothInfo = new BluetoothElement();

            // The connection type is decided first because Bluetooth details are looked up only
            // for BluetoothLE. Other types keep a blank BluetoothElement, giving an address of
            // zero and a null AepId.
            var connectonType = GetDeviceConnectionType(hidInfo.InstanceId);
            if (connectonType == ConnectionType.BluetoothLE)
            {
                bluetoothInfo = BluetoothLE.GetBluetoothLEDevice(hidInfo.InstanceId);
            }

            return new DeviceInformation
            {
                InstanceId = hidInfo.InstanceId,
                InstancePath = hidInfo.InstancePath,
                VendorId = hidInfo.VendorId,
                ProductId = hidInfo.ProductId,
                Revision = hidInfo.Revision,
                Usage = hidInfo.Usage,
                UsagePage = hidInfo.UsagePage,
                ConnectionType = connectonType,
                BluetoothAddress = bluetoothInfo.Address,
                BluetoothAepId = bluetoothInfo.AepId,
                UsbCompositeOrBtHidInstancePath = GetUsbCompositeOrBtHidInstancePath(hidInfo.InstanceId, connectonType),
                MultiInterfaceNumber = GetMultiInterfaceNumber(hidInfo.InstanceId)
            };

        }

        private static bool IsBluetoothClass(uint devInst)
        {
            return CmWrapper.GetDevNodeProperty(devInst, GuidTable.DEVPKEY_Device_ClassGuid) == GuidTable.BluetoothClassGuid;
        }

        /// <summary>
        /// Looks two levels up from the interface node. A grandparent whose class GUID is not the
        /// Bluetooth class means USB. A Bluetooth grandparent with a non-empty device address
        /// property means BluetoothLE, and otherwise classic Bluetooth. Any failed lookup gives
        /// Invalid.
        /// </summary>
        private static ConnectionType GetDeviceConnectionType(string instanceId)
        {
            (var res, var targetDevInst) = CmWrapper.LocateDevNode(instanceId);
            if (!res) { return ConnectionType.Invalid; }

            (var res_p, var parentDevInst) = CmWrapper.GetParentDevNode(targetDevInst);
            if (!res_p) { return ConnectionType.Invalid; }

            (var res_gp, var gpDevInst) = CmWrapper.GetParentDevNode(parentDevInst);
            if (!res_gp) { return ConnectionType.Invalid; }

            if (!IsBluetoothClass(gpDevInst))
            {
                return ConnectionType.USB;
            }

            var address = CmWrapper.GetDevNodeProperty(gpDevInst, GuidTable.PKEY_DeviceInterface_Bluetooth_DeviceAddress);
            return address.Length > 0 ? ConnectionType.BluetoothLE : ConnectionType.Bluetooth;
        }

        private readonly ReaderWriterLockSlim _currentDeviceListLock = new ReaderWriterLockSlim();

        public DeviceEnumeration(IErrorLogger logger)
        {
            log = logger;
            CurrentDeviceList = Initialize();
        }

        /// <summary>
        /// Copies the list under the read lock and returns the copy wrapped as read-only. If the
        /// lock cannot be entered, it logs the error and returns an empty collection instead of
        /// throwing.
        /// </summary>
        private ReadOnlyCollection<DeviceInformation> GetDeviceInformation()
        {
            try
            {
                _currentDeviceListLock.EnterReadLock();
            }
            catch (Exception ex) when (ex is LockRecursionException || ex is ObjectDisposedException)
            {
                log.LogError(ex.ToString());
                return new List<DeviceInformation>().AsReadOnly();
            }
            try
            {
                return new List<DeviceInformation>(this.CurrentDeviceList).AsReadOnly();
            }
            finally
            {
                if (this._currentDeviceListLock.IsReadLockHeld)
                {
                    this._currentDeviceListLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// The delegate receives a snapshot taken after the lock is released, so it can call
        /// AddDevice or RemoveDevice without re-entering the lock.
        /// </summary>
        public void Action(CurrentDeviceListAction action)
        {
            action.Invoke(this.GetDeviceInformation());
        }

        public T Action<T>(CurrentDeviceListAction<T> action)
        {
            return action.Invoke(this.GetDeviceInformation());
        }

        /// <summary>
        /// Returns the existing entry when the instance path is already listed, so duplicates are
        /// not stored. Otherwise the new entry is built outside the lock, since building it queries
        /// devices, and only the append takes the write lock. If the write lock cannot be entered,
        /// a blank DeviceInformation is returned and nothing is stored.
        /// </summary>
        public DeviceInformation AddDevice(string instancePath)
        {
            foreach (var elem in GetDeviceInformation())
            {
                if (elem.InstancePath == instancePath)
                {
                    log.LogWarning("[DeviceEnumeration] This Id has already added.");
                    return elem;
                }
            }
            var deviceInfo = GetDeviceInformation(instancePath);
            try
            {
                this._currentDeviceListLock.EnterWriteLock();
            }
            catch (Exception ex) when (ex is LockRecursionException || ex is ObjectDisposedException)
            {
                log.LogError(ex.ToString());
                return new DeviceInformation();
            }
            try
            {
                CurrentDeviceList.Add(deviceInfo);
            }
            finally
            {
                if (this._currentDeviceListLock.IsWriteLockHeld)
                {
                    this._currentDeviceListLock.ExitWriteLock();
                }
            }
            return deviceInfo;
        }

        /// <summary>
        /// Searches a snapshot and removes the first entry with the given instance path. This works
        /// because the snapshot is a shallow copy holding the same object references as the list.
        /// The result is the matched entry, or one with an empty InstanceId when nothing matched.
        /// On a lock failure it logs and keeps scanning later entries.
        /// </summary>
        public DeviceInformation RemoveDevice(string instancePath)
        {
            var rv = new DeviceInformation()
            {
                InstanceId = string.Empty
            };
            foreach (var elem in GetDeviceInformation())
            {
                if (elem.InstancePath == instancePath)
                {
                    rv = elem;
                    try
                    {
                        this._currentDeviceListLock.EnterWriteLock();
                    }
                    catch (Exception ex) when (ex is LockRecursionException || ex is ObjectDisposedException)
                    {
                        log.LogError(ex.ToString());
                        continue;
                    }
                    try
                    {
                        if (!CurrentDeviceList.Remove(elem))
                        {
                            log.LogError("[DeviceEnumeration]: Failed to remove device.");
                        }
                        break;
                    }
                    finally
                    {
                        if (this._currentDeviceListLock.IsWriteLockHeld)
                        {
                            this._currentDeviceListLock.ExitWriteLock();
                        }
                    }
                }
            }
            return rv;
        }

        //Instance Id of the composite device corresponding to each IF
        private static string GetUsbCompositeOrBtHidInstancePath(string instanceId, ConnectionType connectionType)
        {
            if (connectionType == ConnectionType.Invalid)
            {
                return string.Empty;
            }

            (var res, var targetDevInst) = CmWrapper.LocateDevNode(instanceId);
            if (!res) { return string.Empty; }

            (var res_p, var parentDevInst) = CmWrapper.GetParentDevNode(targetDevInst);
            if (!res_p) { return string.Empty; }

            if (connectionType is ConnectionType.BluetoothLE or ConnectionType.Bluetooth)
            {
                return CmWrapper.GetDevNodeProperty(parentDevInst, GuidTable.DEVPKEY_Device_InstanceId);
            }

            (var res_gp, var gpDevInst) = CmWrapper.GetParentDevNode(parentDevInst);
            if (!res_gp) { return string.Empty; }

            return CmWrapper.GetDevNodeProperty(gpDevInst, GuidTable.DEVPKEY_Device_InstanceId);
        }

        /// <summary>
        /// Reads the digits after MI_ in the instance ID, so "...&amp;MI_02\..." gives 2. No match
        /// gives 0, and a number above 255 makes byte.Parse throw an OverflowException.
        /// </summary>
        private static byte GetMultiInterfaceNumber(string instanceId)
        {
            var matchResult = Regex.Match(instanceId, @"MI_(\d+)");
            return matchResult.Success ? byte.Parse(matchResult.Groups[1].Value) : (byte)0;
        }

        /// <summary>
        /// Callback types for Action; both receive the read-only snapshot.
        /// </summary>
        public delegate void CurrentDeviceListAction(ReadOnlyCollection<DeviceInformation> propertyCollection);
        public delegate T CurrentDeviceListAction<out T>(ReadOnlyCollection<DeviceInformation> propertyCollection);
    }
}
