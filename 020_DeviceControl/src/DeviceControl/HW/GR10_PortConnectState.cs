/*
 * Turns one pairing record reported by the bridge master into a port state plus the paired
 * device's address.
 */
using ReferenceSource;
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
        /// NONE gives free and the five paired types give paired. Any other value, including one
        /// outside the declared enum, gives unknown.
        /// </summary>
        private static DonglePortStateType ToDonglePortStateType(PairingDeviceType deviceType)
        {
            DonglePortStateType result = deviceType switch
            {
                PairingDeviceType.NONE => DonglePortStateType.free,
                PairingDeviceType.DOUBLE or
                PairingDeviceType.SINGLE_24GHZTC or
                PairingDeviceType.SINGLE_BLE or
                PairingDeviceType.SINGLE_BLE_CS or
                PairingDeviceType.MULTI_BLE => DonglePortStateType.paired,
                _ => DonglePortStateType.unknown,
            };

            return result;
        }
    }
}
