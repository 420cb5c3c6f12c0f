namespace DeviceControlPropertyCollector
{
    /// <summary>
    /// The speed setting class
    /// </summary>
    public class SpeedSetting
    {
        /// <summary>
        /// Horizontal scroll speed
        /// </summary>
        public int HorizontalScrollSpeed { get; internal set; }
        /// <summary>
        /// Vertical scroll speed
        /// </summary>
        public int VerticalScrollSpeed { get; internal set; }
        /// <summary>
        /// Pointer speed
        /// </summary>
        public int PointerSpeed { get; internal set; }
    }
}
