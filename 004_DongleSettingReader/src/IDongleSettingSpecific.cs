namespace DongleSettingReader
{
    /// <summary>
    /// Declares the dongle values that DongleSetting exposes: firmware major, feature interface id,
    /// port number and control type.
    /// </summary>
    public interface IDongleSettingSpecific
    {
        public int fw_major { get; set; }
        public int feature_interface_id { get; set; }
        public int port_num { get; set; }
        public string control_type { get; set; }
    }
}
