/*
 * Stands in for the native filter driver by implementing the same driver and macro-sending
 * interfaces, but it only writes each call and its arguments to the injected logger. No method
 * touches native code or keeps any state, and every operation reports success, so callers take
 * their normal paths without a driver installed. Calls may come in any order and any number of
 * times, and none of them depends on an earlier one.
 */
using Sytemex.ErrorCollector;
using MappDriver;


namespace DummyFilterInstaller
{
    public class DummySoftwareDriver : ISoftwareDriver, ISoftwareDriverSendMacro
    {
        /// <summary>
        /// Receives one information line per call and is the class's only field; the constructor
        /// stores it before calling Initialize, because Initialize already writes through it.
        /// </summary>
        readonly IErrorLogger logger;

        public DummySoftwareDriver(IErrorLogger logger )
        {
            this.logger = logger;
            
            // Initialize here always returns true, so this error branch never runs; the same check
            // appears in FunctionInstaller's constructor.
            if (!Initialize())
            {
                logger.LogError("[DummySoftwareDriver] Failed to initialize.", ".ctor");
            }
        }

        public bool Initialize()
        {
            logger.LogInformation("[DummySoftwareDriver] Initialized successfully.\n",nameof(Initialize));
            return true;
        }

        public bool ResetFilter(string path)
        {
            logger.LogInformation("[DummySoftwareDriver] " + path,nameof(ResetFilter));
            return true;
        }

        public bool ResetFilterBridge(string path)
        {
            logger.LogInformation("[DummySoftwareDriver] " + path,nameof(ResetFilterBridge));
            return true;
        }

		public bool SendMacro(NativeMethods.MAPP_FUNCTION_CONFIG[] macro)
		{
			// Interpolating an array calls its ToString, which yields the array's type name, so
			// the log shows the array type rather than each macro entry.
			logger.LogInformation($"[DummySoftwareDriver] {macro}",nameof(SendMacro));
			return true;
		}
		public bool SendMacro(NativeMethods.MAPP_FUNCTION_CONFIG macro)
		{
			logger.LogInformation($"[DummySoftwareDriver] {macro}",nameof(SendMacro));
			return true;
		}

		public bool SendMacroReset()
        {
            // No reset entry is built here, whereas FunctionInstaller.SendMacroReset prepares one
            // macro entry and sends it to the native side.
            logger.LogInformation("[DummySoftwareDriver]",nameof(SendMacroReset));
            return true;
        }

        public bool StartFilterFunction(string path, NativeMethods.MAPP_CONFIG config)
        {
            logger.LogInformation($"[DummySoftwareDriver] {path}, {config}",nameof(StartFilterFunction));
            return true;
        }

        public bool StopFilterFunction(string path)
        {
            logger.LogInformation("[DummySoftwareDriver] " + path,nameof(StopFilterFunction));
            return true;
        }

        public bool UpdateFilterHandle(string path)
        {
            logger.LogInformation("[DummySoftwareDriver] " + path,nameof(UpdateFilterHandle));
            return true;
        }

        public bool UpdateHardwareConfig(string path, NativeMethods.MAPP_MOUSE_HARDWARE_CONFIG config)
        {
            logger.LogInformation($"[DummySoftwareDriver] {path}, {config}",nameof(UpdateHardwareConfig));
            return true;
        }

        public bool UpdateHardwareConfig(string path, NativeMethods.MAPP_KEYBOARD_HARDWARE_CONFIG config)
        {
            logger.LogInformation($"[DummySoftwareDriver] {path}, {config}",nameof(UpdateHardwareConfig));
            return true;
        }

        public bool UpdateHardwareConfig(string path, NativeMethods.MAPP_CONSUMER_HARDWARE_CONFIG config)
        {
            logger.LogInformation($"[DummySoftwareDriver] {path}, {config}",nameof(UpdateHardwareConfig));
            return true;
        }

        public bool AddFilterFunctionBridge(string path, NativeMethods.MAPP_CONFIG_BRIDGE config)
        {
            logger.LogInformation($"[DummySoftwareDriver] {path}, {config}",nameof(AddFilterFunctionBridge));
            return true;
        }

        public bool RemoveFilterFunctionBridge(string path, NativeMethods.MAPP_CONFIG_BRIDGE config)
        {
            logger.LogInformation($"[DummySoftwareDriver] {path}, {config}",nameof(RemoveFilterFunctionBridge));
            return true;
        }

        public bool ClearFilterFunctionBridge(string path)
        {
            logger.LogInformation("[DummySoftwareDriver] " + path,nameof(ClearFilterFunctionBridge));
            return true;
        }

        public bool SetActiveFilterBridge(string path, NativeMethods.MAPP_CONFIG_BRIDGE_ACTIVE config)
        {
            logger.LogInformation($"[DummySoftwareDriver] {path}, {config}", nameof(SetActiveFilterBridge));
            return true;
        }

        public bool GetActiveFilterBridge(string path, ref NativeMethods.MAPP_CONFIG_BRIDGE_ACTIVE config)
        {
            // The ref argument is only read for the log and never written, so the caller gets back
            // exactly the value it passed, together with a success result.
            logger.LogInformation($"[DummySoftwareDriver] {path}, {config}", nameof(GetActiveFilterBridge));
            return true;
        }

        public bool StartFilterFunctionBridge(string path)
        {
            logger.LogInformation($"[DummySoftwareDriver] {path}", nameof(StartFilterFunctionBridge));
            return true;
        }

        public bool StopFilterFunctionBridge(string path)
        {
            logger.LogInformation("[DummySoftwareDriver] " + path, nameof(StopFilterFunctionBridge));
            return true;
        }

        public bool SetDynamicEnumerationEnabled(bool enabled)
        {
            // Only the flag is logged and nothing is stored, so later calls behave the same
            // whatever value was passed.
            logger.LogInformation($"[DummySoftwareDriver] DynamicEnumerationEnabled={enabled}", nameof(SetDynamicEnumerationEnabled));
            return true;
        }
    }

}
