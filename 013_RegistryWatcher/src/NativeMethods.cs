/*
 * Declares the advapi32 registry calls and constants that the watchers use to open a key, wait for
 * its changes through an event handle, and close it.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace RegistryWatcher
{
    internal static class NativeMethods
    {
        internal const int ERROR_SUCCESS = 0;
        /// <summary>
        /// Includes KEY_NOTIFY, which RegNotifyChangeKeyValue requires on the handle it is given.
        /// </summary>
        internal const int KEY_READ = 0x20019; // 0x00020000 | 0x00000010 | 0x00000008 | 0x00000001
        /// <summary>
        /// The predefined HKEY_CURRENT_USER handle value, passed as the parent key to RegOpenKeyEx.
        /// </summary>
        internal static readonly UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int RegOpenKeyEx(
            UIntPtr hKey,
            string subKey,
            int ulOptions,
            int samDesired,
            out IntPtr hkResult
        );

        [DllImport("advapi32.dll")]
        internal static extern int RegNotifyChangeKeyValue(
            IntPtr hKey,
            bool watchSubtree,
            REG_NOTIFY_CHANGE notifyFilter,
            SafeWaitHandle hEvent,
            bool asynchronous
        );

        [DllImport("advapi32.dll")]
        internal static extern int RegCloseKey(IntPtr hKey);


        /// <summary>
        /// Flags may be combined; the watchers pass only LAST_SET, which reports value changes
        /// rather than name or security changes.
        /// </summary>
        [Flags]
        internal enum REG_NOTIFY_CHANGE : uint
        {
            NAME = 0x00000001,
            ATTRIBUTES = 0x00000002,
            LAST_SET = 0x00000004,
            SECURITY = 0x00000008
        }
    }
}
