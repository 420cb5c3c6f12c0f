/*
 * The untyped view of a hardware setting value: its payload as an object, and a conversion of that
 * payload to the type a writer needs.
 */
namespace DeviceControl.HW.Plus;

internal interface IEahpHwSettingVal
{
    object payload { get; }

    bool TryGetPayload<TValue>(out TValue value);
}
