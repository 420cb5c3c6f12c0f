/*
 * Contract for reading dongle entries: either the full list or one lookup by identifiers and
 * device type.
 */
using ReferenceSource;

namespace DongleSettingReader
{
    public interface IDongleSettingLoader
    {
        DongleSetting[] GetDongleSettingAll();
        (bool, DongleSetting) GetSelectedDongleSetting(int vid, int pid, int rev, DeviceType deviceType);
    }
}
