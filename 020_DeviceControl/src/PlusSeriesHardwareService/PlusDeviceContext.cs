/*
 * Holds the per-device state that HardwareService records after a link opens and passes to the
 * driver adapters it builds. It keeps the identifiers from the bind result, the transport address
 * that applies, the save index and the lock used for I/O.
 */
using static PlusSeriesHardwareService.NativeApiFunction;

namespace PlusSeriesHardwareService;

public class PlusDeviceContext
{
    /// <summary>
    /// Both transport identifiers start empty rather than null. HID contexts then set only the
    /// path, and BLE contexts set only the address.
    /// </summary>
    public PlusDeviceContext(IoLock ioLock)
    {
        this.HidDeviceInstancePath = string.Empty;
        this.BleAddress = [];
        this.IoLock = ioLock;
    }

    public byte SaveIndex { get; init; }

    /// <summary>
    /// Gets or sets the product code used for this device.
    /// </summary>
    public ProductCode ProductCode { get; init; }

    /// <summary>
    /// Gets or sets the USB HID device instance path.
    /// </summary>
    public string HidDeviceInstancePath { get; init; }

    /// <summary>
    /// Gets or sets the BLE device address.
    /// </summary>
    public byte[] BleAddress { get; init; }

    /// <summary>
    /// Gets or sets the transmission type.
    /// </summary>
    public TransmissionType TransmissionType { get; init; }

    /// <summary>
    /// Gets or sets the transmission ID.
    /// </summary>
    public uint TransmissionId { get; init; }

    /// <summary>
    /// Gets or sets the IoLock for this device.
    /// All queries made through HardwareService will use this lock to ensure
    /// thread-safe access to the device.
    /// </summary>
    public IoLock IoLock { get; init; }

    /// <summary>
    /// Unlike the init-only members, these two can change after construction, and the child MAC may
    /// remain null.
    /// </summary>
    public byte BridgeEChildAddressType { get; set; }
    public byte[]? BridgeEChildMacAddress { get; set; }
}
