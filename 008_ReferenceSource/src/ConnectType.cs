/*
 * Explicit int values; HwConnectionType gives wired, wireless and bluetooth different numbers.
 */
namespace ReferenceSource
{
	public enum ConnectType : int
	{
		unknown = 0,
		wired = 1,
		wireless = 2,
		bluetooth = 3,
	}
}
