/*
 * Data classes for pairing: a scanned device with its address, parsed advertisement elements and
 * raw report, plus payloads for PIN and keyboard-digit progress events. LocalName looks for the
 * name in the parsed elements first and falls back to walking the raw bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PlusSeriesHardwareService.Models.M_ER10.Pairing
{
    /// <summary>
    /// Represents a detected device during pairing scan.
    /// </summary>
    public class DetectedDevice
    {
        public byte AddressType { get; set; }
        public byte[] MacAddress { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// Parsed advertisement elements.
        /// </summary>
        public List<AdvertisementElement> AdvertisementData { get; set; } = new();
        public byte[] RawData { get; set; } = Array.Empty<byte>();

        public string? LocalName
        {
            get
            {
                // A complete local name is preferred over a shortened one, and trailing NUL
                // characters are trimmed from the decoded UTF-8.
                AdvertisementElement? localNameElement =
                    AdvertisementData?.FirstOrDefault(e => e.AdType == BleAdType.CompleteLocalName)
                    ?? AdvertisementData?.FirstOrDefault(e => e.AdType == BleAdType.ShortenedLocalName);
                if (localNameElement?.Data != null && localNameElement.Data.Length > 0)
                {
                    string name = Encoding.UTF8.GetString(localNameElement.Data);
                    return name.TrimEnd('\0');
                }

                // Fallback: the first six bytes are skipped, and the rest is walked as
                // length-type-data elements whose length counts the type byte plus the data.
                if (RawData == null || RawData.Length <= 6)
                {
                    return null;
                }
                int index = 6;
                while (index < RawData.Length)
                {
                    byte elementLength = RawData[index];
                    // Stops on a zero length or on an element that would run past the end; for
                    // example, with 10 bytes, length 4 at index 6 stops, since 6+4 is not below
                    // 10.
                    if (elementLength == 0 || index + elementLength >= RawData.Length)
                        break;
                    byte elementType = RawData[index + 1];
                    if (elementType == (byte)BleAdType.CompleteLocalName || elementType == (byte)BleAdType.ShortenedLocalName)
                    {
                        // The data length is the element length minus its type byte.
                        int nameLength = Math.Max(0, elementLength - 1);
                        if (nameLength > 0)
                        {
                            string name = Encoding.UTF8.GetString(RawData, index + 2, nameLength);
                            return name.TrimEnd('\0');
                        }
                    }
                    // Moves past the length byte and the element; for example, from index 6 with
                    // length 3 it moves to index 10.
                    index += elementLength + 1;
                }
                return null;
            }
        }
    }

    /// <summary>
    /// Pin code event data.
    /// </summary>
    public class PinCodeEventData
    {
        public byte[] MacAddress { get; set; } = Array.Empty<byte>();
        public ushort PinCode { get; set; }
        /// <summary>
        /// A six-digit PIN can exceed the ushort range (999999 &gt; 65535), so it is carried as an
        /// int beside PinCode.
        /// </summary>
        public int PinCode6Digit { get; set; }
        public byte AddressType { get; set; }
        public PairingDeviceType DeviceType { get; set; }
    }

    /// <summary>
    /// Keyboard pairing digit progress data.
    /// For keyboard pairing, PIN is entered one digit at a time.
    /// </summary>
    public class KeyboardDigitProgressData
    {
        /// <summary>
        /// Current digit index.
        /// </summary>
        public int CurrentDigit { get; set; }

        /// <summary>
        /// Next display digit to show on dongle.
        /// </summary>
        public int NextDisplayDigit { get; set; }

        /// <summary>
        /// Entered digits so far (for display purposes).
        /// </summary>
        public string EnteredDigits { get; set; } = "";

        /// <summary>
        /// Total digits to complete.
        /// </summary>
        public int TotalDigits { get; set; } = 6;
    }
}
