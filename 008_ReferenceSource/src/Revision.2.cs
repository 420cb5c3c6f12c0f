/*
 * Compares device and defined revisions; a defined revision of 0 matches any device.
 */
namespace ReferenceSource
{
	public static class Revision
	{
		public static bool IsValid(int deviceRevision, int definedRevision)
		{
			// E.g. IsValid(5, 0) and IsValid(5, 5) are true, IsValid(5, 4) is false.
			return definedRevision == 0 || deviceRevision == definedRevision;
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
}
