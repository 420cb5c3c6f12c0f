/*
 * Event data for DeviceStateUpdate; for FwUpdateState, GenericHwDeviceControl sets Data to a
 * (DeviceInfo, percentage) tuple, and the declared type allows null.
 */
using System;

namespace DeviceControl
{
    public class DeviceStateChangedEventArgs : EventArgs
    {
        public DeviceStateNotificationType NotificationType { get; }
        public object? Data { get; }

        public DeviceStateChangedEventArgs(DeviceStateNotificationType notificationType, object? data)
        {
            NotificationType = notificationType;
            Data = data;
        }
    }
}
