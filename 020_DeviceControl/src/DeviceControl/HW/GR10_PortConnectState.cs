/*
 * Turns one pairing record reported by the bridge master into a port state plus the paired
 * device's address.
 */
using static DeviceControl.SW.ReferenceSource;
using static StructDefinition;

namespace DeviceControl.HW
{
    public class GR10_PortConnectState
    {
        public DonglePortStateType type;
        public uint address;

        public GR10_PortConnectState(BridgeMasterPairingInformation pairingInfo)
        {
            type = ToDonglePortStateType(pairingInfo.type);
            address = pairingInfo.address;
        }

        /// <summary>
        /// NONE gives NoConnect and the five paired types give Connected. Any other value,
        /// including one outside the declared enum, gives Unknown.
        /// </summary>
        private static DonglePortStateType ToDonglePortStateType(PairingDeviceType deviceType)
        {
            DonglePortStateType result = deviceType switch
            {
                PairingDeviceType.NONE => DonglePortStateType.NoConnect,
                PairingDeviceType.DOUBLE or
                PairingDeviceType.SINGLE_24GHZTC or
                PairingDeviceType.SINGLE_BLE or
                PairingDeviceType.SINGLE_BLE_CS or
                PairingDeviceType.MULTI_BLE => DonglePortStateType.Connected,
                _ => DonglePortStateType.Unknown,
            };

            return result;
        }
    }
}
