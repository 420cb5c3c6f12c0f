/*
 * Formats 6-byte MAC addresses as uppercase two-digit hex pairs joined by a separator, optionally
 * in reversed byte order, and parses such text back into 6 bytes. Both public formatters check the
 * length first and then share one private formatter. Reversal works on a copy, so the caller's
 * array is left unchanged.
 */
using System;
using System.Globalization;
using System.Text;

namespace PlusSeriesHardwareService.Models.M_ER10.Pairing
{
    /// <summary>
    /// Provides helpers for working with 6-byte MAC addresses in BLE pairing scenarios.
    /// </summary>
    public static class MacAddressHelper
    {
        /// <summary>
        /// Format with ':' separators.
        /// </summary>
        public static string FormatColonSeparated(byte[]? macAddress, bool reverse = false)
        {
            // Null or any length but 6 yields an empty string, which the pairing code shows as
            // "Invalid MAC".
            if (macAddress == null || macAddress.Length != 6)
            {
                return string.Empty;
            }

            // With reverse set, the bytes 11 22 33 44 55 66 format as "66:55:44:33:22:11".
            return FormatMacAddress(reverse ? ReverseBytes(macAddress) : macAddress, ":");
        }

        /// <summary>
        /// Generic format helper.
        /// </summary>
        public static string FormatMacAddress(byte[]? macAddress, bool reverse = false, string separator = ":")
        {
            if (macAddress == null || macAddress.Length != 6)
            {
                return string.Empty;
            }

            // Two arguments match the private (byte[], string) overload exactly, so this call does
            // not recurse.
            return FormatMacAddress(reverse ? ReverseBytes(macAddress) : macAddress, separator);
        }

        private static byte[] ReverseBytes(byte[] macAddress)
        {
            var reversed = new byte[macAddress.Length];
            Array.Copy(macAddress, reversed, macAddress.Length);
            Array.Reverse(reversed);
            return reversed;
        }

        private static string FormatMacAddress(byte[] bytes, string separator)
        {
            var builder = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                if (i > 0)
                {
                    builder.Append(separator);
                }

                builder.Append(bytes[i].ToString("X2"));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Parses a MAC string (colon/dash/space separated or compact hex) into a byte array.
        /// </summary>
        public static bool TryParse(string? macAddress, out byte[] bytes, bool reverse = false)
        {
            bytes = Array.Empty<byte>();

            if (string.IsNullOrWhiteSpace(macAddress))
            {
                return false;
            }

            // Colons, dashes and spaces are removed first, so "AA-BB-CC-DD-EE-FF" and
            // "AABBCCDDEEFF" both leave 12 hex characters.
            var sanitized = macAddress.Replace(":", string.Empty, StringComparison.Ordinal)
                .Replace("-", string.Empty, StringComparison.Ordinal)
                .Replace(" ", string.Empty, StringComparison.Ordinal);

            if (sanitized.Length != 12)
            {
                return false;
            }

            var parsed = new byte[6];
            for (int i = 0; i < parsed.Length; i++)
            {
                // Any non-hex pair fails the whole parse and leaves bytes empty.
                if (!byte.TryParse(sanitized.AsSpan(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsed[i]))
                {
                    return false;
                }
            }

            // Reversing turns display order into the least-significant-first order that the
            // pairing calls take.
            if (reverse)
            {
                Array.Reverse(parsed);
            }

            bytes = parsed;
            return true;
        }
    }
}
