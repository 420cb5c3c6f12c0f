/*
 * Holds one profile's settings: its name, its pointer-speed (CPI) steps, a temporary CPI value and
 * how that value is triggered, and per-button macro functions and custom command bytes.
 */
using ReferenceSource;
using DeviceControl.V1;
using DeviceControl.SW;

namespace DeviceControl.HW
{
    public class HwProfileSetting
    {
        public string Name { get; init; }
        public ushort[] Cpi { get; init; }
        /// <summary>
        /// CpiTempValue and CpiTempType are plain fields that may change after construction, while
        /// the other members are init-only.
        /// </summary>
        public ushort CpiTempValue;
        public OperationType CpiTempType;
        public IReadOnlyDictionary<ButtonType, MacroFunction> BtnFuncDictionary { get; init; }
        public IReadOnlyDictionary<ButtonType, byte[]> CustomCommandDictionary { get; init; }

        public HwProfileSetting(string name, ushort[] cpi, Dictionary<ButtonType, MacroFunction> btnFuncDictionary, Dictionary<ButtonType, byte[]> btnCustomCommandDictionary, ushort cpiTempValue, OperationType cpiTempType)
        {
            Name = name;
            Cpi = cpi;
            // The caller's dictionaries and CPI array are stored without copying, so later changes
            // made through the caller's references show up here despite the read-only interface.
            BtnFuncDictionary = btnFuncDictionary;
            CustomCommandDictionary = btnCustomCommandDictionary;
            CpiTempValue = cpiTempValue;
            CpiTempType = cpiTempType;
        }
    }
}
