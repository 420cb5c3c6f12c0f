/*
 * Keeps the list of connected devices that can be controlled, each as a DeviceControlProperty
 * built from a DeviceInformation. Add builds the property, gets its hardware config, derives its
 * control class and stores it; a device with no config or with class None is returned with false
 * and is not stored. A ReaderWriterLockSlim guards the list: Add and Remove take the write lock,
 * and readers only ever get a copy through Action. CreateDeviceIdentifier runs the same derivation
 * for a device given only by its numbers and stores nothing.
 */
using DeviceDetection;
using DeviceSettingReader;
using Sytemex.ErrorCollector;
using ReferenceSource;
using System.Collections.ObjectModel;

namespace DeviceControlPropertyCollector
{
    public class DeviceControlPropertyCollection : IDeviceControlPropertyCollection
    {
        public delegate void PropertyCollectionAction(ReadOnlyCollection<DeviceControlProperty> propertyCollection);
        public delegate T PropertyCollectionAction<out T>(ReadOnlyCollection<DeviceControlProperty> propertyCollection);
        private IHardwareConfigCreation _hardwareConfigCreation;
        private IDeviceSettingLoader _deviceSettingLoader;
        private readonly IErrorLogger _logger;
        /// <summary>
        /// Guards PropertyList and the swap of that reference in Add; readers never touch the list
        /// itself, only copies of it.
        /// </summary>
        private readonly ReaderWriterLockSlim _propertyListLock = new();
        public DeviceControlPropertyCollection(IHardwareConfigCreation hardwareConfigCreation, IDeviceSettingLoader deviceSettingLoader, IErrorLogger logger) 
        {
            _hardwareConfigCreation = hardwareConfigCreation;
            _deviceSettingLoader = deviceSettingLoader;
            _logger = logger;
            PropertyList = new List<DeviceControlProperty>();
        }

        /// <summary>
        /// Adds the devices one by one, each taking and releasing the write lock on its own; the
        /// results, including rejected devices, are discarded.
        /// </summary>
        public void AddDevices(IReadOnlyCollection<DeviceInformation> devices)
        {
            foreach (var device in devices)
            {
                Add(device);
            }
        }

        /// <summary>
        /// Add swaps in a new list after dropping duplicates, so this reference must be read or
        /// written only under the lock.
        /// </summary>
        private List<DeviceControlProperty> PropertyList { get; set; }

        /// <summary>
        /// Copies the list under the read lock and returns the copy, so callers can enumerate it
        /// after the lock is released while Add or Remove change the list. When the lock cannot be
        /// taken, it logs the error and returns an empty collection instead of throwing.
        /// </summary>
        private ReadOnlyCollection<DeviceControlProperty> GetPropertyCollection()
        {
            try
            {
                _propertyListLock.EnterReadLock();
            }
            // When we use the reader-writer lock with thread reentrancy tracking disabled
            // LockRecursionException occurs depending on the Lock method called multiple times from a thread, see:
            // <https://learn.microsoft.com/en-us/dotnet/api/system.threading.readerwriterlockslim.enterreadlock#system-threading-readerwriterlockslim-enterreadlock>,
            // so handle that exception here securely.
            // Additionally, handle ObjectDisposedException, which may be thrown depending on the state of the ReaderWriterLockSlim object,
            // see: <https://learn.microsoft.com/en-us/dotnet/api/system.threading.readerwriterlockslim.enterreadlock#system-threading-readerwriterlockslim-enterreadlock>
            catch(LockRecursionException ex)
            {
                _logger.LogError($"{ex}", nameof(GetPropertyCollection), 86);
                return new List<DeviceControlProperty>().AsReadOnly();
            }
            catch(ObjectDisposedException ex)
            {
                _logger.LogError($"{ex}", nameof(GetPropertyCollection), 86);
                return new List<DeviceControlProperty>().AsReadOnly();
            }

            try
            {
                return new List<DeviceControlProperty>(PropertyList).AsReadOnly();
            }
            finally
            {
                if (_propertyListLock.IsReadLockHeld)
                {
                    _propertyListLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Runs the callback on a snapshot outside the lock, so the callback may itself call Add or
        /// Remove without a recursion error.
        /// </summary>
        public void Action(PropertyCollectionAction action)
        {
            action(GetPropertyCollection());
        }

        public T Action<T>(PropertyCollectionAction<T> action)
        {
            return action(GetPropertyCollection());
        }

        /// <summary>
        /// Returns false with the built property when the device cannot be controlled. Otherwise it
        /// appends the property and keeps the first entry for each key of instance path, vendor ID,
        /// product ID, UI revision and device type. Because the new item is appended last, a
        /// matching entry that already exists stays and the new one is dropped, yet true and the
        /// new property are still returned.
        /// </summary>
        public (bool, DeviceControlProperty) Add(DeviceInformation deviceInformation)
        {
            var newProperty = CreateProperty(deviceInformation);
            if(newProperty.Item1 == false)
            {
                return newProperty;
            }
            // If the write lock cannot be taken, the error is logged and the property is returned
            // with its flag, but it is not stored.
            try
            {
                _propertyListLock.EnterWriteLock();
            }
            // When we use the reader-writer lock with thread reentrancy tracking disabled
            // LockRecursionException occurs depending on the Lock method called multiple times from a thread, see:
            // <https://learn.microsoft.com/en-us/dotnet/api/system.threading.readerwriterlockslim.enterreadlock#system-threading-readerwriterlockslim-enterreadlock>,
            // so handle that exception here securely.
            // Additionally, handle ObjectDisposedException, which may be thrown depending on the state of the ReaderWriterLockSlim object,
            // see: <https://learn.microsoft.com/en-us/dotnet/api/system.threading.readerwriterlockslim.enterreadlock#system-threading-readerwriterlockslim-enterreadlock>
            catch (LockRecursionException ex)
            {
                _logger.LogError($"{ex} Device:{deviceInformation.InstancePath}", nameof(Add), 165);
                return newProperty;
            }
            catch (ObjectDisposedException ex)
            {
                _logger.LogError($"{ex} Device:{deviceInformation.InstancePath}", nameof(Add), 165);
                return newProperty;
            }
            try
            {
                PropertyList.Add(newProperty.Item2);

                // Example: the list holds X with path P, IDs 1 and 2, UI revision 0 and type T.
                // Adding Y with the same five values leaves only X, while a Y with another device
                // type is kept beside X.
                PropertyList = PropertyList
                    .GroupBy(x => new { x.DeviceInstancePath, x.VendorId, x.ProductId, x.RevisionUi, x.DeviceType })
                    .Select(x => x.First())
                    .ToList();
            }
            finally
            {
                if (_propertyListLock.IsWriteLockHeld)
                {
                    _propertyListLock.ExitWriteLock();
                }
            }
            return newProperty;
        }

        public bool Remove(DeviceInformation deviceInformation)
        {
            return Remove(deviceInformation.InstancePath);
        }

        /// <summary>
        /// Removes every entry with that path, such as entries of several device types, and returns
        /// true. Returns false when nothing matches or when the write lock cannot be taken.
        /// </summary>
        public bool Remove(string deviceInstancePath)
        {
            try
            {
                _propertyListLock.EnterWriteLock();
            }
            // When we use the reader-writer lock with thread reentrancy tracking disabled
            // LockRecursionException occurs depending on the Lock method called multiple times from a thread, see:
            // <https://learn.microsoft.com/en-us/dotnet/api/system.threading.readerwriterlockslim.enterreadlock#system-threading-readerwriterlockslim-enterreadlock>,
            // so handle that exception here securely.
            // Additionally, handle ObjectDisposedException, which may be thrown depending on the state of the ReaderWriterLockSlim object,
            // see: <https://learn.microsoft.com/en-us/dotnet/api/system.threading.readerwriterlockslim.enterreadlock#system-threading-readerwriterlockslim-enterreadlock>
            catch (LockRecursionException ex)
            {
                _logger.LogError($"{ex} Device:{deviceInstancePath}", nameof(Remove), 213);
                return false;
            }
            catch (ObjectDisposedException ex)
            {
                _logger.LogError($"{ex} Device:{deviceInstancePath}", nameof(Remove), 213);
                return false;
            }
            try
            {
                if (PropertyList.RemoveAll(prop => prop.DeviceInstancePath == deviceInstancePath) > 0)
                {
                    return true;
                }
            }
            finally
            {
                if (_propertyListLock.IsWriteLockHeld)
                {
                    _propertyListLock.ExitWriteLock();
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a property for a device known only by vendor, product, revision and type, with no
        /// instance ID, path or connection details, and never stores it. Unlike CreateProperty, it
        /// returns true whenever a config exists, even if the derived class is None.
        /// </summary>
        public (bool, IDeviceIdentifier) CreateDeviceIdentifier(ushort vid, ushort pid, ushort rev, DeviceType deviceType)
        {
            var dummyProperty = new DeviceControlProperty
            {
                VendorId = vid,
                ProductId = pid,
                Revision = rev,
                RevisionUi = GetRevisionUi(vid, pid, rev, deviceType),
                DeviceType = deviceType
            };

            (var ret,var hwConfig) = _hardwareConfigCreation.CreateSelectDeviceTypeConfig(dummyProperty.VendorId, dummyProperty.ProductId, dummyProperty.Revision, dummyProperty.DeviceType);
            dummyProperty.HardwareConfig = hwConfig;

            if (ret == false)
            {
                return (false, dummyProperty);
            }
            
            dummyProperty.DeviceClassType = GetDeviceControlType(dummyProperty.DeviceType, hwConfig);
            return (true, dummyProperty);
        }

        /// <summary>
        /// Fills the identity and connection fields from the device information and derives the
        /// device type from its usage and usage page. Fails when no hardware config is created for
        /// that vendor, product, revision and type, or when the class comes out as None; in both
        /// cases the property is still returned with its config.
        /// </summary>
        internal (bool, DeviceControlProperty) CreateProperty(DeviceInformation deviceInformation)
        {
            var cp = new DeviceControlProperty
            {
                VendorId = deviceInformation.VendorId,
                ProductId = deviceInformation.ProductId,
                Revision = deviceInformation.Revision,
                RevisionUi = GetRevisionUi(deviceInformation),
                DeviceInstanceId = deviceInformation.InstanceId,
                DeviceInstancePath = deviceInformation.InstancePath,
                DeviceType = DeviceUsage.GetType(deviceInformation.Usage, deviceInformation.UsagePage),
                ConnectionType = deviceInformation.ConnectionType,
                BluetoothAddress = deviceInformation.BluetoothAddress,
                BluetoothAepId = deviceInformation.BluetoothAepId,
                UsbCompositeOrBtHidInstancePath = deviceInformation.UsbCompositeOrBtHidInstancePath,
                MultiInterfaceNumber = deviceInformation.MultiInterfaceNumber
            };

            (var ret, var hwConfig) = _hardwareConfigCreation.CreateSelectDeviceTypeConfig(cp.VendorId, cp.ProductId, cp.Revision, cp.DeviceType);
            cp.HardwareConfig = hwConfig;

            if (ret == false)
            {
                return (false, cp);
            }

            cp.DeviceClassType = GetDeviceControlType(cp.DeviceType, hwConfig);
            if (cp.DeviceClassType == DeviceClassType.None)
            {
                return (false, cp);
            }

            return (true, cp);
        }

        private ushort GetRevisionUi(DeviceInformation deviceInformation)
        {
            return GetRevisionUi(deviceInformation.VendorId, deviceInformation.ProductId, deviceInformation.Revision,
                                 DeviceUsage.GetType(deviceInformation.Usage, deviceInformation.UsagePage));
        }

        /// <summary>
        /// Gets UI revision from the device setting selected for the device's type (the loader
        /// selects nothing without a type).
        /// </summary>
        private ushort GetRevisionUi(ushort vid, ushort pid, ushort rev, DeviceType deviceType)
        {
            (var ret, var cSetting) = _deviceSettingLoader.GetSelectedDeviceSetting(vid, pid, rev, deviceType);
            // Uses the rev of the device setting the loader selects, not the device's own
            // revision. It gives 0 when no setting is selected or that rev is zero, and otherwise
            // casts the rev to ushort; so when the setting's rev is zero, every revision of the
            // model gets 0 and matches in Add's duplicate key.
            return (!ret || Revision.IsZero(cSetting.rev)) ? (ushort)0 : (ushort)cSetting.rev;
        }

        /// <summary>
        /// Reads the control type string from the mouse setting or the dongle setting, chosen by
        /// hardware type. Any other hardware type, or a string that TryParse rejects, leaves the
        /// control type as None.
        /// </summary>
        private DeviceClassType GetDeviceControlType(DeviceType deviceType, HardwareConfig hwConfig)
        {
            HwControlType control = HwControlType.None;
            switch (hwConfig.HardwareType)
            {
                case HardwareType.Mouse:
                    if (Enum.TryParse<HwControlType>(hwConfig.DeviceSettingSpecific.hw_device.control_type, out HwControlType controlType))
                    {
                        control = controlType;
                    }
                    break;
                case HardwareType.Dongle:
                    if (Enum.TryParse<HwControlType>(hwConfig.DongleSettingSpecific.control_type, out HwControlType controlTypeDongle))
                    {
                        control = controlTypeDongle;
                    }
                    break;
            }

            // Mouse, Keyboard and Consumer interfaces map to Attached classes, the vendor
            // (HardwareFeature) interface maps to Feature classes, and any other control type in
            // either group gives SwControl. Example: a Keyboard interface whose dongle setting
            // says ist_pro becomes IstProAttached.
            switch (deviceType)
            {
                case DeviceType.Mouse:
                case DeviceType.Keyboard:
                case DeviceType.Consumer:
                    switch (control)
                    {
                        case HwControlType.g1000: return DeviceClassType.G1000DongleAttached;
                        case HwControlType.ist_pro: return DeviceClassType.IstProAttached;
                        case HwControlType.bridgeE: return DeviceClassType.ER10Attached;
                        case HwControlType.bridgeE_device: return DeviceClassType.IstPlusAttached;
                        default: return DeviceClassType.SwControl;
                    }
                case DeviceType.HardwareFeature:
                    switch (control)
                    {
                        case HwControlType.g1000: return DeviceClassType.G1000Feature;
                        case HwControlType.ist_pro: return DeviceClassType.IstProFeature;
                        case HwControlType.bridgeE: return DeviceClassType.ER10Feature;
                        case HwControlType.bridgeE_device: return DeviceClassType.IstPlusFeature;
                        default: return DeviceClassType.SwControl;
                    }
            }

            // Every other device type gets None whatever its config, and CreateProperty rejects
            // None.
            return DeviceClassType.None;
        }
    }
}
