/*
 * HwDevice identifies a device by serial, vid, pid and rev, and DongleStatus pairs such a device
 * with an untyped port array. The parameterless constructors give an empty serial, a blank device
 * and an empty port array.
 */
namespace ReferenceSource;

public class HwDevice
{
    public HwDevice()
    {
        serial = string.Empty;
    }

    public HwDevice(
        string serial,
        int vid,
        int pid,
        int rev)
    {
        this.serial = serial;
        this.vid = vid;
        this.pid = pid;
        this.rev = rev;
    }

    public string serial { get; set; }

    public int vid { get; set; }

    public int pid { get; set; }

    public int rev { get; set; }
}

public class DongleStatus
{
    public DongleStatus()
    {
        device = new HwDevice();
        port = [];
    }

    public DongleStatus(
        HwDevice device,
        object[] port)
    {
        this.device = device;
        this.port = port;
    }

    public HwDevice device { get; set; }

    public object[] port { get; set; }
}
