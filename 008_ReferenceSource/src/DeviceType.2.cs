/*
 * Device kinds that DeviceUsage.GetType picks from a usage and usage page pair.
 */
namespace ReferenceSource;
public enum DeviceType
{
	Mouse,
	Keyboard,
	Consumer,
	HardwareFeature,
	Other
}
