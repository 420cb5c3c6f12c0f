/*
 * Reads a HID interface's vendor, product, revision, usage and usage page through a device handle.
 * It pairs them with the instance ID that CmWrapper resolves for the interface path. Failures
 * while opening or reading the handle end in an HidElement with default values instead of an
 * exception.
 */
using ConfigurationManager;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace DeviceDetection
{
    internal class HidElement
    {
        public string? InstancePath { get; internal set; }
        public ushort VendorId { get; internal set; }
        public ushort ProductId { get; internal set; }
        public ushort Revision { get; internal set; }
        //HID Usage Tables > Vendor Defined Usage
        public ushort Usage { get; internal set; }
        //HID Usage Tables > 0xFF00 - 0xFFFF
        public ushort UsagePage { get; internal set; }
        public string? InstanceId { get; internal set; }
    }

    public static class Hid
    {
        private static HidElement? GetHidInfo(string deviceInterface)
        {

            HidElement? result = default;

            SafeFileHandle? handle = default;
            try
            {
                // Access 0 opens the device only for querying attributes. Read and write sharing
                // leaves the device open to other handles.
                handle = NativeMethods.CreateFile(deviceInterface,
                    0,
                    NativeMethods.FileShare.FILE_SHARE_READ | NativeMethods.FileShare.FILE_SHARE_WRITE,
                    nint.Zero,
                    NativeMethods.Mode.OPEN_EXISTING,
                    0,
                    nint.Zero);
                if (handle.IsInvalid)
                {
                    handle.Dispose();
                    // Throwing here sends an invalid handle into the catch below, so the result
                    // falls back to an empty HidElement.
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }
                result = ParseHidDetailInfo(handle);
            }
            catch (Exception)
            {

            }
            finally
            {
                if (handle != default)
                {
                    if (!handle.IsInvalid)
                    {
                        handle.Close();
                    }

                    handle.Dispose();
                }

                // Ensures a non-null result on every path, including after a swallowed exception.
                result ??= new HidElement();
            }

            return result;
        }

        /// <summary>
        /// Fills VID, PID and revision when HidD_GetAttributes succeeds, and fills the usage fields
        /// only when HidP_GetCaps returns the status value compared below. Either part can fail on
        /// its own and leave its fields zero.
        /// </summary>
        private static HidElement ParseHidDetailInfo(SafeFileHandle handle)
        {
            var rv = new HidElement();
            if (NativeMethods.HidD_GetAttributes(handle, out NativeMethods.HIDD_ATTRIBUTES info))
            {
                rv.VendorId = info.VendorID;
                rv.ProductId = info.ProductID;
                rv.Revision = info.VersionNumber;
            }

            var deviceData = nint.Zero;
            if (NativeMethods.HidD_GetPreparsedData(handle, ref deviceData))
            {
                if (NativeMethods.HidP_GetCaps(deviceData, out NativeMethods.HIDP_CAPS capabilities) == 0x00110000)
                {
                    rv.Usage = capabilities.Usage;
                    rv.UsagePage = capabilities.UsagePage;
                }
                // The preparsed data is freed only when it was obtained, right after its single
                // use.
                NativeMethods.HidD_FreePreparsedData(ref deviceData);
            }
            return rv;
        }

        internal static HidElement GetHidElement(string interfaceName)
        {
            var rv = GetHidInfo(interfaceName);
            var instanceId = CmWrapper.GetDeviceInstancePath(interfaceName);

            rv.InstanceId = instanceId;
            // InstancePath is kept only when an instance ID was resolved, so an empty InstanceId
            // also empties InstancePath.
            rv.InstancePath = instanceId == string.Empty ? string.Empty : interfaceName;
            return rv;
        }
    }
}
