/*
 * Models per-device function settings. A selector maps an application path, or the reserved key
 * SelectProfile, to a profile id and then to a profile item. Each item holds a gesture list, main
 * and sub button maps, hardware-only options and speed values. Lookups fall back from the
 * foreground application's entry to the SelectProfile entry, and finally to a freshly built
 * default item. The parameterless constructors give reference members non-null values.
 */
using System.ComponentModel;

using ReferenceSource;

using UserSettingReader;

namespace DeviceControlPropertyCollector
{
    public class FunctionSettingSelector
    {
        private const string SELECT_PROFILE_KEY_NAME = "SelectProfile";

        public bool IsSettingEnable { get; internal set; } = false;


        /// <summary>
        ///     Key=指定した文字, Value=FunctionSettingId
        /// </summary>
        private IReadOnlyDictionary<string, string> DependApplication { get; set; }

        /// <summary>
        ///     Key=FunctionSettingId, Value=FunctionSettingItem
        /// </summary>
        private IReadOnlyDictionary<string, FunctionSettingItem> FunctionSetting { get; set; }


        /// <summary>
        /// With empty maps, every lookup falls through to a default FunctionSettingItem.
        /// </summary>
        public FunctionSettingSelector()
        {
            DependApplication = new Dictionary<string, string>();
            FunctionSetting = new Dictionary<string, FunctionSettingItem>();
        }

        /// <param name="dependApplication">
        ///     Key=指定した文字, Value=FunctionSettingId
        /// </param>
        /// <param name="functionSetting">
        ///     Key=FunctionSettingId, Value=FunctionSettingItem
        /// </param>
        public FunctionSettingSelector(IReadOnlyDictionary<string, string> dependApplication,
            IReadOnlyDictionary<string, FunctionSettingItem> functionSetting)
        {
            // Both dictionaries are kept by reference, not copied. An entry in DependApplication
            // whose id is missing from FunctionSetting is skipped by the lookups.
            DependApplication = dependApplication;
            FunctionSetting = functionSetting;
        }

        /// <summary>
        /// Exposes the reserved key, so callers can build a DependApplication map whose default
        /// entry these lookups will find.
        /// </summary>
        public static string GetDefaultProfileKey()
        {
            return SELECT_PROFILE_KEY_NAME;
        }


        /// <summary>
        /// Both levels must resolve. For example, SelectProfile mapped to "id1" with no "id1" in
        /// FunctionSetting returns a new default item, whose FunctionSettingId is a new GUID on
        /// each call.
        /// </summary>
        public FunctionSettingItem GetDefaultSelectedFunctionSetting()
        {
            if (DependApplication.ContainsKey(SELECT_PROFILE_KEY_NAME)
                && FunctionSetting.ContainsKey(DependApplication[SELECT_PROFILE_KEY_NAME]))
            {
                return FunctionSetting[DependApplication[SELECT_PROFILE_KEY_NAME]];
            }
            return new FunctionSettingItem();
        }

        /// <summary>
        /// Uses the app path only when its profile id also exists in FunctionSetting; otherwise it
        /// falls back the same way GetDefaultSelectedFunctionSetting does. For example, an app
        /// mapped to a removed profile id gets the SelectProfile item.
        /// </summary>
        public FunctionSettingItem GetForegroundAppFunctionSetting(string appPath)
        {
            string profileItemGuid;
            if (DependApplication.ContainsKey(appPath)
                && FunctionSetting.ContainsKey(DependApplication[appPath]))
            {
                profileItemGuid = DependApplication[appPath];
                return FunctionSetting[profileItemGuid];
            }
            else if (DependApplication.ContainsKey(SELECT_PROFILE_KEY_NAME)
                     && FunctionSetting.ContainsKey(DependApplication[SELECT_PROFILE_KEY_NAME]))
            {
                profileItemGuid = DependApplication[SELECT_PROFILE_KEY_NAME];
                return FunctionSetting[profileItemGuid];
            }

            return new FunctionSettingItem();
        }
    }


    public class FunctionSettingItem
    {
        public string ProfileName { get; internal set; }
        /// <summary>
        /// Every constructor assigns a new random GUID here, so two items built from the same
        /// inputs get different ids unless the id is reassigned later.
        /// </summary>
        public string FunctionSettingId { get; internal set; }
        public GestureSettings Gesture { get; internal set; }
        /// <summary>
        /// Exposed only through GetButtonSetting.
        /// </summary>
        private IReadOnlyDictionary<ButtonType, Function> MainMode { get; }
        private IReadOnlyDictionary<ButtonType, Function> SubMode { get; }
        public HwDeviceOnly HwDeviceOnly { get; }

        /// <summary>
        /// Any mode other than Sub, including an undefined enum value, returns the main map.
        /// </summary>
        public IReadOnlyDictionary<ButtonType, Function>
            GetButtonSetting(FunctionSettingMode mode) => mode switch
            {
                FunctionSettingMode.Main => MainMode,
                FunctionSettingMode.Sub => SubMode,
                _ => MainMode
            };
        public SpeedSetting SpeedSetting { get; internal init; }
        public FunctionSettingItem()
        {
            ProfileName = string.Empty;
            FunctionSettingId = Guid.NewGuid().ToString();
            Gesture = new GestureSettings();
            MainMode = InitializeButton();
            SubMode = InitializeButton();
            HwDeviceOnly = new HwDeviceOnly();
            SpeedSetting = InitializeSpeedSetting();
        }

        /// <summary>
        /// Leaves HwDeviceOnly at its default; the other overload supplies one.
        /// </summary>
        public FunctionSettingItem(string profileName, GestureSettings gesture,
            IReadOnlyDictionary<ButtonType, Function> mainMode, IReadOnlyDictionary<ButtonType, Function> subMode, SpeedSetting speedSetting)
        {
            ProfileName = profileName;
            FunctionSettingId = Guid.NewGuid().ToString();
            Gesture = gesture;
            MainMode = mainMode;
            SubMode = subMode;
            HwDeviceOnly = new HwDeviceOnly();
            SpeedSetting = speedSetting;
        }

        public FunctionSettingItem(string profileName, GestureSettings gesture,
            IReadOnlyDictionary<ButtonType, Function> mainMode, IReadOnlyDictionary<ButtonType, Function> subMode, HwDeviceOnly hwDeviceOnly, SpeedSetting speedSetting)
        {
            ProfileName = profileName;
            FunctionSettingId = Guid.NewGuid().ToString();
            Gesture = gesture;
            MainMode = mainMode;
            SubMode = subMode;
            HwDeviceOnly = hwDeviceOnly;
            SpeedSetting = speedSetting;
        }
        /// <summary>
        /// Maps every ButtonType value, including Undefined, to FunctionOffA, so a lookup by any
        /// button succeeds.
        /// </summary>
        private static Dictionary<ButtonType, Function> InitializeButton()
        {
            Dictionary<ButtonType, Function> button = new();
            foreach (ButtonType val in Enum.GetValues(typeof(ButtonType)))
            {
                Function function = new(SettingFunctionNumber.FunctionOffA, ButtonType.Undefined);
                button.Add(val, function);
            }
            return button;
        }

        private static SpeedSetting InitializeSpeedSetting()
        {
            return new()
            {
                HorizontalScrollSpeed = 5,
                VerticalScrollSpeed = 5,
                PointerSpeed = 5
            };
        }
    }
    public class GestureSettings
    {
        public bool ShowStroke { get; internal set; }

        public GestureItem[] GestureCollection { get; internal set; }

        public GestureSettings()
        {
            GestureCollection = Array.Empty<GestureItem>();
        }
    }

    public class GestureItem
    {
        public string[] Direction { get; internal set; }
        public Function Function { get; internal set; }
        public string Explain { get; internal set; }

        public GestureItem()
        {
            Direction = Array.Empty<string>();
            Function = new Function(SettingFunctionNumber.FunctionOffA,
                ButtonType.Undefined);
            Explain = string.Empty;
        }
    }

    public class Function
    {
        public SettingFunctionNumber Number { get; }
        public ButtonType ButtonType { get; init; }
        public string[] InputKey { get; init; }
        public double PointerHold { get; init; }
        public int PointerSwitch { get; init; }
        /// <summary>
        /// A new GUID is generated per instance, so two Functions with identical settings still
        /// carry different ids.
        /// </summary>
        public Guid Guid { get; } = Guid.NewGuid();

        public Function(SettingFunctionNumber functionNumber, ButtonType buttonType)
        {
            Number = functionNumber;
            ButtonType = buttonType;
            InputKey = Array.Empty<string>();
        }

        /// <summary>
        ///     Settingから設定が来る(int)-1場合があるので、そのときの回避
        /// </summary>
        public Function(int functionNumber, ButtonType buttonType)
        {
            // The raw number is validated before the cast. For example, -1, or any number not
            // defined in SettingFunctionNumber, throws InvalidEnumArgumentException instead of
            // producing an out-of-range enum.
            if (!Enum.IsDefined(typeof(SettingFunctionNumber), functionNumber))
            {
                throw new InvalidEnumArgumentException("Invalid number loaded.");
            }
            Number = (SettingFunctionNumber)functionNumber;
            ButtonType = buttonType;
            InputKey = Array.Empty<string>();
        }
    }

    /// <summary>
    /// A new instance starts at 0 on all three values, unlike the 5 that FunctionSettingItem
    /// assigns by default.
    /// </summary>
    public class SpeedSetting
    {
        public int HorizontalScrollSpeed { get; internal set; }
        public int VerticalScrollSpeed { get; internal set; }
        public int PointerSpeed { get; internal set; }
    }
}
