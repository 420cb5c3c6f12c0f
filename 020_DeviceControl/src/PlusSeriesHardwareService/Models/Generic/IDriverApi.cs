/*
 * The per-link function service HardwareService hands out for a HID, BLE or Bridge-E child link:
 * the HID service calls plus the EahpApi that talks to the device.
 */
using PlusSeriesHardwareService.Eahp.v1;

namespace PlusSeriesHardwareService.Models.Generic
{
    public interface IDriverApi : IHidPlusHardwareService
    {
        EahpApi GetEahpApi();
    }
}
