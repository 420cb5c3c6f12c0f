/*
 * Maps hardware-side enums and records to the application's DeviceControl types. It covers profile
 * numbers to macro categories, action and operation types to macro behaviors, button aliases to
 * buttons, and buttons to profile macro functions. It also maps connectors and connection methods
 * to connection kinds, and pairing records to port states. Every switch ends in a fallback value
 * (None, Custom, Unknown or Invalid), so an unexpected enum value does not make these switches
 * throw. GetConnectId combines ToHardwareConnectorNameAlias with a device's connector list to find
 * the 1-based slot of the connection the user selected.
 */
using DeviceControl.SW;
using DeviceControl.V1;
using ReferenceSource;

namespace DeviceControl.HW
{
    public static class ProSeriesHwDefinitionConverter
    {
        /// <summary>
        /// Profile IDs are 1-based, so 0 and anything above 3 give None.
        /// </summary>
        public static DeviceControl.V1.MacroCategory ToMacroCategory(byte profileId) => profileId switch
        {
            1 => DeviceControl.V1.MacroCategory.Profile1,
            2 => DeviceControl.V1.MacroCategory.Profile2,
            3 => DeviceControl.V1.MacroCategory.Profile3,
            _ => DeviceControl.V1.MacroCategory.None
        };

        /// <summary>
        /// PressHold becomes ContinuousOnPressing, and any other action type gives None.
        /// </summary>
        public static DeviceControl.V1.MacroBehavior ToMacroBehavior(HwFuncActionType actionType) => actionType switch
        {
            HwFuncActionType.OneShot => DeviceControl.V1.MacroBehavior.OneShot,
            HwFuncActionType.OneShot_Async => DeviceControl.V1.MacroBehavior.OneShotAsync,
            HwFuncActionType.PressHold => DeviceControl.V1.MacroBehavior.ContinuousOnPressing,
            _ => DeviceControl.V1.MacroBehavior.None
        };

        /// <summary>
        /// Buttons 1 to 8 and the wheel and tilt buttons map to their profile macro functions. Any
        /// other button, such as None, gives Custom.
        /// </summary>
        public static DeviceControl.V1.MacroFunction GetCustomMacroDefinition(ButtonType buttonType) => buttonType switch
        {
            ButtonType.Button1 => MacroFunction.ProfileButton1,
            ButtonType.Button2 => MacroFunction.ProfileButton2,
            ButtonType.Button3 => MacroFunction.ProfileButton3,
            ButtonType.Button4 => MacroFunction.ProfileButton4,
            ButtonType.Button5 => MacroFunction.ProfileButton5,
            ButtonType.Button6 => MacroFunction.ProfileButton6,
            ButtonType.Button7 => MacroFunction.ProfileButton7,
            ButtonType.Button8 => MacroFunction.ProfileButton8,
            ButtonType.WheelUp => MacroFunction.ProfileWheelUp,
            ButtonType.WheelDown => MacroFunction.ProfileWheelDown,
            ButtonType.TiltLeft => MacroFunction.ProfileTiltLeft,
            ButtonType.TiltRight => MacroFunction.ProfileTiltRight,
            _ => MacroFunction.Custom
        };

        /// <summary>
        /// Converts a hardware button alias to the ButtonType that GetCustomMacroDefinition
        /// accepts. Unlisted aliases give None.
        /// </summary>
        public static ButtonType ToHwButtonNameAlHardwareButtonNameAlias(StructDefinition.HardwareButtonNameAlias buttonNameAlias) => buttonNameAlias switch
        {
            StructDefinition.HardwareButtonNameAlias.Button1 => ButtonType.Button1,
            StructDefinition.HardwareButtonNameAlias.Button2 => ButtonType.Button2,
            StructDefinition.HardwareButtonNameAlias.Button3 => ButtonType.Button3,
            StructDefinition.HardwareButtonNameAlias.Button4 => ButtonType.Button4,
            StructDefinition.HardwareButtonNameAlias.Button5 => ButtonType.Button5,
            StructDefinition.HardwareButtonNameAlias.Button6 => ButtonType.Button6,
            StructDefinition.HardwareButtonNameAlias.Button7 => ButtonType.Button7,
            StructDefinition.HardwareButtonNameAlias.Button8 => ButtonType.Button8,
            StructDefinition.HardwareButtonNameAlias.WheelUp => ButtonType.WheelUp,
            StructDefinition.HardwareButtonNameAlias.WheelDown => ButtonType.WheelDown,
            StructDefinition.HardwareButtonNameAlias.TiltLeft => ButtonType.TiltLeft,
            StructDefinition.HardwareButtonNameAlias.TiltRight => ButtonType.TiltRight,
            _ => ButtonType.None
        };

        /// <summary>
        /// Result entry i describes connector i, so positions carry over. USB is wired, dongle
        /// connectors 2 to 6 are wireless, Bluetooth 1 to 6 are bluetooth and anything else is
        /// unknown. An empty input gives an empty array.
        /// </summary>
        public static ReferenceSource.HwConnectionType[] ToHwConnectionTypeArray(StructDefinition.HardwareConnectorNameAlias[] connectorNames)
        {
            ReferenceSource.HwConnectionType[] result = new ReferenceSource.HwConnectionType[connectorNames.Length];
            for (int i = 0; i < connectorNames.Length; i++)
            {
                result[i] = connectorNames[i] switch
                {
                    StructDefinition.HardwareConnectorNameAlias.Usb => ReferenceSource.HwConnectionType.wired,
                    StructDefinition.HardwareConnectorNameAlias.WirelessDongle2 => ReferenceSource.HwConnectionType.wireless,
                    StructDefinition.HardwareConnectorNameAlias.WirelessDongle3 => ReferenceSource.HwConnectionType.wireless,
                    StructDefinition.HardwareConnectorNameAlias.WirelessDongle4 => ReferenceSource.HwConnectionType.wireless,
                    StructDefinition.HardwareConnectorNameAlias.WirelessDongle5 => ReferenceSource.HwConnectionType.wireless,
                    StructDefinition.HardwareConnectorNameAlias.WirelessDongle6 => ReferenceSource.HwConnectionType.wireless,
                    StructDefinition.HardwareConnectorNameAlias.Bluetooth1 => ReferenceSource.HwConnectionType.bluetooth,
                    StructDefinition.HardwareConnectorNameAlias.Bluetooth2 => ReferenceSource.HwConnectionType.bluetooth,
                    StructDefinition.HardwareConnectorNameAlias.Bluetooth3 => ReferenceSource.HwConnectionType.bluetooth,
                    StructDefinition.HardwareConnectorNameAlias.Bluetooth4 => ReferenceSource.HwConnectionType.bluetooth,
                    StructDefinition.HardwareConnectorNameAlias.Bluetooth5 => ReferenceSource.HwConnectionType.bluetooth,
                    StructDefinition.HardwareConnectorNameAlias.Bluetooth6 => ReferenceSource.HwConnectionType.bluetooth,
                    _ => ReferenceSource.HwConnectionType.unknown
                };
            }
            return result;
        }

        /// <summary>
        /// Any method other than Usb, UsbDonglePeripheral or Bluetooth gives None.
        /// </summary>
        public static StructDefinition.ConnectionType ToConnectionType(StructDefinition.ConnectionMethod connectionMethod) => connectionMethod switch
        {
            StructDefinition.ConnectionMethod.Usb => StructDefinition.ConnectionType.Wired,
            StructDefinition.ConnectionMethod.UsbDonglePeripheral => StructDefinition.ConnectionType.DongleRf,
            StructDefinition.ConnectionMethod.Bluetooth => StructDefinition.ConnectionType.Bluetooth,
            _ => StructDefinition.ConnectionType.None
        };

        /// <summary>
        /// Returns the 1-based position of the connector that matches the user's selected
        /// connection. For example, connectors [Usb, WirelessDongle2, Bluetooth1] with a Bluetooth
        /// selection numbered 1 map to Bluetooth1. That alias is found at index 2, so 3 is
        /// returned.
        /// </summary>
        public static byte GetConnectId(StructDefinition.HardwareConnectorNameAlias[] connectorNameAliases, StructDefinition.DeviceConnectionState connectionState)
        {
            for (int i = 0; i < connectorNameAliases.Length; i++)
            {
                if (connectorNameAliases[i] == ToHardwareConnectorNameAlias(connectionState))
                {
                    return (byte)(i + 1);
                }
            }
            // 0 means no match, since valid positions start at 1.
            return 0;
        }

        /// <summary>
        /// Combines the selected method with its number. Dongle numbers run from 2 to 6 and
        /// Bluetooth numbers from 1 to 6, so a dongle selection numbered 1 gives Invalid, as does
        /// an unknown method.
        /// </summary>
        public static StructDefinition.HardwareConnectorNameAlias ToHardwareConnectorNameAlias(StructDefinition.DeviceConnectionState connectionState)
        {
            return connectionState.userSelectedConnectionMethod switch
            {
                StructDefinition.ConnectionMethod.Usb => StructDefinition.HardwareConnectorNameAlias.Usb,
                StructDefinition.ConnectionMethod.UsbDonglePeripheral => connectionState.userSelectedConnectionMethodNo switch
                {
                    2 => StructDefinition.HardwareConnectorNameAlias.WirelessDongle2,
                    3 => StructDefinition.HardwareConnectorNameAlias.WirelessDongle3,
                    4 => StructDefinition.HardwareConnectorNameAlias.WirelessDongle4,
                    5 => StructDefinition.HardwareConnectorNameAlias.WirelessDongle5,
                    6 => StructDefinition.HardwareConnectorNameAlias.WirelessDongle6,
                    _ => StructDefinition.HardwareConnectorNameAlias.Invalid
                },
                StructDefinition.ConnectionMethod.Bluetooth => connectionState.userSelectedConnectionMethodNo switch
                {
                    1 => StructDefinition.HardwareConnectorNameAlias.Bluetooth1,
                    2 => StructDefinition.HardwareConnectorNameAlias.Bluetooth2,
                    3 => StructDefinition.HardwareConnectorNameAlias.Bluetooth3,
                    4 => StructDefinition.HardwareConnectorNameAlias.Bluetooth4,
                    5 => StructDefinition.HardwareConnectorNameAlias.Bluetooth5,
                    6 => StructDefinition.HardwareConnectorNameAlias.Bluetooth6,
                    _ => StructDefinition.HardwareConnectorNameAlias.Invalid
                },
                _ => StructDefinition.HardwareConnectorNameAlias.Invalid
            };
        }

        /// <summary>
        /// A hold operation becomes ContinuousOnPressing and a toggle becomes OneShot. Anything
        /// else gives None.
        /// </summary>
        public static DeviceControl.V1.MacroBehavior ToCpiTempMacroBehavior(OperationType operationType) => operationType switch
        {
            OperationType.hold => DeviceControl.V1.MacroBehavior.ContinuousOnPressing,
            OperationType.toggle => DeviceControl.V1.MacroBehavior.OneShot,
            _ => DeviceControl.V1.MacroBehavior.None
        };

        /// <summary>
        /// Builds one GR10_PortConnectState per pairing record, keeping the same order.
        /// </summary>
        public static GR10_PortConnectState[] ToPortConnectStateArray(StructDefinition.BridgeMasterPairingInformation[] pairingInfos)
        {
            GR10_PortConnectState[] result = new GR10_PortConnectState[pairingInfos.Length];
            for(int i = 0; i < pairingInfos.Length; i++)
            {
                result[i] = new GR10_PortConnectState(pairingInfos[i]);
            }
            return result;
        }

        /// <summary>
        /// TrackBallMouse becomes trackball, and unlisted device types give unknown.
        /// </summary>
        public static PeripheralType ToPeripheralType(StructDefinition.PhysicalDeviceType physicalDeviceType)
        {
            PeripheralType result = physicalDeviceType switch
            {
                StructDefinition.PhysicalDeviceType.Mouse => PeripheralType.mouse,
                StructDefinition.PhysicalDeviceType.TrackBallMouse => PeripheralType.trackball,
                StructDefinition.PhysicalDeviceType.Keyboard => PeripheralType.keyboard,
                _ => PeripheralType.unknown,
            };
            return result;
        }

        /// <summary>
        /// Unlisted connection types give unknown.
        /// </summary>
        public static ReferenceSource.ConnectType ToConnectType(StructDefinition.ConnectionType connectionType) => connectionType switch
        {
            StructDefinition.ConnectionType.Wired => ReferenceSource.ConnectType.wired,
            StructDefinition.ConnectionType.DongleRf => ReferenceSource.ConnectType.wireless,
            StructDefinition.ConnectionType.Bluetooth => ReferenceSource.ConnectType.bluetooth,
            _ => ReferenceSource.ConnectType.unknown,
        };
    }
}
