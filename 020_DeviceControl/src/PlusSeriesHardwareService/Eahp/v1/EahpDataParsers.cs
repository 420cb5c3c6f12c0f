/*
 * Decodes the physical input list (command 0x0202) into PhysicalInputDefinition records and names
 * their fields for the log. Each record is: id, category, type, usage, definition type (one byte
 * each), a data length byte and that many data bytes (for a button group, one bit per button). A
 * record cut short at the end of the payload is dropped.
 */
#nullable enable
using System.Collections.Generic;

namespace PlusSeriesHardwareService.Eahp.v1
{
    public enum PhysicalInputType : byte
    {
        Button = 0,
        Switch = 1,
        RotaryEncoder = 2,
        OpticalSensor = 3,
    }

    public enum PhysicalInputUsage : byte
    {
        Generic = 0,
        Tilt = 1,
        Wheel = 2,
        Pointer = 3,
    }

    public static class EahpDataParsers
    {
        public class PhysicalInputDefinition
        {
            public byte Id { get; set; }
            public byte Category { get; set; }
            public PhysicalInputType Type { get; set; }
            public PhysicalInputUsage Usage { get; set; }
            public byte DefinitionType { get; set; }
            public byte[] Data { get; set; } = [];
        }

        private const int RecordHeaderSize = 6;

        public static List<PhysicalInputDefinition> ParsePhysicalInputData(byte[] data)
        {
            var definitions = new List<PhysicalInputDefinition>();
            int offset = 0;
            while (offset + RecordHeaderSize <= data.Length)
            {
                int dataLength = data[offset + 5];
                if (offset + RecordHeaderSize + dataLength > data.Length)
                {
                    break;
                }

                definitions.Add(new PhysicalInputDefinition
                {
                    Id = data[offset],
                    Category = data[offset + 1],
                    Type = (PhysicalInputType)data[offset + 2],
                    Usage = (PhysicalInputUsage)data[offset + 3],
                    DefinitionType = data[offset + 4],
                    Data = data[(offset + RecordHeaderSize)..(offset + RecordHeaderSize + dataLength)],
                });
                offset += RecordHeaderSize + dataLength;
            }
            return definitions;
        }

        public static string GetCategoryName(byte category) => $"Category 0x{category:X2}";

        public static string GetTypeName(PhysicalInputType type) => type.ToString();

        public static string GetUsageName(PhysicalInputUsage usage) => usage.ToString();
    }
}
