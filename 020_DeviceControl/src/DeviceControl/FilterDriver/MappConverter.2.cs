/*
 * Lookup tables that translate the application's setting function numbers and tilt buttons into
 * the MAPP driver's function codes and button indexes. ConvertToDriverFunction pairs each listed
 * SettingFunctionNumber with a FunctionConfig that holds a driver function number and an operation
 * byte, and ButtonTypeToMAPP_CONFIG_BUTTON maps the four tilt directions to MAPP_CONFIG_BUTTON
 * values stored as int. FunctionConfig narrows the driver enums to UInt16 and Byte when it is
 * built. Both dictionaries are built once during static initialization and exposed read-only.
 */
using System;
using System.Collections.Generic;
using LogProvider;
using MappDriver.NativeMethods;

namespace DeviceControl.FilterDriver
{
    internal static class MappConverterMap
    {
        /// <summary>
        /// Several settings share one driver function: None and DisableDpiWhilePressingAKey both
        /// map to FUNC_Disable, and ToggledMouseCenter, ForciblyChangeDpiHoldCurrentDpi,
        /// ForciblyChangeDpiCycleStandardDpi, HalfDpiWhilePressingAKey and GyroScopeButton all map
        /// to FUNC_AppControl. Tilt and scroll entries share one function per axis and differ only
        /// by operation; for example TiltLeft becomes FUNC_HorizontalWheel with
        /// FUNC_OPERATION_Left. Entries that give no operation get FUNC_OPERATION_SetProp. A
        /// setting not listed throws KeyNotFoundException through the indexer, and a duplicate key
        /// would make the collection initializer throw while the type initializes.
        /// </summary>
        internal static readonly IReadOnlyDictionary<ReferenceSource.SettingFunctionNumber, FunctionConfig> ConvertToDriverFunction =
            new Dictionary<ReferenceSource.SettingFunctionNumber, FunctionConfig>
            {
                // -- None
                { ReferenceSource.SettingFunctionNumber.None,                                   new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_Disable ) },
                // -- マウスボタン
                { ReferenceSource.SettingFunctionNumber.LeftClick,                              new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_LeftButton ) },
                { ReferenceSource.SettingFunctionNumber.RightClick,                             new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_RightButton ) },
                { ReferenceSource.SettingFunctionNumber.MouseCenter,                            new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_MiddleButton ) },
                { ReferenceSource.SettingFunctionNumber.ToggledMouseCenter,                     new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_AppControl ) },
                { ReferenceSource.SettingFunctionNumber.BrowserBack,                            new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_BackButton ) },
                { ReferenceSource.SettingFunctionNumber.BrowserForward,                         new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_ForwardButton ) },
                { ReferenceSource.SettingFunctionNumber.TiltLeft,                               new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_HorizontalWheel, MappDriver.FullFunctionDefinition.MappOperation.FUNC_OPERATION_Left ) },
                { ReferenceSource.SettingFunctionNumber.TiltRight,                              new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_HorizontalWheel, MappDriver.FullFunctionDefinition.MappOperation.FUNC_OPERATION_Right ) },
                { ReferenceSource.SettingFunctionNumber.ScrollUp,                               new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_VerticalWheel, MappDriver.FullFunctionDefinition.MappOperation.FUNC_OPERATION_Up ) },
                { ReferenceSource.SettingFunctionNumber.ScrollDown,                             new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_VerticalWheel, MappDriver.FullFunctionDefinition.MappOperation.FUNC_OPERATION_Down ) },
                // -- DPI
                { ReferenceSource.SettingFunctionNumber.ForciblyChangeDpiCycleCurrentDpi,       new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_CpiCycle ) },
                { ReferenceSource.SettingFunctionNumber.DoubleDpiWhilePressingAKey,             new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_CpiTemporary ) },
                { ReferenceSource.SettingFunctionNumber.ForciblyChangeDpiHoldCurrentDpi,        new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_AppControl ) },
                { ReferenceSource.SettingFunctionNumber.DpiUp,                                  new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_CpiUp ) },
                { ReferenceSource.SettingFunctionNumber.DisableDpiWhilePressingAKey,            new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_Disable ) },
                { ReferenceSource.SettingFunctionNumber.ForciblyChangeDpiCycleStandardDpi,      new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_AppControl ) },
                { ReferenceSource.SettingFunctionNumber.HalfDpiWhilePressingAKey,               new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_AppControl ) },
                { ReferenceSource.SettingFunctionNumber.DpiDown,                                new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_CpiDown ) },
                { ReferenceSource.SettingFunctionNumber.Back,                                   new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_Back ) },
                { ReferenceSource.SettingFunctionNumber.Forward,                                new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_Forward ) },
                { ReferenceSource.SettingFunctionNumber.DesktopLeft,                            new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_DesktopLeft ) },
                { ReferenceSource.SettingFunctionNumber.DesktopRight,                           new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_DesktopRight ) },
                { ReferenceSource.SettingFunctionNumber.TaskView,                               new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_TaskView ) },
                { ReferenceSource.SettingFunctionNumber.ShowDesktop,                            new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_ShowDesktop ) },
                { ReferenceSource.SettingFunctionNumber.GyroScopeButton,                        new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_AppControl ) },
                { ReferenceSource.SettingFunctionNumber.GyroScopeSensorChange,                  new FunctionConfig( MappDriver.FullFunctionDefinition.MappFunc.FUNC_GyroSensorChange ) },
            };
        /// <summary>
        /// Only TILT_UP, TILT_DOWN, TILT_RIGHT and TILT_LEFT have entries; any other ButtonType is
        /// absent and must be looked up with TryGetValue.
        /// </summary>
        internal static readonly IReadOnlyDictionary<ReferenceSource.ButtonType, int> ButtonTypeToMAPP_CONFIG_BUTTON =
            new Dictionary<ReferenceSource.ButtonType, int>
            {
                { ReferenceSource.ButtonType.TILT_UP,    (int)MAPP_CONFIG_BUTTON.MAPP_CONFIG_BUTTON_TILT_U },
                { ReferenceSource.ButtonType.TILT_DOWN,  (int)MAPP_CONFIG_BUTTON.MAPP_CONFIG_BUTTON_TILT_D },
                { ReferenceSource.ButtonType.TILT_RIGHT, (int)MAPP_CONFIG_BUTTON.MAPP_CONFIG_BUTTON_TILT_R },
                { ReferenceSource.ButtonType.TILT_LEFT,  (int)MAPP_CONFIG_BUTTON.MAPP_CONFIG_BUTTON_TILT_L }
            };
    }

    /// <summary>
    /// An immutable pair of a driver function number and an operation code, as used by the
    /// conversion table.
    /// </summary>
    internal class FunctionConfig
    {
        /// <summary>
        /// The MappFunc value narrowed to UInt16.
        /// </summary>
        internal UInt16 No { get; }
        /// <summary>
        /// The MappOperation value narrowed to Byte.
        /// </summary>
        internal Byte Operation { get; }

        /// <summary>
        /// Operation defaults to FUNC_OPERATION_SetProp, which the table relies on for every entry
        /// that names only a function.
        /// </summary>
        internal FunctionConfig(MappDriver.FullFunctionDefinition.MappFunc no, MappDriver.FullFunctionDefinition.MappOperation op = MappDriver.FullFunctionDefinition.MappOperation.FUNC_OPERATION_SetProp)
        {
            No = (UInt16)no;
            Operation = (Byte)op;
        }
    }
}
