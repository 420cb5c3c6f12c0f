/*
 * Soft/Hard enum, distinct from the ReferenceSource.DeviceType used in lookups.
 */
namespace DeviceSettingReader
{
    public enum DeviceType
    {
        None = 0,
        Soft = 1,
        Hard = 2,
    }
}
