/*
 * Compares a device revision with a defined one. In IsValid, a defined revision of zero accepts
 * any device, while IsEqual always requires an exact match.
 */
namespace ReferenceSource;

public static class Revision
{
    public static bool IsValid(int deviceRevision, int definedRevision)
    {
        if (definedRevision == 0)
        {
            return true;
        }

        return deviceRevision == definedRevision;
    }

    public static bool IsEqual(int deviceRevision, int definedRevision)
    {
        return deviceRevision == definedRevision;
    }

    public static bool IsZero(int definedRevision)
    {
        return definedRevision == 0;
    }
}
