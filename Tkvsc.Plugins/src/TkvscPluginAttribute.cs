/*
 * Marks an assembly with its plugin type and API version; the default parameter is compiled into
 * the plugin, so it records the Version the plugin was built against.
 */
using System;

namespace Tkvsc.Plugins;

/// <summary>Identifies the plugin type in an assembly.</summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class TkvscPluginAttribute : Attribute
{
    public TkvscPluginAttribute(Type pluginType, int apiVersion = PluginApi.Version)
    {
        PluginType = pluginType;
        ApiVersion = apiVersion;
    }

    public Type PluginType { get; }
    public int ApiVersion { get; }
}
