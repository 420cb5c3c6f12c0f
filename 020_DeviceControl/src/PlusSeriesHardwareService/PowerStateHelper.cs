/*
 * Unpacks a 16-bit packed power word from a device, plus a separate battery percentage, into one
 * PowerState value. Each field is read from a fixed bit range by shifting and masking. The three
 * fault bits are merged into a single flags value. HardwareService calls this when it reads the
 * power status during a device information query.
 */
using PlusSeriesHardwareService.Models.Generic;

namespace PlusSeriesHardwareService;

/// <summary>
/// Helper class for converting connection state to PowerState.
/// </summary>
public static class PowerStateHelper
{
    /// <summary>
    /// Converts a connection state value to a PowerState aggregate.
    /// </summary>
    /// <param name="connectionState">The connection state value.</param>
    /// <param name="batteryLevel">The battery level percentage.</param>
    /// <returns>A PowerState representing the decoded connection state.</returns>
    public static PowerState FromConnectionState(ushort connectionState, byte batteryLevel)
    {
        // Bit 0 is the battery-present flag. It is stored in the result as the byte 1 or 0 rather
        // than as a bool.
        var batteryPresent = (connectionState & 0x0001) != 0;
        // The fields sit in consecutive bit ranges: wired in bits 1-2, wireless in bits 3-4,
        // charge state in bits 5-6, charge level in bits 7-8 and charging method in bits 9-11.
        // Each is cast to its enum without a range check.
        var wired = (PowerSourceConnectionState)((connectionState >> 1) & 0x0003);
        var wireless = (PowerSourceConnectionState)((connectionState >> 3) & 0x0003);
        var batteryChargeState = (ChargeState)((connectionState >> 5) & 0x0003);
        var batteryChargeLevel = (ChargeLevel)((connectionState >> 7) & 0x0003);
        var chargingMethod = (ChargingMethod)((connectionState >> 9) & 0x0007);

        // Bits 12 to 14 are independent fault flags, and bit 15 is not read. For example, 0x1003
        // gives battery present, wired 1, every other field 0 and a fault reason of Battery.
        var ChargingFaultBattery = (connectionState & 0x1000) != 0;
        var ChargingFaultExternalPowerSource = (connectionState & 0x2000) != 0;
        var ChargingFaultOther = (connectionState & 0x4000) != 0;

        var chargingFaultReason = ChargingFaultReason.None;
        if (ChargingFaultBattery) chargingFaultReason |= ChargingFaultReason.Battery;
        if (ChargingFaultExternalPowerSource) chargingFaultReason |= ChargingFaultReason.ExternalPowerSource;
        if (ChargingFaultOther) chargingFaultReason |= ChargingFaultReason.Other;

        return new PowerState
        {
            batteryLevel = batteryLevel,
            batteryPresent = batteryPresent ? (byte)1 : (byte)0,
            wired = wired,
            wireless = wireless,
            batteryChargeState = batteryChargeState,
            batteryChargeLevel = batteryChargeLevel,
            chargingMethod = chargingMethod,
            chargingFaultReason = chargingFaultReason
        };
    }
}
