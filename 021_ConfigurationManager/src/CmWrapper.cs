/*
 * Wraps the cfgmgr32 configuration-manager calls the device detection uses: locating a device node
 * and its parent or child, reading a node's or an interface's property as text, reading a node's
 * instance id and listing the present interfaces of an interface class. Failures give false, an
 * empty string or an empty list, never an exception.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
namespace ConfigurationManager
{
    internal static class CmWrapper
    {
        private const uint CR_SUCCESS = 0x00;
        private const uint CR_BUFFER_SMALL = 0x1A;
        private const uint CM_LOCATE_DEVNODE_NORMAL = 0;
        private const uint CM_GET_DEVICE_INTERFACE_LIST_PRESENT = 0;
        private const uint DEVPROP_TYPE_GUID = 0x0D;
        private const uint DEVPROP_TYPE_STRING = 0x12;

        public static (bool success, uint RetValue) LocateDevNode(string deviceInstanceId)
        {
            var result = CM_Locate_DevNode(out var devInst, deviceInstanceId, CM_LOCATE_DEVNODE_NORMAL);
            return (result == CR_SUCCESS, devInst);
        }

        public static (bool success, uint RetValue) GetParentDevNode(uint devInst)
        {
            var result = CM_Get_Parent(out var parent, devInst, 0);
            return (result == CR_SUCCESS, parent);
        }

        public static (bool success, uint RetValue) GetChildDevNode(uint devInst)
        {
            var result = CM_Get_Child(out var child, devInst, 0);
            return (result == CR_SUCCESS, child);
        }

        /// <summary>
        /// Returns the property as text (see ToText), or "" when the node lacks it.
        /// </summary>
        public static string GetDevNodeProperty(uint devInst, DEVPROPKEY key)
        {
            return ReadProperty((out uint type, byte[] buffer, ref uint size) =>
                CM_Get_DevNode_Property(devInst, ref key, out type, buffer, ref size, 0));
        }

        /// <summary>
        /// Returns the instance id of the device that exposes the interface path, or "".
        /// </summary>
        public static string GetDeviceInstancePath(string interfacePath)
        {
            var key = GuidTable.DEVPKEY_Device_InstanceId;
            return ReadProperty((out uint type, byte[] buffer, ref uint size) =>
                CM_Get_Device_Interface_Property(interfacePath, ref key, out type, buffer, ref size, 0));
        }

        public static string GetDeviceInstanceId(uint devInst)
        {
            if (CM_Get_Device_ID_Size(out var length, devInst, 0) != CR_SUCCESS)
            {
                return string.Empty;
            }

            // The size leaves out the terminating null.
            var buffer = new char[length + 1];
            if (CM_Get_Device_ID(devInst, buffer, (uint)buffer.Length, 0) != CR_SUCCESS)
            {
                return string.Empty;
            }

            return new string(buffer, 0, (int)length);
        }

        /// <summary>
        /// Lists the present interface paths of the class under one device instance id; "" lists
        /// them for every device.
        /// </summary>
        public static string[] GetDeviceInterfaceList(Guid interfaceClassGuid, string deviceInstanceId)
        {
            var deviceId = deviceInstanceId == string.Empty ? null : deviceInstanceId;
            uint result;
            char[] buffer;
            do
            {
                if (CM_Get_Device_Interface_List_Size(out var length, ref interfaceClassGuid, deviceId, CM_GET_DEVICE_INTERFACE_LIST_PRESENT) != CR_SUCCESS)
                {
                    return [];
                }

                buffer = new char[length];
                result = CM_Get_Device_Interface_List(ref interfaceClassGuid, deviceId, buffer, length, CM_GET_DEVICE_INTERFACE_LIST_PRESENT);
                // An interface that arrives between the two calls makes the buffer too small.
            } while (result == CR_BUFFER_SMALL);

            if (result != CR_SUCCESS)
            {
                return [];
            }

            // The list is null-separated and ends with an extra null; an empty list is one null.
            return new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Asks again every intervalMs until the list is not empty or timeoutMs has passed, for an
        /// interface that appears shortly after its device.
        /// </summary>
        public static string[] GetDeviceInterfaceListWithRetry(Guid interfaceClassGuid, int timeoutMs, int intervalMs, string deviceInstanceId)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                var list = GetDeviceInterfaceList(interfaceClassGuid, deviceInstanceId);
                if (list.Length > 0 || watch.ElapsedMilliseconds >= timeoutMs)
                {
                    return list;
                }

                Thread.Sleep(intervalMs);
            }
        }

        /// <summary>
        /// A string property without its terminating null; a GUID property braced and lowercase,
        /// the form of GuidTable.BluetoothClassGuid; "" for any other type.
        /// </summary>
        internal static string ToText(uint propertyType, byte[] buffer)
        {
            return propertyType switch
            {
                DEVPROP_TYPE_STRING => Encoding.Unicode.GetString(buffer).TrimEnd('\0'),
                DEVPROP_TYPE_GUID => new Guid(buffer).ToString("B"),
                _ => string.Empty,
            };
        }

        private delegate uint PropertyQuery(out uint propertyType, byte[] buffer, ref uint bufferSize);

        private static string ReadProperty(PropertyQuery query)
        {
            uint size = 0;
            // The first call, without a buffer, reports the size the property needs.
            if (query(out _, null, ref size) != CR_BUFFER_SMALL)
            {
                return string.Empty;
            }

            var buffer = new byte[size];
            if (query(out var type, buffer, ref size) != CR_SUCCESS)
            {
                return string.Empty;
            }

            return ToText(type, buffer);
        }

        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNodeW", CharSet = CharSet.Unicode)]
        private static extern uint CM_Locate_DevNode(out uint devInst, string deviceId, uint flags);

        [DllImport("cfgmgr32.dll")]
        private static extern uint CM_Get_Parent(out uint parent, uint devInst, uint flags);

        [DllImport("cfgmgr32.dll")]
        private static extern uint CM_Get_Child(out uint child, uint devInst, uint flags);

        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_DevNode_PropertyW")]
        private static extern uint CM_Get_DevNode_Property(uint devInst, ref DEVPROPKEY key, out uint propertyType, byte[] buffer, ref uint bufferSize, uint flags);

        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_Interface_PropertyW", CharSet = CharSet.Unicode)]
        private static extern uint CM_Get_Device_Interface_Property(string deviceInterface, ref DEVPROPKEY key, out uint propertyType, byte[] buffer, ref uint bufferSize, uint flags);

        [DllImport("cfgmgr32.dll")]
        private static extern uint CM_Get_Device_ID_Size(out uint length, uint devInst, uint flags);

        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_IDW", CharSet = CharSet.Unicode)]
        private static extern uint CM_Get_Device_ID(uint devInst, [Out] char[] buffer, uint bufferLength, uint flags);

        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_Interface_List_SizeW", CharSet = CharSet.Unicode)]
        private static extern uint CM_Get_Device_Interface_List_Size(out uint length, ref Guid interfaceClassGuid, string deviceId, uint flags);

        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_Interface_ListW", CharSet = CharSet.Unicode)]
        private static extern uint CM_Get_Device_Interface_List(ref Guid interfaceClassGuid, string deviceId, [Out] char[] buffer, uint bufferLength, uint flags);
    }
}
