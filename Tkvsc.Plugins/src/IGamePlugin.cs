/*
 * A plugin registers its handlers through the builder passed to Configure.
 */
namespace Tkvsc.Plugins;

public interface IGamePlugin
{
    void Configure(IPluginBuilder builder);
}
