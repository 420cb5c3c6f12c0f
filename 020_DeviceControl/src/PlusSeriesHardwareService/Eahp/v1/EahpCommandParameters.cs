/*
 * The request side and the result of one EAHP command. EahpCommandParameters holds every field a
 * request frame can carry; a field left at its default is sent as 0, and the request-type enums
 * start at 1 so that 0 means "not given". EahpCommandResult is what Execute returns: success, an
 * error code with its text, and the reply payload.
 */
#nullable enable

namespace PlusSeriesHardwareService.Eahp.v1
{
    public enum EahpAccessMode : byte
    {
        Read = 0,
        Write = 1,
    }

    public enum EahpBufferRequestType : byte
    {
        Size = 1,
        ArrayBuffer = 2,
        StepStackBuffer = 3,
    }

    public enum EahpProfileRequestType : byte
    {
        Profile = 1,
        ProfileId = 2,
        AllProfiles = 3,
    }

    /// <summary>
    /// How the device is reached: directly over HID or HOGP (64-byte packets), or as a child
    /// through a Bridge-E dongle (53-byte packets).
    /// </summary>
    public enum EahpConnectionMode
    {
        HidOrHogp = 0,
        BridgeE = 1,
    }

    public enum EahpResetType : byte
    {
        UserData = 0,
    }

    public class EahpCommandParameters
    {
        public EahpAccessMode AccessMode { get; set; }
        public byte TgtPort { get; set; }
        public uint SessionId { get; set; }
        public EahpBufferRequestType BufferRequestType { get; set; }
        public EahpProfileRequestType ProfileRequestType { get; set; }
        public byte ProfilePosition { get; set; }
        public byte ConnectionNo { get; set; }
        public ushort FunctionId { get; set; }
        public ushort SizeValue { get; set; }
        public byte Definition { get; set; }
        public byte AddressType { get; set; }
        public byte[]? MacAddress { get; set; }
        public byte[]? InputPayload { get; set; }
    }

    public class EahpCommandResult
    {
        public bool IsSuccess { get; init; }
        public int ErrorCode { get; init; }
        public string ErrorMessage { get; init; } = string.Empty;
        public byte[]? OutputPayload { get; init; }

        public static EahpCommandResult Success(byte[]? outputPayload = null) => new() { IsSuccess = true, OutputPayload = outputPayload };

        public static EahpCommandResult Error(int errorCode, string errorMessage) => new() { ErrorCode = errorCode, ErrorMessage = errorMessage };
    }
}
