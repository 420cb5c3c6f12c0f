/*
 * The EAHP transport EahpApi derives from. Execute sends one command as one request frame through
 * INativeApi.OperateCmd (function NativeApiFunction.Function.Eahp) on the bound transmission id,
 * under the write side of the shared I/O lock, and returns the reply the device wrote back into the
 * same buffer. The device argument is the HID path as UTF-16 text, or the BLE address bytes.
 *
 * Request frame, little-endian:
 *   0 ushort command       2 byte access mode      3 byte target port       4 uint session id
 *   8 byte buffer request  9 byte profile request 10 byte profile position 11 byte connection no
 *  12 ushort function id  14 ushort size value    16 byte definition       17 byte address type
 *  18 byte[6] MAC         24 byte Bridge-E target address type             25 byte[6] target MAC
 *  31 ushort input length 33 input payload
 * Reply frame, written over the request:
 *   0 int status (0 is success, else the device's error code)  4 ushort output length  6 output
 * The buffer holds the longer of the request and the reply header plus the caller's size.
 *
 * It also keeps the session id the device handed out, the command filter (once SetFilter has been
 * given the device's command list, other commands fail without being sent; the session and
 * command-list commands always pass) and the Bridge-E child that frames are addressed to.
 */
#nullable enable
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Sytemex.ErrorCollector;

namespace PlusSeriesHardwareService.Eahp.v1
{
    public abstract class EahpCommandExecutor : IDisposable
    {
        private const int ReplyHeaderSize = 6;

        private readonly string? devicePath;
        private readonly byte[]? bleAddress;
        private readonly IoLock ioLock;
        private HashSet<ushort>? availableCommands;
        private byte[] targetMacAddress = new byte[6];
        private byte targetAddressType;
        private bool disposed;

        protected EahpCommandExecutor(string devicePath, uint transmissionId, ReaderWriterLockSlim lockSlim, IErrorLogger logger, EahpConnectionMode connectionMode)
        {
            this.devicePath = devicePath;
            TransmissionId = transmissionId;
            ioLock = new IoLock(lockSlim);
            Log = logger;
            ConnectionMode = connectionMode;
        }

        protected EahpCommandExecutor(byte[] macAddress, uint transmissionId, ReaderWriterLockSlim lockSlim, IErrorLogger logger)
        {
            bleAddress = macAddress;
            TransmissionId = transmissionId;
            ioLock = new IoLock(lockSlim);
            Log = logger;
        }

        public uint TransmissionId { get; }

        public uint SessionId { get; protected set; }

        public EahpConnectionMode ConnectionMode { get; }

        protected IErrorLogger Log { get; }

        /// <summary>
        /// The native layer the frames go through.
        /// </summary>
        internal INativeApi NativeApi { get; init; } = new NativeApiFunction.Delegate();

        public void SetFilter(ushort[] availableCommands)
        {
            this.availableCommands = new HashSet<ushort>(availableCommands);
        }

        public void SwitchBridgeETarget(byte[] macAddress, byte addressType)
        {
            targetMacAddress = SixBytes(macAddress);
            targetAddressType = addressType;
        }

        public void Dispose()
        {
            disposed = true;
        }

        protected EahpCommandResult Execute(EahpCommand command, EahpCommandParameters parameters, int size)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (availableCommands != null && command is not (EahpCommand.AcquireOrSetSession or EahpCommand.GetAvailableCommands)
                && !availableCommands.Contains((ushort)command))
            {
                return EahpCommandResult.Error((int)ElApiErrorCode.InvalidId, $"Command 0x{(ushort)command:X4} is not available on the device");
            }

            byte[] request = BuildRequest(command, parameters);
            var buffer = new byte[Math.Max(request.Length, ReplyHeaderSize + size)];
            request.CopyTo(buffer, 0);
            return ioLock.WriteAction(
                EahpCommandResult.Error((int)ElApiErrorCode.ThreadLockTimeout, NativeConstants.GetErrorCodeDescription(ElApiErrorCode.ThreadLockTimeout)),
                () => Send(command, buffer));
        }

        private byte[] BuildRequest(EahpCommand command, EahpCommandParameters parameters)
        {
            byte[] input = parameters.InputPayload ?? [];
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write((ushort)command);
            writer.Write((byte)parameters.AccessMode);
            writer.Write(parameters.TgtPort);
            writer.Write(parameters.SessionId);
            writer.Write((byte)parameters.BufferRequestType);
            writer.Write((byte)parameters.ProfileRequestType);
            writer.Write(parameters.ProfilePosition);
            writer.Write(parameters.ConnectionNo);
            writer.Write(parameters.FunctionId);
            writer.Write(parameters.SizeValue);
            writer.Write(parameters.Definition);
            writer.Write(parameters.AddressType);
            writer.Write(SixBytes(parameters.MacAddress));
            writer.Write(targetAddressType);
            writer.Write(targetMacAddress);
            writer.Write((ushort)input.Length);
            writer.Write(input);
            writer.Flush();
            return stream.ToArray();
        }

        private EahpCommandResult Send(EahpCommand command, byte[] buffer)
        {
            IntPtr device = devicePath != null ? Marshal.StringToHGlobalUni(devicePath) : Marshal.AllocHGlobal(bleAddress!.Length);
            if (devicePath == null)
            {
                Marshal.Copy(bleAddress!, 0, device, bleAddress!.Length);
            }
            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                ElApiErrorCode code = NativeApi.OperateCmd(device, TransmissionId, (ushort)NativeApiFunction.Function.Eahp, handle.AddrOfPinnedObject(), (uint)buffer.Length);
                if (code != ElApiErrorCode.Success)
                {
                    Log.LogError($"[EahpCommandExecutor] 0x{(ushort)command:X4} not sent: {NativeConstants.GetErrorCodeDescription(code)}");
                    return EahpCommandResult.Error((int)code, NativeConstants.GetErrorCodeDescription(code));
                }
            }
            finally
            {
                handle.Free();
                Marshal.FreeHGlobal(device);
            }

            int status = BinaryPrimitives.ReadInt32LittleEndian(buffer);
            if (status != 0)
            {
                return EahpCommandResult.Error(status, $"Command 0x{(ushort)command:X4} failed on the device: status 0x{status:X}");
            }
            int length = Math.Min(BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(4)), buffer.Length - ReplyHeaderSize);
            return EahpCommandResult.Success(buffer[ReplyHeaderSize..(ReplyHeaderSize + length)]);
        }

        private static byte[] SixBytes(byte[]? macAddress)
        {
            var bytes = new byte[6];
            if (macAddress != null)
            {
                Array.Copy(macAddress, bytes, Math.Min(6, macAddress.Length));
            }
            return bytes;
        }
    }
}
