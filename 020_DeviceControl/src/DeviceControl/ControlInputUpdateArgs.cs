/*
 * Carries one input event: the constructor casts the raw driver numbers to enums once, and every
 * property is read-only from outside.
 */
using static MappDriver.FullFunctionDefinition;
using ReferenceSource;

namespace DeviceControl
{
    public class ControlInputUpdateArgs
    {
        /// <summary>
        /// The casts do no range check, so a number with no matching member becomes an unnamed enum
        /// value; randomId is kept by reference, not copied.
        /// </summary>
        public ControlInputUpdateArgs(ushort buttonState, ushort settingFunction, byte buttonPos, byte[] randomId)
        {
            AppButtonState = (MappFunc)buttonState;
            PressedFunction = (SettingFunctionNumber)settingFunction;
            ButtonPos = (ButtonType)buttonPos;
            RandomId = randomId;
        }
        public MappFunc AppButtonState { get; private set; }    // MappFunc in MappDriver
        public SettingFunctionNumber PressedFunction { get; private set; }      // Exe.SettingFunction
        public ButtonType ButtonPos { get; private set; }
        public byte[] RandomId { get; private set; }
    }
}
