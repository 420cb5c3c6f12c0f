/*
 * Maps ElApiErrorCode values returned by the native layer to fixed English descriptions, with one
 * text per known code and a single fallback.
 */

namespace PlusSeriesHardwareService;

/// <summary>
/// Provides utility mapping functions to translate numerical codes from the native API into human-readable descriptions.
/// </summary>
public static class NativeConstants
{
    /// <summary>
    /// Codes without a case here, including numeric values not defined in ElApiErrorCode, return
    /// "Unknown Error", so the switch always yields a string.
    /// </summary>
    public static string GetErrorCodeDescription(ElApiErrorCode errorCode)
    {
        return errorCode switch
        {
            ElApiErrorCode.Success => "Success",
            ElApiErrorCode.InvalidStatus => "Invalid Status",
            ElApiErrorCode.BufferShortage => "Buffer Shortage",
            ElApiErrorCode.TransmissionIdNotAvailable => "Transmission ID Not Available",
            ElApiErrorCode.ProfileIdNotAvailable => "Profile ID Not Available",
            ElApiErrorCode.ThreadLockTimeout => "Thread Lock Timeout",
            ElApiErrorCode.InitializeFailed => "Initialize Failed",
            ElApiErrorCode.InvalidId => "Invalid ID",
            ElApiErrorCode.OtaDataUncomplete => "OTA Data Incomplete (Invalid file path or file access issue)",
            ElApiErrorCode.OtaSaveFailed => "OTA Save Failed",
            ElApiErrorCode.InvalidParameter => "Invalid Parameter",
            _ => "Unknown Error"
        };
    }
}
