/*
 * Numbered 0 to 3 by order; ConnectType numbers the same names differently.
 */
namespace ReferenceSource;
public enum HwConnectionType
{
	unknown,
	bluetooth,
	wired,
	wireless
}
