using ReferenceSource;

namespace DeviceControl;

/// <summary>
/// Contract for a device driven by the tool, with a lifecycle plus untyped Read, Control and Write
/// by property. Devices the software sets also implement ISwControlledDevice.
/// </summary>
public interface IReadOnlyControlledDevice
{
    ushort VendorId { get; }
    ushort ProductId { get; }
    ushort Revision { get; }
    ushort RevisionUi { get; }
    string UsbCompositeOrBtHidInstancePath { get; }
    string DeviceInstancePath { get; }
    DeviceType DeviceType { get; }

    event EventHandler DeviceStateUpdate;

    State CurrentState { get; }

    /// <summary>
    /// Each lifecycle call reports success as bool, and CurrentState reflects the result.
    /// </summary>
    bool Initialize();
    bool Destroy();

    /// <summary>
    /// The value argument defaults to null for properties that need no input.
    /// </summary>
    object? Read( ReadProperty property, object? value = null );
    bool Control( ControlProperty property, object? value = null );
    bool Write( WriteProperty property, object? value = null );
}
