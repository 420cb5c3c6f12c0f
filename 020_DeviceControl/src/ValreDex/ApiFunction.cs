/*
 * Binds functions of HardwareService.dll to static delegate fields, so other code in this assembly
 * can call them like ordinary methods. One BaseDll object is built first. Every later field
 * initializer then asks it, through LoadFunction with a delegate type and a name string, for a
 * delegate of that type. All these initializers run together during type initialization, which the
 * runtime performs once, at or before the first access to any field, so no caller has to start
 * loading itself. If any one initializer throws, the whole class fails and each later access to
 * any of its fields throws TypeInitializationException.
 */
namespace ValreDex
{
    /// <summary>
    /// HardwareService로의 API 접근을 허용하는 클래스입니다
    /// </summary>
    internal static class ApiFunction
    {
        /// <summary>
        /// This must stay the first field. Static field initializers run in textual order, so every
        /// LoadFunction call below sees this instance already built. Declared lower down, it would
        /// still be null when the earlier initializers ran, and they would throw
        /// NullReferenceException, wrapped in TypeInitializationException. All the fields share
        /// this one instance.
        /// </summary>
        private static BaseDll baseDll = new BaseDll("HardwareService.dll");

        /// <inheritdoc cref="ApiDelegate.g_initialize_link_delegate"/>
        internal static ApiDelegate.g_initialize_link_delegate g_initialize_link =
            baseDll.LoadFunction<ApiDelegate.g_initialize_link_delegate>("g_initialize_link");

        /// <inheritdoc cref="ApiDelegate.g_destroy_link_delegate"/>
        internal static ApiDelegate.g_destroy_link_delegate g_destroy_link =
            baseDll.LoadFunction<ApiDelegate.g_destroy_link_delegate>("g_destroy_link");

        /// <inheritdoc cref="ApiDelegate.db_initialize_delegate"/>
        internal static ApiDelegate.db_initialize_delegate db_initialize =
            baseDll.LoadFunction<ApiDelegate.db_initialize_delegate>("db_initialize");

        /// <inheritdoc cref="ApiDelegate.db_destroy_delegate"/>
        internal static ApiDelegate.db_destroy_delegate db_destroy =
            baseDll.LoadFunction<ApiDelegate.db_destroy_delegate>("db_destroy");

        /// <inheritdoc cref="ApiDelegate.get_device_information_delegate"/>
        internal static ApiDelegate.get_device_information_delegate get_device_information =
            baseDll.LoadFunction<ApiDelegate.get_device_information_delegate>("get_device_information");

        /// <inheritdoc cref="ApiDelegate.get_dongle_device_connection_state_delegate"/>
        internal static ApiDelegate.get_dongle_device_connection_state_delegate get_dongle_device_connection_state =
            baseDll.LoadFunction<ApiDelegate.get_dongle_device_connection_state_delegate>("get_dongle_device_connection_state");

        /// <inheritdoc cref="ApiDelegate.get_user_tablespace_delegate"/>
        internal static ApiDelegate.get_user_tablespace_delegate get_user_tablespace =
            baseDll.LoadFunction<ApiDelegate.get_user_tablespace_delegate>("get_user_tablespace");

        /// <inheritdoc cref="ApiDelegate.run_reboot_delegate"/>
        internal static ApiDelegate.run_reboot_delegate run_reboot =
            baseDll.LoadFunction<ApiDelegate.run_reboot_delegate>("run_reboot");

        /// <inheritdoc cref="ApiDelegate.get_device_flagged_config_delegate"/>
        internal static ApiDelegate.get_device_flagged_config_delegate get_device_flagged_config =
            baseDll.LoadFunction<ApiDelegate.get_device_flagged_config_delegate>("get_device_flagged_config");

        /// <inheritdoc cref="ApiDelegate.set_device_flagged_config_delegate"/>
        internal static ApiDelegate.set_device_flagged_config_delegate set_device_flagged_config =
            baseDll.LoadFunction<ApiDelegate.set_device_flagged_config_delegate>("set_device_flagged_config");

        /// <inheritdoc cref="ApiDelegate.set_device_mode_delegate"/>
        internal static ApiDelegate.set_device_mode_delegate set_device_mode =
            baseDll.LoadFunction<ApiDelegate.set_device_mode_delegate>("set_device_mode");
        /// <inheritdoc cref="ApiDelegate.set_device_temp_config_delegate"/>
        internal static ApiDelegate.set_device_temp_config_delegate set_device_temp_config =
            baseDll.LoadFunction<ApiDelegate.set_device_temp_config_delegate>("set_device_temp_config");

        /// <inheritdoc cref="ApiDelegate.run_factory_reset_delegate"/>
        internal static ApiDelegate.run_factory_reset_delegate run_factory_reset =
            baseDll.LoadFunction<ApiDelegate.run_factory_reset_delegate>("run_factory_reset");


        /// <summary>
        /// From here to the next documented field, five wireless USB entries are bound the same way
        /// as the rest. Each initializer names the delegate type twice, once as the field type and
        /// once as the type argument, and passes the name as a separate string that matches the
        /// field name. Renaming a field therefore leaves the looked-up string unchanged. Editing
        /// only the string changes what LoadFunction is asked for, and the compiler gives no error.
        /// </summary>
        internal static ApiDelegate.get_wireless_usb_paired_device_state_delegate get_wireless_usb_paired_device_state =
            baseDll.LoadFunction<ApiDelegate.get_wireless_usb_paired_device_state_delegate>("get_wireless_usb_paired_device_state");

        /// <summary>
        /// Like every field in this class, this one is bound eagerly: its lookup runs during type
        /// initialization even if no caller ever invokes remove_wireless_usb_paired_device.
        /// </summary>
        internal static ApiDelegate.remove_wireless_usb_paired_device_delegate remove_wireless_usb_paired_device =
            baseDll.LoadFunction<ApiDelegate.remove_wireless_usb_paired_device_delegate>("remove_wireless_usb_paired_device");

        /// <summary>
        /// Declaration order here only fixes the order of the LoadFunction calls during
        /// initialization. Nothing in this class makes callers invoke start, is_pairing and cancel
        /// in any particular sequence.
        /// </summary>
        internal static ApiDelegate.start_wireless_usb_pairing_delegate start_wireless_usb_pairing =
            baseDll.LoadFunction<ApiDelegate.start_wireless_usb_pairing_delegate>("start_wireless_usb_pairing");

        /// <summary>
        /// The field is static and not readonly, so it holds whatever LoadFunction returned until
        /// code in this assembly assigns another delegate to it.
        /// </summary>
        internal static ApiDelegate.get_wireless_usb_is_pairing_delegate get_wireless_usb_is_pairing =
            baseDll.LoadFunction<ApiDelegate.get_wireless_usb_is_pairing_delegate>("get_wireless_usb_is_pairing");

        /// <summary>
        /// Invoking the field runs the returned delegate directly. This class adds no locking,
        /// retries or result checks around any of these calls.
        /// </summary>
        internal static ApiDelegate.cancel_wireless_usb_pairing_delegate cancel_wireless_usb_pairing =
            baseDll.LoadFunction<ApiDelegate.cancel_wireless_usb_pairing_delegate>("cancel_wireless_usb_pairing");

        /// <inheritdoc cref="ApiDelegate.clear_user_profiles_delegate"/>
        internal static ApiDelegate.clear_user_profiles_delegate clear_user_profiles =
            baseDll.LoadFunction<ApiDelegate.clear_user_profiles_delegate>("clear_user_profiles");

        /// <inheritdoc cref="ApiDelegate.clear_user_pairings_delgate"/>
        internal static ApiDelegate.clear_user_pairings_delgate clear_user_pairings =
           baseDll.LoadFunction<ApiDelegate.clear_user_pairings_delgate>("clear_user_pairings");

        /// <inheritdoc cref="ApiDelegate.ota_update_delegate"/>
        internal static ApiDelegate.ota_update_delegate ota_update =
            baseDll.LoadFunction<ApiDelegate.ota_update_delegate>("ota_update");

        /// <inheritdoc cref="ApiDelegate.ota_get_version_delegate"/>
        internal static ApiDelegate.ota_get_version_delegate ota_get_version =
            baseDll.LoadFunction<ApiDelegate.ota_get_version_delegate>("ota_get_version");

        /// <inheritdoc cref="ApiDelegate.db_get_button_profile_list_size_delegate"/>
        internal static ApiDelegate.db_get_button_profile_list_size_delegate db_get_button_profile_list_size =
            baseDll.LoadFunction<ApiDelegate.db_get_button_profile_list_size_delegate>("db_get_button_profile_list_size");

        /// <inheritdoc cref="ApiDelegate.db_get_button_profile_list_delegate"/>
        internal static ApiDelegate.db_get_button_profile_list_delegate db_get_button_profile_list =
            baseDll.LoadFunction<ApiDelegate.db_get_button_profile_list_delegate>("db_get_button_profile_list");

        /// <inheritdoc cref="ApiDelegate.db_get_button_profile_size_delegate"/>
        internal static ApiDelegate.db_get_button_profile_size_delegate db_get_button_profile_size =
            baseDll.LoadFunction<ApiDelegate.db_get_button_profile_size_delegate>("db_get_button_profile_size");

        /// <inheritdoc cref="ApiDelegate.db_get_button_profile_delegate"/>
        internal static ApiDelegate.db_get_button_profile_delegate db_get_button_profile =
            baseDll.LoadFunction<ApiDelegate.db_get_button_profile_delegate>("db_get_button_profile");

        /// <inheritdoc cref="ApiDelegate.db_edit_button_function_delegate"/>
        internal static ApiDelegate.db_edit_button_function_delegate db_edit_button_function =
            baseDll.LoadFunction<ApiDelegate.db_edit_button_function_delegate>("db_edit_button_function");

        /// <inheritdoc cref="ApiDelegate.db_get_macro_profile_list_size_delegate"/>
        internal static ApiDelegate.db_get_macro_profile_list_size_delegate db_get_macro_profile_list_size =
            baseDll.LoadFunction<ApiDelegate.db_get_macro_profile_list_size_delegate>("db_get_macro_profile_list_size");

        /// <inheritdoc cref="ApiDelegate.db_get_macro_profile_list_delegate"/>
        internal static ApiDelegate.db_get_macro_profile_list_delegate db_get_macro_profile_list =
            baseDll.LoadFunction<ApiDelegate.db_get_macro_profile_list_delegate>("db_get_macro_profile_list");

        /// <inheritdoc cref="ApiDelegate.db_get_macro_function_list_size_delegate"/>
        internal static ApiDelegate.db_get_macro_function_list_size_delegate db_get_macro_function_list_size =
            baseDll.LoadFunction<ApiDelegate.db_get_macro_function_list_size_delegate>("db_get_macro_function_list_size");

        /// <inheritdoc cref="ApiDelegate.db_get_macro_function_list_delegate"/>
        internal static ApiDelegate.db_get_macro_function_list_delegate db_get_macro_function_list =
            baseDll.LoadFunction<ApiDelegate.db_get_macro_function_list_delegate>("db_get_macro_function_list");

        /// <inheritdoc cref="ApiDelegate.db_edit_preset_macro_function_delegate"/>
        internal static ApiDelegate.db_edit_preset_macro_function_delegate db_edit_preset_macro_function =
            baseDll.LoadFunction<ApiDelegate.db_edit_preset_macro_function_delegate>("db_edit_preset_macro_function");

        /// <inheritdoc cref="ApiDelegate.db_get_cpi_profile_size_delegate"/>
        internal static ApiDelegate.db_get_cpi_profile_size_delegate db_get_cpi_profile_size =
            baseDll.LoadFunction<ApiDelegate.db_get_cpi_profile_size_delegate>("db_get_cpi_profile_size");

        /// <inheritdoc cref="ApiDelegate.db_get_cpi_profile_delegate"/>
        internal static ApiDelegate.db_get_cpi_profile_delegate db_get_cpi_profile =
            baseDll.LoadFunction<ApiDelegate.db_get_cpi_profile_delegate>("db_get_cpi_profile");

        /// <inheritdoc cref="ApiDelegate.db_edit_cpi_value_list_delegate"/>
        internal static ApiDelegate.db_edit_cpi_value_list_delegate db_edit_cpi_value_list =
            baseDll.LoadFunction<ApiDelegate.db_edit_cpi_value_list_delegate>("db_edit_cpi_value_list");

        /// <inheritdoc cref="ApiDelegate.db_get_polling_rate_profile_size_delegate"/>
        internal static ApiDelegate.db_get_polling_rate_profile_size_delegate db_get_polling_rate_profile_size =
            baseDll.LoadFunction<ApiDelegate.db_get_polling_rate_profile_size_delegate>("db_get_polling_rate_profile_size");

        /// <inheritdoc cref="ApiDelegate.db_get_polling_rate_profile_delegate"/>
        internal static ApiDelegate.db_get_polling_rate_profile_delegate db_get_polling_rate_profile =
            baseDll.LoadFunction<ApiDelegate.db_get_polling_rate_profile_delegate>("db_get_polling_rate_profile");

        /// <inheritdoc cref="ApiDelegate.db_edit_polling_rate_value_delegate"/>
        internal static ApiDelegate.db_edit_polling_rate_value_delegate db_edit_polling_rate_value =
            baseDll.LoadFunction<ApiDelegate.db_edit_polling_rate_value_delegate>("db_edit_polling_rate_value");


        /// <inheritdoc cref="ApiDelegate.db_get_hw_connector_rotary_size_delegate"/>
        internal static ApiDelegate.db_get_hw_connector_rotary_size_delegate db_get_hw_connector_rotary_size =
            baseDll.LoadFunction<ApiDelegate.db_get_hw_connector_rotary_size_delegate>("db_get_hw_connector_rotary_size");

        /// <inheritdoc cref="ApiDelegate.db_get_hw_connector_rotary_delegate"/>
        internal static ApiDelegate.db_get_hw_connector_rotary_delegate db_get_hw_connector_rotary =
            baseDll.LoadFunction<ApiDelegate.db_get_hw_connector_rotary_delegate>("db_get_hw_connector_rotary");

        /// <inheritdoc cref="ApiDelegate.db_edit_hw_connector_rotary_delegate"/>
        internal static ApiDelegate.db_edit_hw_connector_rotary_delegate db_edit_hw_connector_rotary =
            baseDll.LoadFunction<ApiDelegate.db_edit_hw_connector_rotary_delegate>("db_edit_hw_connector_rotary");

        /// <summary>
        /// Profile-selector entries follow. Each getter has a _size counterpart with the same stem,
        /// and the two are tied only by name, since this class never calls either one.
        /// </summary>
        internal static ApiDelegate.db_get_profile_selector_profile_list_size_delegate db_get_profile_selector_profile_list_size =
            baseDll.LoadFunction<ApiDelegate.db_get_profile_selector_profile_list_size_delegate>("db_get_profile_selector_profile_list_size");
        /// <summary>
        /// Bound right after its _size partner. Both lookups go through the shared baseDll and
        /// finish within the same type initialization.
        /// </summary>
        internal static ApiDelegate.db_get_profile_selector_profile_list_delegate db_get_profile_selector_profile_list =
            baseDll.LoadFunction<ApiDelegate.db_get_profile_selector_profile_list_delegate>("db_get_profile_selector_profile_list");

        /// <summary>
        /// Here, as elsewhere in the class, the string passed to LoadFunction matches the field
        /// name exactly, so searching for one finds the other.
        /// </summary>
        internal static ApiDelegate.db_get_profile_selector_profile_size_delegate db_get_profile_selector_profile_size =
            baseDll.LoadFunction<ApiDelegate.db_get_profile_selector_profile_size_delegate>("db_get_profile_selector_profile_size");
        internal static ApiDelegate.db_get_profile_selector_profile_delegate db_get_profile_selector_profile =
            baseDll.LoadFunction<ApiDelegate.db_get_profile_selector_profile_delegate>("db_get_profile_selector_profile");

        /// <summary>
        /// This is the only edit entry for profile-selector profiles. It is bound the same way as
        /// the read entries and gets no extra handling in this class.
        /// </summary>
        internal static ApiDelegate.db_edit_profile_selector_profile_name_delegate db_edit_profile_selector_profile_name =
            baseDll.LoadFunction<ApiDelegate.db_edit_profile_selector_profile_name_delegate>("db_edit_profile_selector_profile_name");

        /// <summary>
        /// Active-list entries are a _size getter, a getter and an edit delegate, bound in that
        /// order during type initialization.
        /// </summary>
        internal static ApiDelegate.db_get_profile_selector_active_list_size_delegate db_get_profile_selector_active_list_size =
            baseDll.LoadFunction<ApiDelegate.db_get_profile_selector_active_list_size_delegate>("db_get_profile_selector_active_list_size");
        internal static ApiDelegate.db_get_profile_selector_active_list_delegate db_get_profile_selector_active_list =
            baseDll.LoadFunction<ApiDelegate.db_get_profile_selector_active_list_delegate>("db_get_profile_selector_active_list");
        /// <summary>
        /// This is the last initializer to run. Once it finishes without throwing, type
        /// initialization is complete and every field above holds the value LoadFunction returned.
        /// </summary>
        internal static ApiDelegate.db_edit_profile_selector_active_list_delegate db_edit_profile_selector_active_list =
            baseDll.LoadFunction<ApiDelegate.db_edit_profile_selector_active_list_delegate>("db_edit_profile_selector_active_list");
    }
}
