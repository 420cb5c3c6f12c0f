/*
 * Holds one parsed advertisement element: its length byte, its type and its payload, which is
 * empty by default.
 */
using System;

namespace PlusSeriesHardwareService.Models.M_ER10.Pairing
{
    /// <summary>
    /// BLE advertisement element.
    /// </summary>
    public class AdvertisementElement
    {
        public byte Length { get; set; }
        public BleAdType AdType { get; set; }
        public byte[] Data { get; set; } = Array.Empty<byte>();
    }
}
