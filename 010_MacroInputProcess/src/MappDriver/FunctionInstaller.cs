/*
 * Drives the native filter agent behind the driver interfaces: each public operation becomes one
 * or more calls to the single native entry point operate_cmd, given a Function command code, a
 * device path and an optional payload. Private helpers copy managed payload structs into newly
 * allocated unmanaged buffers, pass the pointer and byte size, free the buffer after the call, and
 * store the native status in LastOperateResultCode, where zero means success. Native
 * initialization runs in the constructor, and Destroy runs on Dispose or, without that, in the
 * finalizer. Several operations first check the handle or running state and stop at the first
 * failed step.
 */
using System;
using System.Runtime.InteropServices;
using Sytemex.ErrorCollector;

namespace MappDriver
{
    public class FunctionInstaller : ISingleControlledSoftwareDriver, ISoftwareDriverSendMacro, IDriverInterfaceController, IBridgeSoftwareDriver, IDisposable
    {
        /// <summary>
        /// Passed unchanged to every native command and to Destroy, so all traffic from one
        /// instance uses the same transmission id.
        /// </summary>
        private const uint TransmissionId = 0;
        private readonly IErrorLogger logger;

        /// <summary>
        /// Holds the status of the most recent command and is overwritten by each helper. In a
        /// multi-step operation it reflects the last step attempted. A value of 10 is stored
        /// without any native call when an array payload is null or empty.
        /// </summary>
        public int LastOperateResultCode { get; private set; }

        public FunctionInstaller(IErrorLogger errorLogger)
        {
            logger = errorLogger;

            // A failed initialization is only logged and the constructor does not throw, so the
            // instance still exists and each later native call reports its own failure.
            if (!Initialize())
            {
                logger.LogError("[FunctionInstaller] Failed to initialize SytemexAgent.", ".ctor");
            }
        }

        private bool Initialize()
        {
            try
            {
                if (!NativeMethods.SytemexAgentInitialize())
                {
                    logger.LogError("[FunctionInstaller] Initialize failed. Make sure the appropriate drivers installed on your PC.",nameof(Initialize));
                    
                    return false;
                }
            }
            catch (DllNotFoundException exception)
            {
                // A missing native library surfaces here, on the first call into it; it is logged
                // and treated like a failed initialization.
                logger.LogError($"{exception}",nameof(Initialize));
                return false;
            }

            logger.LogInformation("[FunctionInstaller] Initialized successfully.",nameof(Initialize));
            return true;
        }

        public bool UpdateHardwareConfig(string path, NativeMethods.MAPP_MOUSE_HARDWARE_CONFIG config)
        {
            try
            {
                // The hardware config is sent only when the native side returns a zero status for
                // the handle check on this path; otherwise nothing is changed.
                if (!ExecuteOperateCommand(path, NativeMethods.Function.IsSetFilterHandle))
                {
                    logger.LogError("[FunctionInstaller] failed.",nameof(UpdateHardwareConfig));
                    return false;
                }

                // The usage and usage-page numbers travel with the payload; the three overloads
                // differ only in this pair (2/1, 6/1, 1/12) and in the struct type.
                return ExecuteSetHardwareConfig(path, 2, 1, config);
            }
            catch (SEHException exception)
            {
                logger.LogError($"{exception}",nameof(UpdateHardwareConfig));
                return false;
            }
        }

        public bool UpdateHardwareConfig(string path, NativeMethods.MAPP_KEYBOARD_HARDWARE_CONFIG config)
        {
            try
            {
                if (!ExecuteOperateCommand(path, NativeMethods.Function.IsSetFilterHandle))
                {
                    logger.LogError("[FunctionInstaller] failed.",nameof(UpdateHardwareConfig));
                    return false;
                }

                return ExecuteSetHardwareConfig(path, 6, 1, config);
            }
            catch (SEHException exception)
            {
                logger.LogError($"{exception}",nameof(UpdateHardwareConfig));
                return false;
            }
        }

        public bool UpdateHardwareConfig(string path, NativeMethods.MAPP_CONSUMER_HARDWARE_CONFIG config)
        {
            try
            {
                if (!ExecuteOperateCommand(path, NativeMethods.Function.IsSetFilterHandle))
                {
                    logger.LogError("[FunctionInstaller] CheckFilterHandle failed.",nameof(UpdateHardwareConfig));
                    return false;
                }

                return ExecuteSetHardwareConfig(path, 1, 12, config);
            }
            catch (SEHException exception)
            {
                logger.LogError($"{exception}",nameof(UpdateHardwareConfig));
                return false;
            }
        }

        public bool StartFilterFunction(string path, NativeMethods.MAPP_CONFIG config)
        {
            try
            { 
                // Three native steps run in order: check the handle, store the config with
                // SetFilterFunction, then start. A failure in either of the first two returns
                // false without starting, and LastOperateResultCode keeps that step's status.
                if(!ExecuteOperateCommand(path, NativeMethods.Function.IsSetFilterHandle))
                {
                    logger.LogError("[FunctionInstaller] failed.",nameof(StartFilterFunction));
                    return false;
                }
                if(ExecuteOperateCommand(path, NativeMethods.Function.SetFilterFunction, config))
                {
                    return ExecuteOperateCommand(path, NativeMethods.Function.StartFilterFunction);
                }
            }
            catch(SEHException exception)
            {
                logger.LogError($"{exception}",nameof(StartFilterFunction));
                return false;
            }
            return false;
        }

        public bool StopFilterFunction(string path)
        {
            // Pending macros are reset before the filter is touched; if the reset fails, the
            // filter is left as it is and false is returned.
            if (!SendMacroReset())
            {
                logger.LogError("[FunctionInstaller] MacroReset failed.",nameof(StopFilterFunction));
                return false;
            }

            try
            {
                // When the native side reports the filter as not started, no stop command is sent
                // and the method returns true, so stopping a filter that is already stopped counts
                // as success.
                if (ExecuteOperateCommand(path, NativeMethods.Function.IsStartedFilter))
                {
                    return ExecuteOperateCommand(path, NativeMethods.Function.StopFilterFunction);
                }
            }
            catch (SEHException exception)
            {
                logger.LogError($" {exception}",nameof(StopFilterFunction));
                return false;
            }
            return true;
        }

        public bool UpdateFilterHandle(string path)
        {
            
            try
            {
                return  ExecuteOperateCommand(path, NativeMethods.Function.SetFilterHandle);
            }
            catch (SEHException exception)
            {
                logger.LogError($"{exception}",nameof(UpdateFilterHandle));
                return false;
            }
        }

        public bool ResetFilter(string path)
        {
            try
            {
                return ExecuteOperateCommand(path, NativeMethods.Function.ResetFilter);
            }
            catch (SEHException exception)
            {
                logger.LogError($"{exception}",nameof(ResetFilter));
                return false;
            }
        }

        public bool ResetFilterBridge(string path)
        {
            try
            {
                return ExecuteOperateCommand(path, NativeMethods.Function.ResetFilterBridge);
            }
            catch (SEHException exception)
            {
                logger.LogError($"{exception}",nameof(ResetFilterBridge));
                return false;
            }
        }


        public bool Destroy()
        {
            bool result = false;
            try
            {
                // Tears down the native agent for this transmission id. A missing library is
                // logged and reported as false, while other exceptions propagate.
                result = NativeMethods.SytemexAgentDestroy(TransmissionId);
            }
            catch (DllNotFoundException exception)
            {
                logger.LogError($"{exception}",nameof(Destroy));
            }
            return result;
        }

        public bool SendMacro(NativeMethods.MAPP_FUNCTION_CONFIG[] macro)
        {
            // The null path is turned into an empty string by the helper, so macros go out without
            // a device path. The array is laid out as one contiguous buffer.
            return ExecuteOperateCommand(null, NativeMethods.Function.SendMacro, macro);
        }

		public bool SendMacro(NativeMethods.MAPP_FUNCTION_CONFIG macro)
		{
			return ExecuteOperateCommand(null, NativeMethods.Function.SendMacro, macro);
		}

		public bool SendMacroReset()
        {
            // The reset is a single macro entry: Init fills its defaults, No is set to 8704, and
            // the entry goes out through the ordinary SendMacro command.
            NativeMethods.MAPP_FUNCTION_CONFIG config = new ();
            config.Init();
            config.No = 8704;
            return ExecuteOperateCommand(null, NativeMethods.Function.SendMacro, config);
        }

        public bool ResetInterface()
        {
            // Sends a default-initialized refresh struct as the payload; the empty path makes the
            // command apply to the whole interface rather than to one device.
            return ExecuteOperateCommand(string.Empty, NativeMethods.Function.ResetInterface, new NativeMethods.SytemexRefresh());
        }

        public bool IsDriverInterfaceLoaded()
        {
            try
            {
                // A zero status for CheckInterfaceLoaded is read as loaded, and any non-zero
                // status yields false.
                return ExecuteOperateCommand(string.Empty, NativeMethods.Function.CheckInterfaceLoaded);
            }
            catch (SEHException exception)
            {
                logger.LogError($"{exception}",nameof(IsDriverInterfaceLoaded));
                return false;
            }
        }

        public NativeMethods.MappFilterDeviceInfo GetFilterDeviceInfo(string path)
        {
            // The boolean result is not passed on: the caller receives whatever was written into
            // info, and the status stays readable in LastOperateResultCode.
            ExecuteOperateCommand(path, NativeMethods.Function.GetFilterDeviceInfo, out var info);
            return info;
        }

        public bool AddFilterFunctionBridge(string path, NativeMethods.MAPP_CONFIG_BRIDGE config)
        {
            try
            {
                 return ExecuteOperateCommand(path, NativeMethods.Function.AddFilterFunctionBridge, config);
            }
            catch (SEHException exception)
            {
                logger.LogError($"{exception}",nameof(AddFilterFunctionBridge));
                return false;
            }
        }

        public bool RemoveFilterFunctionBridge(string path, NativeMethods.MAPP_CONFIG_BRIDGE config)
        {
            try
            {
                 return ExecuteOperateCommand(path, NativeMethods.Function.RemoveFilterFunctionBridge, config);
            }
            catch (SEHException exception)
            {
                logger.LogError($"{exception}",nameof(RemoveFilterFunctionBridge));
                return false;
            }
        }

        public bool ClearFilterFunctionBridge(string path)
        {
            try
            {
                return ExecuteOperateCommand(path, NativeMethods.Function.ClearFilterFunctionBridge);
            }
            catch (SEHException exception)
            {
                logger.LogError($"{exception}",nameof(ClearFilterFunctionBridge));
                return false;
            }
        }

        public bool SetActiveFilterBridge(string path, NativeMethods.MAPP_CONFIG_BRIDGE_ACTIVE config)
        {
            try
            {
                return ExecuteOperateCommand(path, NativeMethods.Function.SetActiveFilterBridge, config);
            }
            catch (SEHException exception)
            {
                logger.LogError($"{exception}",nameof(SetActiveFilterBridge));
                return false;
            }
        }

        public bool GetActiveFilterBridge(string path, ref NativeMethods.MAPP_CONFIG_BRIDGE_ACTIVE config)
        {
            try
            {
                // On success, the struct as updated by the native side replaces the caller's
                // config; on failure, the caller's value stays exactly as passed.
                return ExecuteOperateCommandInOut(path, NativeMethods.Function.GetActiveFilterBridge, ref config);
            }
            catch (SEHException exception)
            {
                logger.LogError($"{exception}",nameof(GetActiveFilterBridge));
                return false;
            }
        }

        public bool StartFilterFunctionBridge(string path)
        {
            try
            {
                // Sends the same StartFilterFunction command as StartFilterFunction, but without
                // its handle check and config step.
                return ExecuteOperateCommand(path, NativeMethods.Function.StartFilterFunction);
            }
            catch (SEHException exception)
            {
                logger.LogError($"{exception}",nameof(StartFilterFunctionBridge));
                return false;
            }
        }

        public bool StopFilterFunctionBridge(string path)
        {
            try
            {
                return ExecuteOperateCommand(path, NativeMethods.Function.StopFilterFunction);
            }
            catch (SEHException exception)
            {
                logger.LogError($"{exception}",nameof(StopFilterFunctionBridge));
                return false;
            }
        }

        public bool SetDynamicEnumerationEnabled(bool enabled)
        {
            try
            {
                // The flag is wrapped in a struct so it can go through the generic payload helper,
                // which marshals it by value.
                var setting = new NativeMethods.SytemexDynamicEnumerationSetting { enabled = enabled };

                return ExecuteOperateCommand(string.Empty, NativeMethods.Function.SetDynamicEnumeration, setting);
            }
            catch (SEHException exception)
            {
                logger.LogError($"{exception}", nameof(SetDynamicEnumerationEnabled));
                return false;
            }
        }

        private bool ExecuteSetHardwareConfig<T>(string path, ushort usage, ushort usagePage, T hardwareConfig) where T : struct
        {
            // Holds the marshalled hardware config; only its address travels inside the outer
            // struct, so this buffer must outlive operate_cmd, and the finally frees it only after
            // the nested helper has returned.
            var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
            try
            {
                Marshal.StructureToPtr(hardwareConfig, ptr, false);
                var config = new NativeMethods.SytemexHardwareConfig
                {
                    usage = usage,
                    usage_page = usagePage,
                    hardware_config = ptr
                };

                return ExecuteOperateCommand(path, NativeMethods.Function.SetFilterHardwareConfig, config);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        private bool ExecuteOperateCommand(string path, NativeMethods.Function command)
        {
            // No payload: a zero pointer and a length of zero are passed, and a null path is sent
            // as an empty string.
            LastOperateResultCode = NativeMethods.operate_cmd(path ?? string.Empty, TransmissionId, (uint)command, IntPtr.Zero, 0);
            return LastOperateResultCode == 0;
        }

        private bool ExecuteOperateCommand<T>(string path, NativeMethods.Function command, T payload) where T : struct
        {
            // Marshal.SizeOf gives the unmanaged size of T, which serves both as the allocation
            // size and as the length reported to the native side.
            var size = Marshal.SizeOf<T>();
            var ptr = Marshal.AllocHGlobal(size);
            try
            {
                // fDeleteOld is false because the buffer is freshly allocated and holds no earlier
                // structure to release.
                Marshal.StructureToPtr(payload, ptr, false);
                LastOperateResultCode = NativeMethods.operate_cmd(path ?? string.Empty, TransmissionId, (uint)command, ptr, (uint)size);
                return LastOperateResultCode == 0;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        private bool ExecuteOperateCommand<T>(string path, NativeMethods.Function command, T[] payload) where T : struct
        {
            if (payload == null || payload.Length == 0)
            {
                // A null or empty array is turned away before any allocation or native call, and
                // 10 is stored as the status.
                LastOperateResultCode = 10;
                return false;
            }

            var size = Marshal.SizeOf<T>();
            // Elements are packed back to back: with a 16-byte element and three macros, 48 bytes
            // are allocated and element i is written at offset i * 16.
            var totalSize = size * payload.Length;
            var ptr = Marshal.AllocHGlobal(totalSize);
            try
            {
                for (int i = 0; i < payload.Length; i++)
                {
                    IntPtr itemPtr = IntPtr.Add(ptr, i * size);
                    Marshal.StructureToPtr(payload[i], itemPtr, false);
                }

                LastOperateResultCode = NativeMethods.operate_cmd(path ?? string.Empty, TransmissionId, (uint)command, ptr, (uint)totalSize);
                return LastOperateResultCode == 0;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        private bool ExecuteOperateCommandInOut<T>(string path, NativeMethods.Function command, ref T payload) where T : struct
        {
            var size = Marshal.SizeOf<T>();
            var ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(payload, ptr, false);
                LastOperateResultCode = NativeMethods.operate_cmd(path ?? string.Empty, TransmissionId, (uint)command, ptr, (uint)size);
                if (LastOperateResultCode == 0)
                {
                    // The buffer is read back only on a zero status, so a failed call never
                    // overwrites the caller's struct.
                    payload = Marshal.PtrToStructure<T>(ptr);
                    return true;
                }
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        private bool ExecuteOperateCommand(string path, NativeMethods.Function command, out NativeMethods.MappFilterDeviceInfo info)
        {
            // The native call writes straight into the out parameter, so no buffer is allocated
            // here; size tells it how many bytes info holds.
            var size = (uint)Marshal.SizeOf(typeof(NativeMethods.MappFilterDeviceInfo));
            LastOperateResultCode = NativeMethods.operate_cmd(
                path ?? string.Empty,
                TransmissionId,
                (uint)command,
                out info,
                size);
            
            return LastOperateResultCode == 0;
        }

        public void Dispose()
        {
            // Destroy runs, and the finalizer is then suppressed, so a disposed instance is not
            // destroyed a second time by the garbage collector.
            if (!Destroy())
            {
                logger.LogError("[FunctionInstaller] Failed to destroy.",nameof(Dispose));
            }
            GC.SuppressFinalize(this);
        }

        ~FunctionInstaller()
        {
            // Reached only when Dispose was never called, so the native agent is still torn down
            // without explicit disposal.
            if (!Destroy())
            {
                logger.LogError("[FunctionInstaller] Failed to destroy in finalizer.",nameof(Finalize));
            }
        }
    }
}
