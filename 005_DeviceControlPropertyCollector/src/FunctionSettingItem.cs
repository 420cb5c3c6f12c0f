/*
 * Holds one profile's settings: button assignments for main and sub mode, gestures, speeds and
 * device-only options. Each constructor ends by computing FunctionSettingId as the SHA-256 of the
 * object's JSON; JsonIgnore keeps the ID itself out of that JSON, so two items with equal content
 * get equal IDs. The ID is taken once, at that point, so content changed later through internal or
 * init setters is not reflected in it.
 */
using ReferenceSource;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UserSettingReader;
using Newtonsoft.Json;

namespace DeviceControlPropertyCollector
{
    public class FunctionSettingItem
    {
        public string ProfileName { get; internal set; }
        /// <summary>
        /// Content-based unique ID of this function setting.
        /// </summary>
        [JsonIgnore] // Exclude the FunctionSettingId from serialization
        internal string FunctionSettingId
        {
            get; set;
        }
        public GestureSettings Gesture { get; internal set; }

        public IReadOnlyDictionary<ButtonType, Function> MainMode { get; }
        public IReadOnlyDictionary<ButtonType, Function> SubMode { get; }
       
        public HwDeviceOnly HwDeviceOnly { get; }
        
        /// <summary>
        /// Any mode other than Sub, including undefined values, yields the main-mode map.
        /// </summary>
        public IReadOnlyDictionary<ButtonType, Function> GetButtonSetting(FunctionSettingMode mode)
        {
            return mode switch
            {
                FunctionSettingMode.Main => MainMode,
                FunctionSettingMode.Sub => SubMode,
                _ => MainMode
            };
        }

        public SpeedSetting SpeedSetting { get; internal init; }

        /// <summary>
        /// Create a default FunctionSettingItem.
        /// </summary>
        public FunctionSettingItem()
        {
            ProfileName = string.Empty;
            Gesture = new GestureSettings();
            MainMode = InitializeButton();
            SubMode = InitializeButton();
            HwDeviceOnly = new HwDeviceOnly();
            SpeedSetting = InitializeSpeedSetting();
            // Must stay last: the hash serializes this object, so every property it should cover
            // has to be set before this line.
            FunctionSettingId = GenerateContentBasedId();
        }

        /// <param name="profileName">Profile name</param>
        /// <param name="gesture">Gesture settings</param>
        /// <param name="mainMode">Button settings for main mode</param>
        /// <param name="subMode">Button settings for submode</param>
        public FunctionSettingItem(string profileName, GestureSettings gesture, IReadOnlyDictionary<ButtonType, Function> mainMode, IReadOnlyDictionary<ButtonType, Function> subMode, SpeedSetting speedSetting)
        {
            ProfileName = profileName;
            Gesture = gesture;
            MainMode = mainMode;
            SubMode = subMode;
            // This overload takes no device-only options and stores a fresh default HwDeviceOnly.
            HwDeviceOnly = new HwDeviceOnly();
            SpeedSetting = speedSetting;
            FunctionSettingId = GenerateContentBasedId();
        }

        /// <param name="profileName">Profile name</param>
        /// <param name="gesture">Gesture settings</param>
        /// <param name="mainMode">Button settings for main mode</param>
        /// <param name="subMode">Button settings for submode</param>
        /// <param name="hwDeviceOnly">HW device exclusive settings</param>
        public FunctionSettingItem(string profileName, GestureSettings gesture, IReadOnlyDictionary<ButtonType, Function> mainMode, IReadOnlyDictionary<ButtonType, Function> subMode, HwDeviceOnly hwDeviceOnly, SpeedSetting speedSetting)
        {
            ProfileName = profileName;
            Gesture = gesture;
            MainMode = mainMode;
            SubMode = subMode;
            HwDeviceOnly = hwDeviceOnly;
            SpeedSetting = speedSetting;
            FunctionSettingId = GenerateContentBasedId();
        }

        /// <summary>
        /// Builds a map with one entry per ButtonType value, each a new None function, so a
        /// lookup by any button finds an entry.
        /// </summary>
        private static Dictionary<ButtonType, Function> InitializeButton()
        {
            var collection = new Dictionary<ButtonType, Function>();
            foreach (ButtonType type in Enum.GetValues(typeof(ButtonType)))
            {
                Function func = new Function(SettingFunctionNumber.None, ButtonType.None);
                collection.Add(type, func);
            }
            return collection;
        }

        private static SpeedSetting InitializeSpeedSetting()
        {
            return new SpeedSetting
            {
                HorizontalScrollSpeed = 5,
                VerticalScrollSpeed = 5,
                PointerSpeed = 5
            };
        }

        /// <summary>
        /// Serializes this object in compact form. JsonIgnore skips FunctionSettingId and each
        /// Function's Guid, so a random Guid never makes equal content hash differently; the result
        /// is 64 uppercase hex characters.
        /// </summary>
        private string GenerateContentBasedId()
        {
            // Calculate hashes based on object content to generate unique IDs with identical content.
            var source = JsonConvert.SerializeObject(this, Formatting.None);
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(source)));
        }
    }
}
