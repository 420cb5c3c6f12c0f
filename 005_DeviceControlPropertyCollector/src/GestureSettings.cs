using ReferenceSource;

namespace DeviceControlPropertyCollector
{
    /// <summary>
    /// Gesture setting class
    /// </summary>
    public class GestureSettings
    {
        /// <summary>
        /// Indicates whether stroke is drawn or not
        /// </summary>
        public bool ShowStroke { get; internal set; }
        /// <summary>
        /// Gesture settings
        /// </summary>
        public GestureItem[] GestureCollection { get; internal set; } = [];
    }

    /// <summary>
    /// Gesture setting item class
    /// </summary>
    public class GestureItem
    {
        /// <summary>
        /// Gesture directions
        /// </summary>
        public string[] Direction { get; internal set; } = [];
        /// <summary>
        /// Assigned function
        /// </summary>
        public Function Function { get; internal set; } = new(SettingFunctionNumber.None, ButtonType.None);
        /// <summary>
        /// Explanatory text
        /// </summary>
        public string Explain { get; internal set; } = string.Empty;
    }
}
