/*
 * Builds the HardwareConfig that describes how one report type of a device is laid out, taken from
 * the device and dongle setting files matched by vendor, product and revision numbers.
 * CreateSelectDeviceTypeConfig asks both loaders, prefers the device entry over the dongle entry,
 * and fills only the part of the config that matches the requested DeviceType. The helper methods
 * turn the raw arrays of those files into report lists, bit ranges and button maps. Each converts
 * a 1-based mouse_button_num to a ButtonType by subtracting one, and drops entries that are null
 * or fall outside ButtonType.
 */
using DeviceSettingReader;
using DongleSettingReader;
using ReferenceSource;

namespace DeviceControlPropertyCollector
{
    /// <summary>
    /// デバイスタイプ
    /// </summary>
    public enum HardwareType
    {
        /// <summary>
        /// none
        /// </summary>
        None,
        /// <summary>
        /// マウス
        /// </summary>
        Mouse,
        /// <summary>
        /// ドングル
        /// </summary>
        Dongle
    }

    /// <summary>
    /// Keeps no state besides the two loaders, so each result depends only on the arguments and on
    /// what the loaders return.
    /// </summary>
    public class HardwareConfigCreation : IHardwareConfigCreation
    {
        /// <summary>
        /// ドングル設定ローダー
        /// </summary>
        private readonly IDongleSettingLoader dongleSettingLoader;
        /// <summary>
        /// デバイス設定ローダー
        /// </summary>
        private readonly IDeviceSettingLoader deviceSettingLoader;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="dongleSettingLoader">IDongleSettingLoaderの実装</param>
        /// <param name="deviceSettingLoader">IDeviceSettingLoaderの実装</param>
        public HardwareConfigCreation(
            IDongleSettingLoader dongleSettingLoader,
            IDeviceSettingLoader deviceSettingLoader)
        {
            this.dongleSettingLoader    = dongleSettingLoader;
            this.deviceSettingLoader    = deviceSettingLoader;
        }

        /// <summary>
        /// デバイスタイプをもとにデバイス構成を作成します。
        /// </summary>
        /// <param name="vid">ベンダID</param>
        /// <param name="pid">プロダクトID</param>
        /// <param name="rev">リビジョン</param>
        /// <param name="selectDeviceType">選択デバイスタイプ</param>
        /// <returns>デバイス構成データ</returns>
        public (bool isCreatedIfSameVPR, HardwareConfig config) CreateSelectDeviceTypeConfig(int vid, int pid, int rev, DeviceType selectDeviceType)
        {
            // Both loaders are queried every time, even when the first already matched, because
            // both results are stored in the config at the end.
            var (isDeviceCreated, deviceConfig) = deviceSettingLoader.GetSelectedDeviceSetting(vid, pid, rev, selectDeviceType);
            var (isDongleCreated, dongleConfig) = dongleSettingLoader.GetSelectedDongleSetting(vid, pid, rev, selectDeviceType);

            // False with an empty config comes back only when neither loader recognises the
            // device.
            if (!(isDeviceCreated || isDongleCreated))
            {
                return (false, new());
            }

            // Example: if both loaders match, the device entry supplies the name and report layout
            // and HardwareType is Mouse, while the dongle result ends up only in
            // DongleSettingSpecific.
            var settingInfo = isDeviceCreated ? deviceConfig : (ISharedSetting)dongleConfig;
            HardwareConfig config = new HardwareConfig() { DeviceName = settingInfo.name, HardwareType = isDeviceCreated ? HardwareType.Mouse : HardwareType.Dongle };
            // A DeviceType not listed below leaves the button list and all report lists at their
            // defaults; only the name, hardware type and specific settings are filled.
            switch (selectDeviceType)
            {
                case DeviceType.Mouse:
                    config.ButtonList   = CreateMouseButtonType(settingInfo.agent.device);
                    config.Mouse        = ToMouseList(settingInfo.agent.device.mouse);
                    // IsMargeReport is true when the device also declares report types other than
                    // the selected one, here keyboard or consumer reports.
                    config.IsMargeReport = settingInfo.agent.device.keyboard.Length > 0 || settingInfo.agent.device.consumer.Length > 0;
                    break;
                case DeviceType.Keyboard:
                    // A keyboard's button list holds exactly the buttons claimed by its input
                    // keys, which are the same buttons removed from the mouse list.
                    config.ButtonList   = CreateKeyboardButtonType(settingInfo.agent.device.keyboard);
                    config.Keyboard     = ToKeyboardList(settingInfo.agent.device.keyboard);
                    config.IsMargeReport = settingInfo.agent.device.mouse.Length > 0 || settingInfo.agent.device.consumer.Length > 0;
                    break;
                case DeviceType.Consumer:
                    config.ButtonList   = CreateConsumerButtonType(settingInfo.agent.device.consumer);
                    config.Consumer     = ToConsumerList(settingInfo.agent.device.consumer);
                    config.IsMargeReport = settingInfo.agent.device.mouse.Length > 0 || settingInfo.agent.device.keyboard.Length > 0;
                    break;
                case DeviceType.HardwareFeature:
                    // Only the id of the first feature report is taken, because the inner break
                    // ends the loop after one pass; an empty feature array leaves config.Feature
                    // unchanged.
                    foreach (var feature in settingInfo.agent.device.feature)
                    {
                        config.Feature.ReportID = feature.id;
                        break;
                    }
                    break;
            }

            // Both loader results are kept regardless of their created flags, so for a device
            // found by only one loader, the other field holds whatever that loader returned.
            config.DeviceSettingSpecific    = deviceConfig;
            config.DongleSettingSpecific    = dongleConfig;

            return (true, config);
        }

        /// <summary>
        /// ボタン一覧を作成
        /// </summary>
        /// <param name="device">デバイス設定データ</param>
        /// <returns>ボタン一覧</returns>
        internal IReadOnlyList<ButtonType> CreateMouseButtonType(DeviceSettingReader.Device device)
        {
            // Mouse buttons are all enum values except None and any button already
            // taken by a keyboard or consumer report.
            var allButtonType   = new List<ButtonType>((ButtonType[])Enum.GetValues(typeof(ButtonType)));
            // Example: if a keyboard report maps mouse_button_num 4 and a consumer report maps 6,
            // the ButtonType values 3 and 5 are removed along with None.
            var ineffectiveType = new List<ButtonType> { ButtonType.None };
            ineffectiveType     = new (ineffectiveType.Union(CreateKeyboardButtonType(device.keyboard)));
            ineffectiveType     = new(ineffectiveType.Union(CreateConsumerButtonType(device.consumer)));

            // Except yields distinct values in the order of the enum's values, so each remaining
            // button appears once.
            return new List<ButtonType>(allButtonType.Except(ineffectiveType));
        }

        /// <summary>
        /// mouse_button_num is 1-based, so subtracting one gives the ButtonType value; entries
        /// whose result is not a ButtonType are skipped, and duplicates across reports are kept.
        /// </summary>
        internal List<ButtonType> CreateKeyboardButtonType(DeviceSettingReader.Keyboard[] keyboardArray)
        {
            var modifierButtonList = new List<ButtonType>();

            foreach (var keyboard in keyboardArray)
            {
                if (keyboard == null)
                {
                    continue;
                }

                foreach (var key in keyboard.input_key)
                {
                    // ハードキーボードはキーが多いケースがあるため、ありえないキー番号は除外する。
                    if (key == null || !Enum.IsDefined(typeof(ButtonType), (key.mouse_button_num - 1)))
                    {
                        continue;
                    }

                    modifierButtonList.Add((ButtonType)(key.mouse_button_num - 1));
                }
            }

            return modifierButtonList;
        }

        /// <summary>
        /// Same conversion as CreateKeyboardButtonType, applied to the input buttons of consumer
        /// reports.
        /// </summary>
        internal List<ButtonType> CreateConsumerButtonType(DeviceSettingReader.Consumer[] consumerArray)
        {
            var modifierButtonList = new List<ButtonType>();

            foreach (var consumer in consumerArray)
            {
                if (consumer == null)
                {
                    continue;
                }

                foreach(var inputButton in consumer.input_button)
                {
                    if (inputButton == null || !Enum.IsDefined(typeof(ButtonType), (inputButton.mouse_button_num - 1)))
                    {
                        continue;
                    }

                    modifierButtonList.Add((ButtonType)(inputButton.mouse_button_num - 1));
                }
            }

            return modifierButtonList;
        }

        /// <summary>
        /// Null reports are skipped; each remaining report keeps its id and has every field range
        /// converted by ToBitPosition.
        /// </summary>
        internal IReadOnlyList<Mouse> ToMouseList(DeviceSettingReader.Mouse[] deviceSettingsMouse)
        {
            var mouseList = new List<Mouse>();
            foreach (var m in deviceSettingsMouse)
            {
                if (m == null)
                {
                    continue;
                }

                mouseList.Add(
                    new()
                    {
                        ReportID    = m.id,
                        Button      = ToBitPosition(m.button),
                        X           = ToBitPosition(m.x),
                        Y           = ToBitPosition(m.y),
                        Wheel       = ToBitPosition(m.wheel),
                        Tilt        = ToBitPosition(m.tilt),
                        Identifier  = ToBitPosition(m.identifier),
                        ChildButton = ToBitPosition(m.childButton),
                    });
            }

            return mouseList;
        }

        internal BitPosition ToBitPosition(int[] bitSizeStartAndRequired)
        {
            // Expects exactly [start bit, bit size]; any other length, including empty, yields a
            // default BitPosition. Example: {8, 16} gives StartBitPosition 8 and RequiredBitSize
            // 16.
            if (bitSizeStartAndRequired.Length != 2)
            {
                return new();
            }

            return new BitPosition
            {
                StartBitPosition    = bitSizeStartAndRequired[0],
                RequiredBitSize     = bitSizeStartAndRequired[1],
            };
        }

        /// <summary>
        /// Null keyboard reports are skipped; the rest keep their id, their modifier and byte-array
        /// ranges, and a button-to-key map.
        /// </summary>
        internal IReadOnlyList<Keyboard> ToKeyboardList(DeviceSettingReader.Keyboard[] keyboardArray)
        {
            var keyboardList = new List<Keyboard>();
            foreach (var k in keyboardArray)
            {
                if (k == null)
                {
                    continue;
                }

                keyboardList.Add(new()
                {
                    ReportID        = k.id,
                    ModifierBitPos  = ToBitPosition(k.modifier_pos),
                    BitArrayBitPos  = ToBitPosition(k.byte_array_pos),
                    InputKey        = ToKeyMap(k.input_key),
                });
            }

            return keyboardList;
        }

        internal IReadOnlyDictionary<ButtonType, InputKey> ToKeyMap(DeviceSettingReader.InputKey[] inputKeyArray)
        {
            var keyMap = new Dictionary<ButtonType, InputKey>();
            foreach (var inputKey in inputKeyArray)
            {
                if (inputKey is null || !Enum.IsDefined(typeof(ButtonType), (inputKey.mouse_button_num - 1)))
                {
                    continue;
                }

                // Dictionary.Add throws on a second entry mapping to the same button, so each
                // mouse_button_num may occur only once per keyboard report.
                keyMap.Add((ButtonType)(inputKey.mouse_button_num - 1), new() { Modifier = inputKey.modifier, Key = inputKey.key});
            }

            return keyMap;
        }

        internal IReadOnlyList<Consumer> ToConsumerList(DeviceSettingReader.Consumer[] consumerArray)
        {
            IReadOnlyList<Consumer> consumerList = new List<Consumer>();
            foreach (var c in consumerArray)
            {
                if (c == null)
                {
                    continue;
                }

                // Each non-null consumer report is appended in input order, and ToList rebuilds
                // the list on every pass.
                consumerList = consumerList.Append(new()
                {
                    ReportID    = c.id,
                    BitPosition = ToBitPosition(c.pos),
                    Button      = ToButtonMap(c.input_button)
                }) .ToList();
            }

            return consumerList;
        }

        internal IReadOnlyDictionary<ButtonType, string[]> ToButtonMap(DeviceSettingReader.InputButton[] inputButtonArray)
        {
            var buttonMap = new Dictionary<ButtonType, string[]>();
            foreach (var inputButton in inputButtonArray)
            {
                if (inputButton is null || !Enum.IsDefined(typeof(ButtonType), (inputButton.mouse_button_num - 1)))
                {
                    continue;
                }

                // As in ToKeyMap, a button number repeated within one report makes Add throw.
                buttonMap.Add((ButtonType)(inputButton.mouse_button_num - 1), inputButton.button);
            }

            return buttonMap;
        }
    }
}
