/*
 * Holds the plugin API levels; the attribute's apiVersion parameter defaults to Version.
 */
namespace Tkvsc.Plugins;

public static class PluginApi
{
    public const int Version = 1;
    public const int MinimumVersion = 1;
}
