/*
 * Dongle port states, with unknown as the zero default.
 */
namespace ReferenceSource;

public enum DonglePortStateType
{
    unknown,
    locked,
    paired,
    free,
}
