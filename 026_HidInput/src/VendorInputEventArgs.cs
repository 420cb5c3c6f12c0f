/*
 * One app-function report of the filter driver: the interface path of the vendor collection it
 * came from, the button state and the APP_FUNCTION_ID words of the function assigned to the button.
 */
namespace HidInput
{
    public class VendorInputEventArgs
    {
        public VendorInputEventArgs(string instancePath, ushort function, ushort[] data)
        {
            InstancePath = instancePath;
            Function = function;
            Data = data;
        }

        public string InstancePath { get; }

        /// <summary>
        /// The button state, a MappFunc code.
        /// </summary>
        public ushort Function { get; }

        /// <summary>
        /// The packed APP_FUNCTION_ID that MappConfigDataAdapter.DecodeAppFunctionId reads, then any
        /// further words of the report.
        /// </summary>
        public ushort[] Data { get; }
    }
}
