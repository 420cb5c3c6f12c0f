/*
 * Carries the Bluetooth LE name, address and AEP id for one device; a failed lookup leaves Name
 * empty, Address zero and AepId null.
 */
using System.Runtime.CompilerServices;
using Microsoft.Win32.SafeHandles;
using static ConfigurationManager.NativeMethods;
using System.Numerics;
using System.Security.Cryptography;
namespace DeviceDetection
{
    internal class BluetoothElement
    {
        public string Name { get; internal set; } = "";
        public ulong Address { get; internal set; }
        public string AepId { get; internal set; }
    }
}
