/*
 * Converts an application function identifier between a packed struct and a ushort array, and
 * builds or checks identifiers against a function Guid. Decode pins the incoming array and
 * marshals the struct out of its memory, while Encode pins a newly sized array and marshals the
 * struct into it. Create fills the struct with a function number, a button position and the first
 * six bytes of a Guid, and IsMatchAppFunctionId compares stored bytes with that same Guid prefix.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using DeviceControl.FunctionExecute;
using ReferenceSource;

namespace DeviceControl.FilterDriver
{
    public static class MappConfigDataAdapter
    {
        /// <summary>
        /// Pack = 1 leaves no padding, so the native layout is 1 byte ButtonPos, 2 bytes Function
        /// and 6 bytes RandomID, 9 bytes in all.
        /// </summary>
        [StructLayout( LayoutKind.Sequential, Pack = 1 )]
        public struct APP_FUNCTION_ID
        {
            public byte        ButtonPos;
            public ushort      Function;
            [MarshalAs( UnmanagedType.ByValArray, SizeConst = RANDOM_ID_MAX )]
            public byte[]      RandomID;

            /// <summary>
            /// The parameterless constructor allocates RandomID so Create can copy into it;
            /// default(APP_FUNCTION_ID) skips this and leaves RandomID null.
            /// </summary>
            public APP_FUNCTION_ID()
            {
                ButtonPos = (byte)ButtonType.InValid;
                Function = 0;
                RandomID = new byte[ RANDOM_ID_MAX ];
            }
        }

        const int RANDOM_ID_MAX = 6;
        public static APP_FUNCTION_ID DecodeAppFunctionId( ushort[] data )
        {
            var appFuncId = new APP_FUNCTION_ID();

            // Pinning stops the GC from moving the array while its raw address is read; data needs
            // at least five elements to cover the 9-byte struct.
            var hObj = GCHandle.Alloc( data, GCHandleType.Pinned );
            try
            {
                object? result = Marshal.PtrToStructure( hObj.AddrOfPinnedObject(), typeof(APP_FUNCTION_ID) );
                // If marshalling yields null, the constructor-built value with an InValid button
                // and zeroed RandomID is returned.
                if( result != null )
                {
                    appFuncId = (APP_FUNCTION_ID)result;
                }
            }
            finally
            {
                hObj.Free();
            }

            return appFuncId;
        }

        public static ushort[] EncodeAppFunctionId( APP_FUNCTION_ID app )
        {
            // Example: SizeOf is 9 bytes, so Ceiling(9 / 2.0) = 5 ushorts (10 bytes) are allocated
            // and the final byte stays zero.
            var data = new ushort[ (int)Math.Ceiling( Marshal.SizeOf( app ) / 2.0 ) ];

            var hObj = GCHandle.Alloc( data, GCHandleType.Pinned );
            try
            {
                // fDeleteOld is false because the target is a fresh array with no earlier
                // structure to release.
                Marshal.StructureToPtr( app, hObj.AddrOfPinnedObject(), false );
            }
            finally
            {
                hObj.Free();
            }

            return data;
        }

        public static APP_FUNCTION_ID Create( SettingFunctionNumber functionNumber, Guid functionGuid, ButtonType buttonType = ButtonType.InValid )
        {
            Random rand = new();

            var app = new APP_FUNCTION_ID();
            app.Function   = (ushort)functionNumber;
            app.ButtonPos  = (byte?)buttonType ?? (byte)ButtonType.InValid;
            // Only the first RANDOM_ID_MAX (6) bytes of the 16-byte Guid are stored.
            Buffer.BlockCopy( functionGuid.ToByteArray(), 0, app.RandomID, 0, app.RandomID.Length );

            return app;
        }

        public static bool IsMatchAppFunctionId( byte[] randomId, Guid functionGuid )
        {
            // Takes the Guid prefix as long as randomId; a randomId longer than 16 bytes makes
            // AsSpan throw ArgumentOutOfRangeException.
            var guidRandomId = functionGuid.ToByteArray().AsSpan<byte>( 0, randomId.Length ).ToArray();
            return randomId.SequenceEqual( guidRandomId );
        }
    }
}
