/*
 * Internal contract for per-application handling: whether a foreground executable is targeted,
 * building a MAPP function config for it, and executing a function number.
 */
using static MappDriver.NativeMethods;
using ReferenceSource;

namespace DeviceControl.SW.SpecificAppExtension;

internal interface ISpecificAppExtension
{
    internal bool IsTargetApp( string foregroundAppFileName );
    /// <summary>
    /// The tuple's success flag tells whether functionConfig holds a usable result.
    /// </summary>
    internal (bool isSuccess, MAPP_FUNCTION_CONFIG functionConfig) CreateMappFunctionConfig( DeviceControlPropertyCollector.Function func, string foregroundAppFileName );
    internal bool Execute( SettingFunctionNumber functionNumber, string foregroundAppFileName );
}
