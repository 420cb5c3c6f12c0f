/*
 * Describes where input fields sit inside reports for each input kind. Each report class carries a
 * report ID plus BitPosition values that hold a start bit and a bit size, and the keyboard and
 * consumer classes also map buttons to key names. Constructors create empty positions and maps, so
 * these members are not null by default, while Feature holds only its report ID.
 */
using DeviceSettingReader;
using ReferenceSource;

namespace DeviceControlPropertyCollector
{
    public class Mouse
    {
        public byte ReportID { get; internal set; }
        public BitPosition Button { get; internal set; }
        public BitPosition Wheel { get; internal set; }
        public BitPosition Tilt { get; internal set; }
        public BitPosition X { get; internal set; }
        public BitPosition Y { get; internal set; }

        public Mouse()
        {
            Button = new BitPosition();
            Wheel = new BitPosition();
            Tilt = new BitPosition();
            X = new BitPosition();
            Y = new BitPosition();
        }
    }

    public class BitPosition
    {
        public int StartBitPosition { get; internal set; }
        public int RequiredBitSize { get; internal set; }
    }

    public class Keyboard
    {
        public byte ReportID { get; internal set; }
        public BitPosition ModifierBitPos { get; internal set; }
        public BitPosition BitArrayBitPos { get; internal set; }
        /// <summary>
        /// Keyed by button; each InputKey lists modifier and key names, and both lists are empty by
        /// default.
        /// </summary>
        public IReadOnlyDictionary<ButtonType, InputKey> InputKey { get; internal set; }

        public Keyboard()
        {
            ModifierBitPos = new BitPosition();
            BitArrayBitPos = new BitPosition();
            InputKey = new Dictionary<ButtonType, InputKey>();
        }
    }

    public class InputKey
    {
        /// <summary>
        /// Unlike the other members here, these have public setters, so any caller can replace the
        /// arrays.
        /// </summary>
        public string[] Modifier { get; set; }
        public string[] Key { get; set; }

        public InputKey()
        {
            Modifier = Array.Empty<string>();
            Key = Array.Empty<string>();
        }
    }

    public class Consumer
    {
        public byte ReportID { get; internal set; }
        public BitPosition BitPosition { get; internal set; }
        public IReadOnlyDictionary<ButtonType, string[]> Button { get; internal set; }


        public Consumer()
        {
            BitPosition = new BitPosition();
            Button = new Dictionary<ButtonType, string[]>();
        }
    }

    public class Feature
    {
        public byte ReportID { get; set; }
    }
}
