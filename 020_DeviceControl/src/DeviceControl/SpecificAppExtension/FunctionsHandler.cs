/*
 * Dispatches foreground-app-specific behavior to a fixed list of ISpecificAppExtension instances,
 * which holds only Excel. Each method asks the extensions in order, and the first one that claims
 * the request decides the result.
 */
using DeviceControlPropertyCollector;
using MappDriver;
using ReferenceSource;
using System.Collections.Generic;

namespace DeviceControl.SpecificAppExtension
{
    internal class FunctionsHandler
    {
        private static readonly IReadOnlyList<ISpecificAppExtension> AppExtensions = new List<ISpecificAppExtension>()
        {
            new Excel(),
        };

        /// <summary>
        /// True when any extension claims the file name.
        /// </summary>
        public static bool IsSpecificApp(string foregroundAppFileName)
        {
            foreach (var item in AppExtensions)
            {
                if (item.IsTargetApp(foregroundAppFileName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the replacement config from the first extension that reports a change; when none
        /// does, the caller's config comes back untouched.
        /// </summary>
        public static MappDriver.NativeMethods.MAPP_FUNCTION_CONFIG ChangeMappFunctionConfig(MappDriver.NativeMethods.MAPP_FUNCTION_CONFIG functionConfig, Function func, string foregroundAppFileName)
        {
            foreach (var item in AppExtensions)
            {
                (bool isChanged, MappDriver.NativeMethods.MAPP_FUNCTION_CONFIG newFunctionConfig) = item.CreateMappFunctionConfig(func, foregroundAppFileName);
                if (isChanged)
                {
                    return newFunctionConfig;
                }
            }
            return functionConfig;      // not special app
        }

        /// <summary>
        /// Stops at the first extension that executes the function; false means no extension
        /// handled it.
        /// </summary>
        internal static bool Execute(SettingFunctionNumber functionNumber, string foregroundAppFileName)
        {
            bool isExecuted = false;
            foreach (var item in AppExtensions)
            {
                isExecuted = item.Execute(functionNumber, foregroundAppFileName);
                if (isExecuted)
                {
                    break;
                }
            }

            return isExecuted;
        }
    }
}
