/*
 * States of a firmware update; processing is the zero default.
 */
namespace ReferenceSource;

public enum FwUpdateStatus
{
    processing,
    success,
    failure,
}
