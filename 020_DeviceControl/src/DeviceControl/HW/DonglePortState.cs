/*
 * Holds a dongle port's name, state, device type and serial, all as strings.
 */
using ReferenceSource;

namespace DeviceControl.HW
{
    public class DonglePortState
    {
        public string name { get; set; }
        public string state { get; set; }
        public string type { get; set; }
        public string serial { get; set; }

        public DonglePortState(string name, DonglePortStateType portStateType, PeripheralType peripheralType, string serial)
        {
            this.name = name;
            // Enum values are stored by name, and a value outside the declared enum becomes its
            // number as text.
            state = portStateType.ToString();
            type = peripheralType.ToString();
            this.serial = serial;
        }
    }
}
