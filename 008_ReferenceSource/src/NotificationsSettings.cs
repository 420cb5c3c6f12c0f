/*
 * Switches for device-added, profile-changed and mode-changed notifications, all enabled by
 * default.
 */
namespace ReferenceSource;

public class NotificationsSettings
{
    public bool device_added { get; init; }

    public bool profile_changed { get; init; }

    public bool mode_changed { get; init; }

    public NotificationsSettings()
    {
        device_added = true;
        profile_changed = true;
        mode_changed = true;
    }
}
