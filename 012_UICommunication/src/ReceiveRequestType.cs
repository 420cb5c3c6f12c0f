namespace UICommunication
{
    public enum ReceiveRequestType
    {
        /// <summary>
        /// Values are spelled to match the request type strings sent by the UI, so renaming a
        /// member changes what is matched.
        /// </summary>
        none = 0,
        reload_user_setting = 1,
        system_mouse = 2,
        system_bluetooth = 3,
        system_sw_keyboard = 4,
        reload_ma_setting = 5,
        gesture = 6,
        select_window = 7,
        battery = 8,
        app_icon = 9,
        app_list = 10,
        device_setting =11,
        hw_write = 12,
        hw_factory_reset = 13,
        hw_fw_update = 14,
        dongle_read = 15,
        dongle_pairing_start = 16,
        dongle_pairing_stop = 17,
        dongle_port_reset = 18,
    }

}
