/*
 * Name, path and icon strings of an app entry, empty by default.
 */
namespace ReferenceSource;

public class AppInfo
{
    public string name { get; init; } = "";

    public string path { get; init; } = "";

    public string icon { get; init; } = "";
}
