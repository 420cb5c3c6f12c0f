/*
 * Opens a HID interface path, reads its attributes and top-level usage through the HidD and HidP
 * calls, then adds the device instance id from the configuration manager. Failures never reach the
 * caller as exceptions. An unreadable device yields zero numbers, and an unresolved instance
 * yields empty strings.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using static ConfigurationManager.NativeMethods;
using System.Numerics;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using Sytemex.ErrorCollector;
using CmWrapper = ConfigurationManager.CmWrapper;
namespace DeviceDetection
{
    public static class Hid
    {
        private static HidElement GetHidInfo(string deviceInterface, IErrorLogger log = null)
        {
            HidElement result = null;
            SafeFileHandle handle = null;

            try
            {
                // Open the device stream
                handle = CreateFile(
                    deviceInterface,
                    (uint)0,
                    FileShare.ReadWrite,
                    IntPtr.Zero,
                    Mode.OpenExisting,
                    0,
                    IntPtr.Zero);

                if (handle.IsInvalid)
                {
                    handle.Dispose();
                    // Throwing turns the Win32 error into an exception, so the catch below logs it
                    // and the default element is returned.
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }

                result = ParseHidDetailInfo(handle);
            }
            catch (Exception ex)
            {
                log?.LogError($"[Hid] Fail CreateFile: {ex.Message}", nameof(GetHidInfo));
            }
            finally
            {
                if ((handle != null) && (!handle.IsInvalid))
                {
                    handle.Close();
                }

                handle?.Dispose();

                // 失敗したときはデフォルトを返す
                if (result == null)
                {
                    result = new HidElement();
                }
            }

            return result;
        }

        private static HidElement ParseHidDetailInfo(SafeFileHandle handle)
        {
            var element = new HidElement();

            // Retrieves a HIDD_ATTRIBUTES structure containing the Vendor ID,
            // Product ID, and Product Version Number for a device.
            var hiddAttr = new HIDD_ATTRIBUTES();
            // Attributes and capabilities are read independently; a failed query leaves only its
            // own fields zero while the other still fills in.
            if (HidD_GetAttributes(handle, ref hiddAttr))
            {
                element.VendorId = hiddAttr.VendorID;
                element.ProductId = hiddAttr.ProductID;
                element.Revision = hiddAttr.VersionNumber;
            }

            var preparsedData = IntPtr.Zero;
            var hidpCaps = new HIDP_CAPS();

            if (HidD_GetPreparsedData(handle, ref preparsedData))
            {

                if ((HIDP_STATUS_SUCCESS == HidP_GetCaps(preparsedData, ref hidpCaps)))
                {
                    element.Usage = hidpCaps.Usage;
                    element.UsagePage = hidpCaps.UsagePage;
                }
               
                // Preparsed data is freed whenever it was obtained, whatever GetCaps returned.
                HidD_FreePreparsedData(ref preparsedData);
            }

            return element;
        }

        /// <summary>
        /// DeviceEnumeration calls this without a logger, so open failures from there are not
        /// logged.
        /// </summary>
        internal static HidElement GetHidElement(string interfaceName, IErrorLogger log = null)
        {
            // ！nestedになるので注意！

            var result = GetHidInfo(interfaceName, log);

            // properties of Hid_element
            var instance_path = ConfigurationManager.CmWrapper.GetDeviceInstancePath(interfaceName);
            // The value from GetDeviceInstancePath is stored as InstanceId. When it is empty,
            // InstancePath is blanked too, so the element reads as unresolved; otherwise
            // InstancePath keeps the interface path given.
            result.InstanceId = instance_path;
            result.InstancePath = (instance_path == String.Empty) ? String.Empty : interfaceName;

            return result;
        }
    }
}
