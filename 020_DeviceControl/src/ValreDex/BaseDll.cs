/*
 * Loads a native DLL with LoadLibrary and hands out its exports as delegates through
 * GetProcAddress. A DLL or export that cannot be found gives a null delegate instead of an
 * exception, so ApiFunction's static fields still initialize: calling such a field throws, and
 * HardwareService turns that into a logged false.
 */
using System.Runtime.InteropServices;

namespace ValreDex
{
    /// <summary>
    /// DLLの読み込みと関数の取得を行うクラスです
    /// </summary>
    internal class BaseDll
    {
        private readonly nint module;

        public BaseDll(string dllName)
        {
            try
            {
                module = NativeMethods.LoadLibrary(dllName);
            }
            catch (DllNotFoundException)
            {
                // Not on Windows (no kernel32): the same as a DLL that is not installed.
                module = 0;
            }
        }

        /// <summary>
        /// Returns the export as a delegate of type T, or null when the DLL or the export is missing.
        /// </summary>
        public T LoadFunction<T>(string functionName) where T : Delegate
        {
            if (module == 0)
            {
                return null!;
            }

            var address = NativeMethods.GetProcAddress(module, functionName);
            return address == 0 ? null! : Marshal.GetDelegateForFunctionPointer<T>(address);
        }
    }
}
