/*
 * Why a pairing of a device with a receiver failed; sent to the settings app as text.
 */
namespace ReferenceSource;

public enum PairingFailureReason
{
    unknown,
    pin_generate,
    StartPairTimeOut,
}
