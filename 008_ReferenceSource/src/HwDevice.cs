/*
 * Identifies a hardware device by serial plus three integers: vid, pid and rev.
 */
namespace ReferenceSource;
public class HwDevice
{
	public string serial { get; set; }
	public int vid { get; set; }
	public int pid { get; set; }
	public int rev { get; set; }

	public HwDevice()
	{
		// rev left at 0 acts as a wildcard when passed to Revision.IsValid as definedRevision.
		serial = string.Empty;
	}
	public HwDevice(string serial, int vid, int pid, int rev)
	{
		this.serial = serial;
		this.vid = vid;
		this.pid = pid;
		this.rev = rev;
	}
}
