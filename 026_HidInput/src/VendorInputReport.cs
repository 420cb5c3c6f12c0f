/*
 * Plain logic of the vendor input: the RAWHID part of a WM_INPUT message (dwSizeHid, dwCount, then
 * dwCount reports of dwSizeHid bytes) read into one VendorInputEventArgs per report. A report is
 * little-endian: byte 0 the report id, bytes 1-2 the button state, then words to the end of the
 * report, the first five of them the packed APP_FUNCTION_ID (README, "Vendor input report").
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace HidInput
{
    internal static class VendorInputReport
    {
        private const int FunctionOffset = 1;
        private const int DataOffset = 3;

        /// <summary>
        /// ButtonPos, Function and the six RandomID bytes of APP_FUNCTION_ID fill nine bytes, so five
        /// words, as MappConfigDataAdapter.EncodeAppFunctionId writes them.
        /// </summary>
        internal const int AppFunctionIdWords = 5;

        /// <summary>
        /// Reports too short to hold an APP_FUNCTION_ID, and reports past the end of the buffer,
        /// are left out; an odd last byte is not a word and is left out too.
        /// </summary>
        internal static IReadOnlyList<VendorInputEventArgs> Parse(string instancePath, ReadOnlySpan<byte> rawHid)
        {
            var result = new List<VendorInputEventArgs>();
            if (rawHid.Length < 8)
            {
                return result;
            }

            var size = (int)BinaryPrimitives.ReadUInt32LittleEndian(rawHid);
            var count = (int)BinaryPrimitives.ReadUInt32LittleEndian(rawHid.Slice(4));
            if (size < DataOffset + AppFunctionIdWords * sizeof(ushort))
            {
                return result;
            }

            var reports = rawHid.Slice(8);
            for (int i = 0; i < count && (i + 1) * size <= reports.Length; i++)
            {
                var report = reports.Slice(i * size, size);
                var data = new ushort[(size - DataOffset) / sizeof(ushort)];
                for (int w = 0; w < data.Length; w++)
                {
                    data[w] = BinaryPrimitives.ReadUInt16LittleEndian(report.Slice(DataOffset + w * sizeof(ushort)));
                }

                result.Add(new VendorInputEventArgs(instancePath, BinaryPrimitives.ReadUInt16LittleEndian(report.Slice(FunctionOffset)), data));
            }

            return result;
        }
    }
}
