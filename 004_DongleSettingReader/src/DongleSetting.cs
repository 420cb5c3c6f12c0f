/*
 * Holds one dongle configuration record as read from JSON. String and nested object properties
 * default to empty values rather than null, so a record missing those fields, or the empty record
 * returned on a failed lookup, can be read without null checks.
 */
using DeviceSettingReader;
using Sytemex.ErrorCollector;
using ReferenceSource;
using JsonIO;

namespace DongleSettingReader
{
    public class DongleSetting : ISharedSetting, IDongleSettingSpecific
    {
        /// <summary>
        /// vid, pid and rev are the keys the loader matches on; a rev that Revision.IsZero accepts
        /// makes the record match any revision.
        /// </summary>
        public int vid { get; set; }
        public int pid { get; set; }
        public int rev { get; set; }
        public string name { get; set; } = string.Empty;

        public string min_supported_fw_ver { get; set; } = string.Empty;
        public int feature_interface_id { get; set; }
        public int port_num { get; set; }
        public string control_type { get; set; } = string.Empty;
        public ProductCode product_code { get; set; } = new ProductCode();
        public View view { get; set; } = new View();
        public Agent agent { get; set; } = new Agent();
    }

public class View
{
    public string logo { get; set; } = string.Empty;
    public string image_home { get; set; } = string.Empty;
}

    public class ProductCode
    {
        public ushort hid { get; set; }
    }

    public interface IDongleSettingSpecific
    {
        string min_supported_fw_ver { get; set; }
        int feature_interface_id { get; set; }
        int port_num { get; set; }
        string control_type { get; set; }
        ProductCode product_code { get; set; }
    }
}
