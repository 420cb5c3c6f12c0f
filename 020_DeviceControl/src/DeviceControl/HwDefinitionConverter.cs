/*
 * Translates between hardware definition enums through plain switch mappings, each with a fallback
 * value for anything it does not list. PortConnectState wraps one pairing record, and
 * ToPortConnectStateArray converts a whole list of them. Connector handling takes two steps.
 * First, ToHardwareConnectorNameAlias turns the user's selected connection method and number into
 * a connector alias. Then GetConnectId finds that alias in the device's connector list and returns
 * a 1-based id, or 0 when it is absent.
 */
using MappDriver;
using ValreDex;
using ValreDex.StructDefinition;
using ValreDex.V1;
using ReferenceSource;

namespace DeviceControl
{
    /// <summary>
    /// Snapshot of one pairing slot: the pairing device type reduced to a port state, plus the
    /// pairing address copied as is.
    /// </summary>
    public class PortConnectState
    {
        /// <summary>
        /// None maps to Invalid and the five listed device types map to FormalConnect; any other
        /// type, including values the enum does not name, maps to Provisional.
        /// </summary>
        private static DonglePortStateType ToDonglePortStateType(PairingDeviceType deviceType)
        {
            switch (deviceType)
            {
                case PairingDeviceType.None:
                    return DonglePortStateType.Invalid;
                case PairingDeviceType.r2dt_11_22_33_44_55_66:
                case PairingDeviceType.r2g1dt_11_22_33_44_55_66:
                case PairingDeviceType.r2g2dt_11_22_33_44_55_66:
                case PairingDeviceType.r2cdt_11_22_33_44_55_66:
                case PairingDeviceType.r2g4dt_11_22_33_44_55_66:
                    return DonglePortStateType.FormalConnect;
                default:
                    return DonglePortStateType.Provisional;
            }
        }

        /// <summary>
        /// Public mutable fields, set once by the constructor.
        /// </summary>
        public DonglePortStateType type;
        public uint address;

        public PortConnectState(BridgeMasterPairingInformation pairingInfo)
        {
            type = ToDonglePortStateType(pairingInfo.type);
            address = pairingInfo.address;
        }
    }

    /// <summary>
    /// Stateless static helpers; each method depends only on its arguments.
    /// </summary>
    public static class HwDefinitionConverter
    {
        /// <summary>
        /// Maps each of the twelve named buttons to its profile macro; any other button, e.g. Off,
        /// yields Custom.
        /// </summary>
        public static MacroFunction GetCustomMacroDefinition(ButtonType buttonType)
        {
            switch (buttonType)
            {
                case ButtonType.Button1:
                    return MacroFunction.ProfileButton1;
                case ButtonType.Button2:
                    return MacroFunction.ProfileButton2;
                case ButtonType.Button3:
                    return MacroFunction.ProfileButton3;
                case ButtonType.Button4:
                    return MacroFunction.ProfileButton4;
                case ButtonType.Button5:
                    return MacroFunction.ProfileButton5;
                case ButtonType.Button6:
                    return MacroFunction.ProfileButton6;
                case ButtonType.Button7:
                    return MacroFunction.ProfileButton7;
                case ButtonType.Button8:
                    return MacroFunction.ProfileButton8;
                case ButtonType.WheelUp:
                    return MacroFunction.ProfileWheelUp;
                case ButtonType.WheelDown:
                    return MacroFunction.ProfileWheelDown;
                case ButtonType.TiltLeft:
                    return MacroFunction.ProfileTiltLeft;
                case ButtonType.TiltRight:
                    return MacroFunction.ProfileTiltRight;
                default:
                    // not MacroFunction -> use custom command
                    return MacroFunction.Custom;
            }
        }

        /// <summary>
        /// Maps the twelve button aliases onto ButtonType; any other alias becomes ButtonType.Off
        /// instead of failing.
        /// </summary>
        public static ButtonType ToHwButtonNameAlHardwareButtonNameAlias(HardwareButtonNameAlias buttonNameAlias)
        {
            switch (buttonNameAlias)
            {
                case HardwareButtonNameAlias.Button1:
                    return ButtonType.Button1;
                case HardwareButtonNameAlias.Button2:
                    return ButtonType.Button2;
                case HardwareButtonNameAlias.Button3:
                    return ButtonType.Button3;
                case HardwareButtonNameAlias.Button4:
                    return ButtonType.Button4;
                case HardwareButtonNameAlias.Button5:
                    return ButtonType.Button5;
                case HardwareButtonNameAlias.Button6:
                    return ButtonType.Button6;
                case HardwareButtonNameAlias.Button7:
                    return ButtonType.Button7;
                case HardwareButtonNameAlias.Button8:
                    return ButtonType.Button8;
                case HardwareButtonNameAlias.WheelUp:
                    return ButtonType.WheelUp;
                case HardwareButtonNameAlias.WheelDown:
                    return ButtonType.WheelDown;
                case HardwareButtonNameAlias.TiltLeft:
                    return ButtonType.TiltLeft;
                case HardwareButtonNameAlias.TiltRight:
                    return ButtonType.TiltRight;
                default:
                    return ButtonType.Off;
            }
        }

        /// <summary>
        /// Returns an array of the same length and order as the input, one connection type per
        /// connector; e.g. [Usb, WirelessDongle2, Bluetooth1] gives [Wired, WirelessDongle, BLE].
        /// Unlisted aliases such as Invalid become None, and a null input array throws on Length.
        /// </summary>
        public static HwConnectionType[] ToHwConnectionTypeArray(HardwareConnectorNameAlias[] connectorNames)
        {
            HwConnectionType[] ret = new HwConnectionType[connectorNames.Length];
            for (int i = 0; i < connectorNames.Length; i++)
            {
                switch (connectorNames[i])
                {
                    case HardwareConnectorNameAlias.Usb:
                        ret[i] = HwConnectionType.Wired;
                        break;
                    case HardwareConnectorNameAlias.WirelessDongle2:
                    case HardwareConnectorNameAlias.WirelessDongle3:
                    case HardwareConnectorNameAlias.WirelessDongle4:
                    case HardwareConnectorNameAlias.WirelessDongle5:
                    case HardwareConnectorNameAlias.WirelessDongle6:
                        ret[i] = HwConnectionType.WirelessDongle;
                        break;
                    case HardwareConnectorNameAlias.Bluetooth1:
                    case HardwareConnectorNameAlias.Bluetooth2:
                    case HardwareConnectorNameAlias.Bluetooth3:
                    case HardwareConnectorNameAlias.Bluetooth4:
                    case HardwareConnectorNameAlias.Bluetooth5:
                    case HardwareConnectorNameAlias.Bluetooth6:
                        ret[i] = HwConnectionType.BLE;
                        break;
                    default:
                        ret[i] = HwConnectionType.None;
                        break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Only the three listed connection methods map; anything else becomes None.
        /// </summary>
        public static ConnectionType ToConnectionType(ConnectionMethod connectionMethod)
        {
            switch (connectionMethod)
            {
                case ConnectionMethod.Usb:
                    return ConnectionType.Wired;
                case ConnectionMethod.UsbDonglePeripheral:
                    return ConnectionType.DongleRf;
                case ConnectionMethod.Bluetooth:
                    return ConnectionType.Bluetooth;
                default:
                    return ConnectionType.None;
            }
        }

        /// <summary>
        /// Returns the 1-based position of the connector that matches the user's selected
        /// connection, or 0 when none does. Example: for aliases [Usb, Bluetooth1, Bluetooth2] with
        /// Bluetooth number 2 selected, the alias is Bluetooth2, found at index 2, so the id is 3.
        /// The alias is recomputed on each iteration but gives the same value every time.
        /// </summary>
        public static byte GetConnectId(HardwareConnectorNameAlias[] connectorNameAliases, DeviceConnectionState connectionState)
        {
            for (int i = 0; i < connectorNameAliases.Length; i++)
            {
                if (connectorNameAliases[i] == ToHardwareConnectorNameAlias(connectionState))
                {
                    return (byte)(i + 1);
                }
            }
            return 0;
        }

        /// <summary>
        /// The method and its number are both needed: dongle numbers 2 to 6 and Bluetooth numbers 1
        /// to 6 are recognised, and USB ignores the number. Any other number or method gives
        /// Invalid.
        /// </summary>
        public static HardwareConnectorNameAlias ToHardwareConnectorNameAlias(DeviceConnectionState connectionState)
        {
            switch (connectionState.userSelectedConnectionMethod)
            {
                case ConnectionMethod.Usb:
                    return HardwareConnectorNameAlias.Usb;
                case ConnectionMethod.UsbDonglePeripheral:
                    // Dongle number 1 has no case here, so it returns Invalid.
                    switch (connectionState.userSelectedConnectionMethodNo)
                    {
                        case 2:
                            return HardwareConnectorNameAlias.WirelessDongle2;
                        case 3:
                            return HardwareConnectorNameAlias.WirelessDongle3;
                        case 4:
                            return HardwareConnectorNameAlias.WirelessDongle4;
                        case 5:
                            return HardwareConnectorNameAlias.WirelessDongle5;
                        case 6:
                            return HardwareConnectorNameAlias.WirelessDongle6;
                        default:
                            return HardwareConnectorNameAlias.Invalid;
                    }
                case ConnectionMethod.Bluetooth:
                    switch (connectionState.userSelectedConnectionMethodNo)
                    {
                        case 1:
                            return HardwareConnectorNameAlias.Bluetooth1;
                        case 2:
                            return HardwareConnectorNameAlias.Bluetooth2;
                        case 3:
                            return HardwareConnectorNameAlias.Bluetooth3;
                        case 4:
                            return HardwareConnectorNameAlias.Bluetooth4;
                        case 5:
                            return HardwareConnectorNameAlias.Bluetooth5;
                        case 6:
                            return HardwareConnectorNameAlias.Bluetooth6;
                        default:
                            return HardwareConnectorNameAlias.Invalid;
                    }
                default:
                    // ConnectionType: Multi is not supported
                    return HardwareConnectorNameAlias.Invalid;
            }
        }

        /// <summary>
        /// hold maps to ContinuousOnPressing and toggle to OneShot; disabled and any unlisted value
        /// give None.
        /// </summary>
        public static MacroBehavior ToCpiTempMacroBehavior(OperationType operationType)
        {
            switch (operationType)
            {
                case OperationType.hold:
                    return MacroBehavior.ContinuousOnPressing;
                case OperationType.toggle:
                    return MacroBehavior.OneShot;
                case OperationType.disabled:
                default:
                    return MacroBehavior.None;
            }
        }

        /// <summary>
        /// One PortConnectState per pairing record, in the same order and length; an empty input
        /// gives an empty array.
        /// </summary>
        public static PortConnectState[] ToPortConnectStateArray(BridgeMasterPairingInformation[] pairingInfos)
        {
            PortConnectState[] result = new PortConnectState[pairingInfos.Length];
            for (int i = 0; i < pairingInfos.Length; i++)
            {
                result[i] = new PortConnectState(pairingInfos[i]);
            }
            return result;
        }
    }
}
