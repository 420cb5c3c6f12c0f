using DeviceControlPropertyCollector;
using System.IO;

namespace DeviceControl
{
    public class ControlledDeviceArgs
    {
        public string CurrentForegroundAppFileName { get; private set; }

        public FunctionSettingItem FunctionSetting { get; private set; }

        /// <summary>
        /// Id of the selected profile's content; the controllers compare it to tell a new
        /// assignment from a repeat of the current one.
        /// </summary>
        public string AssignmentContentId { get; private set; }

        public bool IsEnabled { get; private set; }

        /// <summary>
        /// Only the file name part of the path is kept for display, but the function setting is
        /// looked up with the full path.
        /// </summary>
        public ControlledDeviceArgs(FunctionSettingSelector selector, string foregroundAppPath)
        {
            CurrentForegroundAppFileName = Path.GetFileName(foregroundAppPath);
            (AssignmentContentId, FunctionSetting) = selector.GetForegroundAppFunctionSetting(foregroundAppPath);
            IsEnabled = selector.IsSettingEnable;
        }
        /// <summary>
        /// Used when there is no foreground application: the file name is empty and the default
        /// setting is selected.
        /// </summary>
        public ControlledDeviceArgs(FunctionSettingSelector selector)
        {
            CurrentForegroundAppFileName = string.Empty;
            (AssignmentContentId, FunctionSetting) = selector.GetForegroundAppFunctionSetting(string.Empty);
            IsEnabled = selector.IsSettingEnable;
        }

    }
}
