/*
 * Identity and agent members; of these, DeviceTypeIsSame reads only agent.
 */
namespace DeviceSettingReader
{
    public interface ISharedSetting
    {
        public int vid { get; set; }
        public int pid { get; set; }
        public int rev { get; set; }
        public string name { get; set; }
        public Agent agent { get; set; }
    }
}
