/*
 * Issues driver commands to a receiver dongle and its paired devices: scanning, pairing and
 * unpairing, PIN codes, MAC address, paired-device listing, connection status and read monitoring.
 * Each command goes through ExecuteFunction, which pins a managed byte array, or through raw
 * OperateCmd calls when the command needs a pointer, a structure or an offset. In both cases the
 * native side reads its input from that buffer and writes its output back into the same memory.
 * Every call converts the device instance path to a fresh unmanaged UTF-16 string and frees it
 * afterwards. Firmware work for child devices is passed on to a BridgeEUpdater that shares the
 * same logger.
 */
using System.Runtime.InteropServices;
using PlusSeriesHardwareService.Update;
using Sytemex.ErrorCollector;

namespace PlusSeriesHardwareService.Models.M_ER10
{
    public sealed class BridgeEApiBase : IBridgeEApiBase
    {
        private readonly INativeApi function;
        private readonly IErrorLogger logger;
        private readonly BridgeEUpdater bridgeEUpdater;

        /// <summary>
        /// The public constructor uses a new NativeApiFunction.Delegate; the internal one lets
        /// another INativeApi be supplied.
        /// </summary>
        public BridgeEApiBase(IErrorLogger logger)
            : this(logger, new NativeApiFunction.Delegate())
        {
        }

        internal BridgeEApiBase(IErrorLogger logger, INativeApi nativeApi)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            function = nativeApi ?? throw new ArgumentNullException(nameof(nativeApi));
            bridgeEUpdater = new BridgeEUpdater(this.logger);
        }

        /// <summary>
        /// A null or whitespace path is sent as a null pointer. Otherwise a UTF-16 copy lives only
        /// for the duration of this one call.
        /// </summary>
        private ElApiErrorCode OperateCmd(string deviceInstancePath, uint transmissionId, ushort functionId, IntPtr data, uint dataLength)
        {
            IntPtr devicePtr = string.IsNullOrWhiteSpace(deviceInstancePath)
                ? IntPtr.Zero
                : Marshal.StringToHGlobalUni(deviceInstancePath);

            try
            {
                return function.OperateCmd(devicePtr, transmissionId, functionId, data, dataLength);
            }
            finally
            {
                if (devicePtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(devicePtr);
                }
            }
        }

        /// <summary>
        /// Succeeds only when the native result is Success. A null or empty buffer is sent as a
        /// null pointer with length 0. A non-empty buffer is pinned so the native code can write
        /// results into it in place, which is how the query methods below read their outputs back.
        /// </summary>
        private bool ExecuteFunction(string deviceInstancePath, uint transmissionId, NativeApiFunction.Function functionId, byte[]? buffer)
        {
            if (buffer == null || buffer.Length == 0)
            {
                ElApiErrorCode emptyPayloadResult = OperateCmd(deviceInstancePath, transmissionId, (ushort)functionId, IntPtr.Zero, 0);
                return emptyPayloadResult == ElApiErrorCode.Success;
            }

            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                ElApiErrorCode result = OperateCmd(deviceInstancePath, transmissionId, (ushort)functionId, handle.AddrOfPinnedObject(), (uint)buffer.Length);
                return result == ElApiErrorCode.Success;
            }
            finally
            {
                handle.Free();
            }
        }

        public bool DongleStartScan(string deviceInstancePath, uint transmissionId)
        {
            return ExecuteFunction(deviceInstancePath, transmissionId, NativeApiFunction.Function.DongleStartScan, null);
        }

        public bool DongleStopScan(string deviceInstancePath, uint transmissionId)
        {
            return ExecuteFunction(deviceInstancePath, transmissionId, NativeApiFunction.Function.DongleStopScan, null);
        }

        public bool DonglePair(string deviceInstancePath, uint transmissionId, byte[] macAddress)
        {
            return ExecuteFunction(deviceInstancePath, transmissionId, NativeApiFunction.Function.DonglePair, macAddress);
        }

        public bool DongleUnpair(string deviceInstancePath, uint transmissionId, byte[]? data)
        {
            return ExecuteFunction(deviceInstancePath, transmissionId, NativeApiFunction.Function.DongleUnpair, data);
        }

        /// <summary>
        /// Requires exactly a 6-byte MAC; otherwise it returns false without calling native code.
        /// The 11-byte payload is laid out as address type at 0, MAC at 1 to 6 and the PIN at 7 to
        /// 10, filled in by the command.
        /// </summary>
        public bool DongleGetPinCode(string deviceInstancePath, uint transmissionId, byte addrType, byte[] macAddress, out uint pinCode)
        {
            pinCode = 0;

            if (macAddress == null || macAddress.Length != 6)
            {
                return false;
            }

            byte[] payload = new byte[11];
            payload[0] = addrType;
            Array.Copy(macAddress, 0, payload, 1, 6);

            if (!ExecuteFunction(deviceInstancePath, transmissionId, NativeApiFunction.Function.DongleGetPinCode, payload))
            {
                return false;
            }

            // If the input bytes still read back unchanged, the PIN is taken from offset 7.
            // Otherwise offset 7 is still preferred when non-zero, and only a zero there falls
            // back to a PIN read from offset 0. For example, if the first four bytes come back as
            // 0x40 0xE2 0x01 0x00 and offset 7 is zero, pinCode is 123456.
            bool payloadMatches = payload[0] == addrType && payload.AsSpan(1, 6).SequenceEqual(macAddress);
            uint echoedPin = BitConverter.ToUInt32(payload, 7);
            uint documentedPin = BitConverter.ToUInt32(payload, 0);

            pinCode = payloadMatches
                ? echoedPin
                : (echoedPin != 0 ? echoedPin : documentedPin);
            return true;
        }

        /// <summary>
        /// The callback pointer itself is passed as the data with command 12294. Nothing here keeps
        /// its target delegate alive; that stays with the caller.
        /// </summary>
        public bool SetReadMonitoringCallback(string deviceInstancePath, uint transmissionId, IntPtr callback, uint callbackSize)
        {
            ElApiErrorCode result = OperateCmd(deviceInstancePath, transmissionId, 12294, callback, callbackSize);
            return result == ElApiErrorCode.Success;
        }

        public bool StartReadMonitoring(string deviceInstancePath, uint transmissionId)
        {
            return ExecuteFunction(deviceInstancePath, transmissionId, NativeApiFunction.Function.StartReadMonitoring, null);
        }

        public bool StopReadMonitoring(string deviceInstancePath, uint transmissionId)
        {
            return ExecuteFunction(deviceInstancePath, transmissionId, NativeApiFunction.Function.StopReadMonitoring, null);
        }

        /// <summary>
        /// Only the first of the two returned bytes is read, and any non-zero value means
        /// monitoring is active.
        /// </summary>
        public bool GetReadMonitoringStatus(string deviceInstancePath, uint transmissionId, out bool isMonitoring)
        {
            isMonitoring = false;
            byte[] buffer = new byte[2];

            bool result = ExecuteFunction(deviceInstancePath, transmissionId, NativeApiFunction.Function.GetReadMonitoringStatus, buffer);
            if (!result)
            {
                return false;
            }

            isMonitoring = buffer[0] != 0;
            return true;
        }

        public bool DongleGetDongleMacAddress(string deviceInstancePath, uint transmissionId, out byte[] macAddress)
        {
            macAddress = new byte[6];

            bool result = ExecuteFunction(deviceInstancePath, transmissionId, NativeApiFunction.Function.DongleGetDongleMacAddress, macAddress);

            // On failure a fresh zeroed array replaces the one the native call may have partly
            // written, so callers never see partial MAC bytes.
            if (!result)
            {
                macAddress = new byte[6];
            }

            return result;
        }

        public bool DongleGetPairedDeviceCount(string deviceInstancePath, uint transmissionId, out byte count)
        {
            count = 0;
            byte[] buffer = new byte[1];

            bool result = ExecuteFunction(deviceInstancePath, transmissionId, NativeApiFunction.Function.DongleGetPairedDeviceCount, buffer);

            if (result)
            {
                count = buffer[0];
            }

            return result;
        }

        /// <summary>
        /// The buffer doubles as input and output: byte 0 carries the index, truncated to a byte so
        /// 256 becomes 0. Command 12302 then fills the buffer, and the structure is read starting
        /// at the second byte.
        /// </summary>
        public bool DongleGetPairedDeviceInfo(string deviceInstancePath, uint transmissionId, int deviceIndex, out NativeApiFunction.TelinkPairedDeviceInfo deviceInfo)
        {
            deviceInfo = default;
            byte[] buffer = new byte[Marshal.SizeOf<NativeApiFunction.TelinkPairedDeviceInfo>() + 1];
            buffer[0] = (byte)deviceIndex;

            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                ElApiErrorCode result = OperateCmd(deviceInstancePath, transmissionId, 12302,
                    handle.AddrOfPinnedObject(), (uint)buffer.Length);

                if (result == ElApiErrorCode.Success)
                {
                    IntPtr dataPtr = IntPtr.Add(handle.AddrOfPinnedObject(), 1);
                    deviceInfo = Marshal.PtrToStructure<NativeApiFunction.TelinkPairedDeviceInfo>(dataPtr);
                    return true;
                }

                return false;
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Opens its own link from the report id, fetches device information with command 8192, and
        /// always destroys the link afterwards. It does not need an existing transmission id.
        /// </summary>
        public bool GetDeviceInformation(string deviceInstancePath, byte reportId, out SytemexPlusDeviceInformation result)
        {
            IntPtr devicePtr = string.IsNullOrWhiteSpace(deviceInstancePath)
                ? IntPtr.Zero
                : Marshal.StringToHGlobalUni(deviceInstancePath);

            try
            {
                var bindInfo = function.InitializeLink(devicePtr, reportId, 1);

                // A non-positive transmission type or a zero id means no usable link. In that case
                // the method returns before DestroyLink is ever reached.
                if (bindInfo.transmissionType <= 0 || bindInfo.transmissionId == 0)
                {
                    result = default;
                    return false;
                }

                SytemexPlusDeviceInformation deviceInfo = new()
                {
                    name = new byte[30]
                };

                IntPtr deviceInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<SytemexPlusDeviceInformation>());
                try
                {
                    Marshal.StructureToPtr(deviceInfo, deviceInfoPtr, false);

                    // Goes through OperateCmd, which makes a second unmanaged copy of the path,
                    // while devicePtr was used only for InitializeLink.
                    ElApiErrorCode fetchResult = OperateCmd(deviceInstancePath, bindInfo.transmissionId,
                        8192,
                        deviceInfoPtr,
                        (uint)Marshal.SizeOf<SytemexPlusDeviceInformation>());

                    if (fetchResult != ElApiErrorCode.Success)
                    {
                        result = default;
                        return false;
                    }

                    result = Marshal.PtrToStructure<SytemexPlusDeviceInformation>(deviceInfoPtr);
                    return true;
                }
                finally
                {
                    Marshal.FreeHGlobal(deviceInfoPtr);
                    // Runs after the structure has been read or the fetch has failed, so the link
                    // is released on both paths; the outer finally then frees devicePtr.
                    function.DestroyLink(bindInfo.transmissionId);
                }
            }
            finally
            {
                if (devicePtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(devicePtr);
                }
            }
        }

        public Task<bool> GetChildDeviceOtaVersion(BridgeEUpdater.UpdateParameters parameters)
        {
            return bridgeEUpdater.GetDeviceVersion(parameters);
        }

        public Task<bool> UpdateChildDeviceFw(BridgeEUpdater.UpdateParameters parameters, Action<double> callback)
        {
            return bridgeEUpdater.ExecuteUpdate(parameters, callback);
        }

        /// <summary>
        /// The 8-byte buffer carries the status type at 0 and the MAC at 1 to 6. The native side
        /// writes the state into byte 7, which is cast straight to PowerSourceConnectionState
        /// without a range check. connectionState stays Unknown on a bad MAC or a failed call.
        /// </summary>
        public bool DongleGetDeviceStatus(string deviceInstancePath, uint transmissionId, byte statusType, byte[] macAddress, out PowerSourceConnectionState connectionState)
        {
            connectionState = PowerSourceConnectionState.Unknown;

            if (macAddress == null || macAddress.Length != 6)
            {
                return false;
            }

            byte[] buffer = new byte[8];
            buffer[0] = statusType;
            Array.Copy(macAddress, 0, buffer, 1, 6);

            bool result = ExecuteFunction(deviceInstancePath, transmissionId, NativeApiFunction.Function.DongleGetDeviceStatus, buffer);

            if (result)
            {
                byte statusByte = buffer[7];
                connectionState = (PowerSourceConnectionState)statusByte;
            }

            return result;
        }

    }
}
