/*
 * The EAHP command ids, one name per command, as EahpApi sends them. The first id of each group is
 * the one EahpApi.cs gives in its MARK comment; the other commands of a group take the next free
 * ids of that group. The settings app sends these ids as hex text, so the values are its vocabulary
 * too. The underlying type is ushort because callers test raw ids with Enum.IsDefined.
 */
namespace PlusSeriesHardwareService.Eahp.v1
{
    public enum EahpCommand : ushort
    {
        // Session and port
        AcquireOrSetSession = 0x0001,
        GetHostCount = 0x0002,
        GetPortStatus = 0x0102,
        GetDeviceIdentifier = 0x0103,
        GetAvailableCommands = 0x0104,
        GetPowerStatus = 0x0105,
        GetSetRecordMax = 0x0106,
        GetSetRecordTarget = 0x0107,
        GetAvailableRecordId = 0x0108,

        // Hardware
        Reboot = 0x0201,
        GetPhysicalInput = 0x0202,
        GetSetButtonToVendorDefined = 0x0203,
        GetStorageInfo = 0x0204,

        // Bluetooth pairing
        BluetoothPairedState = 0x0321,
        BluetoothPairingModeCancel = 0x0322,
        BluetoothPairingModeStart = 0x0323,
        BluetoothPaireddDeviceRemove = 0x0324,
        ResetBluetooth = 0x0325,

        // Port pairing, dongle pairing and Bluetooth discovery
        CsPortPairedState = 0x0341,
        CsPortPairedInfo = 0x0342,
        DonglePortPairedState = 0x0343,
        BluetoothDeviceDiscoveryControl = 0x0344,
        BluetoothDiscoveredDeviceList = 0x0345,
        BluetoothDiscoveryDeviceCancelControl = 0x0346,
        DonglePairingModeCancel = 0x0347,
        DonglePairingStart = 0x0348,
        DonglePaireddDeviceRemove = 0x0349,
        DonglePairingModeStart = 0x034A,

        // Port settings
        GetSetDeviceName = 0x0901,
        GetSetRecordTargetReadWrite = 0x0902,
        GetSetWiredPriority = 0x0903,
        GetSetDedicatedDonglePos = 0x0904,

        ResetData = 0x0A01,

        // Functions
        FId = 0x1001,
        FIdInfo = 0x1002,
        FCustomIdStorageInfo = 0x1003,
        FMacroId = 0x1004,
        ExecuteMethodId = 0x1005,

        // Profiles: event operations and names
        FPEventOperation = 0x1101,
        FPEventOperationMax = 0x1102,
        FPEventOperationChange = 0x1103,
        FPEventOperationReset = 0x1104,
        FPProfileName = 0x1105,

        // Custom functions
        FCustomId = 0x1801,
        FCustomIdChange = 0x1802,
        FCustomIdDelete = 0x1803,

        // Mouse
        CmButtonToGeneral = 0x2001,
        CmScrollByCursor = 0x2002,
        CmReportRate = 0x2101,
        CmReportRateDram = 0x2102,
        CmAvailableDpiList = 0x2103,
        CmDpiDram = 0x2104,
        CmDpiList = 0x2105,
        CmHatGestureThreshold = 0x2902,
        CmProfileSelect = 0x2903,
        CmReportRateFlash = 0x2904,
        CmVScrollSettings = 0x2A01,
        CmHScrollSettings = 0x2A02,
        CmDoDpi = 0x2A03,
        CmDoDpiList = 0x2A04,
    }
}
