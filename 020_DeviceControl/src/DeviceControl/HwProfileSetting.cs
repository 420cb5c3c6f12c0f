/*
 * Holds one hardware profile: a name, CPI values, per-button macro assignments, per-button custom
 * command bytes and a temporary CPI value. The temporary value's OperationType is what
 * HwDefinitionConverter.ToCpiTempMacroBehavior turns into a macro behavior.
 */
using ValreDex.V1;
using ReferenceSource;
using System.Collections.Generic;

namespace DeviceControl
{
    public class HwProfileSetting
    {
        public string Name { get; init; }          // CPI Item name
        public ushort[] Cpi { get; init; }         // CPI Value
        // CPI Function Ratio is not supported
        public IReadOnlyDictionary<ButtonType, MacroFunction> BtnFuncDictionary { get; init; }

        public IReadOnlyDictionary<ButtonType, byte[]> CustomCommandDictionary { get; init; }

        /// <summary>
        /// Unlike the init-only properties above, these two are public mutable fields.
        /// </summary>
        public ushort CpiTempValue;    // Max or Min value.

        public OperationType CpiTempType;

        /// <summary>
        /// The array and dictionaries are stored as given, not copied, so the read-only views still
        /// reflect later changes the caller makes to them.
        /// </summary>
        public HwProfileSetting(string name, ushort[] cpi,
            Dictionary<ButtonType, MacroFunction> btnFuncDictionary, Dictionary<ButtonType,byte[]> btnCustomCommandDictionary,
            ushort cpiTempValue, OperationType cpiTempType)
        {
            Name = name;
            Cpi = cpi;
            BtnFuncDictionary = btnFuncDictionary;
            CustomCommandDictionary = btnCustomCommandDictionary;
            CpiTempValue = cpiTempValue;
            CpiTempType = cpiTempType;
        }
    }
}
