/*
 * Declares the Win32 registry functions and constants used to open a key under HKEY_USERS for
 * reading, wait until something in it changes, and close the handle again. Each function returns a
 * Win32 error code, which callers compare against ERROR_SUCCESS.
 */
using System;
using static RegistryWatcher.NativeMethods;

namespace RegistryWatcher
{
	internal static class NativeMethods
	{
		/// <summary>
		/// The function succeeded.
		/// </summary>
		internal const int ERROR_SUCCESS = 0x0;

		/// <summary>
		/// Combines the STANDARD_RIGHTS_READ, KEY_QUERY_VALUE, KEY_ENUMERATE_SUB_KEYS, and KEY_NOTIFY values.
		/// </summary>
		internal const int KEY_READ = 0x20019;

		/// <summary>
		/// Predefined key HKEY_USERS.
		/// </summary>
		internal static readonly UIntPtr HKEY_USERS = new(0x80000003u);

		/// <summary>
		/// REG_NOTIFY_CHANGE filters
		/// </summary>
		[Flags]
		internal enum REG_NOTIFY_CHANGE : uint
		{
			NAME = 0x1,
			ATTRIBUTES = 0x2,
			/// <summary>
			/// The watcher passes only this flag, so it wakes on value writes and not on key
			/// renames or security changes.
			/// </summary>
			LAST_SET = 0x4,
			SECURITY = 0x8,
		}

		/// <summary>
		/// CharSet.Unicode marshals subKey as UTF-16 and binds to the wide-character entry point of
		/// this function.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		internal static extern int RegOpenKeyEx(
			UIntPtr hKey,
			string subKey,
			int ulOptions,
			int samDesired,
			out IntPtr hkResult
		);

		/// <summary>
		/// With hEvent zero and asynchronous false, the call blocks the calling thread until a
		/// matching change occurs.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("advapi32.dll")]
		internal static extern int RegNotifyChangeKeyValue(
			IntPtr hKey,
			bool watchSubtree,
			REG_NOTIFY_CHANGE notifyFilter,
			IntPtr hEvent,
			bool asynchronous
		);

		/// <summary>
		/// Closes a handle obtained from RegOpenKeyEx; each opened handle should be closed exactly
		/// once.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("advapi32.dll")]
		internal static extern int RegCloseKey(
			IntPtr hKey
		);
	}
}
