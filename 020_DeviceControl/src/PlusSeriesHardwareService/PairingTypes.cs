/*
 * Kinds used by Bridge-E pairing: the device type being paired, the pairing events raised to the
 * UI, the advertisement data types read from scan reports, and the dongle's report kinds, the
 * command byte of each protocol event. Of those, 0x07 (disconnect), 0x0C (SMP pairing begin) and
 * 0x0F (the connection is usable: security done) are fixed by BridgeEDriver and PairingController;
 * the others follow in order. The AD types are the Bluetooth assigned numbers.
 */
namespace PlusSeriesHardwareService;

public enum PairingDeviceType
{
    Mouse,
    Keyboard,
}

public enum PairingEventType
{
    PinCodeReceived,
    KeypressProgress,
    KeyboardDigitProgress,
    Completed,
    Timeout,
}

public enum BleAdType : byte
{
    ShortenedLocalName = 0x08,
    CompleteLocalName = 0x09,
    Appearance = 0x19,
}

public enum BleToHostReportKind : byte
{
    AdvertiseReport = 0x05,
    BLEConnected = 0x06,
    BLEDisconnected = 0x07,
    SMPPairingBegin = 0x0C,
    SMPPairingSuccess = 0x0D,
    SMPPairingFail = 0x0E,
    SMPSecurityRequestProcessDone = 0x0F,
    SMPKeypressInputStarted = 0x10,
    SMPKeypressEntered = 0x11,
    SMPKeypressCleared = 0x12,
    SMPKeypressCompleted = 0x13,
    SMPKeypressTimeout = 0x14,
}
