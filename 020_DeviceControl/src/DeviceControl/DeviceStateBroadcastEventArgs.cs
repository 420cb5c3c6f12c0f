/*
 * Event data that pairs a ControlProperty with an optional payload; Data may be null, and its type
 * depends on the property.
 */
using System;

namespace DeviceControl
{
    internal class DeviceStateBroadcastEventArgs : EventArgs
    {
        public ControlProperty ControlProperty { get; }
        public object? Data { get; }
        public DeviceStateBroadcastEventArgs(ControlProperty controlProperty, object? data)
        {
            ControlProperty = controlProperty;
            Data = data;
        }
    }
}
