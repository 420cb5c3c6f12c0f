/*
 * The kind of device behind a connection or a dongle port. Its member names are what the settings
 * app receives in DonglePortState.type.
 */
namespace DeviceControl.HW
{
    public enum PeripheralType
    {
        unknown,
        mouse,
        keyboard,
        trackball,
    }
}
