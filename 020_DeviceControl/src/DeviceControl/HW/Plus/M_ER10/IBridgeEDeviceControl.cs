/*
 * The control of a Bridge-E receiver: an ordinary hardware device control that also gives access
 * to the children paired with the receiver.
 */
namespace DeviceControl.HW.Plus.M_ER10;

internal interface IBridgeEDeviceControl : IHwDeviceControl
{
    IBridgeEChildDeviceAccess ChildDeviceAccess { get; }
}
