/*
 * Plain logic of the device-change messages. Parse reads a DEV_BROADCAST_DEVICEINTERFACE_W, as
 * lParam of WM_DEVICECHANGE points to it, into event args. InterfacePathTable gives an interface
 * path the spelling the configuration manager lists it under, since the broadcast may spell the
 * same path in another case and DeviceEnumeration compares paths exactly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace HidTransaction
{
    internal static class DeviceBroadcast
    {
        internal const int DBT_DEVTYP_DEVICEINTERFACE = 5;

        /// <summary>
        /// dbcc_size, dbcc_devicetype, dbcc_reserved and dbcc_classguid come before dbcc_name.
        /// </summary>
        private const int NameOffset = 4 + 4 + 4 + 16;

        /// <summary>
        /// Returns null for any other kind of broadcast. The name ends at its null or at the end of
        /// the buffer.
        /// </summary>
        internal static HidConnectionEventArgs? Parse(ReadOnlySpan<byte> broadcast)
        {
            if (broadcast.Length < NameOffset || MemoryMarshal.Read<int>(broadcast.Slice(4)) != DBT_DEVTYP_DEVICEINTERFACE)
            {
                return null;
            }

            var name = Encoding.Unicode.GetString(broadcast.Slice(NameOffset, (broadcast.Length - NameOffset) & ~1));
            var end = name.IndexOf('\0');
            return new HidConnectionEventArgs(end < 0 ? name : name.Substring(0, end), new Guid(broadcast.Slice(12, 16)));
        }
    }

    /// <summary>
    /// Interface paths by their text without regard to case, each kept in its listed spelling.
    /// </summary>
    internal sealed class InterfacePathTable
    {
        private readonly Dictionary<string, string> paths = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Takes the listed spelling of each path, replacing an earlier one.
        /// </summary>
        public void Add(IEnumerable<string> listedPaths)
        {
            foreach (var path in listedPaths)
            {
                paths[path] = path;
            }
        }

        /// <summary>
        /// The listed spelling of the path, or the path as given when it was never listed.
        /// </summary>
        public string Find(string path)
        {
            return paths.TryGetValue(path, out var listed) ? listed : path;
        }

        /// <summary>
        /// Forgets the path and returns its listed spelling, as Find does.
        /// </summary>
        public string Remove(string path)
        {
            return paths.Remove(path, out var listed) ? listed : path;
        }
    }
}
