/*
 * Keeps the live list of device control properties, at most one per instance path and device type,
 * in step with device insertion, removal and setting changes. Add builds an entry through
 * CreateProperty, which asks the hardware-config factory for a config, derives the class type with
 * GetDeviceControlType and builds a function-setting selector; an entry that fails any step is not
 * stored. A single ReaderWriterLockSlim guards PropertyList. Readers get a copied list through
 * Action, and every mutator takes the write lock, releases it in finally, and invokes any update
 * callback only after the lock is released. When the lock cannot be entered, the error is logged
 * and the call returns without touching the list.
 */
using System.Collections.ObjectModel;

using DeviceDetection;

using DeviceSettingReader;

using Sytemex.ErrorCollector;

using ReferenceSource;

using static DeviceControlPropertyCollector.DeviceControlPropertyCollection;

namespace DeviceControlPropertyCollector
{
    public class DeviceControlPropertyCollection : IDeviceControlPropertyCollection
    {
        private readonly IFunctionSettingBuilder _functionSettingBuilder;
        private readonly IHardwareConfigCreation _hardwareConfigCreation;
        private readonly IDeviceSettingLoader _deviceSettingLoader;
        private readonly IErrorLogger _logger;

        /// <summary>
        /// The lock is created with the default no-recursion policy, so a thread that already holds
        /// it and tries to enter again gets a LockRecursionException. Each method here catches that
        /// exception and logs it instead of proceeding.
        /// </summary>
        private readonly System.Threading.ReaderWriterLockSlim _propertyListLock;

        public delegate void FunctionSettingUpdate(string instancePath, FunctionSettingSelector selector);
        public delegate void PropertyCollectionAction(ReadOnlyCollection<DeviceControlProperty> propertyCollection);
        /// <summary>
        /// This generic variant lets a caller compute and return a value from the snapshot, for
        /// example a count or the result of a search by instance path.
        /// </summary>
        public delegate T PropertyCollectionAction<out T>(ReadOnlyCollection<DeviceControlProperty> propertyCollection);

        public DeviceControlPropertyCollection(IFunctionSettingBuilder functionSettingBuilder,
            IHardwareConfigCreation hardwareConfigCreation, IDeviceSettingLoader deviceSettingLoader, IErrorLogger logger)
        {
            this._functionSettingBuilder = functionSettingBuilder;
            this._hardwareConfigCreation = hardwareConfigCreation;
            this._deviceSettingLoader = deviceSettingLoader;
            this._logger = logger;
            PropertyList = new List<DeviceControlProperty>();
            _propertyListLock = new System.Threading.ReaderWriterLockSlim();
        }

        /// <summary>
        /// Adds each device in turn through Add, so the write lock is taken and released once per
        /// device. The result of each individual addition, including a rejection, is discarded.
        /// </summary>
        public void AddDevices(IReadOnlyCollection<DeviceInformation> devices)
        {
            foreach (var info in devices)
            {
                Add(info);
            }
        }

        /// <summary>
        /// Add replaces this list with a new deduplicated instance, so a list reference obtained
        /// earlier does not reflect later additions.
        /// </summary>
        private List<DeviceControlProperty> PropertyList { get; set; }


        /// <summary>
        /// Returns a new list holding the current entries, so a caller can enumerate it while other
        /// threads add or remove. The entries themselves are the same objects that the update
        /// methods modify. If the read lock cannot be entered, the error is logged and an empty
        /// collection is returned.
        /// </summary>
        private ReadOnlyCollection<DeviceControlProperty> GetPropertyCollection()
        {
            try
            {
                _propertyListLock.EnterReadLock();
            }
            catch (Exception ex)
                when (ex is System.Threading.LockRecursionException || ex is ObjectDisposedException)
            {
                _logger.LogError($"{ex}", nameof(GetPropertyCollection));
                return new List<DeviceControlProperty>().AsReadOnly();
            }

            try
            {
                return new List<DeviceControlProperty>(PropertyList).AsReadOnly();
            }
            finally
            {
                // ExitReadLock throws when the lock is not held, so the exit is guarded.
                if (_propertyListLock.IsReadLockHeld)
                {
                    _propertyListLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        ///     A ReadOnlyCollection is a thread-safe copy of the property list.
        /// </summary>
        public void Action(PropertyCollectionAction action)
        {
            // The snapshot is taken and the read lock released before the delegate runs, so the
            // delegate may call Add, Remove or the update methods without a recursion error.
            action.Invoke(GetPropertyCollection());
        }

        /// <summary>
        ///     A ReadOnlyCollection is a thread-safe copy of the property list.
        /// </summary>
        public T Action<T>(PropertyCollectionAction<T> action)
        {
            return action.Invoke(GetPropertyCollection());
        }

        /// <summary>
        ///     Device insertion completion detection
        /// </summary>
        public (bool result, DeviceControlProperty property) Add(DeviceInformation deviceInformation)
        {
            (bool result, DeviceControlProperty property) entry = CreateProperty(deviceInformation);
            // A rejected entry, whose config creation failed or whose class type is None, is
            // returned with false and never stored.
            if (!entry.result)
            {
                return entry;
            }
            try
            {
                _propertyListLock.EnterWriteLock();
            }
            catch (Exception ex) when (ex is System.Threading.LockRecursionException || ex is ObjectDisposedException)
            {
                _logger.LogError($"{ex} Device:{deviceInformation.InstancePath}", nameof(Add));
                return entry;
            }

            try
            {
                // The new entry is appended last, so grouping by path and device type and keeping
                // First retains the older entry when one already exists. For example, adding a
                // second Mouse entry for path P leaves only the first one, and the property
                // returned to the caller is then not the stored one. Entries with the same path
                // but different types, such as Mouse and Keyboard, both remain, and group order
                // keeps the original list order.
                PropertyList.Add(entry.property);

                //  Devices with multiple instances of the same Path are managed together on one DeviceControlProperty.
                PropertyList = new List<DeviceControlProperty>(
                    from x in PropertyList
                    group x by new ValueTuple<string, DeviceType>(x.DeviceInstancePath, x.DeviceType) into tmpGroup
                    select tmpGroup.First()
                );
            }
            finally
            {
                if (_propertyListLock.IsWriteLockHeld)
                {
                    _propertyListLock.ExitWriteLock();
                }
            }

            // Returns CreateProperty's outcome unchanged, so result tells whether the entry was
            // built, not whether it remained in the list.
            return entry;
        }

        /// <summary>
        ///     Device removal completion detection
        /// </summary>
        public bool Remove(DeviceInformation deviceInformation)
        {
            // Entries are matched by instance path only.
            return Remove(deviceInformation.InstancePath);
        }

        /// <summary>
        ///     Device removal completion detection
        /// </summary>
        public bool Remove(string deviceInstancePath)
        {
            try
            {
                _propertyListLock.EnterWriteLock();
            }
            catch (Exception ex) when (ex is System.Threading.LockRecursionException || ex is ObjectDisposedException)
            {
                _logger.LogError($"{ex} Device:{deviceInstancePath}", nameof(Remove));
                return false;
            }

            try
            {
                // Removes every entry with this path regardless of device type, for example both
                // the Mouse and the Keyboard entry of one HID path. Returns true when at least one
                // entry was removed.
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
        ///     Update information about Dongles according to new Device Data
        /// </summary>
        public void UpdateForPortDevice(string usbCompositeOrBtHidInstancePath, byte multiInterfaceNumber, ushort vid, ushort pid, ushort rev, FunctionSettingUpdate? onUpdated = null)
        {
            // Entries are collected under the lock and reported afterwards, so onUpdated runs
            // without the write lock held.
            List<DeviceControlProperty> needFunctionSettingUpdateList = new();

            try
            {
                _propertyListLock.EnterWriteLock();
            }
            catch (Exception ex) when (ex is System.Threading.LockRecursionException || ex is ObjectDisposedException)
            {
                _logger.LogError($"{ex}  Device:{usbCompositeOrBtHidInstancePath}", nameof(UpdateForPortDevice));
                return;
            }

            try
            {
                foreach (DeviceControlProperty prop in PropertyList)
                {
                    // Selects the entries whose parent composite or HID path and interface number
                    // both match, so several device types under one port interface are all updated
                    // in a single call.
                    if (prop.UsbCompositeOrBtHidInstancePath != usbCompositeOrBtHidInstancePath
                    || prop.MultiInterfaceNumber != multiInterfaceNumber)
                    {
                        continue;
                    }

                    prop.VendorId = vid;
                    prop.ProductId = pid;
                    prop.Revision = rev;
                    // The UI revision uses the entry's own device type, so entries of different
                    // types under the same port may get different values.
                    prop.RevisionUi = GetRevisionUi(vid, pid, rev, prop.DeviceType);

                    (bool success, DeviceSetting property) = _deviceSettingLoader.GetSelectedDeviceSetting(
                        vid, pid, rev, prop.DeviceType);
                    // When no setting is found, the previous DeviceSettingSpecific is kept.
                    // HardwareType and the entry's DeviceClassType are not recomputed in either
                    // case.
                    if (success)
                    {
                        prop.HardwareConfig.DeviceSettingSpecific = property;
                    }

                    prop.FunctionSettingSelector = _functionSettingBuilder.Create(vid, pid, rev);

                    needFunctionSettingUpdateList.Add(prop);
                }
            }
            finally
            {
                if (_propertyListLock.IsWriteLockHeld)
                {
                    _propertyListLock.ExitWriteLock();
                }
            }

            if (onUpdated == null)
            {
                return;
            }
            foreach (DeviceControlProperty prop in needFunctionSettingUpdateList)
            {
                // The callback fires once per updated entry, so a path with two device types is
                // reported twice.
                onUpdated.Invoke(prop.DeviceInstancePath, prop.FunctionSettingSelector);
            }
        }

        /// <summary>
        ///     Updating FunctionSetting according to File changes.
        /// </summary>
        public void UpdateFunctionSetting(int vid, int pid, int rev, FunctionSettingUpdate? onUpdated = null)
        {
            // Keyed by instance path, so when two entries share a path, the selector of the later
            // one is the one reported and the callback fires once for that path.
            Dictionary<string, FunctionSettingSelector> updatedProperty = new();

            try
            {
                _propertyListLock.EnterWriteLock();
            }
            catch (Exception ex) when (ex is System.Threading.LockRecursionException || ex is ObjectDisposedException)
            {
                _logger.LogError($"{ex} VID:{vid} PID:{pid} REV:{rev} ", nameof(UpdateFunctionSetting));
                return;
            }

            try
            {
                for (int index = 0; index < PropertyList.Count; index++)
                {
                    // Vendor and product ids must match exactly. The revision test is left to
                    // Revision.IsValid, comparing the entry's stored revision with the requested
                    // one.
                    if (PropertyList[index].VendorId == vid
                    && PropertyList[index].ProductId == pid
                    && Revision.IsValid(PropertyList[index].Revision, rev))
                    {
                        // The selector is rebuilt from the entry's own stored ids rather than from
                        // the requested ones.
                        FunctionSettingSelector selector =
                            _functionSettingBuilder.Create(PropertyList[index].VendorId,
                            PropertyList[index].ProductId,
                            PropertyList[index].Revision);

                        PropertyList[index].FunctionSettingSelector = selector;
                        updatedProperty[PropertyList[index].DeviceInstancePath] = selector;
                    }
                }
            }
            finally
            {
                if (_propertyListLock.IsWriteLockHeld)
                {
                    _propertyListLock.ExitWriteLock();
                }
            }

            foreach (string instancePath in updatedProperty.Keys)
            {
                if (onUpdated != null)
                {
                    onUpdated.Invoke(instancePath, updatedProperty[instancePath]);
                }
            }
        }


        /// <summary>
        ///     Updating FunctionSetting according to File changes.
        /// </summary>
        public void UpdateFunctionSetting(FunctionSettingUpdate? onUpdated = null)
        {
            // Follows the same flow as the filtered overload, but every entry is rebuilt.
            // Callbacks again fire once per instance path after the lock is released.
            Dictionary<string, FunctionSettingSelector> updatedProperty = new();

            try
            {
                _propertyListLock.EnterWriteLock();
            }
            catch (Exception ex) when (ex is System.Threading.LockRecursionException || ex is ObjectDisposedException)
            {
                _logger.LogError($"{ex}", nameof(UpdateFunctionSetting));
                return;
            }

            try
            {
                for (int i = 0; i < PropertyList.Count; i++)
                {
                    FunctionSettingSelector selector =
                        _functionSettingBuilder.Create(PropertyList[i].VendorId,
                        PropertyList[i].ProductId,
                        PropertyList[i].Revision);

                    PropertyList[i].FunctionSettingSelector = selector;
                    updatedProperty[PropertyList[i].DeviceInstancePath] = selector;
                }
            }
            finally
            {
                if (_propertyListLock.IsWriteLockHeld)
                {
                    _propertyListLock.ExitWriteLock();
                }
            }

            foreach (string instancePath in updatedProperty.Keys)
            {
                if (onUpdated != null)
                {
                    onUpdated.Invoke(instancePath, updatedProperty[instancePath]);
                }
            }
        }

        #region Helpers
        /// <summary>
        /// Builds the entry in three steps and stops at the first failure: the hardware config is
        /// looked up by ids and device type, then the class type is derived, then the
        /// function-setting selector is built. On failure, the partly filled entry is still
        /// returned with false. Its HardwareConfig is whatever the factory returned, and its
        /// selector stays the empty default.
        /// </summary>
        internal (bool result, DeviceControlProperty property) CreateProperty(DeviceInformation deviceInformation)
        {
            var prop = new DeviceControlProperty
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
                MultiInterfaceNumber = deviceInformation.MultiInterfaceNumber,
            };

            (bool result, HardwareConfig config) = _hardwareConfigCreation.CreateSelectDeviceTypeConfig(
                prop.VendorId, prop.ProductId, prop.Revision, prop.DeviceType);
            prop.HardwareConfig = config;
            if (!result)
            {
                return (false, prop);
            }

            prop.DeviceClassType = GetDeviceControlType(prop.DeviceType, config);
            // GetDeviceControlType returns None for any device type other than Mouse, Keyboard,
            // LedControl and SpecialSetting, so Add never stores those devices.
            if (prop.DeviceClassType == DeviceClassType.None)
            {
                return (false, prop);
            }

            prop.FunctionSettingSelector = _functionSettingBuilder.Create(
                prop.VendorId, prop.ProductId, prop.Revision);

            return (true, prop);
        }


        /// <summary>
        /// Derives the device type from the usage pair the same way CreateProperty does, then
        /// delegates to the overload below.
        /// </summary>
        private ushort GetRevisionUi(DeviceInformation deviceInformation)
        {
            DeviceType deviceType = DeviceUsage.GetType(deviceInformation.Usage, deviceInformation.UsagePage);

            return GetRevisionUi(deviceInformation.VendorId, deviceInformation.ProductId, deviceInformation.Revision, deviceType);
        }

        /// <summary>
        /// Looks up the selected device setting and returns its rev as the UI revision. It returns
        /// 0 when the lookup fails or Revision.IsZero reports the rev as zero. For example, a found
        /// setting with rev 0x0102 yields 0x0102.
        /// </summary>
        private ushort GetRevisionUi(ushort vid, ushort pid, ushort rev, DeviceType deviceType)
        {
            ( bool result, DeviceSetting property ) = _deviceSettingLoader.GetSelectedDeviceSetting(vid, pid, rev, deviceType);
            if (!result || Revision.IsZero(property.rev))
            {
                return 0;
            }
            return (ushort)property.rev;
        }


        /// <summary>
        /// Performs the lookup without storing anything. A failed lookup yields a fresh default
        /// config, with HardwareType None and empty lists, rather than whatever the factory
        /// returned.
        /// </summary>
        public HardwareConfig GetHardwareConfig(int vid, int pid, int rev, DeviceType deviceType)
        {
            ( bool result, HardwareConfig hardwareConfig ) = _hardwareConfigCreation.CreateSelectDeviceTypeConfig(vid, pid, rev, deviceType);
            if (!result)
            {
                return new HardwareConfig();
            }

            return hardwareConfig;
        }

        /// <summary>
        /// Reads the control-type name from the device setting for Mouse hardware, or from the
        /// dongle setting for Dongle hardware, and parses it as HwControlType. Any other hardware
        /// type, or a name that doesn't parse, leaves stdmouse. The device type then picks the
        /// result: Keyboard with istpro gives IstProAttached, SpecialSetting with g1000dongle gives
        /// G1000Feature, and Mouse with stdmouse gives SwControl.
        /// </summary>
        public DeviceClassType GetDeviceControlType(DeviceType deviceType, HardwareConfig hwConfig)
        {
            HwControlType hw_control = HwControlType.stdmouse;

            {
                HwControlType value;
                HardwareType hwType = hwConfig.HardwareType;
                switch (hwType)
                {
                    case HardwareType.Mouse:
                        // This Enum.TryParse overload matches names case-sensitively and also
                        // accepts numeric strings.
                        if (Enum.TryParse(hwConfig.DeviceSettingSpecific.hw_device.control_type, out value))
                        {
                            hw_control = value;
                        }
                        break;
                    case HardwareType.Dongle:
                        if (Enum.TryParse(hwConfig.DongleSettingSpecific.control_type, out value))
                        {
                            hw_control = value;
                        }
                        break;
                }
            }
            switch (deviceType)
            {
                case DeviceType.Mouse:
                case DeviceType.Keyboard:
                case DeviceType.LedControl:
                    switch (hw_control)
                    {
                        case HwControlType.g1000dongle:
                            return DeviceClassType.G1000DongleAttached;

                        case HwControlType.istpro:
                            return DeviceClassType.IstProAttached;
                    }
                    return DeviceClassType.SwControl;

                case DeviceType.SpecialSetting:
                    switch (hw_control)
                    {
                        case HwControlType.g1000dongle:
                            return DeviceClassType.G1000Feature;

                        case HwControlType.istpro:
                            return DeviceClassType.IstProFeature;
                    }
                    return DeviceClassType.SwControl;
                // Any other device type, including Undefined, yields None, which CreateProperty
                // treats as a rejection.
                default:
                    return DeviceClassType.None;
            }
        }
        #endregion
    }
}
