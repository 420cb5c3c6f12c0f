/*
 * Extends a paired peripheral's identity with per-device setting state, starting in Normal mode
 * and Initialized with no controlling device.
 */
using DeviceControlPropertyCollector;

namespace DeviceControl.HW.Plus.M_ER10 {
    internal class ER10ChildDeviceState : PlusSeriesDongleChildDeviceInfo {
        internal bool IsApplyHwCpiTemp { get; set; }
        internal ControlledDeviceArgs? CurrentControlDevice { get; set; }
        internal FunctionSettingMode CurrentSettingMode { get; set; }
        public State CurrentState { get; set; }

        /// <summary>
        /// Matches on vendor id, product id and UI revision only, so peripherals of the same model
        /// with different serials all match.
        /// </summary>
        internal bool IsMatch(IFilterDriverDeviceInfo filterDriverDeviceInfo) {
            return filterDriverDeviceInfo.VendorId == VendorId &&
                   filterDriverDeviceInfo.ProductId == ProductId &&
                   filterDriverDeviceInfo.RevisionUi == RevisionUi;
        }

        /// <summary>
        /// Copies the base identity and sets the starting state.
        /// </summary>
        internal ER10ChildDeviceState(PlusSeriesDongleChildDeviceInfo childDeviceInfo) : base(childDeviceInfo) {
            IsApplyHwCpiTemp = false;
            CurrentControlDevice = null;
            CurrentSettingMode = FunctionSettingMode.Main;
            CurrentState = State.Initialized;
        }
    }
}
