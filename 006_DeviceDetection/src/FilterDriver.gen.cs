/*
 * Finds the interface path exposed under a HID device's first child node for one fixed device
 * interface class. DeviceEnumeration uses that path to read the VID and PID again. Any failed
 * lookup yields an empty string, and the caller then keeps the original HID data.
 */
using System;
using System.Runtime.InteropServices;
using static ConfigurationManager.NativeMethods;
using CmWrapper = ConfigurationManager.CmWrapper;
namespace DeviceDetection
{
    // HACK: フィルタドライバ対応の治療薬です。フィルタドライバの存在をチェックするクソ仕様です。
    public class FilterDriver
    {
        // [1] Filter Driver の存在チェッククソ仕様
        private static readonly Guid mappDeviceInterface = new Guid("D379B79F-4DD7-4C4A-B909-FC885D487438");

        /// <summary>
        /// HIDのフィルタドライバのInstancePathを取得する
        /// </summary>
        /// <param name="instanceId"></param>
        /// <returns>成功時：フィルタドライバのインスタンスID 失敗時：空文字</returns>
        public static string GetFilterDriverInstancePath(string instanceId)
        {
            // An empty interface list maps to an empty string; when there are several, only the
            // first is used.
            static string GetFirst(string[] list)
            {
                if (list.Length == 0)
                {
                    return string.Empty;
                }

                return list[0];
            }

            string result = string.Empty;

            var (locateSuccess, parentDev) = CmWrapper.LocateDevNode(instanceId);
            if (!locateSuccess)
            {
                return result;
            }

            // Only the first child is examined; parentDev is the node of instanceId itself.
            var (childSuccess, childDev) = CmWrapper.GetChildDevNode(parentDev);
            if (!childSuccess)
            {
                return result;
            }

            var childDevInst = CmWrapper.GetDeviceInstanceId(childDev);
            result = GetFirst(CmWrapper.GetDeviceInterfaceListWithRetry(mappDeviceInterface, 400, 10, childDevInst));
            
            return result;
        }
    }
}
