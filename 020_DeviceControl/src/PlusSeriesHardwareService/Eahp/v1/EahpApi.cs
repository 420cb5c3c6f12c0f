/*
 * Wraps each EAHP device command in a typed method built on the inherited Execute call. Every
 * method fills an EahpCommandParameters with an access mode, a target port and any
 * command-specific fields, then turns the reply payload into a byte, an array, a string or a
 * marshalled struct. Read methods return a tuple of the raw result and a nullable value, which is
 * null whenever the command fails or the reply is too short. Write methods pass the SessionId held
 * on this instance, and that value is stored only by AcquireSession or SetSession, so one of those
 * should succeed first. Device and profile names are written as a size header followed by
 * even-length chunks.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Sytemex.ErrorCollector;

/// <summary>
/// EAHP Public API - Provides all public EAHP functions
/// </summary>
namespace PlusSeriesHardwareService.Eahp.v1
{
    /// <summary>
    /// EAHP Public API class - provides all public EAHP functions
    /// </summary>
    public sealed class EahpApi : EahpCommandExecutor
    {
        /// <summary>
        /// Turns a caught exception into the same result type a failed command returns, so callers
        /// get error code -1 instead of a throw. The interpolated exception text is ex.ToString(),
        /// so both the log line and the error message carry the exception type, message and stack
        /// trace.
        /// </summary>
        private EahpCommandResult CreateExceptionResult(string operation, Exception ex)
        {
            Log.LogError($"[EahpApi] {operation} failed: {ex}");
            return EahpCommandResult.Error(-1, $"{operation} failed: {ex}");
        }

        // Constructor for device path
        public EahpApi(string devicePath, uint transmissionId, ReaderWriterLockSlim lockSlim, IErrorLogger logger, EahpConnectionMode connectionMode)
            : base(devicePath, transmissionId, lockSlim, logger, connectionMode)
        {
        }

        // Constructor for Bluetooth MAC address
        public EahpApi(byte[] macAddress, uint transmissionId, ReaderWriterLockSlim lockSlim, IErrorLogger logger)
            : base(macAddress, transmissionId, lockSlim, logger)
        {
        }

        /// <summary>
        /// Copies the first Marshal.SizeOf&lt;T&gt;() bytes of data into unmanaged memory and reads
        /// T back using T's marshalling layout. Trailing bytes beyond that size are ignored, so a
        /// 40-byte payload for a 12-byte struct uses only bytes 0 to 11. A shorter array throws
        /// ArgumentException, and every caller's catch block turns that into an error result.
        /// </summary>
        private static T BytesToStruct<T>(byte[] data) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            if (data.Length < size)
            {
                throw new ArgumentException($"Data length {data.Length} is less than struct size {size}");
            }

            // The unmanaged buffer is exactly one struct long, and the finally block frees it even
            // when Copy or PtrToStructure throws.
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(data, 0, ptr, size);
                return Marshal.PtrToStructure<T>(ptr);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Sets the largest chunk used by the chunked name writes: 53 when ConnectionMode differs
        /// from its default value, and 64 when it is the default. The chunk loops round odd values
        /// down, so 53 becomes 52 bytes per write.
        /// </summary>
        private int ResolveMaxPacketBytes()
        {
            return ConnectionMode != default ? 53 : 64;
        }
        
        // MARK: - 0x0001 : Session Management

        /// <summary>
        /// Acquire Session Id
        /// </summary>
        public (EahpCommandResult Result, uint? SessionId) AcquireSession()
        {
            // Read access with a size argument of 4; the first four reply bytes become the session
            // id.
            var result = Execute(EahpCommand.AcquireOrSetSession, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Read
            }, 4);

            // The property pattern needs both success and at least four payload bytes. A null
            // payload fails the Length test, so no separate null check is needed.
            if (result is { IsSuccess: true, OutputPayload.Length: >= 4 })
            {
                // Stores the id on the instance so every later write call sends it through
                // SessionId. BitConverter reads it in host byte order, and bytes after the fourth
                // are ignored.
                SessionId = BitConverter.ToUInt32(result.OutputPayload!, 0);
                Log.LogInformation($"Session acquired: 0x{SessionId:X8}");
                return (result, SessionId);
            }

            // On any failure SessionId keeps its previous value, so an earlier session stays in
            // effect.
            return (result, null);
        }

        /// <summary>
        /// Set status using held Session Id
        /// </summary>
        public EahpCommandResult SetSession(uint sessionId)
        {
            // Same command as AcquireSession, but in write mode carrying the caller's id.
            var result = Execute(EahpCommand.AcquireOrSetSession, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                SessionId = sessionId
            }, 1024);

            // The id is stored only after the device accepts it, so a rejected id leaves the
            // earlier SessionId untouched.
            if (result.IsSuccess)
            {
                SessionId = sessionId;
            }

            return result;
        }

        /// <summary>
        /// Get the number of hosts associated with the connection target device
        /// </summary>
        public (EahpCommandResult Result, byte? HostCount) GetHostCount(byte tgtPort = 0)
        {
            // Single-byte read. Like the other getters here, it attaches no session id.
            var result = Execute(EahpCommand.GetHostCount, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Read,
                TgtPort = tgtPort
            }, 1);

            // Null is returned for a failed result, a null payload or an empty payload; otherwise
            // only byte 0 is used and any further bytes are ignored.
            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        // MARK: - 0x0102 : Port Status

        /// <summary>
        /// Gets the communication status of the connection target (pairing mode/connected state)
        /// </summary>
        public (EahpCommandResult Result, byte? Status) GetPortStatus(byte tgtPort = 0, byte connectionNo = 0)
        {
            // ConnectionNo picks which connection of the port is queried; both arguments default
            // to 0.
            var result = Execute(EahpCommand.GetPortStatus, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Read,
                TgtPort = tgtPort,
                ConnectionNo = connectionNo
            }, 1);

            // Only the first reply byte is returned. Its status values are not interpreted here.
            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        // MARK: - 0x0103 : C.S Port Device Identifier

        /// <summary>
        /// Obtain device identification information
        /// </summary>
        public (EahpCommandResult Result, EahpCsCPortDeviceIdentifier? Identifier) GetDeviceIdentifier(byte tgtPort = 0)
        {
            try
            {
                // The requested size is the marshalled size of the struct, so the request and the
                // parse both follow the struct's declared layout; changing its fields changes what
                // is asked for and how the reply is read.
                var size = Marshal.SizeOf<EahpCsCPortDeviceIdentifier>();
                var result = Execute(EahpCommand.GetDeviceIdentifier, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort
                }, size);

                // A short reply returns null here instead of letting BytesToStruct throw.
                if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < size)
                {
                    return (result, null);
                }

                var data = BytesToStruct<EahpCsCPortDeviceIdentifier>(result.OutputPayload);
                return (result, data);
            }
            catch (Exception ex)
            {
                // Any exception, including a marshalling failure, becomes an error result with a
                // null identifier.
                return (CreateExceptionResult(nameof(GetDeviceIdentifier), ex), null);
            }
        }

        /// <summary>
        /// Obtain a list of EAHP commands available on the connection target
        /// </summary>
        public (EahpCommandResult Result, ushort[]? Commands) GetAvailableCommands(byte tgtPort = 0)
        {
            try
            {
                // Reads up to a 512 size argument and treats the reply as packed 16-bit command
                // codes.
                var result = Execute(EahpCommand.GetAvailableCommands, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort
                }, 512);

                // There is no minimum length, so an empty successful payload yields an empty array
                // rather than null.
                if (!result.IsSuccess || result.OutputPayload == null)
                {
                    return (result, null);
                }

                // An odd trailing byte is dropped by integer division; 7 bytes give 3 codes read
                // from offsets 0, 2 and 4.
                var count = result.OutputPayload.Length / 2;
                var commands = new ushort[count];
                for (int i = 0; i < count; i++)
                {
                    commands[i] = BitConverter.ToUInt16(result.OutputPayload, i * 2);
                }

                return (result, commands);
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetAvailableCommands), ex), null);
            }
        }

        // MARK: - 0x0105 : C.S Port Power

        /// <summary>
        /// Obtain power information
        /// </summary>
        public (EahpCommandResult Result, EahpCsCPortPowerStatus? PowerStatus) GetPowerStatus(byte tgtPort = 0)
        {
            try
            {
                // Same fixed-struct read pattern as GetDeviceIdentifier, with the struct size used
                // both as the request size and as the minimum reply length.
                var size = Marshal.SizeOf<EahpCsCPortPowerStatus>();
                var result = Execute(EahpCommand.GetPowerStatus, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort
                }, size);

                if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < size)
                {
                    return (result, null);
                }

                var data = BytesToStruct<EahpCsCPortPowerStatus>(result.OutputPayload);
                return (result, data);
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetPowerStatus), ex), null);
            }
        }

        /// <summary>
        /// Get connection target settings and operation data write destination maximum numeric value
        /// </summary>
        public (EahpCommandResult Result, byte? RecordMax) GetRecordMax(byte tgtPort = 0)
        {
            // Returns the first reply byte as the maximum record number; nothing checks it against
            // later record-target calls.
            var result = Execute(EahpCommand.GetSetRecordMax, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Read,
                TgtPort = tgtPort
            }, 1);

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        /// <summary>
        /// Get writing destination of settings and operation data
        /// </summary>
        public (EahpCommandResult Result, EahpCsCSetRecordTarget? Target) GetRecordTarget(byte tgtPort = 0)
        {
            try
            {
                // Decodes into EahpCsCSetRecordTarget, requesting the struct's marshalled size.
                var size = Marshal.SizeOf<EahpCsCSetRecordTarget>();
                var result = Execute(EahpCommand.GetSetRecordTarget, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort
                }, size);

                // The guard needs only 2 bytes. A payload that passes it but is shorter than the
                // struct makes BytesToStruct throw, and the catch below then returns an error
                // result with a null target.
                if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 2)
                {
                    return (result, null);
                }

                var data = BytesToStruct<EahpCsCSetRecordTarget>(result.OutputPayload);
                return (result, data);
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetRecordTarget), ex), null);
            }
        }

        /// <summary>
        /// Acquire a list of connection target's Record ID
        /// </summary>
        public (EahpCommandResult Result, byte[]? RecordIds) GetAvailableRecordIds(byte tgtPort = 0)
        {
            // ArrayBuffer request type with a size argument of 512.
            var result = Execute(EahpCommand.GetAvailableRecordId, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Read,
                TgtPort = tgtPort,
                BufferRequestType = EahpBufferRequestType.ArrayBuffer
            }, 512);

            // The payload array itself is returned unparsed, one byte per entry. An empty
            // successful reply gives an empty array, not null.
            if (!result.IsSuccess || result.OutputPayload == null)
            {
                return (result, null);
            }

            return (result, result.OutputPayload);
        }
        
        // MARK: - 0x0901 : C.S Port Device Name

        /// <summary>
        /// Get the name of the connection target device
        /// </summary>
        public (EahpCommandResult Result, string? DeviceName) GetDeviceName(byte tgtPort = 0)
        {
            try
            {
                // Reads up to 64 bytes of name data.
                var result = Execute(EahpCommand.GetSetDeviceName, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort
                }, 64);

                // At least 2 bytes are required, enough for one UTF-16 code unit.
                if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 2)
                {
                    return (result, null);
                }

                // Decodes the whole payload as UTF-16 little-endian and strips trailing NUL
                // characters; bytes 41 00 42 00 00 00 give "AB".
                var name = Encoding.Unicode.GetString(result.OutputPayload).TrimEnd('\0');
                return (result, name);
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetDeviceName), ex), null);
            }
        }

        /// <summary>
        /// Writes the name in two phases: a Size request announcing the total byte count, then
        /// ArrayBuffer requests carrying consecutive even-length chunks. Each chunk gets up to
        /// three attempts. A NUL terminator is appended before encoding, so "Mouse" becomes 12
        /// bytes: 10 for the letters and 2 for the terminator. A failed header or chunk ends the
        /// call with that result, and chunks already sent are not undone.
        /// </summary>
        public EahpCommandResult SetDeviceName(string deviceName, byte tgtPort = 0)
        {
            try
            {
                // Chosen from the connection mode; see ResolveMaxPacketBytes for the 53 and 64
                // values.
                int maxPacketBytes = ResolveMaxPacketBytes();
                // A null name is sent as the terminator alone, which is 2 bytes.
                var data = Encoding.Unicode.GetBytes((deviceName ?? string.Empty) + "\0");
                // The 128-byte cap includes the terminator, so at most 63 UTF-16 code units of
                // text fit.
                if (data.Length > 128)
                {
                    return EahpCommandResult.Error(-1, $"Device name is too large ({data.Length} bytes). Max is {128} bytes.");
                }

                // UTF-16 encoding always yields an even byte count, so this guard states the
                // invariant that the chunking below relies on.
                if ((data.Length & 1) != 0)
                {
                    return EahpCommandResult.Error(-1, "UTF-16 payload length must be even.");
                }

                // The header request carries only the total length in SizeValue. The ushort cast
                // is exact because data is at most 128 bytes at this point.
                var headerResult = Execute(EahpCommand.GetSetDeviceName, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write,
                    TgtPort = tgtPort,
                    SessionId = SessionId,
                    BufferRequestType = EahpBufferRequestType.Size,
                    SizeValue = (ushort)data.Length
                }, 1024);

                // If the header is refused, no chunk is sent.
                if (!headerResult.IsSuccess)
                {
                    return headerResult;
                }

                // Keep chunks even-length. UTF-16 must not be split by odd-sized chunk boundary.
                int chunkSize = ((maxPacketBytes & 1) == 0) ? maxPacketBytes : (maxPacketBytes - 1);
                // ResolveMaxPacketBytes gives 53 or 64, so this fallback to 2-byte chunks does not
                // trigger in this method.
                if (chunkSize <= 0)
                {
                    chunkSize = 2;
                }

                // Traced: with 64-byte chunks a 12-byte name goes in one chunk; with 52-byte
                // chunks a 128-byte name goes as 52, 52 and 24 bytes.
                int offset = 0;
                while (offset < data.Length)
                {
                    int remaining = data.Length - offset;
                    int currentChunkSize = Math.Min(chunkSize, remaining);
                    // chunkSize and the remaining length are both even here, so this step only
                    // keeps the rule that no chunk ends in the middle of a UTF-16 code unit.
                    if ((currentChunkSize & 1) != 0)
                    {
                        currentChunkSize -= 1;
                    }

                    // Keeps the loop advancing if the rounding above ever reached zero.
                    if (currentChunkSize <= 0)
                    {
                        currentChunkSize = Math.Min(2, remaining);
                    }

                    // Each chunk is a fresh array holding only its slice, so the request carries
                    // just that part of the name.
                    var chunk = new byte[currentChunkSize];
                    Array.Copy(data, offset, chunk, 0, currentChunkSize);

                    EahpCommandResult? writeResult = null;
                    // The same chunk is resent after a failure, and the first success moves on to
                    // the next offset.
                    for (int i = 0; i < 3; i++)
                    {
                        writeResult = Execute(EahpCommand.GetSetDeviceName, new EahpCommandParameters
                        {
                            AccessMode = EahpAccessMode.Write,
                            TgtPort = tgtPort,
                            SessionId = SessionId,
                            BufferRequestType = EahpBufferRequestType.ArrayBuffer,
                            InputPayload = chunk
                        }, 1024);

                        if (writeResult.IsSuccess)
                        {
                            break;
                        }
                    }

                    // The retry loop always runs at least once here, so writeResult is set. The
                    // fallback error only covers the nullable type.
                    if (writeResult == null || !writeResult.IsSuccess)
                    {
                        return writeResult ?? EahpCommandResult.Error(-1, "Unknown write error");
                    }

                    // The offset advances only after a chunk succeeds, so a later failure leaves
                    // the device holding a partial name.
                    offset += currentChunkSize;
                }

                // A fresh success result is returned; the last chunk's own result is not passed
                // back.
                return EahpCommandResult.Success();
            }
            catch (Exception ex)
            {
                return CreateExceptionResult(nameof(SetDeviceName), ex);
            }
        }

        // MARK: - 0x0902 : Record Target

        /// <summary>
        /// Get the writing destination of settings and operation data (Read/write)
        /// </summary>
        public (EahpCommandResult Result, EahpCsCSetRecordTarget? Target) GetRecordTargetReadWrite(byte tgtPort = 0)
        {
            try
            {
                // Read/write variant of the record-target command, decoded into the same struct as
                // GetRecordTarget but with the full struct size as the minimum reply length.
                var size = Marshal.SizeOf<EahpCsCSetRecordTarget>();
                var result = Execute(EahpCommand.GetSetRecordTargetReadWrite, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort
                }, size);

                if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < size)
                {
                    return (result, null);
                }

                var data = BytesToStruct<EahpCsCSetRecordTarget>(result.OutputPayload);
                return (result, data);
            }
            catch (Exception ex)
            {
                // Error and log text for this method carry the label GetRecordTarget.
                return (CreateExceptionResult(nameof(GetRecordTarget), ex), null);
            }
        }

        /// <summary>
        /// Sets the settings/operational data write destination (index 0) of the connection target
        /// </summary>
        public EahpCommandResult SetRecordTargetReadWrite(byte tgtPort, byte index, byte[] targetList)
        {
            try
            {
                // Payload layout: byte 0 is the list length, byte 1 the index, then the target
                // bytes. Index 0 with targets {1, 3} gives [2, 0, 1, 3]. A null targetList throws
                // here and is reported through the catch below.
                var inputPayload = new byte[2 + targetList.Length];
                inputPayload[0] = (byte)targetList.Length;
                inputPayload[1] = index;
                Array.Copy(targetList, 0, inputPayload, 2, targetList.Length);

                return Execute(EahpCommand.GetSetRecordTargetReadWrite, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write,
                    TgtPort = tgtPort,
                    SessionId = SessionId,
                    InputPayload = inputPayload
                }, 1024);
            }
            catch (Exception ex)
            {
                // Errors from this method are logged under the label "SetRecordTarget".
                return CreateExceptionResult("SetRecordTarget", ex);
            }
        }

        // MARK: - 0x0903 : Wired Priority

        /// <summary>
        /// Gets the priority and enabling settings of the wired connection
        /// </summary>
        public (EahpCommandResult Result, EahpCsCSetWiredPriority? Priority) GetWiredPriority(byte tgtPort = 0)
        {
            try
            {
                var size = Marshal.SizeOf<EahpCsCSetWiredPriority>();
                var result = Execute(EahpCommand.GetSetWiredPriority, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort
                }, size);

                if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < size)
                {
                    return (result, null);
                }

                var data = BytesToStruct<EahpCsCSetWiredPriority>(result.OutputPayload);
                return (result, data);
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetWiredPriority), ex), null);
            }
        }

        /// <summary>
        /// Sets the priority and enable settings of the wired connection
        /// </summary>
        public EahpCommandResult SetWiredPriority(byte tgtPort, byte count, byte[] enableList)
        {
            try
            {
                // Expected payload: [Count(1)][Enhance1(1)]...[Enhance8(1)]
                // Total 9 bytes, padded if necessary
                var inputPayload = new byte[9];
                // The payload is always 9 bytes: count in byte 0 and up to eight enable flags
                // after it. Shorter lists leave the remaining bytes zero, and longer ones are cut
                // at eight. count is sent as given and is not compared with enableList. For
                // example, count 2 with {1, 0} gives [2, 1, 0, 0, 0, 0, 0, 0, 0].
                inputPayload[0] = count;
                Array.Copy(enableList, 0, inputPayload, 1, Math.Min(enableList.Length, 8));

                return SetWiredPriority(tgtPort, inputPayload);
            }
            catch (Exception ex)
            {
                return CreateExceptionResult(nameof(SetWiredPriority), ex);
            }
        }

        /// <summary>
        /// Sends a caller-built payload unchanged. The overload above builds the 9-byte form and
        /// delegates here, and its catch also wraps any exception thrown during that build.
        /// </summary>
        public EahpCommandResult SetWiredPriority(byte tgtPort, byte[] payload)
        {
            try
            {
                return Execute(EahpCommand.GetSetWiredPriority, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write,
                    TgtPort = tgtPort,
                    SessionId = SessionId,
                    InputPayload = payload
                }, 1024);
            }
            catch (Exception ex)
            {
                return CreateExceptionResult(nameof(SetWiredPriority), ex);
            }
        }

        // MARK: - 0x0904 : Dedicated Dongle Position

        /// <summary>
        /// Gets the dedicated dongle position of the target
        /// </summary>
        public (EahpCommandResult Result, byte? Position) GetDedicatedDonglePos(byte tgtPort = 0)
        {
            // Single-byte read of the dongle position; only byte 0 of the reply is used.
            var result = Execute(EahpCommand.GetSetDedicatedDonglePos, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Read,
                TgtPort = tgtPort
            }, 1);

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        /// <summary>
        /// Specify the dedicated dongle position of the target
        /// </summary>
        public EahpCommandResult SetDedicatedDonglePos(byte tgtPort, byte connectionTarget)
        {
            // The new position is the single payload byte, written with the held SessionId.
            return Execute(EahpCommand.GetSetDedicatedDonglePos, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                InputPayload = [connectionTarget]
            }, 1024);
        }

        // MARK: - 0x0201 : Reboot

        /// <summary>
        /// Issue a reboot command for the connection target device
        /// </summary>
        public EahpCommandResult Reboot(byte tgtPort = 0)
        {
            // Issued in read access mode with no SessionId attached and a size argument of 1; the
            // reply payload is not inspected.
            return Execute(EahpCommand.Reboot, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Read,
                TgtPort = tgtPort
            }, 1);
        }

        // MARK: - 0x0202 : Physical Input List

        /// <summary>
        /// Obtain a list of physical input definitions with physical input ID, button type, bit ID, and group position
        /// </summary>
        public (EahpCommandResult Result, List<EahpDataParsers.PhysicalInputDefinition>? Inputs) GetPhysicalInputList(byte tgtPort = 0)
        {
            try
            {
                // ArrayBuffer read with a size argument of 256.
                var result = Execute(EahpCommand.GetPhysicalInput, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort,
                    BufferRequestType = EahpBufferRequestType.ArrayBuffer
                }, 256);

                if (!result.IsSuccess || result.OutputPayload == null)
                {
                    return (result, null);
                }

                // Record parsing is left to EahpDataParsers.ParsePhysicalInputData, which receives
                // the whole payload, including an empty one.
                var inputs = EahpDataParsers.ParsePhysicalInputData(result.OutputPayload);
                return (result, inputs);
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetPhysicalInputList), ex), null);
            }
        }

        // MARK: - 0x0203 : Button to Vendor Defined

        /// <summary>
        /// Get the vendor definition of the physical input
        /// </summary>
        public (EahpCommandResult Result, byte? VendorButtonMapping) GetButtonToVendorDefined(byte tgtPort = 0, byte physicalInputId = 0)
        {
            // The physical input id travels in the Definition field, not in the payload; the reply
            // is one byte.
            var result = Execute(EahpCommand.GetSetButtonToVendorDefined, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Read,
                TgtPort = tgtPort,
                Definition = physicalInputId
            }, 1);

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        /// <summary>
        /// Sets the vendor definition of the specified physical input
        /// </summary>
        public EahpCommandResult SetButtonToVendorDefined(byte tgtPort, byte physicalInputId, byte vendorDefined)
        {
            // The input id goes in Definition and the new vendor value is the single payload byte.
            return Execute(EahpCommand.GetSetButtonToVendorDefined, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                Definition = physicalInputId,
                InputPayload = [vendorDefined]
            }, 1024);
        }

        // MARK: - 0x0204 : H Storage Info

        /// <summary>
        /// Get storage information
        /// </summary>
        public (EahpCommandResult Result, EahpCsHStorageInfo? StorageInfo) GetStorageInfo(byte tgtPort = 0)
        {
            try
            {
                // Fixed-struct read: the struct size is both the request size and the minimum
                // reply length.
                var size = Marshal.SizeOf<EahpCsHStorageInfo>();
                var result = Execute(EahpCommand.GetStorageInfo, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort
                }, size);

                if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < size)
                {
                    return (result, null);
                }

                var data = BytesToStruct<EahpCsHStorageInfo>(result.OutputPayload);
                return (result, data);
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetStorageInfo), ex), null);
            }
        }

        // MARK: - 0x0A01 : Reset Data

        /// <summary>
        /// Resets connection target data (factory default/user default operation)
        /// </summary>
        public EahpCommandResult ResetData(byte tgtPort = 0, EahpResetType resetType = EahpResetType.UserData)
        {
            // The reset type enum is sent as one byte; with no argument it resets UserData on port
            // 0.
            return Execute(EahpCommand.ResetData, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                InputPayload = [(byte)resetType]
            }, 1024);
        }

        // MARK: - 0x0341 : C.S Port Paired State

        /// <summary>
        /// Get the paired state of the communication port
        /// </summary>
        public (EahpCommandResult Result, EahpCsPListPairedState? State) GetPairedStateList(byte tgtPort = 0)
        {
            try
            {
                // Fixed-struct read of the paired-state list, decoded with BytesToStruct.
                var size = Marshal.SizeOf<EahpCsPListPairedState>();
                var result = Execute(EahpCommand.CsPortPairedState, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort
                }, size);

                if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < size)
                {
                    return (result, null);
                }

                var data = BytesToStruct<EahpCsPListPairedState>(result.OutputPayload);
                return (result, data);
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetPairedStateList), ex), null);
            }
        }

        /// <summary>
        /// Get pairing destination information
        /// </summary>
        public (EahpCommandResult Result, byte[]? PairedInfo) GetPairedInfo(byte tgtPort = 0, byte connectionNo = 0)
        {
            // Size argument 16. The payload is returned raw with no length check, so it may be
            // shorter than 16 bytes or empty.
            var result = Execute(EahpCommand.CsPortPairedInfo, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Read,
                TgtPort = tgtPort,
                ConnectionNo = connectionNo
            }, 16);

            if (!result.IsSuccess || result.OutputPayload == null)
            {
                return (result, null);
            }

            return (result, result.OutputPayload);
        }

        /// <summary>
        /// Get the Dongle paired state
        /// </summary>
        public (EahpCommandResult Result, byte? PairedState) GetDonglePairedState(byte tgtPort = 0, byte connectionNo = 0)
        {
            // Single-byte read for one dongle connection selected by connectionNo.
            var result = Execute(EahpCommand.DonglePortPairedState, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Read,
                TgtPort = tgtPort,
                ConnectionNo = connectionNo
            }, 1);

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        /// <summary>
        /// Request start discovering a Bluetooth device
        /// </summary>
        public EahpCommandResult StartDiscovery(byte tgtPort = 0)
        {
            // Carries no payload, only the port and SessionId. Discovery results are read
            // separately through GetDiscoveredDeviceList.
            return Execute(EahpCommand.BluetoothDeviceDiscoveryControl, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId
            }, 1024);
        }

        /// <summary>
        /// Get the list of discovered devices
        /// </summary>
        public (EahpCommandResult Result, byte[]? DeviceList) GetDiscoveredDeviceList(byte tgtPort = 0)
        {
            // ArrayBuffer read with a size argument of 256; the discovered-device bytes are
            // returned unparsed.
            var result = Execute(EahpCommand.BluetoothDiscoveredDeviceList, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Read,
                TgtPort = tgtPort,
                BufferRequestType = EahpBufferRequestType.ArrayBuffer
            }, 256);

            if (!result.IsSuccess || result.OutputPayload == null)
            {
                return (result, null);
            }

            return (result, result.OutputPayload);
        }

        /// <summary>
        /// Request cancel discovering a Bluetooth device
        /// </summary>
        public EahpCommandResult CancelDiscovery(byte tgtPort = 0)
        {
            // No payload; only the port and SessionId identify the request.
            return Execute(EahpCommand.BluetoothDiscoveryDeviceCancelControl, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId
            }, 1024);
        }

        /// <summary>
        /// Cancel the Dongle pairing mode
        /// </summary>
        public EahpCommandResult CancelDonglePairingMode(byte tgtPort = 0)
        {
            // No payload; this cancel takes no connection number.
            return Execute(EahpCommand.DonglePairingModeCancel, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId
            }, 1024);
        }

        /// <summary>
        /// Start the Dongle pairing
        /// </summary>
        public EahpCommandResult StartDonglePairing(byte tgtPort, byte connectionNo, byte[] macAddress, byte addressType = 0)
        {
            // The MAC address array and address type go in their own parameter fields rather than
            // in InputPayload; addressType defaults to 0.
            return Execute(EahpCommand.DonglePairingStart, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                ConnectionNo = connectionNo,
                MacAddress = macAddress,
                AddressType = addressType
            }, 1024);
        }

        /// <summary>
        /// Remove the Dongle paired device
        /// </summary>
        public EahpCommandResult RemoveDonglePairedDevice(byte tgtPort, byte connectionNo)
        {
            // Removes the pairing held at connectionNo on the given port.
            return Execute(EahpCommand.DonglePaireddDeviceRemove, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                ConnectionNo = connectionNo
            }, 1024);
        }

        /// <summary>
        /// Start the Dongle pairing mode
        /// </summary>
        public EahpCommandResult StartDonglePairingMode(byte tgtPort, byte connectionNo)
        {
            // Starts pairing mode for one connection slot, chosen by connectionNo.
            return Execute(EahpCommand.DonglePairingModeStart, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                ConnectionNo = connectionNo
            }, 1024);
        }

        // MARK: - 0x0321 : Bluetooth Paired State

        /// <summary>
        /// Get the Bluetooth paired state
        /// </summary>
        public (EahpCommandResult Result, byte? PairedState) GetBluetoothPairedState(byte tgtPort = 0, byte connectionNo = 0)
        {
            // Single-byte read for one Bluetooth connection; only byte 0 of the reply is used.
            var result = Execute(EahpCommand.BluetoothPairedState, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Read,
                TgtPort = tgtPort,
                ConnectionNo = connectionNo
            }, 1);

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        /// <summary>
        /// Cancel the Bluetooth pairing mode
        /// </summary>
        public EahpCommandResult CancelBluetoothPairingMode(byte tgtPort = 0)
        {
            // No payload; this cancel takes no connection number.
            return Execute(EahpCommand.BluetoothPairingModeCancel, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId
            }, 1024);
        }

        /// <summary>
        /// Start the Bluetooth pairing mode
        /// </summary>
        public EahpCommandResult StartBluetoothPairingMode(byte tgtPort, byte connectionNo)
        {
            // Starts Bluetooth pairing mode for the slot given by connectionNo.
            return Execute(EahpCommand.BluetoothPairingModeStart, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                ConnectionNo = connectionNo
            }, 1024);
        }

        /// <summary>
        /// Remove the Bluetooth paired device
        /// </summary>
        public EahpCommandResult RemoveBluetoothPairedDevice(byte tgtPort, byte connectionNo)
        {
            // Removes the Bluetooth pairing held at connectionNo.
            return Execute(EahpCommand.BluetoothPaireddDeviceRemove, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                ConnectionNo = connectionNo
            }, 1024);
        }

        /// <summary>
        /// Issue a Bluetooth reset command for the connection target device
        /// </summary>
        public EahpCommandResult ResetRecordTarget(byte tgtPort = 0)
        {
            // Sends EahpCommand.ResetBluetooth with only the port and SessionId.
            return Execute(EahpCommand.ResetBluetooth, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId
            }, 1024);
        }

        // MARK: - 0x1001 : F.ID List

        /// <summary>
        /// Obtain the function ID of the connection target device
        /// </summary>
        public (EahpCommandResult Result, ushort[]? FunctionIds) GetFunctionIdList(byte tgtPort = 0)
        {
            try
            {
                // ArrayBuffer read; the reply is packed 16-bit function ids.
                var result = Execute(EahpCommand.FId, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort,
                    BufferRequestType = EahpBufferRequestType.ArrayBuffer
                }, 512);

                if (!result.IsSuccess || result.OutputPayload == null)
                {
                    return (result, null);
                }

                // Integer division drops an odd trailing byte, so 9 bytes give four ids.
                var count = result.OutputPayload.Length / 2;
                var functionIds = new ushort[count];
                for (int i = 0; i < count; i++)
                {
                    functionIds[i] = BitConverter.ToUInt16(result.OutputPayload, i * 2);
                }

                return (result, functionIds);
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetFunctionIdList), ex), null);
            }
        }

        /// <summary>
        /// Get the Function's detailed information
        /// </summary>
        public (EahpCommandResult Result, EahpCsFIdInfo? Info) GetFunctionIdInfo(byte tgtPort, ushort functionId)
        {
            try
            {
                // Reply layout: a fixed EahpCsFIdInfoHeader, then DataSize bytes of data, then
                // NameSize bytes of UTF-16 name.
                var result = Execute(EahpCommand.FIdInfo, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort,
                    FunctionId = functionId
                }, 256);

                // The reply must hold at least the header; the data and name regions are checked
                // separately below.
                if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < Marshal.SizeOf<EahpCsFIdInfoHeader>())
                {
                    return (result, null);
                }

                var header = BytesToStruct<EahpCsFIdInfoHeader>(result.OutputPayload);
                // Data is sized from the header even when the payload is too short to fill it, in
                // which case it stays all zeros. Name starts empty.
                var info = new EahpCsFIdInfo
                {
                    FunctionId = header.FunctionId,
                    Data = new byte[header.DataSize],
                    Name = string.Empty
                };

                // With a header of H bytes, DataSize 4 and NameSize 6, the data is bytes H to H+3
                // and the name is bytes H+4 to H+9.
                int offset = Marshal.SizeOf<EahpCsFIdInfoHeader>();
                // Data is copied only when its whole region is present; a DataSize of 0 leaves an
                // empty array.
                if (header.DataSize > 0 && result.OutputPayload.Length >= offset + header.DataSize)
                {
                    Array.Copy(result.OutputPayload, offset, info.Data, 0, (int)header.DataSize);
                }

                // The name is read only when both the data and the name regions fit in the
                // payload; otherwise Name stays empty.
                if (header.NameSize > 0 && result.OutputPayload.Length >= offset + header.DataSize + header.NameSize)
                {
                    // The name starts right after the data region, and trailing NUL characters are
                    // removed.
                    info.Name = Encoding.Unicode.GetString(result.OutputPayload, offset + header.DataSize, (int)header.NameSize).TrimEnd('\0');
                }

                return (result, info);
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetFunctionIdInfo), ex), null);
            }
        }

        // MARK: - 0x1003 : F.CustomId Storage Info

        /// <summary>
        /// Get Custom ID storage information
        /// </summary>
        public (EahpCommandResult Result, EahpCsFCustomIdStorageInfo? StorageInfo) GetCustomIdStorageInfo(byte tgtPort = 0)
        {
            try
            {
                // Fixed-struct read of the custom-id storage info.
                var size = Marshal.SizeOf<EahpCsFCustomIdStorageInfo>();
                var result = Execute(EahpCommand.FCustomIdStorageInfo, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort
                }, size);

                if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < size)
                {
                    return (result, null);
                }

                var data = BytesToStruct<EahpCsFCustomIdStorageInfo>(result.OutputPayload);
                return (result, data);
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetCustomIdStorageInfo), ex), null);
            }
        }

        // MARK: - 0x1004 : F.MacroId List

        /// <summary>
        /// Obtain a macro ID list without detailed information
        /// </summary>
        public (EahpCommandResult Result, byte[]? MacroIds) GetMacroIdList(byte tgtPort = 0)
        {
            try
            {
                // ArrayBuffer read; the macro ids come back as raw bytes, one per entry.
                var result = Execute(EahpCommand.FMacroId, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort,
                    BufferRequestType = EahpBufferRequestType.ArrayBuffer
                }, 512);

                if (!result.IsSuccess || result.OutputPayload == null)
                {
                    return (result, null);
                }

                return (result, result.OutputPayload);
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetMacroIdList), ex), null);
            }
        }

        /// <summary>
        /// Get the list ID of the function exclusive method
        /// </summary>
        public (EahpCommandResult Result, byte[]? MethodIds) GetExecuteMethodIdList(byte tgtPort = 0)
        {
            // No try block here, so any exception thrown by Execute reaches the caller. The raw
            // payload is returned.
            var result = Execute(EahpCommand.ExecuteMethodId, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Read,
                TgtPort = tgtPort,
                BufferRequestType = EahpBufferRequestType.ArrayBuffer
            }, 512);

            if (!result.IsSuccess || result.OutputPayload == null)
            {
                return (result, null);
            }

            return (result, result.OutputPayload);
        }

        // MARK: - 0x1801 : F.CustomId

        /// <summary>
        /// Adds a Custom ID to the contact's F.ID
        /// </summary>
        public (EahpCommandResult Result, ushort? FunctionId) AddCustomId(byte tgtPort, byte[] data, string name)
        {
            try
            {
                // The name is encoded without a terminator. A null name or data throws and is
                // reported by the catch below.
                var nameBytes = Encoding.Unicode.GetBytes(name);
                // Payload: 2 leading bytes + DataSize(2) + NameSize(2) + StructData + Name
                var inputPayload = new byte[6 + data.Length + nameBytes.Length];
                // Both lengths are 16-bit values in BitConverter's byte order, at offsets 2 and 4.
                BitConverter.GetBytes((ushort)data.Length).CopyTo(inputPayload, 2);
                BitConverter.GetBytes((ushort)nameBytes.Length).CopyTo(inputPayload, 4);
                Array.Copy(data, 0, inputPayload, 6, data.Length);
                Array.Copy(nameBytes, 0, inputPayload, 6 + data.Length, nameBytes.Length);

                // Delegates to the raw overload, which sends the payload and decodes the new id.
                return AddCustomId(tgtPort, inputPayload);
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(AddCustomId), ex), null);
            }
        }

        /// <summary>
        /// Sends the payload unchanged with a size argument of 2 and returns the function id the
        /// device assigns, read from the first two reply bytes.
        /// </summary>
        public (EahpCommandResult Result, ushort? FunctionId) AddCustomId(byte tgtPort, byte[] payload)
        {
            try
            {
                var result = Execute(EahpCommand.FCustomId, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write,
                    TgtPort = tgtPort,
                    SessionId = SessionId,
                    InputPayload = payload
                }, 2);

                // A reply shorter than two bytes gives a null id even when the command succeeded.
                if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 2)
                {
                    return (result, null);
                }

                var functionId = BitConverter.ToUInt16(result.OutputPayload, 0);
                return (result, functionId);
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(AddCustomId), ex), null);
            }
        }

        /// <summary>
        /// Change the Custom ID of the contact's F.ID
        /// </summary>
        public EahpCommandResult EditCustomId(byte tgtPort, ushort functionId, byte[] data, string name)
        {
            try
            {
                // Same layout as AddCustomId but without the two leading bytes; the id being
                // changed goes in the FunctionId parameter instead. 3 data bytes and "Ab" give 11
                // bytes.
                var nameBytes = Encoding.Unicode.GetBytes(name);
                // Payload: DataSize(2) + NameSize(2) + StructData + Name
                var inputPayload = new byte[2 + 2 + data.Length + nameBytes.Length];
                BitConverter.GetBytes((ushort)data.Length).CopyTo(inputPayload, 0);
                BitConverter.GetBytes((ushort)nameBytes.Length).CopyTo(inputPayload, 2);
                Array.Copy(data, 0, inputPayload, 4, data.Length);
                Array.Copy(nameBytes, 0, inputPayload, 4 + data.Length, nameBytes.Length);

                return EditCustomId(tgtPort, functionId, inputPayload);
            }
            catch (Exception ex)
            {
                return CreateExceptionResult(nameof(EditCustomId), ex);
            }
        }

        /// <summary>
        /// Sends a caller-built payload unchanged, with the target id in FunctionId.
        /// </summary>
        public EahpCommandResult EditCustomId(byte tgtPort, ushort functionId, byte[] payload)
        {
            return Execute(EahpCommand.FCustomIdChange, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                FunctionId = functionId,
                InputPayload = payload
            }, 1024);
        }

        /// <summary>
        /// Delete the Custom ID of the contact's F.ID
        /// </summary>
        public EahpCommandResult RemoveCustomId(byte tgtPort, ushort functionId)
        {
            // Only the function id identifies what is deleted; there is no payload.
            return Execute(EahpCommand.FCustomIdDelete, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                FunctionId = functionId
            }, 1024);
        }

        // MARK: - 0x1101 : F.P EventOperation

        /// <summary>
        /// Obtain the Event-Operation of the specified F.ID
        /// </summary>
        public (EahpCommandResult Result, EahpCsFpEventOperation[]? Operations) GetEventOperationList(byte tgtPort, byte profilePosition)
        {
            try
            {
                // Reads every event-operation at one profile position using the ProfileId request
                // type, then splits the reply into fixed-size records.
                var result = Execute(EahpCommand.FPEventOperation, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort,
                    ProfilePosition = profilePosition,
                    ProfileRequestType = EahpProfileRequestType.ProfileId,
                    BufferRequestType = EahpBufferRequestType.ArrayBuffer
                }, 512);

                // An empty successful payload gives an empty array, not null.
                if (!result.IsSuccess || result.OutputPayload == null)
                {
                    return (result, null);
                }

                // Trailing bytes short of a full record are dropped; with S-byte records, a reply
                // of 2S+3 bytes yields two entries.
                var structSize = Marshal.SizeOf<EahpCsFpEventOperation>();
                var count = result.OutputPayload.Length / structSize;
                var operations = new EahpCsFpEventOperation[count];

                for (int i = 0; i < count; i++)
                {
                    var offset = i * structSize;
                    // Each record is copied into its own array because BytesToStruct always reads
                    // from index 0.
                    var opData = new byte[structSize];
                    Array.Copy(result.OutputPayload, offset, opData, 0, structSize);
                    operations[i] = BytesToStruct<EahpCsFpEventOperation>(opData);
                }

                return (result, operations);
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetEventOperationList), ex), null);
            }
        }

        /// <summary>
        /// Retrieves the Event-Operation for the specified physical button of the specified F.ID
        /// </summary>
        public (EahpCommandResult Result, EahpCsFpEventOperation? Operation) GetEventOperation(byte tgtPort, byte profilePosition, byte physicalInputId)
        {
            try
            {
                // The physical input id is sent as one payload byte in a read request. The struct
                // size is the size argument and the minimum reply length.
                var structSize = Marshal.SizeOf<EahpCsFpEventOperation>();
                var result = Execute(EahpCommand.FPEventOperation, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort,
                    ProfilePosition = profilePosition,
                    ProfileRequestType = EahpProfileRequestType.ProfileId,
                    BufferRequestType = EahpBufferRequestType.ArrayBuffer,
                    InputPayload = [physicalInputId]
                }, structSize);

                if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < structSize)
                {
                    return (result, null);
                }

                // Only the first record of the reply is decoded; any further bytes are ignored.
                var opData = new byte[structSize];
                Array.Copy(result.OutputPayload, 0, opData, 0, structSize);
                var operation = BytesToStruct<EahpCsFpEventOperation>(opData);
                return (result, operation);
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetEventOperation), ex), null);
            }
        }

        /// <summary>
        /// Obtains a list of Event-Operation for the specified profile of the specified F.ID
        /// </summary>
        public (EahpCommandResult Result, EahpCsFpEventOperation[]? Operations) GetEventOperationListByProfile(byte tgtPort, byte profilePosition)
        {
            try
            {
                // Same decoding as GetEventOperationList, but with ProfileRequestType.Profile for
                // the same position.
                var result = Execute(EahpCommand.FPEventOperation, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort,
                    ProfilePosition = profilePosition,
                    ProfileRequestType = EahpProfileRequestType.Profile,
                    BufferRequestType = EahpBufferRequestType.ArrayBuffer
                }, 512);

                if (!result.IsSuccess || result.OutputPayload == null)
                {
                    return (result, null);
                }

                var structSize = Marshal.SizeOf<EahpCsFpEventOperation>();
                var count = result.OutputPayload.Length / structSize;
                var operations = new EahpCsFpEventOperation[count];

                for (int i = 0; i < count; i++)
                {
                    var offset = i * structSize;
                    var opData = new byte[structSize];
                    Array.Copy(result.OutputPayload, offset, opData, 0, structSize);
                    operations[i] = BytesToStruct<EahpCsFpEventOperation>(opData);
                }

                return (result, operations);
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetEventOperationListByProfile), ex), null);
            }
        }

        /// <summary>
        /// Get an Event-Operation list for all profiles of the specified F.ID (extracted only from the active profile)
        /// </summary>
        public (EahpCommandResult Result, EahpCsFpEventOperation[]? Operations) GetAllEventOperationList(byte tgtPort)
        {
            try
            {
                // Position 0 with the AllProfiles request type and a size argument of 1024, split
                // into records the same way as the other list reads.
                var result = Execute(EahpCommand.FPEventOperation, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort,
                    ProfilePosition = 0,
                    ProfileRequestType = EahpProfileRequestType.AllProfiles,
                    BufferRequestType = EahpBufferRequestType.ArrayBuffer
                }, 1024);

                if (!result.IsSuccess || result.OutputPayload == null)
                {
                    return (result, null);
                }

                // Records are cut at fixed offsets, so every record is taken to be exactly the
                // struct's marshalled size.
                var structSize = Marshal.SizeOf<EahpCsFpEventOperation>();
                var count = result.OutputPayload.Length / structSize;
                var operations = new EahpCsFpEventOperation[count];

                for (int i = 0; i < count; i++)
                {
                    var offset = i * structSize;
                    var opData = new byte[structSize];
                    Array.Copy(result.OutputPayload, offset, opData, 0, structSize);
                    operations[i] = BytesToStruct<EahpCsFpEventOperation>(opData);
                }

                return (result, operations);
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetAllEventOperationList), ex), null);
            }
        }

        /// <summary>
        /// Check the Max Profile Position of the connection target device
        /// </summary>
        public (EahpCommandResult Result, byte? EventOperationMax) GetEventOperationMax(byte tgtPort = 0)
        {
            // Single-byte read; only the first reply byte is returned.
            var result = Execute(EahpCommand.FPEventOperationMax, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Read,
                TgtPort = tgtPort
            }, 1);

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        /// <summary>
        /// Change operation of an input on the specified profile
        /// </summary>
        public EahpCommandResult SetEventOperation(byte tgtPort, byte profilePosition, byte physicalInputId, byte executeMethod, ushort functionId)
        {
            // Builds a 7-byte record: input id, button type, a 16-bit bit id, the execute method,
            // and the function id. Button type and bit id are always sent as zero.
            var buttonType = (byte)0;
            var bitId = (ushort)0;

            var inputPayload = new byte[7];
            inputPayload[0] = physicalInputId;
            inputPayload[1] = buttonType;
            // The explicit shifts write low byte first whatever the host byte order, unlike the
            // BitConverter writes elsewhere. Input 5, method 1 and function 0x1234 give [5, 0, 0,
            // 0, 1, 0x34, 0x12].
            inputPayload[2] = (byte)(bitId & 0xFF);
            inputPayload[3] = (byte)((bitId >> 8) & 0xFF);
            inputPayload[4] = executeMethod;
            inputPayload[5] = (byte)(functionId & 0xFF);
            inputPayload[6] = (byte)((functionId >> 8) & 0xFF);

            return SetEventOperation(tgtPort, profilePosition, inputPayload);
        }

        /// <summary>
        /// Sends a caller-built record unchanged with the ProfileId request type; the overload
        /// above builds the 7-byte form.
        /// </summary>
        public EahpCommandResult SetEventOperation(byte tgtPort, byte profilePosition, byte[] payload)
        {
            return Execute(EahpCommand.FPEventOperationChange, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                ProfilePosition = profilePosition,
                ProfileRequestType = EahpProfileRequestType.ProfileId,
                InputPayload = payload
            }, 1024);
        }

        /// <summary>
        /// Reset to default the Event-Operation of specified profile
        /// </summary>
        public EahpCommandResult ResetEventOperation(byte tgtPort, byte profilePosition, byte physicalInputId)
        {
            // Resets one input: ProfileId request type with the input id as the only payload byte.
            return Execute(EahpCommand.FPEventOperationReset, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                ProfilePosition = profilePosition,
                ProfileRequestType = EahpProfileRequestType.ProfileId,
                InputPayload = [physicalInputId]
            }, 1024);
        }

        /// <summary>
        /// Resets the whole profile: Profile request type and no payload, with no input id.
        /// </summary>
        public EahpCommandResult ResetEventOperation(byte tgtPort, byte profilePosition)
        {
            return Execute(EahpCommand.FPEventOperationReset, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                ProfilePosition = profilePosition,
                ProfileRequestType = EahpProfileRequestType.Profile
            }, 1024);
        }

        /// <summary>
        /// Specify the Profile-Name of the specified profile
        /// </summary>
        public EahpCommandResult SetProfileName(byte tgtPort, byte profilePosition, string profileName, int maxPacketBytes = 0, int maxNameBytes = 128, int maxRetry = 1)
        {
            // Same two-phase chunked write as SetDeviceName, but with the profile position and
            // Profile request type on every request. Packet size, name cap and attempts per chunk
            // can be set by the caller. maxRetry is the total number of attempts per chunk, not
            // extra retries, and its default of 1 means a single try.
            try
            {
                // A value of 0 or less picks the connection-based size from ResolveMaxPacketBytes.
                if (maxPacketBytes <= 0)
                {
                    maxPacketBytes = ResolveMaxPacketBytes();
                }

                var data = Encoding.Unicode.GetBytes((profileName ?? string.Empty) + "\0");
                // maxNameBytes includes the 2-byte terminator; with the default of 128, at most 63
                // UTF-16 code units of text fit.
                if (data.Length > maxNameBytes)
                {
                    return EahpCommandResult.Error(-1, $"Profile name is too large ({data.Length} bytes). Max is {maxNameBytes} bytes.");
                }

                if ((data.Length & 1) != 0)
                {
                    return EahpCommandResult.Error(-1, "UTF-16 payload length must be even.");
                }

                // The header announces the total length in SizeValue before any chunk is sent.
                var headerResult = Execute(EahpCommand.FPProfileName, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Write,
                    TgtPort = tgtPort,
                    SessionId = SessionId,
                    ProfilePosition = profilePosition,
                    ProfileRequestType = EahpProfileRequestType.Profile,
                    BufferRequestType = EahpBufferRequestType.Size,
                    SizeValue = (ushort)data.Length
                }, 1024);

                if (!headerResult.IsSuccess)
                {
                    return headerResult;
                }

                // Keep chunks even-length. UTF-16 must not be split by odd-sized chunk boundary.
                int chunkSize = ((maxPacketBytes & 1) == 0) ? maxPacketBytes : (maxPacketBytes - 1);
                // A caller value of 1 rounds down to 0 and is raised to 2 here; a value of 3 gives
                // 2-byte chunks.
                if (chunkSize <= 0)
                {
                    chunkSize = 2;
                }

                // With maxPacketBytes 64 and the name "Gaming" (14 bytes with terminator), a
                // single 14-byte chunk is sent.
                int offset = 0;
                while (offset < data.Length)
                {
                    int remaining = data.Length - offset;
                    int currentChunkSize = Math.Min(chunkSize, remaining);
                    if ((currentChunkSize & 1) != 0)
                    {
                        currentChunkSize -= 1;
                    }

                    if (currentChunkSize <= 0)
                    {
                        currentChunkSize = Math.Min(2, remaining);
                    }

                    var chunk = new byte[currentChunkSize];
                    Array.Copy(data, offset, chunk, 0, currentChunkSize);

                    EahpCommandResult? writeResult = null;
                    // Each chunk is resent until it succeeds or maxRetry attempts are used up.
                    for (int i = 0; i < maxRetry; i++)
                    {
                        writeResult = Execute(EahpCommand.FPProfileName, new EahpCommandParameters
                        {
                            AccessMode = EahpAccessMode.Write,
                            TgtPort = tgtPort,
                            SessionId = SessionId,
                            ProfilePosition = profilePosition,
                            ProfileRequestType = EahpProfileRequestType.Profile,
                            BufferRequestType = EahpBufferRequestType.ArrayBuffer,
                            InputPayload = chunk
                        }, 1024);

                        if (writeResult.IsSuccess)
                        {
                            break;
                        }
                    }

                    // With maxRetry of 0 or less the loop never runs, writeResult stays null, and
                    // the call returns the "Unknown write error" result after the header has
                    // already been accepted.
                    if (writeResult == null || !writeResult.IsSuccess)
                    {
                        return writeResult ?? EahpCommandResult.Error(-1, "Unknown write error");
                    }

                    offset += currentChunkSize;
                }

                // A fresh success result is returned once every chunk has been accepted.
                return EahpCommandResult.Success();
            }
            catch (Exception ex)
            {
                return CreateExceptionResult(nameof(SetProfileName), ex);
            }
        }

        /// <summary>
        /// Get the Profile-Name of the specified profile
        /// </summary>
        public (EahpCommandResult Result, string? ProfileName) GetProfileName(byte tgtPort, byte profilePosition, int maxReadBytes = 128)
        {
            try
            {
                // A value of 0 or less falls back to 128, the same default as the write cap.
                if (maxReadBytes <= 0)
                {
                    maxReadBytes = 128;
                }

                // ArrayBuffer read with the Profile request type for the given position.
                var result = Execute(EahpCommand.FPProfileName, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort,
                    ProfilePosition = profilePosition,
                    ProfileRequestType = EahpProfileRequestType.Profile,
                    BufferRequestType = EahpBufferRequestType.ArrayBuffer
                }, maxReadBytes);

                // Any non-empty payload is decoded; one byte is enough to pass this check.
                if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
                {
                    return (result, null);
                }

                // The reply is decoded as UTF-16 little-endian and trailing NUL characters are
                // removed.
                var name = Encoding.Unicode.GetString(result.OutputPayload).TrimEnd('\0');
                return (result, name);
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetProfileName), ex), null);
            }
        }

        // MARK: - 0x2001 : C.M Button to General

        /// <summary>
        /// Acquires a standard button mapping related to a physical input
        /// </summary>
        public (EahpCommandResult Result, byte? GeneralMapping) GetButtonToGeneral(byte tgtPort = 0, byte physicalInputId = 0)
        {
            // The physical input id travels in Definition; the mapping is one reply byte.
            var result = Execute(EahpCommand.CmButtonToGeneral, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Read,
                TgtPort = tgtPort,
                Definition = physicalInputId
            }, 1);

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        /// <summary>
        /// Sets a standard button mapping related to a physical input
        /// </summary>
        public EahpCommandResult SetButtonToGeneral(byte tgtPort, byte physicalInputId, byte generalMapping)
        {
            // Writes the mapping byte for the input named in Definition.
            return Execute(EahpCommand.CmButtonToGeneral, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                Definition = physicalInputId,
                InputPayload = [generalMapping]
            }, 1024);
        }

        /// <summary>
        /// Sets a standard button mapping without specifying a physical input
        /// </summary>
        public EahpCommandResult SetButtonToGeneral(byte tgtPort, byte generalMapping)
        {
            // Same command with Definition left unset; only the mapping byte is sent.
            return Execute(EahpCommand.CmButtonToGeneral, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                InputPayload = [generalMapping]
            }, 1024);
        }

        // MARK: - 0x2002 : C.M Scroll By Cursor

        /// <summary>
        /// Check the current Scroll-By-Cursor setting
        /// </summary>
        public (EahpCommandResult Result, EahpCmScrollByCursor? Setting) GetScrollByCursor(byte tgtPort = 0)
        {
            try
            {
                // Fixed-struct read of the four scroll values.
                var size = Marshal.SizeOf<EahpCmScrollByCursor>();
                var result = Execute(EahpCommand.CmScrollByCursor, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort
                }, size);

                if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < size)
                {
                    return (result, null);
                }

                var data = BytesToStruct<EahpCmScrollByCursor>(result.OutputPayload);
                return (result, data);
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetScrollByCursor), ex), null);
            }
        }

        /// <summary>
        /// Change the Scroll-By-Cursor setting
        /// </summary>
        public EahpCommandResult SetScrollByCursor(byte tgtPort, ushort up, ushort down, ushort left, ushort right)
        {
            // Four 16-bit values at offsets 0, 2, 4 and 6 in the order up, down, left, right, in
            // BitConverter's byte order; on a little-endian host, up = 1 with the rest 0 gives [1,
            // 0, 0, 0, 0, 0, 0, 0].
            var inputPayload = new byte[8];
            BitConverter.GetBytes(up).CopyTo(inputPayload, 0);
            BitConverter.GetBytes(down).CopyTo(inputPayload, 2);
            BitConverter.GetBytes(left).CopyTo(inputPayload, 4);
            BitConverter.GetBytes(right).CopyTo(inputPayload, 6);

            return Execute(EahpCommand.CmScrollByCursor, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                InputPayload = inputPayload
            }, 1024);
        }

        // MARK: - 0x2101 : C.M Report Rate

        /// <summary>
        /// Get the Report-Rate information
        /// </summary>
        public (EahpCommandResult Result, ushort[]? ReportRateList) GetReportRate(byte tgtPort, byte connectionNo)
        {
            // No try block, so any exception thrown by Execute reaches the caller. The reply is
            // read as packed 16-bit rates for one connection.
            var result = Execute(EahpCommand.CmReportRate, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Read,
                TgtPort = tgtPort,
                ConnectionNo = connectionNo,
                BufferRequestType = EahpBufferRequestType.ArrayBuffer
            }, 512);

            if (!result.IsSuccess || result.OutputPayload == null)
            {
                return (result, null);
            }

            // An odd trailing byte is dropped; an empty successful reply gives an empty array.
            var count = result.OutputPayload.Length / 2;
            var rates = new ushort[count];
            for (int i = 0; i < count; i++)
            {
                rates[i] = BitConverter.ToUInt16(result.OutputPayload, i * 2);
            }

            return (result, rates);
        }

        /// <summary>
        /// Change the Report-Rate setting (Saved in DRAM)
        /// </summary>
        public EahpCommandResult SetReportRateDram(byte tgtPort, byte reportRate)
        {
            // The new rate is sent as a single byte to the DRAM variant of the command;
            // SetReportRate sends the same byte form to the flash variant.
            return Execute(EahpCommand.CmReportRateDram, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                InputPayload = [reportRate]
            }, 1024);
        }

        // MARK: - 0x2103 : C.M DPI list

        /// <summary>
        /// Obtain the list of supportable DPI on the connection target device
        /// </summary>
        public (EahpCommandResult Result, EahpStepRange[] DpiRanges) GetAvailableDpiList(byte tgtPort = 0)
        {
            try
            {
                // StepStackBuffer read with a size argument of 256. Each 6-byte record holds
                // start, step and count as 16-bit values.
                var result = Execute(EahpCommand.CmAvailableDpiList, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort,
                    BufferRequestType = EahpBufferRequestType.StepStackBuffer
                }, 256);

                // Failures and replies shorter than one record return an empty array, never null,
                // so callers must check Result to tell a failure from an empty list.
                if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 6)
                {
                    return (result, Array.Empty<EahpStepRange>());
                }

                var dpiRanges = new List<EahpStepRange>();
                // The bound i + 5 < Length makes sure all six bytes of a record exist, and a
                // partial trailing record is skipped; 14 bytes give two records.
                for (int i = 0; i + 5 < result.OutputPayload.Length; i += 6)
                {
                    // On a little-endian host, bytes 64 00 32 00 0A 00 decode to Start 100, Step
                    // 50 and Count 10.
                    var start = BitConverter.ToUInt16(result.OutputPayload, i);
                    var step = BitConverter.ToUInt16(result.OutputPayload, i + 2);
                    var count = BitConverter.ToUInt16(result.OutputPayload, i + 4);

                    dpiRanges.Add(new EahpStepRange
                    {
                        Start = start,
                        Step = step,
                        Count = count
                    });
                }

                return (result, dpiRanges.ToArray());
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetAvailableDpiList), ex), Array.Empty<EahpStepRange>());
            }
        }

        /// <summary>
        /// Check the DPI-DRAM setting of the connection target device
        /// </summary>
        public (EahpCommandResult Result, ushort? Dpi) GetDpiDram(byte tgtPort)
        {
            try
            {
                // Reads back the value SetDpiDram writes (CmDpiDram) with a size argument of 2, then
                // reads the first two reply bytes as a 16-bit DPI value.
                var result = Execute(EahpCommand.CmDpiDram, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort
                }, 2);

                if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 2)
                {
                    return (result, null);
                }

                var dpi = BitConverter.ToUInt16(result.OutputPayload, 0);
                return (result, dpi);
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetDpiDram), ex), null);
            }
        }

        /// <summary>
        /// Set the DPI-DRAM setting
        /// </summary>
        public EahpCommandResult SetDpiDram(byte tgtPort, ushort dpi)
        {
            // The DPI is sent as its two BitConverter bytes through the CmDpiDram command.
            return Execute(EahpCommand.CmDpiDram, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                InputPayload = BitConverter.GetBytes(dpi)
            }, 1024);
        }

        /// <summary>
        /// Get the fixed DPI selection list of the connection target device
        /// </summary>
        public (EahpCommandResult Result, ushort[] DpiList) GetDpiList(byte tgtPort = 0)
        {
            try
            {
                // Reply layout: a count byte, then up to ten 16-bit values, which gives the size
                // argument of 21 = 1 + 10 × 2.
                var result = Execute(EahpCommand.CmDpiList, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort
                }, 1 + (10 * 2));

                if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
                {
                    // Failure returns an empty array rather than null, so Result must be checked
                    // to tell failure from an empty list.
                    return (result, Array.Empty<ushort>());
                }

                // The count comes from the device and is not trusted alone; the loop below also
                // checks each index against the payload length.
                var count = result.OutputPayload[0];
                var dpiList = new List<ushort>();

                // The loop stops after count entries or when the index check against the payload
                // length fails, so an overstated count cannot read past the array.
                for (int i = 0; i < count && (1 + (i * 2) + 1) < result.OutputPayload.Length; i++)
                {
                    dpiList.Add(BitConverter.ToUInt16(result.OutputPayload, 1 + (i * 2)));
                }

                return (result, dpiList.ToArray());
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetDpiList), ex), Array.Empty<ushort>());
            }
        }

        /// <summary>
        /// Change the fixed DPI selection list of the connection target device (In Dongle mode)
        /// </summary>
        public EahpCommandResult SetDpiList(byte tgtPort, ushort[] dpiList)
        {
            // At most ten values are sent and extra entries are ignored. A null dpiList throws,
            // and this method has no catch.
            var count = (byte)Math.Min(dpiList.Length, 10);
            // The payload is always 21 bytes, with unused slots zero; on a little-endian host
            // {800, 1600} gives [2, 0x20, 0x03, 0x40, 0x06] followed by 16 zeros.
            var inputPayload = new byte[1 + (10 * 2)];
            inputPayload[0] = count;

            for (int i = 0; i < count; i++)
            {
                var dpiBytes = BitConverter.GetBytes(dpiList[i]);
                inputPayload[1 + (i * 2)] = dpiBytes[0];
                inputPayload[1 + (i * 2) + 1] = dpiBytes[1];
            }

            return Execute(EahpCommand.CmDpiList, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                InputPayload = inputPayload
            }, 1024);
        }

        // MARK: - 0x2902 : C.M HAT Gesture Threshold

        /// <summary>
        /// Get the HAT gesture threshold value
        /// </summary>
        public (EahpCommandResult Result, ushort? Threshold) GetHatGestureThreshold(byte tgtPort = 0)
        {
            try
            {
                // Two-byte read; the threshold is the first two reply bytes as a 16-bit value.
                var result = Execute(EahpCommand.CmHatGestureThreshold, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort
                }, 2);

                if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 2)
                {
                    return (result, null);
                }

                var threshold = BitConverter.ToUInt16(result.OutputPayload, 0);
                return (result, threshold);
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetHatGestureThreshold), ex), null);
            }
        }

        /// <summary>
        /// Change the HAT gesture threshold value
        /// </summary>
        public EahpCommandResult SetHatGestureThreshold(byte tgtPort, ushort threshold)
        {
            // The threshold is sent as its two BitConverter bytes.
            return Execute(EahpCommand.CmHatGestureThreshold, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                InputPayload = BitConverter.GetBytes(threshold)
            }, 1024);
        }

        /// <summary>
        /// Gets the current Profile-Select value
        /// </summary>
        public (EahpCommandResult Result, byte? ProfileSelect) GetProfileSelect(byte tgtPort = 0)
        {
            // Single-byte read of the selected profile value.
            var result = Execute(EahpCommand.CmProfileSelect, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Read,
                TgtPort = tgtPort
            }, 1);

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        /// <summary>
        /// Change the Profile-Select value
        /// </summary>
        public EahpCommandResult SetProfileSelect(byte tgtPort, byte profileSelect)
        {
            // The new selection is the single payload byte, written with the held SessionId.
            return Execute(EahpCommand.CmProfileSelect, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                InputPayload = [profileSelect]
            }, 1024);
        }

        /// <summary>
        /// Change the Report-Rate setting (Saved in Flash ROM)
        /// </summary>
        public EahpCommandResult SetReportRate(byte tgtPort, byte reportRate)
        {
            // Flash variant of the report-rate write, taking the same single-byte form as
            // SetReportRateDram.
            return Execute(EahpCommand.CmReportRateFlash, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                InputPayload = [reportRate]
            }, 1024);
        }

        // MARK: - 0x2A01 : C.M VScroll Settings

        /// <summary>
        /// Check the current vertical wheel setting
        /// </summary>
        public (EahpCommandResult Result, byte? VScrollSetting) GetVScrollSettings(byte tgtPort, byte profilePosition)
        {
            // Vertical wheel setting for one profile position, read with the ProfileId request
            // type; the reply is one byte.
            var result = Execute(EahpCommand.CmVScrollSettings, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Read,
                TgtPort = tgtPort,
                ProfilePosition = profilePosition,
                ProfileRequestType = EahpProfileRequestType.ProfileId
            }, 1);

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        /// <summary>
        /// Change the vertical wheel setting
        /// </summary>
        public EahpCommandResult SetVScrollSettings(byte tgtPort, byte profilePosition, byte vScrollSetting)
        {
            // Writes the single setting byte for the given profile position.
            return Execute(EahpCommand.CmVScrollSettings, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                ProfilePosition = profilePosition,
                ProfileRequestType = EahpProfileRequestType.ProfileId,
                InputPayload = [vScrollSetting]
            }, 1024);
        }

        /// <summary>
        /// Check the current horizontal wheel setting
        /// </summary>
        public (EahpCommandResult Result, byte? HScrollSetting) GetHScrollSettings(byte tgtPort, byte profilePosition)
        {
            // Horizontal counterpart of GetVScrollSettings, with the same request shape and a
            // one-byte reply.
            var result = Execute(EahpCommand.CmHScrollSettings, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Read,
                TgtPort = tgtPort,
                ProfilePosition = profilePosition,
                ProfileRequestType = EahpProfileRequestType.ProfileId
            }, 1);

            if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 1)
            {
                return (result, null);
            }

            return (result, result.OutputPayload[0]);
        }

        /// <summary>
        /// Change the horizontal wheel setting
        /// </summary>
        public EahpCommandResult SetHScrollSettings(byte tgtPort, byte profilePosition, byte hScrollSetting)
        {
            // Writes the single horizontal setting byte for the given profile position.
            return Execute(EahpCommand.CmHScrollSettings, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                ProfilePosition = profilePosition,
                ProfileRequestType = EahpProfileRequestType.ProfileId,
                InputPayload = [hScrollSetting]
            }, 1024);
        }

        /// <summary>
        /// Get the current DPI value and DPI setting including DPI selection list
        /// </summary>
        public (EahpCommandResult Result, EahpCmFpDoDpi? DpiSettings) GetDpiSettings(byte tgtPort, byte profilePosition)
        {
            try
            {
                // Fixed-struct read for one profile position using the ProfileId request type.
                var size = Marshal.SizeOf<EahpCmFpDoDpi>();
                var result = Execute(EahpCommand.CmDoDpi, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort,
                    ProfilePosition = profilePosition,
                    ProfileRequestType = EahpProfileRequestType.ProfileId
                }, size);

                if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < size)
                {
                    return (result, null);
                }

                var data = BytesToStruct<EahpCmFpDoDpi>(result.OutputPayload);
                return (result, data);
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetDpiSettings), ex), null);
            }
        }

        /// <summary>
        /// Set the current DPI setting
        /// </summary>
        public EahpCommandResult SetDpiSetting(byte tgtPort, byte profilePosition, byte dpiIndex)
        {
            // Selects the active entry by index, sent as one byte; the index is not checked
            // against the list from GetDpiSettingList.
            return Execute(EahpCommand.CmDoDpi, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                ProfilePosition = profilePosition,
                ProfileRequestType = EahpProfileRequestType.ProfileId,
                InputPayload = [dpiIndex]
            }, 1024);
        }

        /// <summary>
        /// Obtains selectable DPI value for DPI setting
        /// </summary>
        public (EahpCommandResult Result, ushort[] DpiList) GetDpiSettingList(byte tgtPort, byte profilePosition)
        {
            try
            {
                // Expected up to 10 DPIs + 1 byte for count = 21 bytes
                var result = Execute(EahpCommand.CmDoDpiList, new EahpCommandParameters
                {
                    AccessMode = EahpAccessMode.Read,
                    TgtPort = tgtPort,
                    ProfilePosition = profilePosition,
                    BufferRequestType = EahpBufferRequestType.ArrayBuffer
                }, 1024);

                // At least 3 bytes are needed, one count byte plus one value; anything shorter
                // gives an empty array.
                if (!result.IsSuccess || result.OutputPayload == null || result.OutputPayload.Length < 3)
                {
                    return (result, Array.Empty<ushort>());
                }

                // The count is read from byte 0, and the loop below is limited both by this count
                // and by the payload length.
                var count = result.OutputPayload[0];
                var dpiList = new List<ushort>();

                // DPI is 2 bytes each, ensure we don't read out of bounds
                for (int i = 0; i < count && (1 + (i * 2) + 1) < result.OutputPayload.Length; i++)
                {
                    var dpi = BitConverter.ToUInt16(result.OutputPayload, 1 + (i * 2));
                    dpiList.Add(dpi);
                }

                return (result, dpiList.ToArray());
            }
            catch (Exception ex)
            {
                return (CreateExceptionResult(nameof(GetDpiSettingList), ex), Array.Empty<ushort>());
            }
        }

        /// <summary>
        /// Change DPI selection value for DPI setting
        /// </summary>
        public EahpCommandResult SetDpiSettings(byte tgtPort, byte profilePosition, ushort[] dpiList)
        {
            // Same 21-byte layout as SetDpiList: at most ten values, unused slots zero, sent for
            // one profile position with the ProfileId request type. A null dpiList throws, and
            // this method has no catch.
            var count = (byte)Math.Min(dpiList.Length, 10);

            // 1 byte (count) + 20 bytes (10 DPIs)
            var inputPayload = new byte[1 + (10 * 2)];
            inputPayload[0] = count;

            for (int i = 0; i < count; i++)
            {
                var dpiBytes = BitConverter.GetBytes(dpiList[i]);
                inputPayload[1 + (i * 2)] = dpiBytes[0];
                inputPayload[1 + (i * 2) + 1] = dpiBytes[1];
            }

            return Execute(EahpCommand.CmDoDpiList, new EahpCommandParameters
            {
                AccessMode = EahpAccessMode.Write,
                TgtPort = tgtPort,
                SessionId = SessionId,
                ProfilePosition = profilePosition,
                ProfileRequestType = EahpProfileRequestType.ProfileId,
                InputPayload = inputPayload
            }, 1024);
        }
    }
}
